using Autofac;
using System.Diagnostics.CodeAnalysis;
using Brimerel.Xcalibur.Service.Contracts.Instrument;

namespace Brimerel.Xcalibur.Service.Module.Instrument
{
    /// <summary>
    /// Module dependency registration
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Module : Autofac.Module
    {
        /// <summary>
        /// Load dependency registration
        /// </summary>
        /// <param name="builder">Instance of ContainerBuilder</param>
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // One shared InstrumentManager serves every IInstrumentManager resolution, so any
            // state it keeps is shared across callers.
            builder.RegisterType<InstrumentManager>().As<IInstrumentManager>().SingleInstance();
        }
    }
}

using System.Diagnostics.CodeAnalysis;

namespace Brimerel.Xcalibur.Service.Module.Instrument
{
    /// <summary>
    /// Options for running the application
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class MethodOptions
    {
        /// <summary>
        /// Option values for running the application; GetInfo, Validate, CreateMethodXML and
        /// InstrumentVersion are never read here.
        /// </summary>
        public bool GetInfo { get; set; }

        public string Validate { get; set; }

        public string MethodTemplate { get; set; }

        public string MethodModification { get; set; }

        public string OutputFile { get; set; }

        public string CreateMethodXML { get; set; }

        public string InstrumentVersion { get; set; }

        public string InstrumentFamily { get; set; }
    }
}

// Stand-in for the instrument vendor's method reader library: the interfaces that the module calls.
using System.Collections.Generic;

namespace ThermoFisher.CommonCore.Data.Interfaces
{
    /// <summary>An instrument method file, opened for reading.</summary>
    public interface IInstrumentMethodFileAccess
    {
        bool IsOpen { get; }

        bool IsError { get; }

        /// <summary>Device name to that device's part of the method.</summary>
        IReadOnlyDictionary<string, IInstrumentMethodDataAccess> Devices { get; }
    }

    /// <summary>One device's part of an instrument method.</summary>
    public interface IInstrumentMethodDataAccess
    {
        string MethodText { get; }
    }
}

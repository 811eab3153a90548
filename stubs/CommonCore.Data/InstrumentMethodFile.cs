// Stand-in for the instrument vendor's method reader library: the classes behind its interfaces.
using System.Collections.Generic;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace ThermoFisher.CommonCore.Data
{
    public class InstrumentMethodFile : IInstrumentMethodFileAccess
    {
        public InstrumentMethodFile(bool isOpen, bool isError, IReadOnlyDictionary<string, IInstrumentMethodDataAccess> devices)
        {
            IsOpen = isOpen;
            IsError = isError;
            Devices = devices;
        }

        public bool IsOpen { get; }

        public bool IsError { get; }

        public IReadOnlyDictionary<string, IInstrumentMethodDataAccess> Devices { get; }
    }

    public class InstrumentMethodData : IInstrumentMethodDataAccess
    {
        public InstrumentMethodData(string methodText)
        {
            MethodText = methodText;
        }

        public string MethodText { get; }
    }
}

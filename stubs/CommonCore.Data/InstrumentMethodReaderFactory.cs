// Stand-in for the instrument vendor's method reader library: reads a plain-text stand-in of an
// instrument method file, in which a line "[Device name]" opens a device and the lines after it,
// up to the next such line, are that device's method text.
using System;
using System.Collections.Generic;
using System.IO;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace ThermoFisher.CommonCore.Data.Business
{
    public static class InstrumentMethodReaderFactory
    {
        /// <summary>
        /// Reads the method file. It does not throw: a file that can't be read is not open, and a
        /// file that doesn't start with a device line is open with the error flag set.
        /// </summary>
        public static IInstrumentMethodFileAccess ReadFile(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception)
            {
                return new InstrumentMethodFile(false, true, new Dictionary<string, IInstrumentMethodDataAccess>());
            }

            var devices = new Dictionary<string, IInstrumentMethodDataAccess>();
            if (lines.Length == 0 || DeviceName(lines[0]) == null)
            {
                return new InstrumentMethodFile(true, true, devices);
            }

            var start = 0;
            for (var index = 1; index <= lines.Length; index++)
            {
                if (index < lines.Length && DeviceName(lines[index]) == null)
                {
                    continue;
                }

                var text = string.Join("\r\n", lines, start + 1, index - start - 1);
                devices[DeviceName(lines[start])] = new InstrumentMethodData(text);
                start = index;
            }

            return new InstrumentMethodFile(true, false, devices);
        }

        private static string DeviceName(string line)
        {
            var trimmed = line.Trim();
            return trimmed.Length > 2 && trimmed.StartsWith('[') && trimmed.EndsWith(']')
                ? trimmed.Substring(1, trimmed.Length - 2)
                : null;
        }
    }
}

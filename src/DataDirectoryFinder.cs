/*
 * Plain lookups with no caching of their own; a missing CombinedTemplateInstrumentMethod key gives
 * null.
 */
using System.Configuration;

namespace Brimerel.Xcalibur.Service.Utilities
{
    /// <summary>
    /// Reads the module's settings from the host's config file (appSettings).
    /// </summary>
    public static class DataDirectoryFinder
    {
        private const int DefaultMassListLimit = 130000;

        public static string GetCombinedTemplateInstrumentMethod()
        {
            return ConfigurationManager.AppSettings["CombinedTemplateInstrumentMethod"];
        }

        public static int GetMassListLimit()
        {
            var value = ConfigurationManager.AppSettings["MassListLimit"];
            // A missing or blank value gives 130000; any other text goes to int.Parse, which
            // throws on non-numbers such as "130K".
            return string.IsNullOrWhiteSpace(value) ? DefaultMassListLimit : int.Parse(value);
        }
    }
}

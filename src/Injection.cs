namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// One injection of an experiment, as the instrument method update reads it.
    /// </summary>
    public class Injection
    {
        public string ExperimentPath { get; set; }

        public string MassListName { get; set; }

        public string FullPathToInstrumentMethodFilenameWithExtension { get; set; }

        public string Ms2TemplateMethodFullPath { get; set; }

        public string InstrumentFamily { get; set; }

        public string SupportedDevice { get; set; }

        public bool IsAppend { get; set; }
    }
}

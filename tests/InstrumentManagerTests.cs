/*
 * End-to-end tests of UpdateMethod and DoTerminate through the container. Tests write a template
 * in the device-line text form that the method reader parses, and a mass list XML. They run the
 * update, then read back the rewritten mass list and the output method, which the builder produces
 * as the template followed by one line per kept record. They cover run-time clamping,
 * deduplication, the 130000 limit, error messages and stopping a running build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Instrument;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.Instrument.Tests
{
    /// <summary>
    /// Runs the module as the host joins it: Module registered in Autofac, IInstrumentManager
    /// resolved, on files written into a fresh folder whose path holds a space.
    /// </summary>
    public sealed class InstrumentManagerTests : IDisposable
    {
        private const string BuilderName = "Thermo.Xcalibur.External.Instrument.exe";
        /// <summary>
        /// MassListType values that WriteMassList writes and ReadRecords matches; each line the
        /// builder appends starts with one of them.
        /// </summary>
        private const string Inclusion = "TargetedMassInclusion";
        private const string Exclusion = "TargetedMassExclusion";
        /// <summary>
        /// Expected both for a device the template lacks and for a template that is not in method
        /// form.
        /// </summary>
        private const string InvalidMethod = "Invalid raw file or instrument method error.";

        /// <summary>
        /// xUnit creates a class instance per test, so each test gets a new folder and container,
        /// which Dispose removes again.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "instrument test " + Guid.NewGuid().ToString("N"));
        private readonly IContainer _container;

        public InstrumentManagerTests()
        {
            Directory.CreateDirectory(_folder);
            var builder = new ContainerBuilder();
            builder.RegisterModule(new Module());
            builder.RegisterType<TestLogger>().As<IGlobalLogger>();
            _container = builder.Build();
        }

        public void Dispose()
        {
            _container.Dispose();
            Directory.Delete(_folder, true);
        }

        private string TemplatePath => Path.Combine(_folder, "template.meth");
        private string MassListPath => Path.Combine(_folder, "masslist.xml");
        private string OutputPath => Path.Combine(_folder, "out.meth");

        [Fact]
        public void AppendClampsDeduplicatesRewritesMassListAndBuilds()
        {
            var template = WriteTemplate(2, 1, "30.5");
            // Inclusion: start -2 clamps to 0, end 45 clamps to the run end of 30.5, the second
            // 445.12 repeats an m/z and is dropped, and 688.30, which starts at 35, is dropped.
            // Exclusion: 390.20 starts exactly at 30.5 and is dropped, so a kept record must start
            // before the end.
            WriteMassList(
                new[] { "445.12 -2 10 1000", "501.77 20.5 45 1000", "445.12 -5 10 1000", "688.30 35 40 1000" },
                new[] { "371.10 5 12.5 500", "390.20 30.5 31 500" });
            var manager = _container.Resolve<IInstrumentManager>();
            Assert.Same(manager, _container.Resolve<IInstrumentManager>());

            // Method and mass list times are written with a dot, whatever the machine's culture.
            var culture = CultureInfo.CurrentCulture;
            // The comma-decimal culture is set only around UpdateMethod, after the files are
            // written, so any culture-dependent parse or format would change the results.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                manager.UpdateMethod(Inject(true));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(new[] { "445.12 0 10 1000", "501.77 20.5 30.5 1000" }, ReadRecords(Inclusion));
            Assert.Equal(new[] { "371.10 5 12.5 500" }, ReadRecords(Exclusion));
            // The template text comes unchanged, then one line per kept record, inclusion first;
            // line endings are normalised because the appended lines may use \r\n.
            Assert.Equal(template + string.Join("\n",
                Inclusion + " 445.12 0 10 1000", Inclusion + " 501.77 20.5 30.5 1000", Exclusion + " 371.10 5 12.5 500") + "\n",
                File.ReadAllText(OutputPath).Replace("\r\n", "\n"));
        }

        [Fact]
        public void MissingMassListCopiesTemplate()
        {
            var template = WriteTemplate(1, 1);

            _container.Resolve<IInstrumentManager>().UpdateMethod(Inject(true));

            Assert.Equal(template, File.ReadAllText(OutputPath));
        }

        [Fact]
        public void ReplaceWithEveryRecordOutsideRunTimeSavesEmptyListAndCopiesTemplate()
        {
            var template = WriteTemplate(1, 1);
            // Every record starts after the run end of 30, so replace mode keeps none.
            WriteMassList(new[] { "445.12 40 50 1000" }, new[] { "371.10 31 35 500" });

            // A blank family makes the builder fail, so no exception shows that it never ran.
            _container.Resolve<IInstrumentManager>().UpdateMethod(Inject(false, family: ""));

            Assert.Empty(ReadRecords(Inclusion));
            Assert.Empty(ReadRecords(Exclusion));
            Assert.Equal(template, File.ReadAllText(OutputPath));
        }

        [Fact]
        public void MassListLimitOf130K()
        {
            var manager = _container.Resolve<IInstrumentManager>();

            // Append: a template that reaches the limit by itself leaves no room.
            WriteTemplate(130000, 0);
            WriteMassList(new[] { "445.12 1 10 1000" }, Array.Empty<string>());
            // The template alone holds 130000 masses, the limit itself, so even one appended
            // record fails.
            var full = Assert.Throws<Exception>(() => manager.UpdateMethod(Inject(true)));
            Assert.Contains("for the template.meth method has reached the maximum of 130K", full.Message);

            // Append: two masses of room keep the first two inclusion records, none of exclusion,
            // though both lists share one parent.
            WriteTemplate(129990, 8);
            // 129990 + 8 = 129998 template masses leave room for 2, reaching exactly 130000.
            // Inclusion records fill that room in order with 445.12 and 501.77, so 688.30 and the
            // exclusion record are dropped.
            WriteMassList(new[] { "445.12 1 10 1000", "501.77 2 10 1000", "688.30 3 10 1000" }, new[] { "371.10 5 12 500" });
            manager.UpdateMethod(Inject(true));
            Assert.Equal(new[] { "445.12 1 10 1000", "501.77 2 10 1000" }, ReadRecords(Inclusion));
            Assert.Empty(ReadRecords(Exclusion));

            // Replace: the reference masses alone must stay below the limit.
            WriteTemplate(1, 1);
            // 130000 distinct masses from 100.00 in steps of 0.01, split into 100000 inclusion and
            // 30000 exclusion; a total equal to the limit already fails.
            var masses = Enumerable.Range(0, 130000).Select(i => $"{100 + i * 0.01:F2} 1 10 1000").ToArray();
            WriteMassList(masses.Take(100000), masses.Skip(100000));
            var exceed = Assert.Throws<Exception>(() => manager.UpdateMethod(Inject(false)));
            Assert.Contains("The exclusion and inclusion mass lists must not exceed 130K.", exceed.Message);
        }

        [Fact]
        public void ErrorsAreReported()
        {
            var manager = _container.Resolve<IInstrumentManager>();
            WriteMassList(new[] { "445.12 1 10 1000" }, Array.Empty<string>());

            var missing = Assert.Throws<Exception>(() => manager.UpdateMethod(Inject(true)));
            Assert.Contains("cannot find template method file", missing.Message);

            WriteTemplate(1, 1);
            // The template's only device is Orbitrap, so asking for Other fails like an unreadable
            // method.
            var device = Assert.Throws<Exception>(() => manager.UpdateMethod(Inject(true, device: "Other")));
            Assert.Contains(InvalidMethod, device.Message);

            // The XML doesn't start with a [device] line, so the reader marks the file as an
            // error.
            File.Copy(MassListPath, TemplatePath, true);
            var notMethod = Assert.Throws<Exception>(() => manager.UpdateMethod(Inject(true)));
            Assert.Contains(InvalidMethod, notMethod.Message);

            WriteTemplate(1, 1);
            // The expected text is the builder's own error line, so the builder's error output
            // reaches the exception message.
            var builder = Assert.Throws<Exception>(() => manager.UpdateMethod(Inject(true, family: " ")));
            Assert.Contains("the instrument family is blank", builder.Message);
        }

        [Fact]
        public async Task DoTerminateStopsRunningBuild()
        {
            var manager = _container.Resolve<IInstrumentManager>();
            Assert.False(manager.DoTerminate());

            WriteTemplate(1, 1);
            WriteMassList(new[] { "445.12 1 10 1000" }, Array.Empty<string>());
            // The builder sleeps this many milliseconds when the variable is set; the 15 s bounds
            // below hold only if the build is cut short.
            Environment.SetEnvironmentVariable("EXTERNAL_INSTRUMENT_DELAY_MS", "20000");
            try
            {
                var run = Task.Run(() => manager.UpdateMethod(Inject(true)));
                var watch = Stopwatch.StartNew();
                // Polls every 50 ms until DoTerminate returns true, and fails after 15 s.
                while (!manager.DoTerminate())
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "the builder did not start");
                    Thread.Sleep(50);
                }

                // WaitAsync times out after 10 s, and await rethrows any exception from
                // UpdateMethod. So a stopped build must return, without throwing, well before the
                // 20 s sleep ends.
                await run.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
                Assert.Empty(Process.GetProcessesByName(BuilderName));
                Assert.False(File.Exists(OutputPath));
            }
            finally
            {
                // Environment variables are process-wide, so leaving this one set would delay
                // later builds.
                Environment.SetEnvironmentVariable("EXTERNAL_INSTRUMENT_DELAY_MS", null);
            }
        }

        /// <summary>
        /// MassListName is the bare file name that MassListPath joins onto the same experiment
        /// folder; the template goes in as the Ms2 template.
        /// </summary>
        private Injection Inject(bool isAppend, string family = "Hybrid", string device = "Orbitrap") => new Injection
        {
            ExperimentPath = _folder,
            FullPathToInstrumentMethodFilenameWithExtension = OutputPath,
            MassListName = "masslist.xml",
            Ms2TemplateMethodFullPath = TemplatePath,
            SupportedDevice = device,
            InstrumentFamily = family,
            IsAppend = isAppend,
        };

        private string WriteTemplate(int inclusionMasses, int exclusionMasses, string endTime = "30")
        {
            // The [Orbitrap] line makes the reader return the rest as the Orbitrap device's text;
            // endTime sets the run end that records are judged against.
            var text = new StringBuilder($"[Orbitrap]\nGlobal Settings\n\nExperiment 1\nStart Time (min) = 0\nEnd Time (min) = {endTime}\n");
            foreach (var (name, count) in new[] { ("TargetedInclusionMassList", inclusionMasses), ("TargetedExclusionMassList", exclusionMasses) })
            {
                text.Append($"\n{name}\nMass List Table\nCompound m/z Start End\n");
                for (var index = 0; index < count; index++)
                {
                    // For example, index 1 gives "M1 400.01 0 30"; the limit tests vary how many
                    // of these rows there are.
                    text.Append($"M{index} {400 + index * 0.01:F2} 0 30\n");
                }

                text.Append("End Mass List Table\n");
            }

            File.WriteAllText(TemplatePath, text.ToString());
            return text.ToString();
        }

        private void WriteMassList(IEnumerable<string> inclusion, IEnumerable<string> exclusion)
        {
            // Each record string splits on spaces into m/z, start, end and threshold, so it needs
            // at least four values.
            XElement List(string type, IEnumerable<string> records) => new XElement("MassListFilter", new XAttribute("MassListType", type),
                new XElement("MassList", records.Select(record => record.Split(' ')).Select(values => new XElement("MassListRecord",
                    new XElement("MOverZ", values[0]), new XElement("StartTime", values[1]),
                    new XElement("EndTime", values[2]), new XElement("IntensityThreshold", values[3])))));
            // Both filters sit under one Experiment element, which is the shared parent the limit
            // test mentions.
            new XDocument(new XElement("MethodModifications", new XElement("Modification", new XElement("Experiment",
                List(Inclusion, inclusion), List(Exclusion, exclusion))))).Save(MassListPath);
        }

        /// <summary>
        /// Joins each record's child values in document order, so a match needs the rewritten
        /// record to keep its four elements in the order they were written.
        /// </summary>
        private string[] ReadRecords(string type) => XDocument.Load(MassListPath).Descendants("MassListRecord")
            .Where(record => record.Ancestors().Any(x => (string)x.Attribute("MassListType") == type))
            .Select(record => string.Join(" ", record.Elements().Select(x => x.Value)))
            .ToArray();

        private class TestLogger : IGlobalLogger
        {
            public ILogger GetLogger() => NullLogger.Instance;
        }
    }
}

// Stand-in for the instrument vendor's method builder program. Arguments: template method,
// modification (the mass list XML), output method, instrument family. It writes the template's
// text followed by one line per mass list record: mass list type, m/z, start time, end time and
// intensity threshold. Where EXTERNAL_INSTRUMENT_DELAY_MS is set it first waits that long, as a
// real build takes time.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

if (int.TryParse(Environment.GetEnvironmentVariable("EXTERNAL_INSTRUMENT_DELAY_MS"), out var delay))
{
    Thread.Sleep(delay);
}

if (args.Length < 4 || string.IsNullOrWhiteSpace(args[3]))
{
    Console.Error.WriteLine("External instrument builder: the instrument family is blank.");
    return 1;
}

string template;
XDocument modification;
try
{
    template = File.ReadAllText(args[0]);
    modification = XDocument.Load(args[1]);
}
catch (Exception ex)
{
    Console.Error.WriteLine("External instrument builder: cannot read the template or modification - " + ex.Message);
    return 1;
}

var output = new StringBuilder(template);
if (template.Length > 0 && !template.EndsWith('\n'))
{
    output.AppendLine();
}

foreach (var record in modification.Descendants("MassListRecord"))
{
    var type = record.Ancestors().FirstOrDefault(x => x.Attribute("MassListType") != null)?.Attribute("MassListType")?.Value;
    output.AppendLine(string.Join(" ", type, (string)record.Element("MOverZ"), (string)record.Element("StartTime"),
        (string)record.Element("EndTime"), (string)record.Element("IntensityThreshold")));
}

File.WriteAllText(args[2], output.ToString());
return 0;

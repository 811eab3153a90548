// Example host: does what the host service does with the module for one injection. It registers
// Module in an Autofac container with a console IGlobalLogger, resolves IInstrumentManager and
// calls UpdateMethod; Ctrl+C calls DoTerminate.
// Arguments: experiment folder, output method file name, mass list file name, supported device,
// instrument family, append|replace, and optionally the Ms2 template method path.
using System;
using Autofac;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Instrument;
using InstrumentModule = Brimerel.Xcalibur.Service.Module.Instrument.Module;

if (args.Length < 6)
{
    Console.Error.WriteLine("usage: example <experiment folder> <method file> <mass list file> <device> <family> append|replace [ms2 template]");
    return 2;
}

var loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole(options => options.SingleLine = true));
var builder = new ContainerBuilder();
builder.RegisterModule(new InstrumentModule());
builder.RegisterInstance(new ConsoleGlobalLogger(loggerFactory.CreateLogger("Instrument"))).As<IGlobalLogger>();

string error = null;
using (var container = builder.Build())
{
    var manager = container.Resolve<IInstrumentManager>();
    Console.CancelKeyPress += (_, e) => e.Cancel = manager.DoTerminate();

    var injection = new Injection
    {
        ExperimentPath = args[0],
        FullPathToInstrumentMethodFilenameWithExtension = args[1],
        MassListName = args[2],
        SupportedDevice = args[3],
        InstrumentFamily = args[4],
        IsAppend = args[5] == "append",
        Ms2TemplateMethodFullPath = args.Length > 6 ? args[6] : null,
    };

    try
    {
        manager.UpdateMethod(injection);
    }
    catch (Exception ex)
    {
        error = ex.Message;
    }
}

loggerFactory.Dispose();
if (error == null)
{
    return 0;
}

Console.Error.WriteLine(error);
return 1;

internal class ConsoleGlobalLogger(ILogger logger) : IGlobalLogger
{
    public ILogger GetLogger() => logger;
}

/*
 * Builds an experiment's instrument method file from a template method and a mass-list XML file in
 * the experiment folder. UpdateMethod takes an Injection, works out the template, modification and
 * output paths, and checks that the files exist. When the mass list is missing, or it adds no
 * reference masses, the template is just copied to the output. Otherwise MassWindowValidator trims
 * the mass list and returns counts, which are checked against the mass limit before an external
 * instrument tool is run with the four paths and awaited. DoTerminate, called while UpdateMethod
 * waits, kills that tool by the process name UpdateMethod stored, and the shared _calledTerminate
 * flag keeps the resulting non-zero exit from being raised as an error.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Instrument;
using Brimerel.Xcalibur.Service.Utilities;

namespace Brimerel.Xcalibur.Service.Module.Instrument
{
    /// <summary>
    /// The error buffer, process name and terminate flag are instance fields that each UpdateMethod
    /// call resets or sets, so overlapping calls on one instance share them.
    /// </summary>
    public class InstrumentManager : IInstrumentManager
    {
        private const string MethodUpdateError = "Method update error.";
        private const string UnexpectedError = "Invalid raw file or instrument method error.";
        private const string MassListExceed = "Invalid instrument method. The exclusion and inclusion mass lists must not exceed 130K.";
        /// <summary>
        /// {0} is filled with the template method's file name when the template's own masses reach
        /// the limit in append mode.
        /// </summary>
        private const string MassListExceedGtEq = "The exclusion and inclusion mass lists for the {0} method has reached the maximum of 130K. Reduce the number of masses in the exclusion and/or inclusion mass lists, and resubmit the experiment.";
        /// <summary>
        /// This is the limit UpdateMethod actually applies; it counts inclusion and exclusion
        /// mass-list records together.
        /// </summary>
        private const int MassListLimit = 130000;

        private readonly ILogger _logger;
        /// <summary>
        /// Set once the external tool has started; DoTerminate reads it to find the process, and it
        /// is not cleared between runs.
        /// </summary>
        private string _externalProcessName;
        /// <summary>
        /// Collects the tool's standard error lines; it is recreated at the start of every
        /// UpdateMethod call and filled from the process's event thread.
        /// </summary>
        private StringBuilder _errorBuffer;
        /// <summary>
        /// Set by DoTerminate so that a non-zero exit caused by the kill is not reported as a
        /// failure.
        /// </summary>
        private bool _calledTerminate;
        /// <summary>
        /// When true, template copies to the output file are skipped and the validator does not
        /// save the mass list.
        /// </summary>
        private readonly bool _isTest;
        public InstrumentManager(IGlobalLogger logger, bool isTest = false)
        {
            _logger = logger.GetLogger();
            _isTest = isTest;
        }

        /// <summary>
        /// Steps run in this order: resolve paths, check the template, then either copy the
        /// template (no mass list) or validate and trim the mass list, check the limits and run the
        /// external tool. Validation failures are logged and raised as an Exception whose message
        /// is MethodUpdateError, a newline and the detail. A target that is not an Injection is
        /// only logged and returns.
        /// </summary>
        public void UpdateMethod(object actionTarget)
        {
            // Reset first so that a terminate from an earlier run does not hide a failure of this
            // one.
            _calledTerminate = false;
            _logger?.LogInformation("Instrument Manager - UpdateMethod");

            _errorBuffer = new StringBuilder();
            var options = new MethodOptions();

            if (actionTarget is not Injection injection)
            {
                _logger?.LogError("instrumentManager:UpdateMethod error - injection is empty");
                return;
            }

            string expFolder = injection.ExperimentPath;
            // The mass list lives in the experiment folder, and this same path also becomes
            // options.MethodModification below.
            string massListFilePath = Path.Combine(expFolder, injection.MassListName);
            bool isAppend = injection.IsAppend;

            try
            {
                var instrumentMethod = Path.GetFileName(injection.FullPathToInstrumentMethodFilenameWithExtension);
                // When the injection has no method file name, options keeps null paths and the
                // template check below then throws.
                if (!string.IsNullOrWhiteSpace(instrumentMethod))
                {
                    // An injection-specific MS2 template wins; otherwise the combined template
                    // from DataDirectoryFinder is used. Only its file name is kept, so the
                    // template is looked for in the experiment folder.
                    var templateFilePath = string.IsNullOrEmpty(injection.Ms2TemplateMethodFullPath)
                        ? DataDirectoryFinder.GetCombinedTemplateInstrumentMethod()
                        : injection.Ms2TemplateMethodFullPath;
                    var templateFileName = Path.GetFileName(templateFilePath);
                    if (templateFileName != null)
                    {
                        string templateFile = Path.Combine(expFolder, templateFileName);
                        options.MethodTemplate = templateFile;
                    }

                    options.MethodModification = massListFilePath;
                    options.OutputFile = Path.Combine(expFolder, instrumentMethod);
                    options.InstrumentFamily = injection.InstrumentFamily;

                    _logger?.LogInformation("Instrument Manager - MethodTemplate - " + options.MethodTemplate);
                    _logger?.LogInformation("Instrument Manager - MethodModification - " + options.MethodModification);
                    _logger?.LogInformation("Instrument Manager - OutputFile - " + options.OutputFile);
                    _logger?.LogInformation($"Instrument Manager - IsAppend - {isAppend}");
                    _logger?.LogInformation("Instrument Manager - InstrumentFamily - " + options.InstrumentFamily);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                _logger?.LogError("Instrument Manager exception " + ex.Message);
                throw;
            }

            // validation begin
            if (!File.Exists(options.MethodTemplate))
            {
                string invalidTemplate = "Instrument Manager cannot find template method file - " + options.MethodTemplate;
                _logger?.LogError(invalidTemplate);
                _logger?.LogError("Instrument Manager stopped.");
                var message = MethodUpdateError + "\n" + invalidTemplate;
                throw new Exception(message);
            }

            // With no mass list there is nothing to merge: the template overwrites the output file
            // and the method ends without running the external tool.
            if (!File.Exists(massListFilePath))
            {
                //If template method exists but the accompanying masslist file is not found, template will be used to proceed
                try
                {
                    _logger?.LogInformation("Instrument Manager - combinedDataPath not found, template retained.");

                    //Copy template to output file if it hasn't happened yet then exit the proces
                    if (!_isTest) File.Copy(options.MethodTemplate, options.OutputFile, true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    _logger?.LogError("Instrument Manager exception " + ex.Message);
                    throw;
                }
            }
            else
            {
                if (!File.Exists(options.MethodModification))
                {
                    string invalidXmlFile = "Instrument Manager cannot find Method Modification file - " + options.MethodModification;
                    _logger?.LogError(invalidXmlFile);
                    _logger?.LogError("Instrument Manager stopped.");
                    var message = MethodUpdateError + "\n" + invalidXmlFile;
                    throw new Exception(message);
                }

                //Begin Method Validation
                _logger?.LogInformation("Instrument Manager - MassWindowValidator begin");

                int massListLimit = DataDirectoryFinder.GetMassListLimit();
                _logger?.LogInformation("Instrument Manager - configMassListLimit = " + massListLimit);

                // The configured value is only logged; the 130000 constant is what the validator
                // and the checks below use.
                massListLimit = MassListLimit;
                _logger?.LogInformation("Instrument Manager - applyMassListLimit = " + massListLimit);

                // MethodModification was set to massListFilePath, so both mass-list paths given to
                // the validator name the same file. The validator trims that file in place before
                // returning counts.
                var validator = new MassWindowValidator(
                    _logger,
                    options.MethodTemplate,
                    options.MethodModification,
                    massListFilePath,
                    massListLimit,
                    isAppend,
                    injection.SupportedDevice,
                    _isTest);

                var methodData = validator.Validate();

                // Null means the template could not be read, has no entry for the injection's
                // SupportedDevice, or has empty method text for it.
                if (methodData == null)
                {
                    _logger?.LogError(UnexpectedError);
                    _logger?.LogError("Instrument Manager stopped.");
                    var message = MethodUpdateError + "\n" + UnexpectedError;
                    throw new Exception(message);
                }

                _logger?.LogInformation("Instrument Manager - #TemplateExclusionMasses = " + methodData.TemplateExclusionMasses);
                _logger?.LogInformation("Instrument Manager - #TemplateInclusionMasses = " + methodData.TemplateInclusionMasses);
                _logger?.LogInformation("Instrument Manager - #ReferenceExclusionMasses = " + methodData.ReferenceExclusionMasses);
                _logger?.LogInformation("Instrument Manager - #ReferenceInclusionMasses = " + methodData.ReferenceInclusionMasses);

                // Append mode adds the reference masses to the template's own masses, so both the
                // template count and the grand total are checked. Example: 130000 template masses
                // fail the first test; 50000 template masses with a grand total of 130001 fail the
                // second, while a total of exactly 130000 passes.
                if (methodData.IsAppend)
                {
                    if (methodData.TotalTemplateMasses >= massListLimit)
                    {
                        string massListExceedGtEq = string.Format(MassListExceedGtEq, Path.GetFileName(options.MethodTemplate));
                        _logger?.LogError(massListExceedGtEq);
                        _logger?.LogError("Instrument Manager stopped.");
                        var message = MethodUpdateError + "\n" + massListExceedGtEq;
                        throw new Exception(message);
                    }

                    if (methodData.GrandTotalMasses > massListLimit)
                    {
                        _logger?.LogError(MassListExceed);
                        _logger?.LogError("Instrument Manager stopped.");
                        var message = MethodUpdateError + "\n" + MassListExceed;
                        throw new Exception(message);
                    }
                }
                else
                {
                    // Without append only the reference masses count: 130000 or more fails. Zero
                    // means the template already is the result, so it is copied and the tool is
                    // not run.
                    if (methodData.TotalReferenceMasses >= massListLimit)
                    {
                        _logger?.LogError(MassListExceed);
                        _logger?.LogError("Instrument Manager stopped.");
                        var message = MethodUpdateError + "\n" + MassListExceed;
                        throw new Exception(message);
                    }

                    if (methodData.TotalReferenceMasses <= 0)
                    {
                        _logger?.LogInformation("Instrument Manager - no additional reference mass found, template retained.");

                        //Copy template to output file if it hasn't happened yet then exit the process
                        if (!_isTest) File.Copy(options.MethodTemplate, options.OutputFile, true);
                        return;
                    }
                }

                _logger?.LogInformation("Instrument Manager - MassWindowValidator end");
                // validation end

                //External Instrument Builder Begin
                using var externalProcess = new Process();

                string templateFile = options.MethodTemplate;
                string modificationFile = options.MethodModification;
                string outputFile = options.OutputFile;
                string instrumentFamily = options.InstrumentFamily;

                // The tool runs from the External.Instrument folder beside this assembly, which is
                // also its working directory.
                var externalExecutePath = GetExternalEngineExecutePath();
                if (string.IsNullOrWhiteSpace(externalExecutePath)) return;

                externalProcess.StartInfo.CreateNoWindow = false;
                externalProcess.StartInfo.WorkingDirectory = externalExecutePath;
                externalProcess.StartInfo.FileName = Path.Combine(externalProcess.StartInfo.WorkingDirectory, "Thermo.Xcalibur.External.Instrument.exe");

                // Each path is passed through QuoteArgument so that spaces, quotes and trailing
                // backslashes reach the tool as four separate arguments, in template,
                // modification, output, family order.
                externalProcess.StartInfo.Arguments = QuoteArgument(templateFile) + " " + QuoteArgument(modificationFile) + " " + QuoteArgument(outputFile) + " " + QuoteArgument(instrumentFamily);
                _logger?.LogInformation("Instrument Manager - " + templateFile + ", " + modificationFile + ", " + outputFile + ", " + instrumentFamily);

                // Only standard error is redirected. StdErrorDataHandler is attached before Start,
                // and BeginErrorReadLine can only be called once the process has started.
                externalProcess.StartInfo.RedirectStandardError = true;

                externalProcess.StartInfo.UseShellExecute = false;
                externalProcess.ErrorDataReceived += StdErrorDataHandler;

                externalProcess.Start();

                externalProcess.BeginErrorReadLine();
                // The name is stored so that DoTerminate, called from elsewhere, can find the
                // running tool by process name. A tool that has already exited has no name to read.
                try
                {
                    _externalProcessName = externalProcess.ProcessName;
                }
                catch (InvalidOperationException)
                {
                }

                // Blocks until the tool exits; the parameterless WaitForExit also waits for the
                // asynchronous error reads to finish, so the buffer is complete before it is read.
                externalProcess.WaitForExit();

                // A non-zero exit that DoTerminate did not cause is raised with at most the first
                // 200 characters of standard error; an empty buffer gives an empty message.
                if (externalProcess.ExitCode != 0 && !_calledTerminate)
                {
                    var errorMessage = _errorBuffer.ToString();
                    errorMessage = errorMessage.Length > 200 ? errorMessage.Substring(0, 200) : errorMessage;
                    throw new Exception(errorMessage);
                }
            }
        }

        [ExcludeFromCodeCoverage]
        public bool DoTerminate()
        {
            _calledTerminate = true;

            if (string.IsNullOrWhiteSpace(_externalProcessName))
            {
                _logger?.LogError("InstrumentManager - DoTerminate cannot complete; external process not found.");
                return false;
            }

            try
            {
                var processes = Process.GetProcessesByName(_externalProcessName);
                var process = processes.FirstOrDefault();
                if (process != null)
                {
                    ProcessUtilities.KillProcessAndChildren(process.Id);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError($"InstrumentManager - DoTerminate process error - {_externalProcessName} - {ex}");
                return false;
            }

            _logger?.LogInformation($"InstrumentManager - DoTerminate process succeeded - {_externalProcessName}");
            return true;
        }

        /// <summary>
        /// Returns the External.Instrument folder beside the executing assembly. It throws a logged
        /// Exception when either that folder or the assembly's own folder does not exist, so it
        /// never returns null.
        /// </summary>
        private string GetExternalEngineExecutePath()
        {
            string externalEngineExecutePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrWhiteSpace(externalEngineExecutePath) && Directory.Exists(externalEngineExecutePath))
            {
                externalEngineExecutePath = Path.Combine(externalEngineExecutePath, "External.Instrument");
                if (!string.IsNullOrWhiteSpace(externalEngineExecutePath) && Directory.Exists(externalEngineExecutePath))
                {
                    return externalEngineExecutePath;
                }

                string externalFolderNotFound = "Instrument Manager - External.Instrument folder not found";
                _logger?.LogError(externalFolderNotFound);
                throw new Exception(externalFolderNotFound);
            }

            string assemblyFolderNotFound = "Instrument Manager - current assembly folder not found";
            _logger?.LogError(assemblyFolderNotFound);
            throw new Exception(assemblyFolderNotFound);
        }

        /// <summary>
        /// Quotes a value for a Windows command line so that it parses back as one argument.
        /// Examples: C:\dir\ becomes "C:\dir\\", a"b becomes "a\"b", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                // Backslashes are only counted here, because how many to write depends on the
                // character that follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Before a quote, each pending backslash is doubled and one more escapes the
                // quote, so one backslash then a quote gives three backslashes and the quote.
                // Before any other character they are written unchanged.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }

            // Trailing backslashes are doubled so that the closing quote is not escaped.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        [ExcludeFromCodeCoverage]
        private void StdErrorDataHandler(object sendingProcess, DataReceivedEventArgs errLine)
        {
            if (!string.IsNullOrWhiteSpace(errLine.Data))
            {
                _errorBuffer.AppendLine(errLine.Data);
            }
        }

    }
}

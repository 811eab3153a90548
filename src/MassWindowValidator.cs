/*
 * Checks and trims a mass-list XML file against a template instrument method before the method is
 * rebuilt. Validate first reads the template through the CommonCore instrument method reader and
 * parses the supported device's method text into MethodData, which holds run times and mass
 * counts. It then clamps every mass-list record's start and end times into the method's run window
 * and drops empty windows and duplicates. Finally it cuts the inclusion and exclusion lists to fit
 * the mass limit and passes the kept counts to MethodData. Edited files are saved in place unless
 * the test flag is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.Logging;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace Brimerel.Xcalibur.Service.Module.Instrument
{
    public class MassWindowValidator
    {
        private readonly ILogger _logger;
        private readonly string _methodFilePath;
        private readonly string _massListFilePath;
        /// <summary>
        /// Used only by the limit pass, which also updates reference counts for it; the run-time
        /// pass reads and edits only the first path.
        /// </summary>
        private readonly string _massListFilePath2;
        private readonly int _massListLimit;
        private readonly bool _isAppend;
        private readonly bool _isTest;
        /// <summary>
        /// Device key whose method text is read; it is matched exactly against the method's device
        /// names.
        /// </summary>
        private string _supportedDevice;


        public MassWindowValidator(ILogger logger, string methodFilePath, string massListFilePath, string massListFilePath2, int massListLimit, bool isAppend, string supportedDevice, bool isTest = false)
        {
            _logger = logger;
            _methodFilePath = methodFilePath;
            _massListFilePath = massListFilePath;
            _massListFilePath2 = massListFilePath2;
            _massListLimit = massListLimit;
            _isAppend = isAppend;
            _supportedDevice = supportedDevice;
            _isTest = isTest;
        }

        /// <summary>
        /// Returns null, or data with a negative start or end time, unchanged. In append mode it
        /// returns early and untrimmed when the template alone reaches the limit. Run-time trimming
        /// comes before limit trimming so that records dropped for timing or duplication do not use
        /// up the limit.
        /// </summary>
        public MethodData Validate()
        {
            _logger.LogInformation("Getting Instrument method duration and mass count");
            var methodData = GetInstrumentMethodDurationAndMassCount();

            if (methodData == null || methodData.StartTime < 0 || methodData.EndTime < 0)
            {
                _logger.LogInformation("Method data null or startime < 0 or endtime < 0.");
                return methodData;
            }

            _logger.LogInformation("Finished getting Instrument method duration and mass count");

            // IsAppend is set only after the early return above, so it is assigned only for data
            // with valid times.
            methodData.IsAppend = _isAppend;
            if (methodData.IsAppend && methodData.TotalTemplateMasses >= _massListLimit)
            {
                _logger.LogInformation("Method data is in append mode and totaltemplatemasses >= massListLimit.");
                return methodData;
            }

            _logger.LogInformation("Updating Reference MassList ForRunTime");
            UpdateReferenceMassListForRunTime(methodData);

            _logger.LogInformation("Updating Reference MassList For Limit");
            UpdateReferenceMassListForLimit(methodData);

            _logger.LogInformation("Method validation complete");

            return methodData;
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be opened, flags an error, has no
        /// devices, lacks the supported device, or has empty method text for it. Read exceptions
        /// are logged and rethrown.
        /// </summary>
        private MethodData GetInstrumentMethodDurationAndMassCount()
        {
            _logger.LogInformation("Getting Instrument method duration and mass count");

            if (string.IsNullOrWhiteSpace(_methodFilePath) || !File.Exists(_methodFilePath))
            {
                _logger.LogInformation("{0} method file path is null or white space or file does not exist", _methodFilePath);
                return null;
            }

            try
            {
                _logger.LogInformation("Reading {0}", _methodFilePath);

                IInstrumentMethodFileAccess methodFile = InstrumentMethodReaderFactory.ReadFile(_methodFilePath);
                if (methodFile.IsOpen == false || methodFile.IsError)
                {
                    _logger.LogInformation("Error opening {0} or received an error flag", _methodFilePath);
                    return null;
                }

                if (methodFile.Devices.Count <= 0)
                {
                    _logger.LogInformation("No devices found in the method");
                    return null;
                }

                _logger.LogInformation("Supported device for this experiment {0} ", _supportedDevice);

                string methodXml = null;
                if (methodFile.Devices.Keys.Contains(_supportedDevice))
                {
                    _logger.LogInformation("Retrieving method text from method for device {0}", _supportedDevice);
                    _logger.LogInformation("Count of devices in method file {0}", methodFile.Devices.Count);
                    foreach (var meth in methodFile.Devices)
                    {
                        _logger.LogInformation("Device {0} found in method", meth);
                    }
                    // The Contains check above ensures this lookup finds a real entry, so .Value
                    // is not read from a default pair.
                    methodXml = methodFile.Devices.FirstOrDefault(x => x.Key == _supportedDevice).Value.MethodText;
                }

                if (string.IsNullOrEmpty(methodXml))
                {
                    _logger.LogInformation("method text retrieved from the method is empty");
                    return null;
                }

                var methodMassListReader = new MethodMassListReader(methodXml);

                _logger.LogInformation("Getting method data");
                var data = methodMassListReader.GetMethodData();
                _logger.LogInformation("Finished getting method data");

                return data;
            }
            catch (Exception ex)
            {
                _logger?.LogError("MassWindowValidator error - " + ex.Message);
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// DTDs are skipped and no resolver is set, so document type declarations and external
        /// references in the file are not processed while loading.
        /// </summary>
        private static XDocument LoadXml(string filePath)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(filePath, settings))
            {
                return XDocument.Load(reader);
            }
        }

        /// <summary>
        /// Edits the first mass list in three steps on one loaded document, then saves it over the
        /// source unless testing.
        /// </summary>
        private void UpdateReferenceMassListForRunTime(MethodData methodData)
        {
            if (string.IsNullOrWhiteSpace(_massListFilePath)) return;

            var xmlDoc = LoadXml(_massListFilePath);
            if (xmlDoc.Root == null) return;

            var nodesToModify = xmlDoc.Root.XPathSelectElements("//MassListRecord").ToList();
            if (nodesToModify.Count <= 0) return;

            // Example: with a method window of 5 to 60, a record from 2 to 70 becomes 5 to 60, and
            // a record from 65 to 80 becomes 65 to 60 and is removed below.
            foreach (var node in nodesToModify)
            {
                AdjustValue(node.Element("StartTime"), true, methodData.StartTime);
                AdjustValue(node.Element("EndTime"), false, methodData.EndTime);
            }

            //remove any records for which start time >= end time
            var invalidNodes = nodesToModify.Where(n => Convert.ToDouble(n.Element("StartTime")?.Value, CultureInfo.InvariantCulture) >= Convert.ToDouble(n.Element("EndTime")?.Value, CultureInfo.InvariantCulture)).ToList();
            // Removes the nodes from the document, then drops them from the list so that the
            // duplicate pass only sees surviving records.
            invalidNodes.Remove();
            nodesToModify.RemoveAll(invalidNodes.Contains);

            //Remove all duplicates basis on duplicate criteria: M/Z, StartTime, EndTime, & IntensityThreshold
            var duplicateHash = new HashSet<string>();
            foreach (var node in nodesToModify)
            {
                var mOverz = node.Element("MOverZ")?.Value;
                var startTime = node.Element("StartTime")?.Value;
                var endTime = node.Element("EndTime")?.Value;
                var threshold = node.Element("IntensityThreshold")?.Value;

                //if key is NOT found then the hashset will add it and return TRUE, otherwise add will return FALSE
                var isAdded = duplicateHash.Add($"{mOverz}_{startTime}_{endTime}_{threshold}");

                //if TRUE, this is the first time it is seen, otherwise it is a duplicate, therefore the node is removed
                if (isAdded == false) node.Remove();
            }

            if (_isTest) return;
            xmlDoc.Save(_massListFilePath);
        }

        /// <summary>
        /// Raises the value to limit when verifyLowLimit is true and lowers it to limit otherwise,
        /// rewriting the element only when it changes; a missing element is left alone.
        /// </summary>
        private static void AdjustValue(XElement targetNode, bool verifyLowLimit, double limit)
        {
            if (targetNode == null) return;
            var value = Convert.ToDouble(targetNode.Value, CultureInfo.InvariantCulture);
            if (verifyLowLimit)
            {
                if (value < limit)
                {
                    value = limit;
                    targetNode.Value = value.ToString(CultureInfo.InvariantCulture);
                }
            }
            else
            {
                if (value > limit)
                {
                    value = limit;
                    targetNode.Value = value.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        private void UpdateReferenceMassListForLimit(MethodData methodData)
        {
            // Only the pass over the second path sets doUpdateReferenceCount.
            UpdateReferenceMassListForLimit(methodData, _massListFilePath);
            UpdateReferenceMassListForLimit(methodData, _massListFilePath2, true);
        }

        private void UpdateReferenceMassListForLimit(MethodData methodData, string massListFilePath, bool doUpdateReferenceCount = false)
        {
            if (string.IsNullOrWhiteSpace(massListFilePath)) return;

            var xmlDoc = LoadXml(massListFilePath);
            if (xmlDoc.Root == null) return;

            int templateCount = methodData.TotalTemplateMasses;
            _logger?.LogInformation($"Module.Instrument - template method contains {templateCount} inclusion/exclusion masses.");

            //Bring the list down to the config-ed mass list limit. Default = 130K. Not anticipating this to take too long.
            int reducedMassListLimit = methodData.IsAppend ?
                _massListLimit - templateCount : _massListLimit;

            XElement inclusionList = null, exclusionList = null;

            // Finds the lists by their first attribute only, and the loop stops once both types
            // have been seen.
            foreach (var element in xmlDoc.Root.Descendants())
            {
                if (inclusionList != null && exclusionList != null) break;
                if (element.FirstAttribute?.Name == "MassListType" && element.FirstAttribute?.Value == "TargetedMassExclusion")
                    exclusionList = element;
                else if (element.FirstAttribute?.Name == "MassListType" && element.FirstAttribute?.Value == "TargetedMassInclusion")
                    inclusionList = element;
            }

            // Inclusion is trimmed first and exclusion gets what remains. Example: with 100000
            // allowed and 80000 inclusion records kept, the exclusion list may keep 20000. A
            // missing list reports 0 kept.
            int adjustedCount = 0;

            if (inclusionList != null)
            {
                adjustedCount = AdjustMassList(inclusionList, methodData.Inclusion, reducedMassListLimit, xmlDoc, massListFilePath);
                methodData.UpdateReferenceCount(methodData.Inclusion, adjustedCount, doUpdateReferenceCount);
            }
            else
            {
                methodData.UpdateReferenceCount(methodData.Inclusion, adjustedCount, doUpdateReferenceCount);
            }

            if (exclusionList != null)
            {
                reducedMassListLimit -= adjustedCount;
                adjustedCount = AdjustMassList(exclusionList, methodData.Exclusion, reducedMassListLimit, xmlDoc, massListFilePath);
                methodData.UpdateReferenceCount(methodData.Exclusion, adjustedCount, doUpdateReferenceCount);
            }
            else
            {
                adjustedCount = 0;
                methodData.UpdateReferenceCount(methodData.Exclusion, adjustedCount, doUpdateReferenceCount);
            }
        }

        /// <summary>
        /// Returns how many records of the list remain. Under the limit nothing changes and the
        /// count is returned as is. Over it, the first referenceAllowed records in document order
        /// are kept, the rest are removed, and the whole document is saved to massListFilePath
        /// unless testing. Example: 25000 records with 20000 allowed keeps 20000 and removes 5000.
        /// </summary>
        private int AdjustMassList(XElement targetedList, string massListType, int referenceAllowed, XDocument doc, string massListFilePath)
        {
            int adjustedCount = 0;
            // A list without a MassList child counts as 0 records and is never trimmed.
            var massListRecords = targetedList?.Element("MassList")?.Elements("MassListRecord").ToList();
            if (massListRecords == null)
            {
                return adjustedCount;
            }
            var currentReferenceCount = massListRecords.Count;
            if (currentReferenceCount > referenceAllowed)
            {
                _logger?.LogWarning($"Module.Instrument - {massListType} reference = {currentReferenceCount} masses exceeds the limit. Take only {referenceAllowed} most intense masses");
                if (referenceAllowed <= 0)
                {
                    // A limit of zero or less removes every record of this list.
                    massListRecords.Remove();
                }
                else
                {
                    int adjustedMassListSize = 0;
                    foreach (var node in massListRecords)
                    {
                        adjustedMassListSize++;
                        if (adjustedMassListSize > referenceAllowed)
                        {
                            node.Remove();
                        }
                        else
                        {
                            adjustedCount++;
                        }
                    }
                }
                if (!_isTest)
                {
                    doc.Save(massListFilePath);
                }
            }
            else
            {
                adjustedCount = currentReferenceCount;
            }

            return adjustedCount;
        }
    }
}

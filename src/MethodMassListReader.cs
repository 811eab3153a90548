/*
 * Parses instrument method text into a MethodData holding the first experiment's start and end
 * times and the row counts of the targeted inclusion and exclusion mass list tables. GetMethodData
 * splits the text into sections at blank lines and stores them in a field that every lookup reads,
 * so it must run before the private helpers. Each helper takes the first section containing a
 * marker string, splits it into CRLF lines and scans them. Reference counts are never set here and
 * stay zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brimerel.Xcalibur.Service.Module.Instrument
{
    internal class MethodMassListReader : IMethodMassListReader
    {
        private readonly string _instrumentMethodString;

        #region Private Variable
        private string[] _methodSections;
        #endregion

        public MethodMassListReader(string instrumentMethodString)
        {
            _instrumentMethodString = instrumentMethodString;
        }

        /// <summary>
        /// Get method data
        /// </summary>
        /// <returns>A method data.</returns>
        public MethodData GetMethodData()
        {
            //sections are separated by a blank line (empty line)
            _methodSections = _instrumentMethodString.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);

            //read start and end time
            var methodData = GetStartEndTime();

            //Inclusion
            methodData.TemplateInclusionMasses = GetMassListCount(true);

            //Exclusion
            methodData.TemplateExclusionMasses = GetMassListCount(false);

            // IsAppend keeps its constructor value of true.
            return methodData;
        }

        /// <summary>
        /// Read start and end time
        /// </summary>
        /// <returns>A method data.</returns>
        private MethodData GetStartEndTime()
        {
            var sectionContent = GetSection(SubSectionIdentifier.Experiment1);
            var methodData = new MethodData();

            // Without an "Experiment 1" section both times stay at -1.
            if (sectionContent == null)
            {
                return methodData;
            }

            foreach (var line in sectionContent)
            {
                // Scanning stops once both times are found. A value read as negative counts as not
                // found, so the search for it continues on later lines.
                if (methodData.StartTime >= 0 && methodData.EndTime >= 0)
                {
                    break;
                }

                //time
                if (methodData.StartTime < 0)
                {
                    var startTime = GetValue(line, FieldIdentifier.StartTimeMinute);
                    if (startTime >= 0)
                    {
                        methodData.StartTime = startTime;
                    }
                }

                if (methodData.EndTime < 0)
                {
                    var endTime = GetValue(line, FieldIdentifier.EndTimeMinute);
                    if (endTime >= 0)
                    {
                        methodData.EndTime = endTime;
                    }
                }
            }

            return methodData;
        }

        private double GetValue(string line, string searchString)
        {
            if (!line.Contains(searchString))
                return -1;

            var arrData = line.Split(new string[] { " " }, StringSplitOptions.None);

            var valData = arrData[arrData.Length - 1];

            return Convert.ToDouble(valData, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Mass List Count
        /// </summary>
        /// <param name="isInclusion">true Inclusion, false Exclusion.</param>
        /// <returns>A count value.</returns>
        private int GetMassListCount(bool isInclusion)
        {
            var section = GetSection(isInclusion ?
                MethodSectionIdentifier.TargetedInclusionMassList :
                MethodSectionIdentifier.TargetedExclusionMassList);

            if (section == null)
            {
                return 0;
            }

            // If no "Mass List Table" line exists, startSearch stays 0 and counting starts at the
            // section's third line.
            int startSearch = 0;
            for (int index = 0; index < section.Length; index++)
            {
                if (section[index].Contains(SubSectionIdentifier.MassListTable))
                {
                    startSearch = index;
                    break;
                }
            }

            // Skips the marker line and the line after it, so counting starts two lines below the
            // marker.
            var searchIndex = startSearch + 1;
            searchIndex++;

            var count = 0;
            // Each line before the first "End Mass List Table" line counts as a row, blank lines
            // included. Without that marker the count runs to the end of the section. For example,
            // a marker at index 4 and the end marker at index 9 give rows 6, 7 and 8, a count of
            // 3.
            for (int index = searchIndex; index < section.Length; index++)
            {
                if (section[index].Contains(SubSectionIdentifier.EndMassListTable))
                {
                    break;
                }
                else
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Get a section
        /// </summary>
        /// <param name="sectionIdentifier">section identifier</param>
        /// <returns>A line array.</returns>
        private string[] GetSection(string sectionIdentifier)
        {
            // Takes the first section whose text contains the identifier anywhere. Returns null
            // when no section matches.
            var section = _methodSections.FirstOrDefault(x => x.Contains(sectionIdentifier));
            return !string.IsNullOrWhiteSpace(section) ? section.Split(new string[] { "\r\n" }, StringSplitOptions.None) : null;
        }
    }

    /// <summary>
    /// Substrings that pick whole sections of the method text, matched case-sensitively.
    /// </summary>
    internal sealed class MethodSectionIdentifier
    {
        public const string GlobalSettings = "Global Settings";
        public const string TargetedExclusionMassList = "TargetedExclusionMassList";
        public const string TargetedInclusionMassList = "TargetedInclusionMassList";
    }

    /// <summary>
    /// Substrings matched against single lines inside a section.
    /// </summary>
    internal sealed class SubSectionIdentifier
    {
        public const string Experiment1 = "Experiment 1";
        public const string MassListTable = "Mass List Table";
        public const string EndMassListTable = "End Mass List Table";
    }

    /// <summary>
    /// Labels that come before a numeric value at the end of a line.
    /// </summary>
    internal sealed class FieldIdentifier
    {
        public const string StartTimeMinute = "Start Time (min) =";
        public const string EndTimeMinute = "End Time (min) =";
    }
}

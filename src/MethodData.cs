/*
 * Holds an acquisition time window and counts of inclusion and exclusion masses for a template and
 * a reference, with totals computed on each read. Times start at -1 to mean not yet read, all
 * counts start at zero, and IsAppend starts true.
 */
namespace Brimerel.Xcalibur.Service.Module.Instrument
{
    public class MethodData
    {
        public MethodData()
        {
            StartTime = -1;
            EndTime = -1;
            TemplateInclusionMasses = 0;
            TemplateExclusionMasses = 0;
            ReferenceInclusionMasses = 0;
            ReferenceExclusionMasses = 0;
            IsAppend = true;
        }

        public double StartTime { get; set; }

        public double EndTime { get; set; }

        public int TemplateInclusionMasses { get; set; }

        public int TemplateExclusionMasses { get; set; }

        public int ReferenceInclusionMasses { get; set; }

        public int ReferenceExclusionMasses { get; set; }

        public int TotalTemplateMasses => TemplateInclusionMasses + TemplateExclusionMasses;

        public int TotalReferenceMasses => ReferenceInclusionMasses + ReferenceExclusionMasses;

        /// <summary>
        /// For example, 3 and 2 template masses plus 1 and 0 reference masses give 5 + 1 = 6.
        /// </summary>
        public int GrandTotalMasses => TotalTemplateMasses + TotalReferenceMasses;

        public bool IsAppend { get; set; }

        public string Exclusion => "exclusion";
        public string Inclusion => "inclusion";

        /// <summary>
        /// Does nothing when doUpdateReferenceCount is false. Otherwise only an exact,
        /// case-sensitive match to "exclusion" sets the exclusion count, and any other string, null
        /// included, sets the inclusion count.
        /// </summary>
        public void UpdateReferenceCount(string massListType, int count, bool doUpdateReferenceCount)
        {
            if (!doUpdateReferenceCount)
            {
                return;
            }

            if (massListType == Exclusion)
            {
                ReferenceExclusionMasses = count;
            }
            else
            {
                ReferenceInclusionMasses = count;
            }
        }
    }
}

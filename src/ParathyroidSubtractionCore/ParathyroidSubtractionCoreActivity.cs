using NovelImageObjectNS;

namespace NovelGeneralActivity
{
    /// <summary>
    /// The module's activity: the host hands in the thyroid (1st) and parathyroid (2nd) studies, and
    /// Core stores the subtraction result.
    /// </summary>
    public class ParathyroidSubtractionCoreActivity : NovelProtocolInterface.INovelActivity
    {
        public NovelInstance Instance1st { get; set; }
        public NovelInstance Instance2nd { get; set; }
        public NovelInstance StudyParathyroidSub { get; set; }
    }
}

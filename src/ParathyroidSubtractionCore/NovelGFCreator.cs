namespace ParathyroidSubtractionCore
{
    /// <summary>
    /// The module's factory that the host gets from DllMain: it creates the activity and its display
    /// widget by name.
    /// </summary>
    public class NovelGFCreator : NovelGeneralCreatorNS.INovelGeneralCreator
    {
        public object CreateObject(string strName)
        {
            switch (strName)
            {
                case "ParathyroidSubtractionCoreActivity":
                    return new NovelGeneralActivity.ParathyroidSubtractionCoreActivity();
                case "Core":
                    return new Core();
                default:
                    return null;
            }
        }
    }
}

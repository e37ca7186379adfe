/*
 * Hands out the subtraction core's creator through the generic creator interface.
 */
namespace NovelGeneralFactoryNS
{
    public class DllMain
    {
        public NovelGeneralCreatorNS.INovelGeneralCreator CreateGFCreator()
        {
            // Each call makes a new instance.
            ParathyroidSubtractionCore.NovelGFCreator pInstance = new ParathyroidSubtractionCore.NovelGFCreator();
            return pInstance;
        }
    }
}

// Stand-in for the imaging host's object factory and creator interface: only the members this
// module calls.
using NovelImageControllerNS;
using NovelImageWindowNS;

namespace NovelGeneralCreatorNS
{
    public interface INovelGeneralCreator
    {
        object CreateObject(string strName);
    }
}

namespace NovelGeneralFactoryNS
{
    public class NovelGeneralFactory
    {
        private static readonly NovelGeneralFactory m_pInstance = new NovelGeneralFactory();

        public static NovelGeneralFactory Instance()
        {
            return m_pInstance;
        }

        public object CreateObject(string strName)
        {
            switch (strName)
            {
                case "NovelImageWindow":
                    return new NovelImageWindow();
                case "NovelImageController":
                    return new NovelImageController();
                default:
                    return null;
            }
        }
    }
}

// Stand-in for the imaging host's image controller: it holds the instance a window shows and that
// window's own image object with its regions.
using NovelAnnoModule;
using NovelImageInterface;
using NovelImageObjectNS;

namespace NovelImageControllerNS
{
    public class NovelImageController : INovelGeneralDrawingController
    {
        public NovelImageController()
        {
            AnnoController = new NovelAnnoController(this);
        }

        public eMOUSETOOLTYPE LButtonTool { get; set; }
        public NovelAnnoController AnnoController { get; private set; }

        public void SetDrawingObject(object drawingObject)
        {
            m_drawingObject = drawingObject;
            NovelInstance inst = drawingObject as NovelInstance;
            m_currentImage = inst != null ? new NovelImageObject(inst) : null;
        }

        public object GetDrawingObject()
        {
            return m_drawingObject;
        }

        public NovelImageObject GetCurrentImage()
        {
            return m_currentImage;
        }

        /// <summary>
        /// The stand-in window always fits the whole image into its size, so there is no view to reset.
        /// </summary>
        public void FitView()
        {
        }

        object m_drawingObject = null;
        NovelImageObject m_currentImage = null;
    }
}

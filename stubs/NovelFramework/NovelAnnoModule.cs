// Stand-in for the imaging host's annotation module: regions (closed polygons in image pixel
// coordinates), the container an image keeps them in, and the controller that adds them.
using NovelImageControllerNS;
using NovelImageObjectNS;
using System.Collections.Generic;
using System.Windows;

namespace NovelAnnoModule
{
    public enum eAnnoType
    {
        NAT_POLYGON,
        NAT_LENGTHUNEDITABLE
    }

    public interface INovelAnnoControllerEvent
    {
        void OnFreshEdit();
        void OnNewEdit(Point ptVP);
        void OnFinishTextEdit(ref string strEditText);
        void OnLBntDbClk(NovelAnnoObject annoObject, Point pt);
        void OnAnnoCompleted(NovelAnnoObject anno);
        void OnAnnoUpdated(NovelAnnoObject anno);
    }

    public class NovelAnnoObject
    {
        public NovelAnnoObject(eAnnoType eType, IEnumerable<Point> points)
        {
            AnnoType = eType;
            AnnoCtrlPoints = new List<Point>(points);
        }

        public eAnnoType AnnoType { get; private set; }
        public List<Point> AnnoCtrlPoints { get; private set; }
        public int AnnoCtrlPointCount
        {
            get { return AnnoCtrlPoints.Count; }
        }

        /// <summary>
        /// Even-odd test: a point is inside when a ray from it crosses the polygon's edges an odd number
        /// of times.
        /// </summary>
        public bool PtInAnno(Point pt)
        {
            bool bInside = false;
            for (int i = 0, j = AnnoCtrlPoints.Count - 1; i < AnnoCtrlPoints.Count; j = i++)
            {
                Point a = AnnoCtrlPoints[i];
                Point b = AnnoCtrlPoints[j];
                if ((a.Y > pt.Y) != (b.Y > pt.Y) && pt.X < (b.X - a.X) * (pt.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    bInside = !bInside;
                }
            }
            return bInside;
        }
    }

    public class NovelAnnoContainer
    {
        public List<NovelAnnoObject> AnnoObjects { get; } = new List<NovelAnnoObject>();
    }

    public class NovelAnnoController
    {
        public NovelAnnoController(NovelImageController imageController)
        {
            m_imageController = imageController;
        }

        public INovelAnnoControllerEvent AnnoControllerEvent { get; set; }

        /// <summary>
        /// Adds a region to the controller's current image; null when it shows no image.
        /// </summary>
        public NovelAnnoObject AddAnnoObject(eAnnoType eType, Point[] points)
        {
            NovelImageObject image = m_imageController.GetCurrentImage();
            if (image == null)
            {
                return null;
            }
            NovelAnnoObject anno = new NovelAnnoObject(eType, points);
            image.AnnoContainer.AnnoObjects.Add(anno);
            return anno;
        }

        NovelImageController m_imageController;
    }
}

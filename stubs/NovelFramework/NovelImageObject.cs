// Stand-in for the imaging host's image objects: a NovelInstance holds one frame of pixels, and a
// NovelImageObject is a window's view of it with the regions drawn there.
using NovelAnnoModule;
using NovelImageControllerNS;
using NovelImageInterface;
using System;
using System.Runtime.InteropServices;

namespace NovelImageObjectNS
{
    public class NovelInstance
    {
        /// <summary>
        /// The name only labels the instance in the host; the stand-in keeps none.
        /// </summary>
        public NovelInstance(string strName)
        {
        }

        public void Copy(NovelInstance source)
        {
            m_pixels = source.m_pixels?.Clone() as Array;
            m_nColumn = source.m_nColumn;
            m_nRow = source.m_nRow;
        }

        public void SetImageSize(int nColumn, int nRow)
        {
            m_nColumn = nColumn;
            m_nRow = nRow;
        }

        public bool IsSigned()
        {
            return m_pixels is sbyte[] || m_pixels is short[];
        }

        public int GetBitsAllocated()
        {
            return m_pixels == null ? 0 : 8 * Marshal.SizeOf(m_pixels.GetType().GetElementType());
        }

        /// <summary>
        /// The stand-in keeps no packed pixels, so every allocated bit is stored.
        /// </summary>
        public int GetBitsStored()
        {
            return GetBitsAllocated();
        }

        public T[] GetPixelData<T>()
        {
            return m_pixels as T[];
        }

        public void SetPixelData<T>(T[] pixels)
        {
            m_pixels = pixels;
        }

        /// <summary>
        /// The image object that the controller shows of this instance, or null when it shows another.
        /// </summary>
        public NovelImageObject GetCurrentImage(INovelGeneralDrawingController controller)
        {
            NovelImageController imageController = controller as NovelImageController;
            return imageController?.GetDrawingObject() == this ? imageController.GetCurrentImage() : null;
        }

        internal Array m_pixels = null;
        internal int m_nColumn = 0;
        internal int m_nRow = 0;
    }

    public class NovelImageObject
    {
        public NovelImageObject(NovelInstance instance)
        {
            m_instance = instance;
            AnnoContainer = new NovelAnnoContainer();
        }

        public NovelAnnoContainer AnnoContainer { get; private set; }

        public void GetImageSize(ref int nColumn, ref int nRow)
        {
            nColumn = m_instance.m_nColumn;
            nRow = m_instance.m_nRow;
        }

        NovelInstance m_instance;
    }
}

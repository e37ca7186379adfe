// Stand-in for the imaging host's renderer: a plain window that shows its controller's instance as a
// grey image scaled from its minimum to its maximum count, with the current image's regions as closed
// polygons. While the controller's left-button tool is MTT_ANNOINPUT, left clicks add points and a
// right click ends the region.
using NovelAnnoModule;
using NovelImageControllerNS;
using NovelImageInterface;
using NovelImageObjectNS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NovelImageWindowNS
{
    public class NovelImageWindow : UserControl, INovelGeneralDrawingWnd
    {
        public NovelImageWindow()
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            ClipToBounds = true;
        }

        public void SetDrawingController(INovelGeneralDrawingController controller, bool bRedraw)
        {
            m_controller = controller as NovelImageController;
            if (bRedraw)
            {
                InvalidateDrawingWnd();
            }
        }

        public void MoveDrawingWnd(double x, double y, double width, double height)
        {
            // A panel that is not laid out yet reports a zero size: the window then fills its panel
            // rather than staying hidden.
            bool bSized = width > 0 && height > 0;
            Margin = new Thickness(x, y, 0, 0);
            Width = bSized ? width : double.NaN;
            Height = bSized ? height : double.NaN;
        }

        public void InvalidateDrawingWnd()
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The black background also makes the whole window take mouse clicks.
            dc.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
            NovelInstance inst = m_controller?.GetDrawingObject() as NovelInstance;
            NovelImageObject image = m_controller?.GetCurrentImage();
            if (inst?.m_pixels == null || image == null)
            {
                return;
            }
            Matrix toWnd = getImageToWindow(inst);
            dc.PushTransform(new MatrixTransform(toWnd));
            dc.DrawImage(createGreyImage(inst), new Rect(0, 0, inst.m_nColumn, inst.m_nRow));
            foreach (NovelAnnoObject anno in image.AnnoContainer.AnnoObjects)
            {
                Brush brush = anno.AnnoType == eAnnoType.NAT_LENGTHUNEDITABLE ? Brushes.Cyan : Brushes.Yellow;
                drawPolygon(dc, new Pen(brush, 1.5 / toWnd.M11), anno.AnnoCtrlPoints);
            }
            foreach (Point pt in m_listInputPoints)
            {
                dc.DrawEllipse(Brushes.Red, null, pt, 2 / toWnd.M11, 2 / toWnd.M11);
            }
            dc.Pop();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            NovelInstance inst = m_controller?.GetDrawingObject() as NovelInstance;
            if (inst == null || m_controller.LButtonTool != eMOUSETOOLTYPE.MTT_ANNOINPUT)
            {
                return;
            }
            Matrix toImage = getImageToWindow(inst);
            toImage.Invert();
            m_listInputPoints.Add(toImage.Transform(e.GetPosition(this)));
            InvalidateVisual();
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            // It takes three points to enclose a region; fewer are dropped.
            if (m_listInputPoints.Count >= 3)
            {
                NovelAnnoController annoController = m_controller.AnnoController;
                NovelAnnoObject anno = annoController.AddAnnoObject(eAnnoType.NAT_POLYGON, m_listInputPoints.ToArray());
                if (anno != null)
                {
                    annoController.AnnoControllerEvent?.OnAnnoCompleted(anno);
                }
            }
            m_listInputPoints.Clear();
            InvalidateVisual();
        }

        /// <summary>
        /// Fits the whole image into the window, centred, keeping its aspect.
        /// </summary>
        private Matrix getImageToWindow(NovelInstance inst)
        {
            double scale = Math.Min(ActualWidth / inst.m_nColumn, ActualHeight / inst.m_nRow);
            return new Matrix(scale, 0, 0, scale, (ActualWidth - scale * inst.m_nColumn) / 2, (ActualHeight - scale * inst.m_nRow) / 2);
        }

        private static BitmapSource createGreyImage(NovelInstance inst)
        {
            double[] values = new double[inst.m_pixels.Length];
            for (int i = 0; i < values.Length; ++i)
            {
                values[i] = Convert.ToDouble(inst.m_pixels.GetValue(i));
            }
            double min = values.Min();
            double max = values.Max();
            double range = max > min ? max - min : 1;
            byte[] grey = values.Select(v => (byte)(255 * (v - min) / range)).ToArray();
            return BitmapSource.Create(inst.m_nColumn, inst.m_nRow, 96, 96, PixelFormats.Gray8, null, grey, inst.m_nColumn);
        }

        private static void drawPolygon(DrawingContext dc, Pen pen, List<Point> points)
        {
            if (points.Count < 2)
            {
                return;
            }
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(points[0], false, true);
                ctx.PolyLineTo(points.Skip(1).ToList(), true, false);
            }
            dc.DrawGeometry(null, pen, geometry);
        }

        NovelImageController m_controller = null;
        List<Point> m_listInputPoints = new List<Point>();
    }
}

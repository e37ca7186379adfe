/*
 * Builds a two-image display where a smoothed copy of the first image is scaled against the second
 * and subtracted from it to produce a third image. The constructor places five drawing windows and
 * controllers in a fixed panel order, and every handler then reaches them by index: 0 and 1
 * preview the two source images, 2 shows the filterable copy of the first, 3 shows the second, and
 * 4 shows the subtraction result. UpdatePanel("Update_Image") must run first, because it fills the
 * pixel caches and sets the pixel type. The smoothing, undo and subtraction handlers read those
 * caches and dispatch on that pixel type. Regions of interest drawn on panel 2 are mirrored onto
 * panel 3, and when both panels hold one they set the intensity ratio used by the subtraction.
 */
using NovelAnnoModule;
using NovelGeneralActivity;
using NovelGeneralFactoryNS;
using NovelImageControllerNS;
using NovelImageInterface;
using NovelImageObjectNS;
using NovelProtocolInterface;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Point = System.Windows.Point;
using Size = OpenCvSharp.Size;

namespace ParathyroidSubtractionCore
{
    /// <summary>
    /// Core.xaml 的交互逻辑
    /// </summary>
    public partial class Core : UserControl, INovelActivityDisplayWidget, INovelAnnoControllerEvent
    {
        /// <summary>
        /// Dispatcher.BeginInvoke takes a Delegate, so the visibility lambdas in Show need a
        /// concrete delegate type to convert to, and this parameterless one serves that purpose.
        /// </summary>
        private delegate void ShowDelegate();
        /// <summary>
        /// Builds one window and controller pair for each panel. The lists are appended in panel
        /// order, so list index i pairs with panel i for every later handler.
        /// </summary>
        public Core()
        {
            InitializeComponent();
            // Bindings in the markup that have no source of their own resolve against this
            // control, including its public properties such as ParaSunCof, SigmaX and SigmaY.
            DataContext = this;
            // The order of this array defines the index meaning used everywhere else.
            // onSizeChanged and the tab handlers rebuild the same array in the same order.
            Panel[] targetPanels = new Panel[] { ImagePreviewPanel0 , ImagePreviewPanel1, ParaSubPanel0, ParaSubPanel1, ParaSubPanel2 };
            for (int i = 0; i < targetPanels.Length; ++i)
            {
                // The factory result is checked with a type test. If either object does not
                // implement the expected interface, that panel gets no window at all.
                if (!(NovelGeneralFactory.Instance().CreateObject("NovelImageWindow") is INovelGeneralDrawingWnd drawWnd))
                    continue;
                if (!(NovelGeneralFactory.Instance().CreateObject("NovelImageController") is INovelGeneralDrawingController drawController))
                    continue;
                m_listDrawWnd.Add(drawWnd);
                m_listDrawingController.Add(drawController);
                drawWnd.SetDrawingController(drawController, true);
                UserControl drawUI = drawWnd as UserControl;
                targetPanels[i].Children.Add(drawUI);
                // Before the first layout pass RenderSize is usually zero, so this initial
                // placement can be empty. onSizeChanged resizes each window once real sizes are
                // known.
                drawWnd.MoveDrawingWnd(0, 0, targetPanels[i].RenderSize.Width, targetPanels[i].RenderSize.Height);
            }

            // The subtraction tab stays disabled until onScanOptionChanged sees the scan option
            // that enables it.
            ParathyroidSubTab.IsEnabled = false;
        }

        #region NovelProtocolInterface.INovelActivityDisplayWidget
        public NovelProtocolInterface.INovelActivity Activity { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Sets visibility on the UI thread. Hidden keeps the control's layout space, unlike
        /// Collapsed.
        /// </summary>
        public void Show(bool bShow)
        {
            if (Thread.CurrentThread != this.Dispatcher.Thread)//due to the UI thread
            {
                if (bShow)
                {
                    // BeginInvoke queues the change and returns at once. When called off the UI
                    // thread, the visibility therefore changes after Show has returned.
                    this.Dispatcher.BeginInvoke(new ShowDelegate(() => { Visibility = Visibility.Visible; }));
                }
                else
                {
                    this.Dispatcher.BeginInvoke(new ShowDelegate(() => { Visibility = Visibility.Hidden; }));
                }
            }
            else
            {
                if (bShow)
                {
                    Visibility = Visibility.Visible;
                }
                else
                {
                    Visibility = Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// Acts on the command string. "Update_Image" reloads both images and resets every cache.
        /// "EnableROI" and "DisableROI" switch ROI drawing on panel 2. "CancelDrawing" removes the
        /// newest ROI from panels 2 and 3. Any other value, including the empty default, does
        /// nothing.
        /// </summary>
        public void UpdatePanel(string updateContent = "")
        { 
            switch(updateContent)
            {
                case "Update_Image":
                    {
                        ParathyroidSubtractionCoreActivity activity = this.Activity as ParathyroidSubtractionCoreActivity;
                        if (activity != null && activity.Instance1st != null && activity.Instance2nd != null)
                        {
                            // Panels 0 and 1 preview the two source instances, and panel 3 shows
                            // the second source instance itself. Only panel 2 gets a private copy,
                            // because smoothing writes pixels into whatever panel 2 displays.
                            m_listDrawingController[0].SetDrawingObject(activity.Instance1st);
                            m_listDrawingController[1].SetDrawingObject(activity.Instance2nd);
                            m_listDrawingController[3].SetDrawingObject(activity.Instance2nd);

                            NovelInstance instThyroid = new NovelInstance("1st");
                            NovelInstance instParathyroid = new NovelInstance("2nd");
                            // The first subtraction panel and the pixel caches are taken from
                            // copies so filtering does not alter the activity's source instances.
                            // The pixel type is read from the first image only, and the second is
                            // assumed to match.
                            instThyroid.Copy(activity.Instance1st);
                            instParathyroid.Copy(activity.Instance2nd);
                            m_listDrawingController[2].SetDrawingObject(instThyroid);

                            // Each branch stores the pixel type and fills the caches with arrays
                            // of the matching element type. m_listCachedImage4Thyroid becomes a
                            // one-entry list holding the unfiltered first image, which forms the
                            // bottom of the smoothing undo stack. Loading again replaces that list
                            // and discards any earlier smoothing history.
                            if (activity.Instance1st.IsSigned())
                            {
                                if (8 == activity.Instance1st.GetBitsStored() && 8 == activity.Instance1st.GetBitsAllocated())
                                {
                                    m_ePixelType = NMPixelType.signed_single_byte;
                                    List<sbyte[]> listSByte = new List<sbyte[]>();
                                    listSByte.Add(instThyroid.GetPixelData<sbyte>());
                                    m_listCachedImage4Thyroid = listSByte;
                                    m_cachedImage4ParaThyroid = instParathyroid.GetPixelData<sbyte>();
                                }
                                else if (16 == activity.Instance1st.GetBitsStored() && 16 == activity.Instance1st.GetBitsAllocated())
                                {
                                    m_ePixelType = NMPixelType.signed_double_byte;
                                    List<Int16[]> listInt16 = new List<Int16[]>();
                                    listInt16.Add(instThyroid.GetPixelData<Int16>());
                                    m_listCachedImage4Thyroid = listInt16;
                                    m_cachedImage4ParaThyroid = instParathyroid.GetPixelData<Int16>();
                                }
                                else
                                {
                                    throw new NotImplementedException("Currently supported BitsAllocated&stored: 8&8 16&16");
                                }
                            }
                            else
                            {
                                if (8 == activity.Instance1st.GetBitsStored() && 8 == activity.Instance1st.GetBitsAllocated())
                                {
                                    m_ePixelType = NMPixelType.unsigned_single_byte;
                                    List<byte[]> listByte = new List<byte[]>();
                                    listByte.Add(instThyroid.GetPixelData<byte>());
                                    m_listCachedImage4Thyroid = listByte;
                                    m_cachedImage4ParaThyroid = instParathyroid.GetPixelData<byte>();
                                }
                                else if (16 == activity.Instance1st.GetBitsStored() && 16 == activity.Instance1st.GetBitsAllocated())
                                {
                                    m_ePixelType = NMPixelType.unsigned_double_byte;
                                    List<UInt16[]> listUInt16 = new List<UInt16[]>();
                                    listUInt16.Add(instThyroid.GetPixelData<UInt16>());
                                    m_listCachedImage4Thyroid = listUInt16;
                                    m_cachedImage4ParaThyroid = instParathyroid.GetPixelData<UInt16>();
                                }
                                else
                                {
                                    throw new NotImplementedException("Currently supported BitsAllocated&stored: 8&8 16&16");
                                }
                            }
                            // Panel 4 is not repainted here because its result only exists after
                            // onExecuteSubtraction.
                            m_listDrawWnd[0].InvalidateDrawingWnd();
                            m_listDrawWnd[1].InvalidateDrawingWnd();
                            m_listDrawWnd[2].InvalidateDrawingWnd();
                            m_listDrawWnd[3].InvalidateDrawingWnd();
                        }
                        return;
                    }
                case "EnableROI":
                    // With the left button set to annotation input and this control registered as
                    // the event sink, a finished ROI on panel 2 arrives in OnAnnoCompleted, which
                    // copies it onto panel 3.
                    m_listDrawingController[2].LButtonTool = eMOUSETOOLTYPE.MTT_ANNOINPUT;
                    NovelImageController imgCtrlForSubOriginal = m_listDrawingController[2] as NovelImageController;
                    imgCtrlForSubOriginal.AnnoController.AnnoControllerEvent = this;
                    return;
                case "DisableROI":
                    // Clearing the sink as well as the tool stops ROIs from being mirrored onto
                    // panel 3.
                    m_listDrawingController[2].LButtonTool = eMOUSETOOLTYPE.MTT_NONE;
                    NovelImageController imgCtrlForSubOriginalDS = m_listDrawingController[2] as NovelImageController;
                    imgCtrlForSubOriginalDS.AnnoController.AnnoControllerEvent = null;
                    return;
                case "CancelDrawing":
                    {
                        // Indices 2 and 3 are the two panels that take ROIs. Removing the newest
                        // annotation on each undoes one mirrored ROI pair, and a panel with no
                        // annotations is skipped.
                        for (int i = 2; i < 4; ++i)
                        {
                            NovelImageController imgController = m_listDrawingController[i] as NovelImageController;
                            NovelImageObject image = imgController?.GetCurrentImage();
                            if (image != null && image.AnnoContainer.AnnoObjects.Count > 0)
                            {
                                image.AnnoContainer.AnnoObjects.RemoveAt(image.AnnoContainer.AnnoObjects.Count - 1);
                                m_listDrawWnd[i].InvalidateDrawingWnd();
                            }
                        }
                        return;
                    }
                default:
                    return;
            }
        }

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Refits every created window to its panel whenever this control is resized. This makes up
        /// for the zero RenderSize seen in the constructor.
        /// </summary>
        private void onSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Panel[] objsInPanel = new Panel[] { ImagePreviewPanel0, ImagePreviewPanel1, ParaSubPanel0, ParaSubPanel1, ParaSubPanel2 };
            for (int i = 0; i < m_listDrawWnd.Count; ++i)
            {
                INovelGeneralDrawingWnd drawWnd = m_listDrawWnd[i];
                if (drawWnd != null)
                {
                    drawWnd.MoveDrawingWnd(0, 0, objsInPanel[i].RenderSize.Width, objsInPanel[i].RenderSize.Height);
                }
            }
        }

        private void onTabItemLoaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void onTabItemSizeChanged(object sender, SizeChangedEventArgs e)
        {
            TabItem item = PreviewOrSub.SelectedItem as TabItem;
            // With the preview tab selected every window from index 0 is refitted; otherwise only
            // the subtraction windows from index 2 are. The header text must match the tab's label
            // exactly.
            int start = ("预览" == item.Header.ToString()) ? 0 : 2;
            Panel[] objsInPanel = new Panel[] { ImagePreviewPanel0, ImagePreviewPanel1, ParaSubPanel0, ParaSubPanel1, ParaSubPanel2 };
            for (int i = start; i < m_listDrawWnd.Count; ++i)
            {
                INovelGeneralDrawingWnd drawWnd = m_listDrawWnd[i];
                if (drawWnd != null)
                {
                    drawWnd.MoveDrawingWnd(0, 0, objsInPanel[i].RenderSize.Width, objsInPanel[i].RenderSize.Height);
                }
            }
        }

        /// <summary>
        /// Uses the same refit rule as onTabItemSizeChanged, so windows on a newly shown tab pick
        /// up their panel size right away.
        /// </summary>
        private void onTabItemSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabItem item = PreviewOrSub.SelectedItem as TabItem;
            int start = ("预览" == item.Header.ToString()) ? 0 : 2;
            Panel[] objsInPanel = new Panel[] { ImagePreviewPanel0, ImagePreviewPanel1, ParaSubPanel0, ParaSubPanel1, ParaSubPanel2 };
            for (int i = start; i < m_listDrawWnd.Count; ++i)
            {
                INovelGeneralDrawingWnd drawWnd = m_listDrawWnd[i];
                if (drawWnd != null)
                {
                    drawWnd.MoveDrawingWnd(0, 0, objsInPanel[i].RenderSize.Width, objsInPanel[i].RenderSize.Height);
                }
            }
        }

        private void onScanOptionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            ComboBoxItem item = cb?.SelectedItem as ComboBoxItem;
            string option = item?.Content?.ToString();
            // One scan option enables the subtraction tab and the other disables it. Any other
            // label leaves the tab as it was.
            if (option == "双核素扫描")
            {
                ParathyroidSubTab.IsEnabled = true;
            }
            else if (option == "双时相扫描")
            {
                ParathyroidSubTab.IsEnabled = false;
            }
        }
        private void onImageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            ComboBoxItem item = cb?.SelectedItem as ComboBoxItem;
            string option = item?.Content?.ToString();
            // The stored value is a controller index rather than a flag: 2 selects the copy of the
            // first image, and 4 selects the subtraction result. onExecuteSmoothing and
            // onCancelSmoothing use it both to choose a cache and to choose the panel to update.
            if (option == "甲状腺图像滤波")
            {
                m_nSmoothingTarget = 2;
            }
            else if (option == "减影图像滤波")
            {
                m_nSmoothingTarget = 4;
            }
        }
        private void onAlgorithmSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            ComboBoxItem item = cb?.SelectedItem as ComboBoxItem;
            string option = item?.Content?.ToString();
            // The sigma inputs are shown only for the Gaussian filter, the one algorithm that
            // reads m_dSigmaX and m_dSigmaY.
            if (option == "均值滤波")
            {
                m_eSmoothingAlgorithm = NMSmoothingAlgorithm.mean;
                Sigma4Gaussian.Visibility = Visibility.Hidden;
            }
            else if (option == "中值滤波")
            {
                m_eSmoothingAlgorithm = NMSmoothingAlgorithm.median;
                Sigma4Gaussian.Visibility = Visibility.Hidden;
            }
            else if (option == "高斯滤波")
            {
                m_eSmoothingAlgorithm = NMSmoothingAlgorithm.gaussian;
                Sigma4Gaussian.Visibility = Visibility.Visible;
            }
        }
        private void onSmoothingParaChanged(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            string option = rb?.Content?.ToString();
            // Sets the square kernel side length. For example, the 5-point label gives a 5×5
            // window.
            if (option == "3点平滑")
            {
                m_nSmoothingPara = 3;
            }
            else if (option == "5点平滑")
            {
                m_nSmoothingPara = 5;
            }
            else if (option == "7点平滑")
            {
                m_nSmoothingPara = 7;
            }
        }

        /// <summary>
        /// Filters the newest cached array of the chosen target and pushes the result onto that
        /// cache. It then writes the result into the target panel's instance and repaints it. A
        /// null or empty cache, such as the subtraction cache before any subtraction has run, makes
        /// this return without doing anything.
        /// </summary>
        private void doSmoothing<T>(ref object listIn, double minVal, double maxVal, MatType ePixelType4CV) where T : unmanaged 
        {
            List<T[]> listT = listIn as List<T[]>;
            if (listT == null || listT.Count == 0)
                return;
            // Always filtering the newest entry makes repeated runs stack. Two 3-point mean runs
            // equal a 3×3 blur applied to the output of the previous 3×3 blur.
            T[] pixels = listT[listT.Count - 1];
            if (pixels == null)
                return;
            T[] pResult;
            NovelInstance inst = m_listDrawingController[2]?.GetDrawingObject() as NovelInstance;
            int nColumn = 0;
            int nRow = 0;
            // The dimensions are read from panel 2's current image whatever the target is. If no
            // image is present they stay 0.
            inst?.GetCurrentImage(m_listDrawingController[2])?.GetImageSize(ref nColumn, ref nRow);

            // The Mat wraps the existing array with rows = nRow and cols = nColumn. A step of 0
            // lets OpenCV compute the row stride from the column count and element size.
            Mat matSource = Mat.FromPixelData(nRow, nColumn, ePixelType4CV, pixels, 0);
            Mat matTarget = new Mat();
            switch(m_eSmoothingAlgorithm)
            {
                case NMSmoothingAlgorithm.mean:
                    Cv2.Blur(matSource, matTarget, new Size(m_nSmoothingPara, m_nSmoothingPara), default, BorderTypes.Default);
                    break;
                case NMSmoothingAlgorithm.median:
                    //cv算法中值滤波支持 3 or 5
                    Cv2.MedianBlur(matSource, matTarget, m_nSmoothingPara < 5 ? m_nSmoothingPara : 5);
                    break;
                case NMSmoothingAlgorithm.gaussian:
                    // In OpenCV a sigma of 0 is derived from the kernel size, and a zero sigmaY
                    // takes the value of sigmaX. The default 0.0 values therefore give a
                    // kernel-sized Gaussian.
                    Cv2.GaussianBlur(matSource, matTarget, new Size(m_nSmoothingPara, m_nSmoothingPara), m_dSigmaX, m_dSigmaY, BorderTypes.Default);
                    break;
            }
            // The result is copied out into a managed array before both Mats are disposed, so
            // pResult stays valid after the Dispose calls.
            bool convertSucceed = matTarget.GetArray(out pResult);
            matSource.Dispose();
            matTarget.Dispose();
            if(convertSucceed)
            {
                // Each successful result is pushed onto the cache, forming an undo stack. The
                // first entry is the unfiltered image and stays; past the bound the oldest
                // smoothed entry goes.
                listT.Add(pResult);
                while (listT.Count > ParaSubConstants.MAX_NUM_OF_CACHES_4_SMOOTHING)
                {
                    listT.RemoveAt(1);
                }
                // Writes into the instance currently shown by the target controller: the panel 2
                // copy, or the result instance that doParaSubtraction installed on panel 4.
                NovelInstance inst4Target = m_listDrawingController[m_nSmoothingTarget]?.GetDrawingObject() as NovelInstance;
                inst4Target.SetPixelData(pResult);
                (m_listDrawingController[m_nSmoothingTarget] as NovelImageController).FitView();
                m_listDrawWnd[m_nSmoothingTarget].InvalidateDrawingWnd();
            }
            else
            {
                MessageBox.Show("cv smoothing function failed");
            }
        }
        /// <summary>
        /// Picks the cache for the current target and dispatches on pixel type. Before
        /// "Update_Image" the type is unknown, no case matches, and nothing happens.
        /// </summary>
        private void onExecuteSmoothing(object sender, RoutedEventArgs e)
        {
            object listIn = null;
            if(2 == m_nSmoothingTarget)
            {
                listIn = m_listCachedImage4Thyroid;
            }
            else if(4 == m_nSmoothingTarget)
            {
                listIn = m_listCachedImage4Sub;
            }


            switch (m_ePixelType)
            {
                case NMPixelType.signed_single_byte:
                    doSmoothing<sbyte>(ref listIn, SByte.MinValue, SByte.MaxValue, MatType.CV_8SC1);
                    break;
                case NMPixelType.unsigned_single_byte:
                    doSmoothing<byte>(ref listIn, 0, Byte.MaxValue, MatType.CV_8UC1);
                    break;
                case NMPixelType.signed_double_byte:
                    doSmoothing<Int16>(ref listIn, Int16.MinValue, Int16.MaxValue, MatType.CV_16SC1);
                    break;
                case NMPixelType.unsigned_double_byte:
                    doSmoothing<UInt16>(ref listIn, UInt16.MinValue, UInt16.MaxValue, MatType.CV_16UC1);
                    break;
            }
        }
        /// <summary>
        /// Pops the newest smoothed array and shows the one below it. The Count &gt; 1 check keeps
        /// the bottom entry, so undo stops at the unfiltered image or at the raw subtraction
        /// result.
        /// </summary>
        private void doCancelSmoothing<T>(ref object listIn) {
            List<T[]> listT = listIn as List<T[]>;
            if (listT != null && listT.Count > 1)
            {
                listT.RemoveAt(listT.Count - 1);
                NovelInstance inst4Target = m_listDrawingController[m_nSmoothingTarget]?.GetDrawingObject() as NovelInstance;
                inst4Target.SetPixelData(listT[listT.Count - 1]);
                (m_listDrawingController[m_nSmoothingTarget] as NovelImageController).FitView();
                m_listDrawWnd[m_nSmoothingTarget].InvalidateDrawingWnd();
            }
        }
        /// <summary>
        /// Mirrors onExecuteSmoothing's selection so that an undo always acts on the same cache
        /// that the last smoothing run pushed to.
        /// </summary>
        private void onCancelSmoothing(object sender, RoutedEventArgs e)
        {
            object listIn = null;
            if (2 == m_nSmoothingTarget)
            {
                listIn = m_listCachedImage4Thyroid;
            }
            else if (4 == m_nSmoothingTarget)
            {
                listIn = m_listCachedImage4Sub;
            }

            switch (m_ePixelType)
            {
                case NMPixelType.signed_single_byte:
                    doCancelSmoothing<sbyte>(ref listIn);
                    break;
                case NMPixelType.unsigned_single_byte:
                    doCancelSmoothing<byte>(ref listIn);
                    break;
                case NMPixelType.signed_double_byte:
                    doCancelSmoothing<Int16>(ref listIn);
                    break;
                case NMPixelType.unsigned_double_byte:
                    doCancelSmoothing<UInt16>(ref listIn);
                    break;
            }
        }

        /// <summary>
        /// Computes the result = second × ratio × coefficient − first. The ratio matches the two
        /// images' intensities, using their whole-image sums or their mean values inside the ROIs.
        /// The result is clamped to the type range and to non-negative values, stored as a new
        /// instance on the activity, and shown on panel 4.
        /// </summary>
        private void doParaSubtraction<T>(ref NovelAnnoObject roi4T, ref NovelAnnoObject roi4P, double minVal, double maxVal  ) {
            NovelInstance inst = m_listDrawingController[3]?.GetDrawingObject() as NovelInstance;
            List<T[]> listResult = new List<T[]>();
            List<T[]> listThyroid = m_listCachedImage4Thyroid as List<T[]>;
            T[] pixelP = m_cachedImage4ParaThyroid as T[];
            // Returns if the images are not loaded yet or if the caches hold a different element
            // type than T.
            if (inst == null || listThyroid == null || listThyroid.Count == 0 || pixelP == null)
                return;
            //focus zoom
            double ratio = 1.0;

            //result
            NovelInstance instResult = new NovelInstance("ParaSub");
            // The result instance starts as a copy of panel 3's instance, so it takes that image's
            // header before its pixels are replaced below.
            instResult.Copy(inst);
            ParathyroidSubtractionCoreActivity activity = this.Activity as ParathyroidSubtractionCoreActivity;

            int nColumn = 0;
            int nRow = 0;
            inst.GetCurrentImage(m_listDrawingController[3])?.GetImageSize(ref nColumn, ref nRow);

            // The newest entry is used, so any smoothing applied to the first image on panel 2
            // carries into the subtraction.
            T[] pixelTh = listThyroid[listThyroid.Count - 1];
            T[] pResult = new T[pixelTh.Length];

            if (roi4T == null || roi4P == null)
            {
                //global zoom
                double fSumTh = 0;
                double fSumP = 0;
                for (int i = 0; i < nRow; i++)
                {
                    for (int j = 0; j < nColumn; j++)
                    {
                        fSumTh += Convert.ToDouble(pixelTh[i * nColumn + j]);
                        fSumP += Convert.ToDouble(pixelP[i * nColumn + j]);
                    }
                }
                // The whole-image ratio compares total counts. For example, sums of 40000 and
                // 20000 give ratio 2.
                ratio = fSumTh / fSumP;
            }
            else
            {
                //roi zoom for visibility adjusting
                double fSumTh = 0;
                double fSumP = 0;
                int countTh = 0;
                int countP = 0;

                // The bounding box starts inverted (start at the image size, end at 0), so the
                // first control point always replaces it. The X values are columns and the Y
                // values are rows, truncated to int.
                int colStart = nColumn;
                int colEnd = 0;
                int rowStart = nRow;
                int rowEnd = 0;
                for (int i = 0; i < roi4T.AnnoCtrlPointCount; ++i)
                {
                    colStart = ((int)roi4T.AnnoCtrlPoints[i].X) < colStart ? ((int)roi4T.AnnoCtrlPoints[i].X) : colStart;
                    colEnd = ((int)roi4T.AnnoCtrlPoints[i].X) > colEnd ? ((int)roi4T.AnnoCtrlPoints[i].X) : colEnd;
                    rowStart = ((int)roi4T.AnnoCtrlPoints[i].Y) < rowStart ? ((int)roi4T.AnnoCtrlPoints[i].Y) : rowStart;
                    rowEnd = ((int)roi4T.AnnoCtrlPoints[i].Y) > rowEnd ? ((int)roi4T.AnnoCtrlPoints[i].Y) : rowEnd;
                }
                // Each bound is clamped into [0, size]. Because the scan loops below are
                // half-open, the pixel at colEnd or rowEnd itself is never visited.
                colStart = colStart > 0 ? colStart : 0;
                colStart = colStart < nColumn ? colStart : nColumn;
                colEnd = colEnd > 0 ? colEnd : 0;
                colEnd = colEnd < nColumn ? colEnd : nColumn;
                rowStart = rowStart > 0 ? rowStart : 0;
                rowStart = rowStart < nRow ? rowStart : nRow;
                rowEnd = rowEnd > 0 ? rowEnd : 0;
                rowEnd = rowEnd < nRow ? rowEnd : nRow;

                for (int i = rowStart; i < rowEnd; ++i)
                {
                    for (int j = colStart; j < colEnd; ++j)
                    {
                        // Only pixels inside the polygon count. Point(j, i) takes the column as x
                        // and the row as y.
                        if (roi4T.PtInAnno(new Point(j, i)))
                        {
                            fSumTh += Convert.ToDouble(pixelTh[i * nColumn + j]);
                            countTh++;
                        }
                    }
                }

                colStart = nColumn;
                colEnd = 0;
                rowStart = nRow;
                rowEnd = 0;
                for (int i = 0; i < roi4P.AnnoCtrlPointCount; ++i)
                {
                    colStart = ((int)roi4P.AnnoCtrlPoints[i].X) < colStart ? ((int)roi4P.AnnoCtrlPoints[i].X) : colStart;
                    colEnd = ((int)roi4P.AnnoCtrlPoints[i].X) > colEnd ? ((int)roi4P.AnnoCtrlPoints[i].X) : colEnd;
                    rowStart = ((int)roi4P.AnnoCtrlPoints[i].Y) < rowStart ? ((int)roi4P.AnnoCtrlPoints[i].Y) : rowStart;
                    rowEnd = ((int)roi4P.AnnoCtrlPoints[i].Y) > rowEnd ? ((int)roi4P.AnnoCtrlPoints[i].Y) : rowEnd;
                }
                colStart = colStart > 0 ? colStart : 0;
                colStart = colStart < nColumn ? colStart : nColumn;
                colEnd = colEnd > 0 ? colEnd : 0;
                colEnd = colEnd < nColumn ? colEnd : nColumn;
                rowStart = rowStart > 0 ? rowStart : 0;
                rowStart = rowStart < nRow ? rowStart : nRow;
                rowEnd = rowEnd > 0 ? rowEnd : 0;
                rowEnd = rowEnd < nRow ? rowEnd : nRow;

                for (int i = rowStart; i < rowEnd; ++i)
                {
                    for (int j = colStart; j < colEnd; ++j)
                    {
                        if (roi4P.PtInAnno(new Point(j, i)))
                        {
                            fSumP += Convert.ToDouble(pixelP[i * nColumn + j]);
                            countP++;
                        }
                    }
                }
                // This is the ratio of the two ROI means: (fSumTh/countTh)/(fSumP/countP). For
                // example, a sum of 2000 over 100 pixels against a sum of 500 over 50 pixels gives
                // 20/10 = 2.
                ratio = (fSumTh * countP) / (countTh * fSumP);
            }

            //ratio adjust
            if(double.IsPositiveInfinity(ratio))
            {
                // A positive infinite ratio, such as a positive first sum over a zero second sum,
                // fills the whole result with the type's maximum.
                T adjust = (T)Convert.ChangeType(maxVal, typeof(T));
                for (int i = 0; i < pixelTh.Length; ++i)
                {
                    pResult[i] = adjust;
                }
                
            }
            else if(double.IsNegativeInfinity(ratio))
            {
                // A negative infinite ratio fills the result with the minimum raised to 0, which
                // is 0 for every supported type.
                T adjust = (T)Convert.ChangeType(minVal < 0 ? 0 : minVal, typeof(T));
                for (int i = 0; i < pixelTh.Length; ++i)
                {
                    pResult[i] = adjust;
                }
            }
            else
            {
                // A NaN ratio, such as 0/0 when both sums or both counts are zero, falls back to 1
                // so that the images are subtracted unscaled.
                ratio = double.IsNaN(ratio) ? 1.0 : ratio;
                for (int i = 0; i < pixelTh.Length; ++i)
                {
                    // The subtraction is the scaled second image times the user coefficient, minus
                    // the first image as last smoothed, the newest entry of listThyroid.
                    double val = Convert.ToDouble(pixelP[i]) * ratio * m_dParaSunCof - Convert.ToDouble(pixelTh[i]);
                    // For example, with second = 30, ratio = 2, coefficient = 1 and first = 50,
                    // the value is 10. If first were 70 the value would be −10, and the zero floor
                    // below turns that into 0.
                    if (val < minVal)
                    {
                        val = minVal;
                    }
                    else if (val > maxVal)
                    {
                        val = maxVal;
                    }
                    //ref:230128 1. 首先对减影图像做是否小于零的限制，小于零的地方置为零
                    val = val > 0 ? val : 0;
                    // Convert rounds the double to the nearest integer, with ties going to even,
                    // rather than truncating it.
                    pResult[i] = (T)Convert.ChangeType(val, typeof(T));
                }
            }
            listResult.Add(pResult);
            // The subtraction cache is replaced by a one-entry list. Smoothing history from the
            // previous result is lost, and this raw result becomes the undo floor for target 4.
            m_listCachedImage4Sub = listResult;
            instResult.SetPixelData(pResult);
            activity.StudyParathyroidSub = instResult;
            m_listDrawingController[4].SetDrawingObject(activity.StudyParathyroidSub);
            m_listDrawWnd[4].InvalidateDrawingWnd();
        }

        /// <summary>
        /// Uses ROIs only when panels 2 and 3 both hold annotations in equal numbers, and then only
        /// the first annotation of each. In every other case both ROIs stay null and the
        /// whole-image ratio is used.
        /// </summary>
        private void onExecuteSubtraction(object sender, RoutedEventArgs e)
        {
            NovelImageObject image4Th = (m_listDrawingController[2] as NovelImageController)?.GetCurrentImage();
            NovelImageObject image4P = (m_listDrawingController[3] as NovelImageController)?.GetCurrentImage();
            if (image4Th == null || image4P == null)
                return;
            NovelAnnoObject anno4Th = null;
            NovelAnnoObject anno4P = null;
            if(image4Th.AnnoContainer.AnnoObjects.Count > 0 && image4P.AnnoContainer.AnnoObjects.Count > 0 && image4Th.AnnoContainer.AnnoObjects.Count == image4P.AnnoContainer.AnnoObjects.Count)
            {
                anno4Th = image4Th.AnnoContainer.AnnoObjects[0];
                anno4P = image4P.AnnoContainer.AnnoObjects[0];
            }

            switch (m_ePixelType)
            {
                case NMPixelType.signed_single_byte:
                    doParaSubtraction<sbyte>(ref anno4Th, ref anno4P, SByte.MinValue, SByte.MaxValue);
                    break;
                case NMPixelType.unsigned_single_byte:
                    doParaSubtraction<byte>(ref anno4Th, ref anno4P, Byte.MinValue, Byte.MaxValue);
                    break;
                case NMPixelType.signed_double_byte:
                    doParaSubtraction<Int16>(ref anno4Th, ref anno4P, Int16.MinValue, Int16.MaxValue);
                    break;
                case NMPixelType.unsigned_double_byte:
                    doParaSubtraction<UInt16>(ref anno4Th, ref anno4P, UInt16.MinValue, UInt16.MaxValue);
                    break;
            }
        }

        /// <summary>
        /// Repaints the three subtraction windows whenever their panels become visible, so images
        /// set while the panels were hidden appear.
        /// </summary>
        private void onParaSubPanelsVisiablityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(ParaSubPanel0.IsVisible)
            {
                m_listDrawWnd[2]?.InvalidateDrawingWnd();
                m_listDrawWnd[3]?.InvalidateDrawingWnd();
                m_listDrawWnd[4]?.InvalidateDrawingWnd();
            }
        }

        #endregion

        #region INovelAnnoControllerEvent
        void INovelAnnoControllerEvent.OnFreshEdit()
        {
        }

        void INovelAnnoControllerEvent.OnNewEdit(Point ptVP)
        {
        }

        void INovelAnnoControllerEvent.OnFinishTextEdit(ref string strEditText)
        {
        }

        void INovelAnnoControllerEvent.OnLBntDbClk(NovelAnnoObject annoObject, Point pt)
        {
        }

        /// <summary>
        /// Copies the points of each ROI finished on panel 2 onto panel 3 as an uneditable
        /// annotation. This keeps the two panels' annotation counts equal, as onExecuteSubtraction
        /// requires.
        /// </summary>
        void INovelAnnoControllerEvent.OnAnnoCompleted(NovelAnnoObject anno)
        {
            NovelImageController controller = m_listDrawingController[3] as NovelImageController;
            controller?.AnnoController?.AddAnnoObject(eAnnoType.NAT_LENGTHUNEDITABLE, anno.AnnoCtrlPoints.ToArray());
            m_listDrawWnd[3].InvalidateDrawingWnd();
        }

        void INovelAnnoControllerEvent.OnAnnoUpdated(NovelAnnoObject anno)
        {
        }
        #endregion
        #region UI IO
        /// <summary>
        /// Rotates the newest ROI on panel 3 about its polygon centroid by the change in angle.
        /// Only panel 3's copy moves, which lets the user align the ROI with the second image while
        /// panel 2 keeps the original.
        /// </summary>
        private void onRotationAngleChanged(object sender, RoutedEventArgs e)
        {
            RoutedPropertyChangedEventArgs<object> val = e as RoutedPropertyChangedEventArgs<object>;
            if (val?.OldValue == null || val.NewValue == null)
                return;
            double oldValue = (double)val.OldValue;
            double newValue = (double)val.NewValue;
            // Only the difference between the old and new value is applied, converted to radians.
            // For example, moving from 30 to 45 degrees rotates by π/12 ≈ 0.2618.
            double angle = Math.PI * (newValue - oldValue) / 180;

            //rotation and remove empty space

            NovelImageController imgCtrlForSubResult = m_listDrawingController[3] as NovelImageController;
            NovelImageObject image = imgCtrlForSubResult?.GetCurrentImage();
            if (image != null && image.AnnoContainer.AnnoObjects.Count > 0)
            {
                //获取当前标注的所有点位
                List<Point> S = image.AnnoContainer.AnnoObjects[image.AnnoContainer.AnnoObjects.Count - 1].AnnoCtrlPoints;
                if (S.Count > 0)
                {
                    //重心计算函数需要首尾一致
                    S.Add(S[0]);
                    //计算重心位置
                    double SArea = 0;
                    double x = 0;
                    double y = 0;
                    double sum = 0;
                    // This is the shoelace sum over closed edges. SArea accumulates twice the
                    // signed area, which is why the centroid divides by 3·SArea rather than
                    // 6·area.
                    for (int i = 0; i < S.Count - 1; ++i)
                    {
                        sum = S[i].X * S[i + 1].Y - S[i + 1].X * S[i].Y;//叉乘
                        SArea += sum;
                        x += sum * (S[i].X + S[i + 1].X);
                        y += sum * (S[i].Y + S[i + 1].Y);
                    }
                    // For example, the square (0,0), (2,0), (2,2), (0,2) gives SArea = 8, summed x
                    // = 24 and summed y = 24. That puts the centroid at (24/24, 24/24) = (1, 1).
                    x = x / (3 * SArea);
                    y = y / (3 * SArea);

                    //重新赋值
                    S.RemoveAt(S.Count - 1);
                    //执行移除空白的旋转矩阵
                    List<Point> ROI = new List<Point>();
                    // This is a standard 2D rotation about (x, y): each point is translated to the
                    // centroid, rotated by angle, and translated back.
                    foreach (Point point in S)
                    {
                        double destX = Math.Cos(angle) * (point.X - x) - Math.Sin(angle) * (point.Y - y) + x;
                        double destY = Math.Sin(angle) * (point.X - x) + Math.Cos(angle) * (point.Y - y) + y;
                        ROI.Add(new Point(destX, destY));
                    }
                    // The old annotation is replaced rather than edited. The new one is added
                    // last, so the next angle change and "CancelDrawing" both act on it.
                    image.AnnoContainer.AnnoObjects.RemoveAt(image.AnnoContainer.AnnoObjects.Count - 1);
                    imgCtrlForSubResult?.AnnoController?.AddAnnoObject(eAnnoType.NAT_LENGTHUNEDITABLE, ROI.ToArray());
                    m_listDrawWnd[3].InvalidateDrawingWnd();
                }
            }
        }
        #endregion
        /// <summary>
        /// Backing storage for the rotation value. onRotationAngleChanged works from the event's
        /// old and new values instead of reading this property.
        /// </summary>
        public double ROIRotationAngle
        {
            get { return m_dROIRotationAngle; }
            set { m_dROIRotationAngle = value; }
        }
        /// <summary>
        /// The multiplier applied to the scaled second image in doParaSubtraction. At the default
        /// of 1.0 only the intensity ratio scales it.
        /// </summary>
        public double ParaSunCof
        {
            get { return m_dParaSunCof; }
            set { m_dParaSunCof = value; }
        }

        /// <summary>
        /// The Gaussian sigmas passed straight to GaussianBlur, where 0 means the sigma is derived
        /// from the kernel size.
        /// </summary>
        public double SigmaX
        {
            get { return m_dSigmaX; }
            set { m_dSigmaX = value; }
        }
        public double SigmaY
        {
            get { return m_dSigmaY; }
            set { m_dSigmaY = value; }
        }
        /// <summary>
        /// Both lists are indexed by panel position from the constructor, and smoothing uses
        /// m_nSmoothingTarget directly as an index into them.
        /// </summary>
        List<INovelGeneralDrawingWnd> m_listDrawWnd = new List<INovelGeneralDrawingWnd>();
        List<INovelGeneralDrawingController> m_listDrawingController = new List<INovelGeneralDrawingController>();
        /// <summary>
        /// These are typed as object because the element type is only known at load time. Each one
        /// holds a List&lt;T[]&gt; or T[] of the type chosen in "Update_Image", and the generic
        /// methods cast them back with as.
        /// </summary>
        object m_listCachedImage4Thyroid = null;
        object m_listCachedImage4Sub = null;
        object m_cachedImage4ParaThyroid = null;
        /// <summary>
        /// The kernel side length, which is 3, 5 or 7 from onSmoothingParaChanged. The median
        /// filter caps it at 5.
        /// </summary>
        int m_nSmoothingPara = 5;
        /// <summary>
        /// The controller index to smooth: 2 for the first-image copy or 4 for the subtraction
        /// result.
        /// </summary>
        int m_nSmoothingTarget = 2;
        double m_dROIRotationAngle = 0.0;
        double m_dParaSunCof = 1.0;
        /// <summary>
        /// Stays unknown until "Update_Image" runs. While it is unknown, the smoothing, undo and
        /// subtraction switches match no case.
        /// </summary>
        NMPixelType m_ePixelType = NMPixelType.unknown;
        NMSmoothingAlgorithm m_eSmoothingAlgorithm = NMSmoothingAlgorithm.gaussian;
        double m_dSigmaX = 0.0;
        double m_dSigmaY = 0.0;
    }
}

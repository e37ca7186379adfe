// Stand-in for the imaging host: it gets the module's creator through DllMain as the host does, hands
// the activity two studies read from grayscale PNG files, shows the widget and offers the host's
// region commands as buttons.
using NovelGeneralActivity;
using NovelGeneralCreatorNS;
using NovelGeneralFactoryNS;
using NovelImageObjectNS;
using NovelProtocolInterface;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NovelHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application app = new Application();
            if (args.Length != 2)
            {
                MessageBox.Show("NovelHost <thyroid.png> <parathyroid.png>");
                return;
            }
            INovelGeneralCreator pCreator = new DllMain().CreateGFCreator();
            ParathyroidSubtractionCoreActivity activity = pCreator.CreateObject("ParathyroidSubtractionCoreActivity") as ParathyroidSubtractionCoreActivity;
            INovelActivityDisplayWidget widget = pCreator.CreateObject("Core") as INovelActivityDisplayWidget;
            widget.Activity = activity;
            widget.Title = "甲状旁腺减影";
            activity.Instance1st = loadGreyPng("1st", args[0]);
            activity.Instance2nd = loadGreyPng("2nd", args[1]);

            StackPanel commands = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (string strCommand in new[] { "EnableROI", "DisableROI", "CancelDrawing" })
            {
                Button button = new Button { Content = strCommand, Margin = new Thickness(2) };
                button.Click += (sender, e) => widget.UpdatePanel(strCommand);
                commands.Children.Add(button);
            }
            DockPanel.SetDock(commands, Dock.Top);
            DockPanel root = new DockPanel();
            root.Children.Add(commands);
            root.Children.Add((UIElement)widget);

            Window window = new Window { Title = widget.Title, Content = root, Width = 1200, Height = 700 };
            widget.Show(true);
            widget.UpdatePanel("Update_Image");
            app.Run(window);
        }

        /// <summary>
        /// 16-bit grey becomes ushort pixels; anything else is converted to 8-bit grey, byte pixels.
        /// </summary>
        private static NovelInstance loadGreyPng(string strName, string strPath)
        {
            BitmapSource bitmap = BitmapFrame.Create(new Uri(Path.GetFullPath(strPath)), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            NovelInstance inst = new NovelInstance(strName);
            inst.SetImageSize(bitmap.PixelWidth, bitmap.PixelHeight);
            if (bitmap.Format == PixelFormats.Gray16)
            {
                ushort[] pixels = new ushort[bitmap.PixelWidth * bitmap.PixelHeight];
                bitmap.CopyPixels(pixels, 2 * bitmap.PixelWidth, 0);
                inst.SetPixelData(pixels);
            }
            else
            {
                byte[] pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight];
                new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0).CopyPixels(pixels, bitmap.PixelWidth, 0);
                inst.SetPixelData(pixels);
            }
            return inst;
        }
    }
}

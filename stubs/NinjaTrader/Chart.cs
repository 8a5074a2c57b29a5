/*
 * Stand-in for the NinjaTrader 8 host, not the platform itself: a chart window whose main tab
 * control holds ChartTab pages, each with one ChartControl, and a window screenshot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NinjaTrader.Gui
{
    public enum ShareScreenshotType { Window, Chart }
}

namespace NinjaTrader.Gui.Chart
{
    public class ChartControl : Grid { }

    public class ChartTab : ContentControl
    {
        public ChartControl ChartControl { get { return Content as ChartControl; } }
    }

    public class Chart : Window
    {
        public TabControl MainTabControl { get; private set; }
        public Chart() { MainTabControl = new TabControl(); Content = MainTabControl; }

        /// <summary>
        /// Renders the whole window at 96 dpi.
        /// </summary>
        public RenderTargetBitmap GetScreenshot(ShareScreenshotType type, object options)
        {
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            return bitmap;
        }
    }
}

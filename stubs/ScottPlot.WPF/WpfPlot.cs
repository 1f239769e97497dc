// Stand-in for the unserved ScottPlot.WPF library: a WpfPlot control with the ScottPlot 4 calls the
// log reader makes. They go to the served ScottPlot 5 core, and Refresh shows its PNG in an Image.
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ScottPlot
{
    public class WpfPlot : UserControl
    {
        private readonly System.Windows.Controls.Image image_ = new System.Windows.Controls.Image();

        public WpfPlot()
        {
            Content = image_;
            // The window draws before layout, so the image is drawn again once the control has a size.
            SizeChanged += (s, e) => Refresh();
        }

        public LegacyPlot Plot { get; } = new LegacyPlot();

        public void Refresh()
        {
            if (ActualWidth < 1 || ActualHeight < 1) return;
            // Limits follow the current plottables, as after Clear they would keep the old ones.
            Plot.Core.Axes.AutoScale();
            byte[] png = Plot.Core.GetImageBytes((int)ActualWidth, (int)ActualHeight, ImageFormat.Png);
            image_.Source = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
    }

    public class LegacyPlot
    {
        internal readonly Plot Core = new Plot();

        public LegacyAxis XAxis { get { return new LegacyAxis(label => Core.XLabel(label)); } }
        public LegacyAxis YAxis { get { return new LegacyAxis(label => Core.YLabel(label)); } }

        public LegacyScatter AddScatter(double[] xs, double[] ys) { return new LegacyScatter(Core.Add.Scatter(xs, ys)); }
        public LegacyAxisLine AddVerticalLine(double x) { return new LegacyAxisLine(Core.Add.VerticalLine(x)); }
        public LegacyAxisLine AddHorizontalLine(double y) { return new LegacyAxisLine(Core.Add.HorizontalLine(y)); }
        public void Title(string title) { Core.Title(title); }
        public void Clear() { Core.Clear(); }
    }

    public class LegacyAxis
    {
        private readonly Action<string> label_;
        public LegacyAxis(Action<string> label) { label_ = label; }
        public void Label(string label) { label_(label); }
    }

    public class LegacyScatter
    {
        private readonly Plottables.Scatter scatter_;
        public LegacyScatter(Plottables.Scatter scatter) { scatter_ = scatter; }
        public System.Drawing.Color Color { set { scatter_.Color = ScottPlot.Color.FromColor(value); } }
    }

    public class LegacyAxisLine
    {
        private readonly Plottables.AxisLine line_;
        public LegacyAxisLine(Plottables.AxisLine line) { line_ = line; }
        public System.Drawing.Color Color { set { line_.Color = ScottPlot.Color.FromColor(value); } }
        public bool IgnoreAxisAuto { set { line_.EnableAutoscale = !value; } }
    }
}

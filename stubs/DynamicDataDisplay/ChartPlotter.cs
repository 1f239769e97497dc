// Stand-in for the unserved DynamicDataDisplay chart library: a ChartPlotter that keeps its line
// graphs and draws each as a plain polyline fitted to its own data, with the called members only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]
[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay.DataSources")]

namespace Microsoft.Research.DynamicDataDisplay
{
    public class Header : ContentControl { public Header() { FontWeight = FontWeights.Bold; HorizontalContentAlignment = HorizontalAlignment.Center; } }
    public class HorizontalAxisTitle : ContentControl { public HorizontalAxisTitle() { HorizontalContentAlignment = HorizontalAlignment.Center; } }
    public class VerticalAxisTitle : ContentControl { public VerticalAxisTitle() { LayoutTransform = new RotateTransform(-90); HorizontalContentAlignment = HorizontalAlignment.Center; } }

    public class Viewport
    {
        private readonly ChartPlotter plotter_;
        internal Viewport(ChartPlotter plotter) { plotter_ = plotter; }
        /// <summary>
        /// Unlike the library, which fits the visible area to the plotted data, this only asks each
        /// child to redraw, and each graph rescales itself in OnRender.
        /// </summary>
        public void FitToView() { foreach (UIElement e in plotter_.Children) { e.InvalidateVisual(); } }
    }

    public class LineGraph : FrameworkElement
    {
        private readonly CompositeDataSource source_;
        private readonly Pen pen_;

        public LineGraph(CompositeDataSource source, Color color, double thickness)
        {
            source_ = source;
            pen_ = new Pen(new SolidColorBrush(color), thickness);
        }

        protected override void OnRender(DrawingContext dc)
        {
            List<Point> points = source_.GetPoints().ToList();
            if (points.Count < 2 || ActualWidth <= 0 || ActualHeight <= 0) return;
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            // Each graph is stretched to its own data bounds, not to a shared viewport as in the
            // library, so graphs on one plotter share no scale, and a series with one X or one Y
            // value draws along the left or bottom edge.
            double w = maxX > minX ? ActualWidth / (maxX - minX) : 0, h = maxY > minY ? ActualHeight / (maxY - minY) : 0;
            for (int i = 1; i < points.Count; i++)
            {
                dc.DrawLine(pen_, new Point((points[i - 1].X - minX) * w, ActualHeight - (points[i - 1].Y - minY) * h),
                    new Point((points[i].X - minX) * w, ActualHeight - (points[i].Y - minY) * h));
            }
        }
    }

    [ContentProperty("Children")]
    public class ChartPlotter : Panel
    {
        public ChartPlotter()
        {
            Viewport = new Viewport(this);
            // The legend here is an empty border, whereas the library lists the plotted graphs in
            // it.
            Legend = new Border();
            Children.Add(Legend);
        }

        public Viewport Viewport { get; private set; }
        public FrameworkElement Legend { get; private set; }

        public LineGraph AddLineGraph(CompositeDataSource source, Color color, double thickness)
        {
            LineGraph graph = new LineGraph(source, color, thickness);
            Children.Add(graph);
            return graph;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement e in Children) e.Measure(availableSize);
            return new Size(double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 200 : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double top = 0, bottom = 0, left = 0;
            foreach (UIElement e in Children)
            {
                if (e is Header) { e.Arrange(new Rect(0, 0, finalSize.Width, e.DesiredSize.Height)); top = e.DesiredSize.Height; }
                else if (e is HorizontalAxisTitle) { bottom = e.DesiredSize.Height; e.Arrange(new Rect(0, finalSize.Height - bottom, finalSize.Width, bottom)); }
                else if (e is VerticalAxisTitle) { left = e.DesiredSize.Width; e.Arrange(new Rect(0, 0, left, finalSize.Height)); }
            }
            Rect plot = new Rect(left, top, Math.Max(0, finalSize.Width - left), Math.Max(0, finalSize.Height - top - bottom));
            foreach (UIElement e in Children)
            {
                if (!(e is Header || e is HorizontalAxisTitle || e is VerticalAxisTitle)) e.Arrange(plot);
            }
            return finalSize;
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource { IEnumerable<double> Values(bool x); }

    public class EnumerableDataSource<T> : IPointDataSource
    {
        private readonly IEnumerable<T> data_;
        internal Func<T, double> xMapping_;
        internal Func<T, double> yMapping_;

        public EnumerableDataSource(IEnumerable<T> data) { data_ = data; }
        public void SetXMapping(Func<T, double> mapping) { xMapping_ = mapping; }
        public void SetYMapping(Func<T, double> mapping) { yMapping_ = mapping; }

        public IEnumerable<double> Values(bool x)
        {
            Func<T, double> map = (x ? xMapping_ : yMapping_) ?? (v => Convert.ToDouble(v));
            return data_.Select(map);
        }
    }

    public class CompositeDataSource
    {
        private readonly Func<IEnumerable<double>> xs_;
        private readonly Func<IEnumerable<double>> ys_;

        public CompositeDataSource(IPointDataSource x, IPointDataSource y)
        {
            xs_ = () => x.Values(true);
            ys_ = () => y.Values(false);
        }

        internal IEnumerable<Point> GetPoints() { return xs_().Zip(ys_(), (x, y) => new Point(x, y)); }
    }
}

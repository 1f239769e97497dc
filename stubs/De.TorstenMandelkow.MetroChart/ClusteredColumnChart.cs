// Stand-in for the unserved MetroChart library: a ClusteredColumnChart that shows its title only.
using System.Windows;
using System.Windows.Controls;

namespace De.TorstenMandelkow.MetroChart
{
    public class ClusteredColumnChart : ContentControl
    {
        public static readonly DependencyProperty ChartTitleProperty = DependencyProperty.Register("ChartTitle", typeof(string), typeof(ClusteredColumnChart),
            new PropertyMetadata(null, (d, e) => ((ClusteredColumnChart)d).Content = e.NewValue));

        public string ChartTitle { get { return (string)GetValue(ChartTitleProperty); } set { SetValue(ChartTitleProperty, value); } }
    }
}

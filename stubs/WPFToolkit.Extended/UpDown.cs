// Stand-in for the unserved WPFToolkit.Extended library (Microsoft.Windows.Controls):
// IntegerUpDown and DoubleUpDown, working spinners with the members the programs call.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation/toolkit/extended", "Microsoft.Windows.Controls")]

namespace Microsoft.Windows.Controls
{
    public abstract class UpDownBase<T> : Control where T : struct, IComparable<T>
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(T), typeof(UpDownBase<T>));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(T), typeof(UpDownBase<T>));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(T), typeof(UpDownBase<T>));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        private readonly TextBox text_ = new TextBox();

        protected UpDownBase(T min, T max, T increment)
        {
            Minimum = min;
            Maximum = max;
            Increment = increment;
            Button up = new Button { Content = "+", Width = 18 };
            Button down = new Button { Content = "-", Width = 18 };
            up.Click += (s, e) => Value = Add(Value ?? Minimum, Increment);
            down.Click += (s, e) => Value = Subtract(Value ?? Minimum, Increment);
            text_.LostFocus += (s, e) => Value = Parse(text_.Text);
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(up, Dock.Right);
            DockPanel.SetDock(down, Dock.Right);
            panel.Children.Add(up);
            panel.Children.Add(down);
            panel.Children.Add(text_);
            Template = new ControlTemplate(GetType()) { VisualTree = null };
            AddVisualChild(panel);
            panel_ = panel;
        }

        private readonly DockPanel panel_;
        protected override int VisualChildrenCount { get { return 1; } }
        protected override System.Windows.Media.Visual GetVisualChild(int index) { return panel_; }
        protected override Size MeasureOverride(Size constraint) { panel_.Measure(constraint); return panel_.DesiredSize; }
        protected override Size ArrangeOverride(Size arrangeBounds) { panel_.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

        public T? Value { get { return (T?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public T Minimum { get { return (T)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public T Maximum { get { return (T)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public T Increment { get { return (T)GetValue(IncrementProperty); } set { SetValue(IncrementProperty, value); } }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        protected abstract T Add(T a, T b);
        protected abstract T Subtract(T a, T b);
        protected abstract T? Parse(string text);

        private static object CoerceValue(DependencyObject d, object value)
        {
            UpDownBase<T> spinner = (UpDownBase<T>)d;
            if (value == null) return null;
            T v = (T)value;
            if (v.CompareTo(spinner.Minimum) < 0) return spinner.Minimum;
            if (v.CompareTo(spinner.Maximum) > 0) return spinner.Maximum;
            return v;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> spinner = (UpDownBase<T>)d;
            spinner.text_.Text = e.NewValue == null ? "" : Convert.ToString(e.NewValue, CultureInfo.CurrentCulture);
            spinner.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }
    }

    public class IntegerUpDown : UpDownBase<int>
    {
        public IntegerUpDown() : base(int.MinValue, int.MaxValue, 1) { }
        protected override int Add(int a, int b) { return a > int.MaxValue - b ? int.MaxValue : a + b; }
        protected override int Subtract(int a, int b) { return a < int.MinValue + b ? int.MinValue : a - b; }
        protected override int? Parse(string text) { int v; return int.TryParse(text, out v) ? v : Value; }
    }

    public class DoubleUpDown : UpDownBase<double>
    {
        public DoubleUpDown() : base(double.MinValue, double.MaxValue, 1) { }
        protected override double Add(double a, double b) { return a + b; }
        protected override double Subtract(double a, double b) { return a - b; }
        protected override double? Parse(string text) { double v; return double.TryParse(text, out v) ? v : Value; }
    }
}

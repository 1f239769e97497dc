/*
 * Lets the user set the analog fuel model's capacity, maximum usage per lap, reference lap time
 * and curve type, and draws two preview plots from those values. The spinners and combo box hold
 * the working values. SetDefaults fills both them and the model, Active copies the model back into
 * them, and Deactivate writes them to the model only when yes was selected. PlotAnalogFuelGraphs
 * builds a FuelManager from the controls and samples its usage over a range of lap times, and
 * DoPlot swaps each plot's old line for the new one.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace RaceCoordinator
{
    public partial class GIDRaceFuelAnalogUsage : UserControl, GIDIQuestion
    {
        private Database db_;
        private RaceConfig model_;
        private bool needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;
        /// <summary>
        /// Current line on plotter and plotter2, kept so DoPlot can remove it before adding its
        /// replacement.
        /// </summary>
        private LineGraph lineGraph1_;
        private LineGraph lineGraph2_;

        public GIDRaceFuelAnalogUsage(Database db, RaceConfig model, bool needsAsking)
        {
            db_ = db;
            model_ = model;
            needsAsking_ = needsAsking;
            InitializeComponent();

            // Lower bounds and steps: capacity from 1 in steps of 1, usage per lap from 0 in steps
            // of 0.25, and reference lap time from 1 in steps of 0.5.
            DValue.Minimum = 1;
            DValue.Increment = 1;
            DValue2.Minimum = 0;
            DValue2.Increment = 0.25;
            DValue3.Minimum = 1;
            DValue3.Increment = 0.5;
            // Item order must match FuelCurveType, because SelectedIndex is cast to it directly.
            DValue4.Items.Add("Linear");
            DValue4.Items.Add("Quadratic");
            DValue4.Items.Add("Cubic");
            SetDefaults();

            Localization.Set(GID_DHeader, "GID_RFuelAnalogUsageHeader");
            Localization.Set(GID_DLess, "GID_RFuelAnalogUsageLess");
            GID_DLabel.Content = Localization.Get("GID_RFuelAnalogUsageCapacityLabel", "GID_RFuelAnalogUsageCapacityLabel");
            GID_DLabel2.Content = Localization.Get("GID_RFuelAnalogUsageLabel", "GID_RFuelAnalogUsageLabel");
            GID_DLabel3.Content = Localization.Get("GID_RFuelAnalogUsageReferenceTimeLabel", "GID_RFuelAnalogUsageReferenceTimeLabel");
            GID_DLabel4.Content = Localization.Get("GID_RFuelAnalogUsageCurveTypeLabel", "GID_RFuelAnalogUsageCurveTypeLabel");
            PlotHeader.Content = Localization.Get("GID_RFuelAnalogPlotHeader", "GID_RFuelAnalogPlotHeader");
            PlotXAxis.Content = Localization.Get("GID_RFuelAnalogPlotXAxis", "GID_RFuelAnalogPlotXAxis");
            PlotYAxis.Content = Localization.Get("GID_RFuelAnalogPlotYAxis", "GID_RFuelAnalogPlotYAxis");
            Plot2Header.Content = Localization.Get("GID_RFuelAnalogPlot2Header", "GID_RFuelAnalogPlot2Header");
            Plot2XAxis.Content = Localization.Get("GID_RFuelAnalogPlot2XAxis", "GID_RFuelAnalogPlot2XAxis");
            Plot2YAxis.Content = Localization.Get("GID_RFuelAnalogPlot2YAxis", "GID_RFuelAnalogPlot2YAxis");
        }

        public void SetDefaults()
        {
            DValue.Value = 200;
            DValue2.Value = 14;
            DValue3.Value = 6.95;
            DValue4.SelectedIndex = 0;

            // Value is nullable, so .Value throws if a spinner is empty, here and wherever the
            // controls are read.
            model_.FuelAnalogMaxLapTime = DValue3.Value.Value;
            model_.FuelAnalogCapacity = DValue.Value.Value;
            model_.FuelAnalogMaxPerLap = DValue2.Value.Value;
            model_.FuelAnalogType = (FuelCurveType)DValue4.SelectedIndex;
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
        {
            if (opaque)
            {
                // Requires actionButtons to hold a Button under the key "more".
                Button moreButton = (Button)actionButtons["more"];
                moreButton.Visibility = Visibility.Visible;
            }

            DValue.Value = model_.FuelAnalogCapacity;
            DValue2.Value = model_.FuelAnalogMaxPerLap;
            DValue3.Value = model_.FuelAnalogMaxLapTime;
            DValue4.SelectedIndex = (int)model_.FuelAnalogType;

            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected)
        {
            if (yesSelected)
            {
                model_.FuelAnalogCapacity = DValue.Value.Value;
                model_.FuelAnalogMaxPerLap = DValue2.Value.Value;
                model_.FuelAnalogMaxLapTime = DValue3.Value.Value;
                model_.FuelAnalogType = (FuelCurveType)DValue4.SelectedIndex;
            }
        }

        public void HandleYes()
        {
            responseHandler_.NextQuestion(true, true, 1);
        }

        public void HandleNo()
        {
        }

        public void HandleMore()
        {
            GIDMoreDialog dialog = new GIDMoreDialog("GID_RFuelUsageMoreWinTitle", new GIDMoreText("GID_RFuelUsageMoreHeader", "GID_RFuelUsageMore"));
            dialog.ShowDialog();
        }

        public bool NeedsAsking()
        {
            return needsAsking_;
        }

        /// <summary>
        /// Pairs xAxis and yAxis point by point into one source and removes the previous line so
        /// each plotter shows only one. It then adds a black line of width 1, hides the legend and
        /// refits the view. The returned graph must be stored so the next call can remove it.
        /// </summary>
        private LineGraph DoPlot(ChartPlotter plotter, LineGraph oldLineGraph, double[] xAxis, double[] yAxis)
        {
            EnumerableDataSource<double> xAxispPoints = new EnumerableDataSource<double>(xAxis);
            EnumerableDataSource<double> yAxispPoints = new EnumerableDataSource<double>(yAxis);
            CompositeDataSource compositeData = new CompositeDataSource(xAxispPoints, yAxispPoints);

            if (oldLineGraph != null)
                plotter.Children.Remove(oldLineGraph);

            var lineGraph = plotter.AddLineGraph(compositeData, System.Windows.Media.Color.FromRgb(0, 0, 0), 1);
            xAxispPoints.SetXMapping(x => Convert.ToDouble(x));
            yAxispPoints.SetYMapping(y => Convert.ToDouble(y));

            plotter.Legend.Visibility = Visibility.Hidden;
            plotter.Viewport.FitToView();

            return lineGraph;
        }

        private void PlotAnalogFuelGraphs()
        {
            // Skips drawing while either plotter element is not yet available.
            if (plotter == null || plotter2 == null)
                return;

            // Built from the controls rather than the model, so the preview reflects edits not yet
            // saved.
            IFuelManager fuelManager1 = new FuelManager((FuelCurveType)DValue4.SelectedIndex, DValue3.Value.Value, DValue2.Value.Value, DValue.Value.Value, 0, true, true, 0, 0, 0);
            double[] xAxis = new double[101];
            double[] yAxis = new double[101];

            double maxLapTime = DValue3.Value.Value;
            // The 101 samples start at half the reference lap time, with a step of 1.5 × reference
            // / 101. For 6.95 the step is about 0.1032, so x runs from 3.475 to about 13.80, just
            // under twice the reference.
            double lapTimeIncrement = (maxLapTime * 2 - maxLapTime / 2) / 101;
            for (int i = 0; i < 101; ++i)
            {
                xAxis[i] = maxLapTime * .5 + i * lapTimeIncrement;
                yAxis[i] = fuelManager1.GetUsage(xAxis[i], 0);
            }
            lineGraph1_ = DoPlot(plotter, lineGraph1_, xAxis, yAxis);

            double[] lap = new double[yAxis.Length];
            for (int i2 = 0; i2 < lap.Length; ++i2)
            {
                // Capacity divided by usage, times lap time. For example, capacity 200 and usage
                // 14 at lap time 6.95 gives 200 / 14 × 6.95 ≈ 99.3. Zero or negative usage is
                // plotted as 0.
                if (yAxis[i2] > 0)
                {
                    double multiplier = DValue.Value.Value / yAxis[i2];
                    lap[i2] = multiplier * xAxis[i2];
                }
                else
                {
                    lap[i2] = 0;
                }
            }
            // The second plot puts that product on the x axis and lap time on the y axis.
            lineGraph2_ = DoPlot(plotter2, lineGraph2_, lap, xAxis);
        }

        private void DValue_ValueChanged(object sender, object e)
        {
            PlotAnalogFuelGraphs();
        }
    }
}

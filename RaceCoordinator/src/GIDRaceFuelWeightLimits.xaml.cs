/*
 * Edits three percentage limits for fuel use and previews the curve they produce. The three spin
 * controls map to the model's max throttle loss, max speed and oof-throttle percentages.
 * SetDefaults seeds 10, 30 and 50, Active reloads the saved values, and Deactivate writes the
 * controls back only on a yes answer. Any value change redraws a 101-point preview through
 * PlotAnalogFuelGraphs and DoPlot, which replace the previous line each time.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RaceCoordinator
{
    public partial class GIDRaceFuelWeightLimits : UserControl, GIDIQuestion
    {
        private Database db_;
        private RaceConfig model_;
        private bool needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;
        /// <summary>
        /// The line currently drawn. It is kept between redraws so DoPlot can remove it before
        /// adding the next one.
        /// </summary>
        private Microsoft.Research.DynamicDataDisplay.LineGraph lineGraph1_;

        public GIDRaceFuelWeightLimits(Database db, RaceConfig model, bool needsAsking)
        {
            db_ = db;
            model_ = model;
            needsAsking_ = needsAsking;

            InitializeComponent();
            SetDefaults();
            Localization.Set(GID_DHeader, "GID_RFuelWeightLimitHeader");
            Localization.Set(GID_DLess, "GID_RFuelWeightLimitLess");
            GID_DLabel.Content = Localization.Get("GID_RFuelWeightLimitMaxLossLabel", "GID_RFuelWeightLimitMaxLossLabel");
            GID_DLabel2.Content = Localization.Get("GID_RFuelWeightLimitMaxPctLabel", "GID_RFuelWeightLimitMaxPctLabel");
            GID_DLabel3.Content = Localization.Get("GID_RFuelOofPCTLabel", "GID_RFuelOofPCTLabel");

            this.PlotHeader.Content = Localization.Get("GID_RFuelWeightLimitPlotHeader", "GID_RFuelWeightLimitPlotHeader");
            this.PlotXAxis.Content = Localization.Get("GID_RFuelWeightLimitPlotXAxis", "GID_RFuelWeightLimitPlotXAxis");
            this.PlotYAxis.Content = Localization.Get("GID_RFuelWeightLimitPlotYAxis", "GID_RFuelWeightLimitPlotYAxis");
        }

        public void SetDefaults()
        {
            // The defaults are written to the controls and then copied into the model, so both
            // start as 10, 30 and 50.
            this.DValue.Value = 10;
            this.DValue2.Value = 30;
            this.DValue3.Value = 50;

            model_.FuelDigitalMaxThrottleLossPCT = this.DValue.Value.Value;
            model_.FuelDigitalMaxSpeedPCT = this.DValue2.Value.Value;
            model_.FuelOofThrottlePCT = this.DValue3.Value.Value;
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
        {
            // Shows the values saved in the model rather than the defaults, so returning to this
            // question keeps earlier answers.
            this.DValue.Value = model_.FuelDigitalMaxThrottleLossPCT;
            this.DValue2.Value = model_.FuelDigitalMaxSpeedPCT;
            this.DValue3.Value = model_.FuelOofThrottlePCT;
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected)
        {
            // The model is written only on a yes answer.
            if (yesSelected)
            {
                model_.FuelDigitalMaxThrottleLossPCT = this.DValue.Value.Value;
                model_.FuelDigitalMaxSpeedPCT = this.DValue2.Value.Value;
                model_.FuelOofThrottlePCT = this.DValue3.Value.Value;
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
        }

        public bool NeedsAsking()
        {
            return needsAsking_;
        }

        /// <summary>
        /// Turns the two arrays into a composite data source and replaces the old line with a new
        /// black line of thickness 1.0. It hides the legend, fits the viewport and returns the new
        /// line, which the caller must store for the next swap.
        /// </summary>
        private Microsoft.Research.DynamicDataDisplay.LineGraph DoPlot(Microsoft.Research.DynamicDataDisplay.ChartPlotter plotter, Microsoft.Research.DynamicDataDisplay.LineGraph oldLineGraph, double[] xAxis, double[] yAxis)
        {
            var x = new Microsoft.Research.DynamicDataDisplay.DataSources.EnumerableDataSource<double>(xAxis);
            var y = new Microsoft.Research.DynamicDataDisplay.DataSources.EnumerableDataSource<double>(yAxis);
            
            var composite = new Microsoft.Research.DynamicDataDisplay.DataSources.CompositeDataSource(x, y);

            if (oldLineGraph != null)
            {
                plotter.Children.Remove(oldLineGraph);
            }

            var newGraph = plotter.AddLineGraph(composite, Color.FromRgb(0x00, 0x00, 0x00), 1.0);

            x.SetXMapping(p => Convert.ToDouble(p));
            y.SetYMapping(p => Convert.ToDouble(p));

            plotter.Legend.Visibility = System.Windows.Visibility.Hidden;
            plotter.Viewport.FitToView();

            return newGraph;
        }

        private void PlotAnalogFuelGraphs()
        {
            // Leaves without drawing when the plotter element is not available.
            if (plotter == null)
            {
                return;
            }

            // 101 points, so the x axis covers every whole throttle percentage from 0 to 100.
            double[] throttleAxis = new double[101];
            double[] fuelAxis = new double[101];

            for (int i = 0; i <= 100; ++i)
            {
                throttleAxis[i] = i;

                // At zero throttle the curve takes the third control's value directly, as a
                // percentage, instead of the interpolated value.
                if (throttleAxis[i] == 0)
                {
                    fuelAxis[i] = this.DValue3.Value.Value;
                }
                else
                {
                    double maxSpd = this.DValue2.Value.Value;
                    // All percentages are passed as fractions and the result is scaled back by
                    // 100. With the defaults, i = 50 passes 0.5, 0.3 and 0.1.
                    fuelAxis[i] = Simulation.LinearInterpolation(FuelCurveType.Linear, i / 100.0, maxSpd / 100.0, this.DValue.Value.Value / 100.0) * 100.0;
                }
            }

            this.lineGraph1_ = this.DoPlot(plotter, this.lineGraph1_, throttleAxis, fuelAxis);
        }

        private void DValue_ValueChanged(object sender, RoutedEventArgs e)
        {
            this.PlotAnalogFuelGraphs();
        }
    }
}

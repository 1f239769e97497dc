/*
 * Edits a fuel-usage setting and the shape of its curve for a race configuration, and previews the
 * resulting fuel curve. The constructor and SetDefaults seed the RaceConfig with an amount of 2
 * and a quadratic curve. Active copies the model into the spin control and radio buttons and keeps
 * the handler, and Deactivate writes the controls back only when the answer was yes. Value changes
 * redraw the preview through PlotAnalogFuelGraphs and DoPlot, which replace the previous line each
 * time.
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
    public partial class GIDRaceFuelDigitalUsage : UserControl, GIDIQuestion
    {
        private Database db_;
        private RaceConfig model_;
        private bool needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;
        /// <summary>
        /// The line currently on the plotter; DoPlot needs it so it can remove the old line before
        /// drawing a new one.
        /// </summary>
        private Microsoft.Research.DynamicDataDisplay.LineGraph lineGraph1_;

        public GIDRaceFuelDigitalUsage(Database db, RaceConfig model, bool needsAsking)
        {
            db_ = db;
            model_ = model;
            needsAsking_ = needsAsking;

            InitializeComponent();

            // The spin control cannot go below zero and steps by quarters, so 2 becomes 2.25 after
            // one step up.
            this.DValue.Minimum = 0;
            this.DValue.Increment = 0.25;

            SetDefaults();
            Localization.Set(GID_DHeader, "GID_RFuelDigitalUsageHeader");
            Localization.Set(GID_DLess, "GID_RFuelDigitalUsageLess");
            GID_DLabel.Content = Localization.Get("GID_RFuelDigitalUsageLabel", "GID_RFuelDigitalUsageLabel");

            this.FuelLinear.Content = Localization.Get("GID_RFuelTypeLinear", "GID_RFuelTypeLinear");
            this.FuelQuadratic.Content = Localization.Get("GID_RFuelTypeQuadratic", "GID_RFuelTypeQuadratic");
            this.FuelCubic.Content = Localization.Get("GID_RFuelTypeCubic", "GID_RFuelTypeCubic");

            this.PlotHeader.Content = Localization.Get("GID_RFuelDigitalPlotHeader", "GID_RFuelDigitalPlotHeader");
            this.PlotXAxis.Content = Localization.Get("GID_RFuelDigitalPlotXAxis", "GID_RFuelDigitalPlotXAxis");
            this.PlotYAxis.Content = Localization.Get("GID_RFuelDigitalPlotYAxis", "GID_RFuelDigitalPlotYAxis");
        }

        public void SetDefaults()
        {
            // The default goes into the control first and is then read back into the model, so the
            // two start out equal.
            this.DValue.Value = 2;
            model_.FuelDigitalUsage = this.DValue.Value.Value;
            this.FuelQuadratic.IsChecked = true;
            model_.FuelDigitalType = FuelCurveType.Quadratic;
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
        {
            // Reloads the controls from the model rather than from defaults, so a value saved
            // earlier shows again when the question is revisited.
            this.DValue.Value = model_.FuelDigitalUsage;

            if (model_.FuelDigitalType == FuelCurveType.Linear)
            {
                this.FuelLinear.IsChecked = true;
            }
            else if (model_.FuelDigitalType == FuelCurveType.Quadratic)
            {
                this.FuelQuadratic.IsChecked = true;
            }
            else
            {
                this.FuelCubic.IsChecked = true;
            }
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected)
        {
            // The model changes only on a yes answer; any other exit leaves the earlier settings
            // in place.
            if (yesSelected)
            {
                model_.FuelDigitalUsage = this.DValue.Value.Value;
                if (this.FuelLinear.IsChecked.Value)
                {
                    model_.FuelDigitalType = FuelCurveType.Linear;
                }
                else if (this.FuelQuadratic.IsChecked.Value)
                {
                    model_.FuelDigitalType = FuelCurveType.Quadratic;
                }
                else 
                {
                    model_.FuelDigitalType = FuelCurveType.Cubic;
                }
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
        /// Wraps the two arrays as plot data sources, swaps the old line for a new black line of
        /// thickness 1.0, hides the legend and fits the view to the new data. The caller stores the
        /// returned graph so the next call can remove it.
        /// </summary>
        private Microsoft.Research.DynamicDataDisplay.LineGraph DoPlot(Microsoft.Research.DynamicDataDisplay.ChartPlotter plotter, Microsoft.Research.DynamicDataDisplay.LineGraph oldLineGraph, double[] xAxis, double[] yAxis)
        {
            var x = new Microsoft.Research.DynamicDataDisplay.DataSources.EnumerableDataSource<double>(xAxis);
            var y = new Microsoft.Research.DynamicDataDisplay.DataSources.EnumerableDataSource<double>(yAxis);
            
            var composite = new Microsoft.Research.DynamicDataDisplay.DataSources.CompositeDataSource(x, y);

            // Without this removal each redraw would stack another line on the plot.
            if (oldLineGraph != null)
            {
                plotter.Children.Remove(oldLineGraph);
            }

            var newGraph = plotter.AddLineGraph(composite, Color.FromRgb(0x00, 0x00, 0x00), 1.0);

            // Each stored value is plotted as it is, using the x array as the horizontal axis and
            // the y array as the vertical one.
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

            // Linear is the starting choice, so it is used when neither quadratic nor cubic is
            // checked.
            FuelCurveType ft = FuelCurveType.Linear;
            if (this.FuelQuadratic.IsChecked.Value)
            {
                ft = FuelCurveType.Quadratic;
            } 
            else if (this.FuelCubic.IsChecked.Value)
            {
                ft = FuelCurveType.Cubic;
            }

            // Builds the fuel manager from the values currently in the controls, not from the
            // model, so the preview shows edits that have not been saved yet. Only the capacity
            // comes from the model.
            IFuelManager fm = new DigitalFuelManager(ft, this.DValue.Value.Value, model_.FuelDigitalCapacity, 0, true, true, 0, 0, 0);
            double[] throttleAxis = new double[11];
            double[] fuelAxis = new double[11];

            // Samples 11 points, with throttle from 0 to 100 in steps of 10.
            for (int i = 0; i < 11; ++i)
            {
                throttleAxis[i] = i * 0.1 * 100;

                if (fm == null)
                {
                    fuelAxis[i] = 0;
                }
                else
                {
                    // The throttle is passed as a fraction, so for i = 3 the x value is 30 and
                    // GetUsage receives 0.3.
                    fuelAxis[i] = fm.GetUsage(1.0, throttleAxis[i] / 100);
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

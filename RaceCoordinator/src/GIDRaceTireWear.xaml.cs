/*
 * A question page for the race config's MaxBrakeLoss and MaxBrakePct tire-wear values, with a live
 * chart of the curve they produce. Construction puts the 75 and 20 defaults into both the inputs
 * and the model. Active refills the inputs from the model and saves the response handler, and
 * Deactivate commits the inputs to the model only on a yes answer. Redrawing happens directly in
 * the value-changed handler, which computes 101 points and swaps them into the plotter.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace RaceCoordinator
{
    public partial class GIDRaceTireWear : UserControl, GIDIQuestion
    {
        private Database db_;
        private RaceConfig model_;
        private bool needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDRaceTireWear(Database db, RaceConfig model, bool needsAsking)
        {
            db_ = db;
            model_ = model;
            needsAsking_ = needsAsking;
            InitializeComponent();
            SetDefaults();

            Localization.Set(GID_DHeader, "GID_RTireWearHeader");
            Localization.Set(GID_DLess, "GID_RTireWearLess");
            GID_DLabel.Content = Localization.Get("GID_RTireWearMaxLossLabel", "GID_RTireWearMaxLossLabel");
            GID_DLabel2.Content = Localization.Get("GID_RTireWearMaxPctLabel", "GID_RTireWearMaxPctLabel");
            PlotHeader.Content = Localization.Get("GID_RTireWearPlotHeader", "GID_RTireWearPlotHeader");
            PlotXAxis.Content = Localization.Get("GID_RTireWearPlotXAxis", "GID_RTireWearPlotXAxis");
            PlotYAxis.Content = Localization.Get("GID_RTireWearPlotYAxis", "GID_RTireWearPlotYAxis");
        }

        /// <summary>
        /// Because the constructor calls this, any earlier MaxBrakeLoss and MaxBrakePct in the
        /// model are reset to the defaults.
        /// </summary>
        public void SetDefaults()
        {
            DValue.Value = 75; // Percent
            DValue2.Value = 20; // Percent

            model_.TireWear.MaxBrakeLoss = DValue.Value.Value;
            model_.TireWear.MaxBrakePct = DValue2.Value.Value;
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
        {
            DValue.Value = model_.TireWear.MaxBrakeLoss;
            DValue2.Value = model_.TireWear.MaxBrakePct;

            responseHandler_ = handler;
        }

        /// <summary>
        /// A no answer leaves the model untouched, keeping the last accepted or default values.
        /// </summary>
        public void Deactivate(bool yesSelected)
        {
            if (yesSelected)
            {
                model_.TireWear.MaxBrakeLoss = DValue.Value.Value;
                model_.TireWear.MaxBrakePct = DValue2.Value.Value;
            }
        }

        public void HandleYes()
        {
            // Uses the handler saved by Active, which must have run before this.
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
        /// Holds the line last added so the next redraw can remove it; it starts as null.
        /// </summary>
        LineGraph lineGraph1_;

        private LineGraph DoPlot(ChartPlotter plotter, LineGraph oldLineGraph, double[] xAxis, double[] yAxis)
        {
            var s1 = new Microsoft.Research.DynamicDataDisplay.DataSources.EnumerableDataSource<double>(xAxis);
            var s2 = new Microsoft.Research.DynamicDataDisplay.DataSources.EnumerableDataSource<double>(yAxis);
            var c = new Microsoft.Research.DynamicDataDisplay.DataSources.CompositeDataSource(s1, s2);

            if (oldLineGraph != null)
            {
                plotter.Children.Remove(oldLineGraph);
            }

            var graph = plotter.AddLineGraph(c,
                Color.FromRgb(0, 0, 0),
                1);

            s1.SetXMapping(x => Convert.ToDouble(x));
            s2.SetYMapping(y => Convert.ToDouble(y));
            plotter.Legend.Visibility = Visibility.Hidden;
            plotter.Viewport.FitToView();

            return graph;
        }

        private void DValue_ValueChanged(object sender, RoutedEventArgs e)
        {
            // Skips drawing when the handler fires before the plotter field has been set.
            if (plotter == null)
            {
                return;
            }

            double[] xaxis = new double[101];
            double[] analogFuelUsage = new double[101];

            for (int i = 0; i <= 100; ++i)
            {
                xaxis[i] = i;
                // Percent inputs are divided by 100 for the call and the result is multiplied by
                // 100, so the y values are percentages plotted against x from 0 to 100.
                double maxPct = DValue2.Value.Value;
                analogFuelUsage[i] = Simulation.LinearInterpolation(FuelCurveType.Linear, i / 100.0, maxPct / 100.0, DValue.Value.Value / 100.0) * 100.0;
            }

            lineGraph1_ = DoPlot(plotter, lineGraph1_, xaxis, analogFuelUsage);
        }
    }
}

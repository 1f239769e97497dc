namespace RaceCoordinator
{
	using System;
	using System.Windows;                               // RoutedEventArgs
	using System.Windows.Controls;                      // CheckBox, etc.
    using Microsoft.Research.DynamicDataDisplay;

	/**
     * @brief Provides an interface to manage a race.
	 */
	public partial class ManageRace : Window
	{
        private void PlotDigitalFuelGraphs()
        {
            if (raceModel_ == null || DigtalFuelPlotter == null || FuelThrottlePlotter == null)  { return; }
            
            IFuelManager manager = raceModel_.CreateDigitalFuelManager();
            double[] x1 = new double[11];
            double[] y1 = new double[11];
            double[] x2 = new double[11];
            double[] y2 = new double[11];
            for (int i = 0; i < 11; i++)
            {
                if (manager == null)
                {                   
                    y1[i] = 0.0;
                    y2[i] = 100.0; 
                    x1[i] = 100.0;
                    x2[i] = 100.0;
                }
                else
                {
                    x1[i] = i * 0.10 * 100;
                    y1[i] = manager.GetUsage(1.0, x1[i] / 100.0);
                    x2[i] = 100 - i * 0.10 * 100;
                    if (x2[i] == 0.0)
                    {
                        y2[i] = raceModel_.FuelOofThrottlePCT;
                    }
                    else
                    {
                        y2[i] = manager.GetThrottlePct(raceModel_, x2[i] / 100.0) * 100;
                    }
                }
            }
            digitalLineGraph_ = DoPlot(DigtalFuelPlotter, digitalLineGraph_, x1, y1);
            digitalFuelThrottleGraph_ = DoPlot(FuelThrottlePlotter, digitalFuelThrottleGraph_, x2, y2);
        }

        private void PlotAnalogFuelGraphs()
        {
            if (raceModel_ == null || FuelAnalogPlotter == null || FuelAnalogPlotter2 == null) { return; }           

            IFuelManager manager = raceModel_.CreateAnalogFuelManager();
            double[] x1 = new double[101];  // Use same X values for both graphs
            double[] y1 = new double[101];
            double maxLapTime = raceModel_.FuelAnalogMaxLapTime;
            double minLapTime = maxLapTime / 2;
            double delta = (maxLapTime * 2 - minLapTime) / 101;
            for (int i = 0; i < 101; i++) 
            {
                if (manager == null)
                {                   
                    y1[i] = 0.0;
                    x1[i] = 0.0;
                }
                else
                {
                    x1[i] = maxLapTime * 0.5 + i * delta;
                    y1[i] = manager.GetUsage(x1[i], 0.0);
                }
            }
            lineGraph1_ = DoPlot(FuelAnalogPlotter, lineGraph1_, x1, y1);

            double[] x2 = new double[y1.Length];
            for (int i = 0; i < x2.Length; i++)
            {
                if (y1[i] > 0.0)
                {
                    double number = raceModel_.FuelAnalogCapacity / y1[i];
                    x2[i] = number * x1[i];
                }
                else
                {
                    x2[i] = 0.0;
                }
            }
            lineGraph2_ = DoPlot(FuelAnalogPlotter2, lineGraph2_, x2, x1);
        }

		/**
         * @brief Specify that the digital fuel use flag may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param args Required paramater for WPF event handler.
		 */
        private void FuelDigitalUseDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.FuelDigitalUse = (bool) FuelDigtalUse.IsChecked;
            }
            dirty_ = true;

            if (raceModel_ != null && raceModel_.FuelDigitalUse)
            {
                PlotDigitalFuelGraphs();
                DigitalGraphs.Visibility = Visibility.Visible;
            }
            else
            {
                DigitalGraphs.Visibility = Visibility.Hidden;
            }
            UpdateXamlFile();
        }

		/**
         * @brief Specify that the analog fuel use flag may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param args Required paramater for WPF event handler.
		 */
        private void FuelUseDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.FuelAnalogUse = (bool) FuelAnalogUse.IsChecked;
            }
            dirty_ = true;

            if (raceModel_ != null && raceModel_.FuelAnalogUse)
            {
                PlotAnalogFuelGraphs();
                FuelAnalogPlotter.Visibility = Visibility.Visible;
                FuelAnalogPlotter2.Visibility = Visibility.Visible;
            }
            else
            {
                FuelAnalogPlotter.Visibility = Visibility.Hidden;
                FuelAnalogPlotter2.Visibility = Visibility.Hidden;
            }
            UpdateXamlFile();
        }

        private void FuelUsagePerSecondDirty(object sender, TextChangedEventArgs e)
		{
            if (raceModel_ != null)
            {
                try { raceModel_.FuelDigitalUsage = Convert.ToDouble(FuelDigtalUsage.Text);  }
                catch { }
            }
            dirty_ = true;
            PlotDigitalFuelGraphs();
        }

		/**
         * @brief Specify that the fuel capacity may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void FuelMaxDirty(object sender, TextChangedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try 
                {
                    if (sender == FuelAnalogMax)
                    {
                        raceModel_.FuelAnalogCapacity = Convert.ToDouble(FuelAnalogMax.Text);
                    }
                    else
                    {
                        raceModel_.FuelDigitalCapacity = Convert.ToDouble(FuelDigtalMax.Text);
                    }
                } 
                catch { }
                dirty_ = true;
                PlotAnalogFuelGraphs();
                PlotDigitalFuelGraphs();
            }
        }

        private void FuelMaxThrottleLossDirty(object sender, RoutedEventArgs e)
        {
            raceModel_.FuelDigitalMaxThrottleLossPCT = (double) FuelDigtalMaxThrottleLoss.Value; 
            dirty_ = true;
            PlotAnalogFuelGraphs();
            PlotDigitalFuelGraphs();
        }

        private void FuelMinFuelDirty(object sender, RoutedEventArgs e)
        {
            raceModel_.FuelDigitalMaxSpeedPCT = (double) FuelDigtalMinFuel.Value; 
            dirty_ = true;
            PlotAnalogFuelGraphs();
            PlotDigitalFuelGraphs();
        }

        private void FuelOofThrottlePctDirty(object sender, RoutedEventArgs e)
        {
            raceModel_.FuelOofThrottlePCT = (double)FuelOofThrottlePct.Value;
            dirty_ = true;
            PlotAnalogFuelGraphs();
            PlotDigitalFuelGraphs();
        }

		/**
         * @brief Specify that the fuel pit delay may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void FuelPitDelayDirty(object sender, TextChangedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try             
                { 
                    if (sender == FuelAnalogPitDelay)
                    {
                        raceModel_.FuelAnalogPitStartDelayMin = Convert.ToDouble(FuelAnalogPitDelay.Text); 
                    }
                    else if (sender == FuelAnalogPitDelayMax)
                    {
                        raceModel_.FuelAnalogPitStartDelayMax = Convert.ToDouble(FuelAnalogPitDelayMax.Text); 
                    }
                    else if (sender == FuelDigtalPitDelay)
                    {
                        raceModel_.FuelDigitalPitStartDelayMin = Convert.ToDouble(FuelDigtalPitDelay.Text); 
                    }
                    else
                    {
                        raceModel_.FuelDigitalPitStartDelayMax = Convert.ToDouble(FuelDigtalPitDelayMax.Text); 
                    }
                } 
                catch { }
            }
            dirty_ = true;
        }

        private void PitLaneThrottlePCTDirty(object sender, TextChangedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try
                {
                    raceModel_.PitThrottlePCT = Convert.ToDouble(PitLaneThrottlePCT.Text);
                }
                catch { }
            }
            dirty_ = true;
        }

		/**
         * @brief Specify that the fuel start level may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void FuelStartLevelDirty(object sender, TextChangedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try             
                { 
                    if (sender == FuelAnalogStartLevel)
                    {
                        raceModel_.FuelAnalogStartLevel = Convert.ToDouble(FuelAnalogStartLevel.Text); 
                    }
                    else
                    {
                        raceModel_.FuelDigitalStartLevel = Convert.ToDouble(FuelDigtalStartLevel.Text); 
                    }
                } 
                catch { }
            }
            dirty_ = true;
        }

		/**
         * @brief Specify that the fuel refuel rate may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void FuelRefuelRateDirty(object sender, TextChangedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try             
                { 
                    if (sender == FuelAnalogRefuelRate)
                    {
                        raceModel_.FuelAnalogRefuelRate = Convert.ToDouble(FuelAnalogRefuelRate.Text); 
                    }
                    else
                    {
                        raceModel_.FuelDigitalRefuelRate = Convert.ToDouble(FuelDigtalRefuelRate.Text); 
                    }
                } 
                catch { }
            }
            dirty_ = true;
            PlotAnalogFuelGraphs();
            PlotDigitalFuelGraphs();
        }

		/**
         * @brief Specify that the fuel max lap time may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void FuelMaxTimeDirty(object sender, TextChangedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try             
                { 
                    raceModel_.FuelAnalogMaxLapTime = Convert.ToDouble(FuelAnalogMaxLapTime.Text); 
                } 
                catch { }
            }

            dirty_ = true;
            PlotAnalogFuelGraphs();
            PlotDigitalFuelGraphs();
        }

		/**
         * @brief Specify that the fuel max per lap may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void FuelMaxPerLapDirty(object sender, TextChangedEventArgs e)
        {
            if(raceModel_ != null)
            {
                try             
                { 
                    raceModel_.FuelAnalogMaxPerLap = Convert.ToDouble(FuelAnalogMaxPerLap.Text); 
                } 
                catch { }
            }

            dirty_ = true; 
            PlotAnalogFuelGraphs();
        }

		/**
         * @brief Specify that the end race flag may have been changed.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void FuelEndRaceDirty(object sender, RoutedEventArgs e)
        {
            if (raceModel_ != null)
            {
                if (sender == FuelAnalogEndRace)
                {
                    raceModel_.FuelAnalogEndHeat = (bool) FuelAnalogEndRace.IsChecked;
                }
                else
                {
                    raceModel_.FuelDigitalEndHeat = (bool) FuelDigtalEndRace.IsChecked;
                }
            }
            dirty_ = true;
        }

        private void AnalogFuelTypeDirty(object sender, RoutedEventArgs e)
        {
            if(raceModel_ != null)
            {
                FuelCurveType type = (FuelCurveType) AnalogFuelCurveType.SelectedIndex;
                raceModel_.FuelAnalogType = type;
                PlotAnalogFuelGraphs();
            }

            dirty_ = true; 
        }

        private void FuelTypeDirty(object sender, RoutedEventArgs e)
        {
            if(raceModel_ != null)
            {
                FuelCurveType type = FuelCurveType.Linear;
                if(FuelDigtalQuadratic.IsChecked.Value)
                {
                    type = FuelCurveType.Quadratic;
                }
                else if(FuelDigtalCubic.IsChecked.Value)
                {
                    type = FuelCurveType.Cubic;
                }
                
                raceModel_.FuelDigitalType = type;
                PlotDigitalFuelGraphs();
            }

            dirty_ = true; 
        }

		/**
         * @brief Allow user to specify the URI prefix for the tire wear indicator.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void BrowseTireWearIndicatorImageCB(object sender, RoutedEventArgs e)
        {
            // Have user browse for an indicator
            string filename = BrowseImageCB(TireWearIndicatorImage);

            // If user chose an indicator, remove 100 and .png, because that is the staring index,
            if (filename != null)
            {
                int i = filename.LastIndexOf('_');
                if (i >= 0)
                {
                    TireWearConfig tireWear = raceModel_.TireWear;
                    tireWear.IndicatorPrefixURI = filename.Substring(0, i + 1);
                }
            }
        }

		/**
         * @brief Allow user to specify the URI prefix for the fuel indicator.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void BrowseFuelIndicatorImageCB(object sender, RoutedEventArgs e)
        {
            // Have user browse for an indicator
            string filename = BrowseImageCB(fuelIndicatorImage);

            // If user chose an indicator, remove 100 and .png, because that is the staring index,
            if (filename != null)
            {
                int i = filename.LastIndexOf('_');
                if (i >= 0)
                {
                    raceModel_.FuelIndicatorPrefixURI = filename.Substring(0, i + 1);
                }
            }
        }

		/**
         * @brief Allow user to specify the URI prefix for the black flag indicator.
		 * @param sender Required paramater for WPF event handler.
		 * @param e Required paramater for WPF event handler.
		 */
        private void BrowseBlackFlagIndicatorImageCB(object sender, RoutedEventArgs e)
        {
            // Have user browse for an indicator
            string filename = BrowseImageCB(blackFlagIndicatorImage);

            // If user chose an indicator, remove 100 and .png, because that is the staring index,
            if (filename != null)
            {
                int i = filename.LastIndexOf('_');
                if (i >= 0)
                {
                    raceModel_.BlackFlagIndicatorPrefixURI = filename.Substring(0, i + 1);
                }
            }
        }
    }
}

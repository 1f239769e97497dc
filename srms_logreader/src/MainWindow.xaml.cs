/*
 * Loads a log through LogReader when the window opens and whenever a new file is picked, then
 * redraws seven ScottPlot charts for the car chosen in CarId. Every redraw goes through
 * SetupGraphs, which passes each of the reader's per-car series to its own plot method. Each
 * method clears its chart, draws only if the selected car has data, and always refreshes, so an
 * empty chart replaces stale lines. The selected id is one-based and becomes a list index by
 * subtracting one. Three charts bin timestamps into per-second counts with the same loop, and the
 * others plot values against seconds since the car's first entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Windows.Controls;

namespace srms_logreader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The window starts on a fixed file name in the default data directory. If that file
            // cannot be read, Parse leaves the reader empty and the charts stay blank.
            LogFile.Content = GetDefaultDirectory() + @"\CarDataLog.txt";
            reader_ = new LogReader();
            reader_.Parse(LogFile.Content as String);
            // The car count is the number of car-data lists, which is the highest car id seen in
            // car packets, so selecting the maximum shows that car. With no car packets both
            // become 0, the index becomes -1, and every plot method skips drawing.
            CarId.Maximum = reader_.GetCarData().Count;
            CarId.Value = CarId.Maximum;

            SetupGraphs();
        }

        public string GetDefaultDirectory()
        {
            // Uses the machine-wide application data folder and falls back to the working
            // directory when that path is empty. The same subfolder is appended in either case.
            string meldetro = @"\Scorpius RMS";
            string cwd = Directory.GetCurrentDirectory();
            string datadir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            if (datadir == null || datadir.Length == 0)
            {
                return cwd + meldetro;
            }
            return datadir + meldetro;
        }

        private void SetupGraphs()
        {
            // Returns without drawing when no reader has been assigned.
            if (reader_ != null)
            {
                PlotCarData(reader_.GetCarData());
                PlotTransmissionLatencyData(reader_.GetTransmissionLatencyData());
                PlotLbData(reader_.GetLbData(), reader_.GetLapData(), reader_.GetMissedLapData());
                PlotControllerData(reader_.GetControllerData());
                // Controller data feeds two charts: message count per second here, and the
                // throttle and brake values on the next line.
                PlotControllerValueData(reader_.GetControllerData());
                PlotDynamicDataSent(reader_.GetDynamicData());
                PlotDynamicDataLatency(reader_.GetDynamicSentLatencyData());
            }
        }

        private void BrowseLogFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            // The dialog opens in the folder of the file currently shown in the label.
            dialog.InitialDirectory = System.IO.Path.GetDirectoryName(LogFile.Content as String);
            if (dialog.ShowDialog() == true)
            {
                LogFile.Content = dialog.FileName;
                // A new reader is needed because Parse only appends; reusing the old one would mix
                // two logs in one series.
                reader_ = new LogReader();
                reader_.Parse(LogFile.Content as String);

                // The car range is reset to the new log, and the highest id is selected again.
                CarId.Maximum = reader_.GetCarData().Count;
                CarId.Value = CarId.Maximum;

                SetupGraphs();
            }
        }

        private void CarIdChanged(object sender, RoutedEventArgs args)
        {
            // Any change of the car id replots all seven charts from the data already parsed; the
            // file is not read again.
            SetupGraphs();
        }

        private void PlotControllerValueData(List<List<KeyValuePair<DateTime, ControllerData>>> controllerData)
        {
            // Clearing first removes the previous car's lines before anything is drawn.
            ControllerValuesPlot.Plot.Clear();

            // CarId is one-based, so subtracting one gives the index into the per-car lists.
            int carId = (int)CarId.Value - 1;
            if (carId >= 0 && carId < controllerData.Count && controllerData[carId].Count > 0)
            {
                // Convert the date times into a double value
                double[] times = new double[controllerData[carId].Count];
                double[] throttle = new double[controllerData[carId].Count];
                double[] brake = new double[controllerData[carId].Count];
                // X values are seconds since this car's first controller message.
                DateTime start = controllerData[carId][0].Key;
                for (int i = 0; i < controllerData[carId].Count; ++i)
                {
                    times[i] = (controllerData[carId][i].Key - start).TotalSeconds;
                    // For example, a byte of 128 becomes 128 / 255 * 100, about 50.2 percent. The
                    // cast to Double keeps the division from truncating to 0.
                    throttle[i] = (Double)(controllerData[carId][i].Value.Throttle) / 255 * 100; //Convert from byte to a percent
                    brake[i] = (Double)(controllerData[carId][i].Value.Brake) / 255 * 100;
                }
                ControllerValuesPlot.Plot.AddScatter(times, throttle).Color = System.Drawing.Color.Green;
                ControllerValuesPlot.Plot.AddScatter(times, brake).Color = System.Drawing.Color.Red;
                ControllerValuesPlot.Plot.Title("Controller Value");
                ControllerValuesPlot.Plot.XAxis.Label("Time (seconds)");
                ControllerValuesPlot.Plot.YAxis.Label("Percent");
            }
            // Refresh runs even when nothing was added, so a car without data shows an empty chart
            // instead of the old one.
            ControllerValuesPlot.Refresh();
        }

        private void PlotControllerData(List<List<KeyValuePair<DateTime, ControllerData>>> controllerData)
        {
            ControllerPlot.Plot.Clear();

            int carId = (int)CarId.Value - 1;
            if (carId >= 0 && carId < controllerData.Count && controllerData[carId].Count > 0)
            {
                // This is the span between the first and last message. A span of 2.3 s gives 3
                // bins, numbered 0 to 2.
                double seconds = (controllerData[carId][controllerData[carId].Count - 1].Key - controllerData[carId][0].Key).TotalSeconds;
                if (seconds > 1) //Only plot if data spans over a second
                {
                    double[] seconds_arr = new double[(int)seconds+1];
                    double[] controllerDataPerSecond = new double[(int)seconds+1];
                    DateTime start = controllerData[carId][0].Key;
                    Int32 messageCountPerSecond = 0;
                    Int32 index = 0;
                    for (int i = 0; i < controllerData[carId].Count; ++i)
                    {
                        // val is the number of seconds since the start of the current bin.
                        double val = (controllerData[carId][i].Key - start).TotalSeconds;
                        if (val >= 1) //Finished the current second, start a new one
                        {
                            // When a message falls one or more whole seconds past the bin start,
                            // the first pass writes the running count and further passes write 0
                            // for the empty seconds. With messages at 0.0, 0.5 and 2.3 s, the 2.3
                            // s message gives val 2.3, so bin 0 gets 2, bin 1 gets 0, and that
                            // message opens bin 2.
                            for (int j = 0; j < (int)val; ++j)
                            {
                                seconds_arr[index] = index;
                                controllerDataPerSecond[index] = messageCountPerSecond;
                                messageCountPerSecond = 0;
                                ++index;
                            }

                            // The bin start moves by whole seconds only, so bins stay aligned to
                            // the first message rather than to the message that closed them.
                            start = start.AddSeconds((double)(int)val);
                        }
                        ++messageCountPerSecond;
                        
                    }
                    //Add the last second
                    seconds_arr[index] = index;
                    // The count still running after the loop belongs to the last bin; in the
                    // example above, bin 2 gets 1.
                    controllerDataPerSecond[index] = messageCountPerSecond;
                    ControllerPlot.Plot.AddScatter(seconds_arr, controllerDataPerSecond);
                    ControllerPlot.Plot.Title("Controller Data (per second)");
                    ControllerPlot.Plot.XAxis.Label("Time (seconds)");
                    ControllerPlot.Plot.YAxis.Label("Count");
                }
            }
                              
            ControllerPlot.Refresh();
        }


        private void PlotLbData(List<List<KeyValuePair<DateTime, Byte>>> lbData, List<List<DateTime>> lapData, List<List<DateTime>> missedLapData)
        {
            LBPlot.Plot.Clear();
            int carId = (int)CarId.Value - 1;
            if(carId >= 0 && carId < lbData.Count && lbData[carId].Count > 0)
            {
                // Convert the date times into a double value
                double[] times = new double[lbData[carId].Count];
                double[] lbs = new double[lbData[carId].Count];
                // All x values, including the lap and missed-lap lines, are measured from the
                // car's first stored lane change, so markers line up with the lane trace. A lap
                // logged before that change gets a negative x.
                DateTime start = lbData[carId][0].Key;
                for (int i = 0; i < lbData[carId].Count; ++i)
                {
                    times[i] = (lbData[carId][i].Key - start).TotalSeconds;
                    lbs[i] = lbData[carId][i].Value;
                }
                LBPlot.Plot.AddScatter(times, lbs);
                // Lap and missed-lap lists are bounds-checked separately, because each grows only
                // when its own message names the car.
                if (carId < lapData.Count)
                {
                    //Plot Vertical lines for each lap marker
                    for (int i = 0; i < lapData[carId].Count; ++i)
                    {
                        var time = (lapData[carId][i] - start).TotalSeconds; //Convert from datetime to double
                        LBPlot.Plot.AddVerticalLine(time).Color = System.Drawing.Color.LawnGreen; //Green line for a lap
                    }
                }
                if (carId < missedLapData.Count)
                {
                    //Plot Vertical lines for each Missed Lap marker
                    for (int i = 0; i < missedLapData[carId].Count; ++i)
                    {
                        var time = (missedLapData[carId][i] - start).TotalSeconds;
                        // Missed laps use the default line color, which sets them apart from the
                        // green lap lines.
                        LBPlot.Plot.AddVerticalLine(time); //Place the line for the missed lap
                    }
                }
                LBPlot.Plot.Title("Lane Brains");
                LBPlot.Plot.XAxis.Label("Time (seconds)");
                LBPlot.Plot.YAxis.Label("LB #");
            }
            LBPlot.Refresh();
        }

        private void PlotTransmissionLatencyData(List<List<KeyValuePair<DateTime, Int32>>> latencyData)
        {
            TransmissionLatencyPlot.Plot.Clear();

            int carId = (int)CarId.Value - 1;
            if(carId >= 0 && carId < latencyData.Count && latencyData[carId].Count > 0)
            {
                // Convert the date times into a double value
                double[] times = new double[latencyData[carId].Count];
                double[] latency = new double[latencyData[carId].Count];
                DateTime start = latencyData[carId][0].Key;
                for(int i = 0; i < latencyData[carId].Count; ++i)
                {
                    // X values are seconds since this car's first packet, and y values are the
                    // millisecond gaps LogReader stored.
                    times[i] = (latencyData[carId][i].Key - start).TotalSeconds;
                    latency[i] = latencyData[carId][i].Value;
                }
                TransmissionLatencyPlot.Plot.AddScatter(times, latency);
                // IgnoreAxisAuto keeps the 3000 ms reference line out of the automatic axis range,
                // so small gaps are not flattened by the line.
                var horizontalPlot = TransmissionLatencyPlot.Plot.AddHorizontalLine(3000); //Put a hortizontal line at 3000 milisecond mark
                horizontalPlot.IgnoreAxisAuto = true;
                TransmissionLatencyPlot.Plot.Title("Transmission Latency");
                TransmissionLatencyPlot.Plot.XAxis.Label("Time (seconds)");
                TransmissionLatencyPlot.Plot.YAxis.Label("Time (ms)");
            }
            TransmissionLatencyPlot.Refresh();
        }

        private void PlotCarData(List<List<DateTime>> carData)
        {
            CarDataPlot.Plot.Clear();

            int carId = (int)CarId.Value - 1;
            if (carId >= 0 && carId < carData.Count && carData[carId].Count > 0)
            {
                // Same per-second binning as PlotControllerData, applied to the receive times of
                // car packets.
                double seconds = (carData[carId][carData[carId].Count - 1] - carData[carId][0]).TotalSeconds;
                if (seconds > 1) //Only plot if data spans over a second
                {
                    double[] seconds_arr = new double[(int)seconds+1];
                    double[] carDataPerSecond = new double[(int)seconds+1];
                    DateTime start = carData[carId][0];
                    Int32 dataCountPerSecond = 0;
                    Int32 index = 0;
                    for (int i = 0; i < carData[carId].Count; ++i)
                    {
                        double val = (carData[carId][i] - start).TotalSeconds;
                        if (val >= 1) //Finished the current second, start a new one
                        {
                            for (int j = 0; j < (int)val; ++j)
                            {
                                seconds_arr[index] = index;
                                carDataPerSecond[index] = dataCountPerSecond;
                                dataCountPerSecond = 0;
                                ++index;
                            }

                            start = start.AddSeconds((double)(int)val);
                        }
                        ++dataCountPerSecond;

                    }
                    //Add the last second
                    seconds_arr[index] = index;
                    carDataPerSecond[index] = dataCountPerSecond;
                    CarDataPlot.Plot.AddScatter(seconds_arr, carDataPerSecond);
                    CarDataPlot.Plot.Title("Car Data (per second)");
                    CarDataPlot.Plot.XAxis.Label("Time (seconds)");
                    CarDataPlot.Plot.YAxis.Label("Count");
                }
            }
            CarDataPlot.Refresh();
        }

        private void PlotDynamicDataSent(List<List<DateTime>> sentData)
        {
            DynamicSentPlot.Plot.Clear();

            int carId = (int)CarId.Value - 1;
            if (carId >= 0 && carId < sentData.Count && sentData[carId].Count > 0)
            {
                double seconds = (sentData[carId][sentData[carId].Count - 1] - sentData[carId][0]).TotalSeconds;
                // Same per-second binning as PlotControllerData, applied to the times dynamic data
                // was sent to this car.
                if (seconds > 1) //Only plot if data spans over a second
                {
                    double[] seconds_arr = new double[(int)seconds+1];
                    double[] sentPerSecond = new double[(int)seconds+1];
                    DateTime start = sentData[carId][0];
                    Int32 sentCountPerSecond = 0;
                    Int32 index = 0;
                    for (int i = 0; i < sentData[carId].Count; ++i)
                    {
                        double val = (sentData[carId][i] - start).TotalSeconds;
                        if (val >= 1) //Finished the current second, start a new one
                        {
                            for (int j = 0; j < (int)val; ++j)
                            {
                                seconds_arr[index] = index;
                                sentPerSecond[index] = sentCountPerSecond;
                                sentCountPerSecond = 0;
                                ++index;
                            }

                            start = start.AddSeconds((double)(int)val);
                        }
                        ++sentCountPerSecond;

                    }
                    //Add the last second
                    seconds_arr[index] = index;
                    sentPerSecond[index] = sentCountPerSecond;
                    DynamicSentPlot.Plot.AddScatter(seconds_arr, sentPerSecond);
                    DynamicSentPlot.Plot.Title("Dynamic Data Sent (per second)");
                    DynamicSentPlot.Plot.XAxis.Label("Time (seconds)");
                    DynamicSentPlot.Plot.YAxis.Label("Count");
                }
            }
            DynamicSentPlot.Refresh();
        }

        private void PlotDynamicDataLatency(List<List<KeyValuePair<DateTime, Int32>>> latencyData)
        {
            DynamicLatencyPlot.Plot.Clear();

            int carId = (int)CarId.Value - 1;
            if(carId >= 0 && carId < latencyData.Count && latencyData[carId].Count > 0)
            {
                // Convert the date times into a double value
                double[] times = new double[latencyData[carId].Count];
                double[] latency = new double[latencyData[carId].Count];
                DateTime start = latencyData[carId][0].Key;
                for(int i = 0; i < latencyData[carId].Count; ++i)
                {
                    // X values are seconds since this car's first send, and y values are the gaps
                    // from the previous send in milliseconds; the first point is always 0.
                    times[i] = (latencyData[carId][i].Key - start).TotalSeconds;
                    latency[i] = latencyData[carId][i].Value;
                }
                DynamicLatencyPlot.Plot.AddScatter(times, latency);
                DynamicLatencyPlot.Plot.AddHorizontalLine(15); //Put a hortizontal line at 15 milisecond mark
                DynamicLatencyPlot.Plot.Title("Dynamic Data Send Latency");
                DynamicLatencyPlot.Plot.XAxis.Label("Time (seconds)");
                DynamicLatencyPlot.Plot.YAxis.Label("Time (ms)");
            }
            DynamicLatencyPlot.Refresh();
        }

        /// <summary>
        /// Null until the constructor parses the first file, then replaced, never cleared, by each
        /// file chosen through the dialog.
        /// </summary>
        private LogReader? reader_;
    }
}

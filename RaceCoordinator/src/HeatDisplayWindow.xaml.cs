/*
 * Lists the race's heats, one line each: the heat number and then the driver on each lane in
 * the lane's colours. The current heat is selected and scrolled into view.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RaceCoordinator
{
    public partial class HeatDisplayWindow : Window
    {
        public HeatDisplayWindow(Database db, TrackModel track, List<HeatModel> heats, int heatNumber)
        {
            InitializeComponent();

            // One converter serves every lane. Lane colour strings must be something
            // BrushConverter can parse, such as a colour name or "#RRGGBB".
            BrushConverter converter = new BrushConverter();
            for (int i = 0; i < heats.Count; ++i)
            {
                StackPanel line = new StackPanel();
                line.Orientation = Orientation.Horizontal;
                // Heat numbers are shown 1-based: index 0 is shown as "1".
                line.Children.Add(new Label { Content = (i + 1).ToString(), Width = 40 });
                for (int lane = 0; lane < heats[i].Drivers.Count; ++lane)
                {
                    Label name = new Label { Content = heats[i].Drivers[lane].Driver.Driver.Name, Width = 120 };
                    // Drivers on lanes beyond the track's lane list keep the default label
                    // colours.
                    if (lane < track.Lanes.Length)
                    {
                        name.Background = (Brush)converter.ConvertFromString(track.Lanes[lane].Color);
                        name.Foreground = (Brush)converter.ConvertFromString(track.Lanes[lane].FontColor);
                    }
                    line.Children.Add(name);
                }
                HeatListBox.Items.Add(line);
            }
            // heatNumber is a 0-based index into heats; a value out of range leaves nothing
            // selected.
            if (heatNumber >= 0 && heatNumber < heats.Count)
            {
                HeatListBox.SelectedIndex = heatNumber;
                HeatListBox.ScrollIntoView(HeatListBox.SelectedItem);
            }
        }
    }
}

/*
 * Set-up window of a Carrera interface: its name, the control unit's port and the optional
 * Carduino and its port. Config is the accepted configuration, or null when the window was
 * cancelled.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    public class ManageCarrera : Window
    {
        private readonly TextBox name_ = new TextBox();
        private readonly ComboBox port_ = new ComboBox();
        private readonly CheckBox carduinoEnabled_ = new CheckBox();
        private readonly ComboBox carduinoPort_ = new ComboBox();
        /// <summary>
        /// Stays null until Accept is clicked, so closing the window or pressing Cancel leaves
        /// Config null.
        /// </summary>
        private CarreraConfig config_;

        public ManageCarrera(string startDir, CarreraConfig config)
        {
            Title = "Carrera Interface";
            SizeToContent = SizeToContent.WidthAndHeight;
            // Both lists get the same port names, read once when the window is built; a port
            // plugged in later does not appear in them.
            foreach (string port in SerialPort.GetPortNames())
            {
                port_.Items.Add(port);
                carduinoPort_.Items.Add(port);
            }
            // Editable, so a port that is not listed can still be typed in, and a saved port that
            // is missing still shows as text.
            port_.IsEditable = true;
            carduinoPort_.IsEditable = true;
            name_.Text = config.Name;
            port_.Text = config.COMPort;
            // The config holds the Carduino flag as an int, where any nonzero value counts as on;
            // Accept writes it back as 1 or 0.
            carduinoEnabled_.IsChecked = config.CarduinoEnabled != 0;
            carduinoPort_.Text = config.CarduinoPort;
            carduinoEnabled_.Content = "Carduino";

            Button accept = new Button { Content = "Accept", IsDefault = true, Margin = new Thickness(4) };
            // IsCancel lets Esc close the window without building a config; IsDefault lets Enter
            // click Accept.
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(4) };
            accept.Click += (o, e) =>
            {
                // IsChecked is nullable, and only true gives 1, so an unset box counts as off.
                config_ = new CarreraConfig(name_.Text, port_.Text, carduinoEnabled_.IsChecked == true ? 1 : 0, carduinoPort_.Text);
                Close();
            };

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(accept);
            buttons.Children.Add(cancel);
            StackPanel panel = new StackPanel { Margin = new Thickness(8), MinWidth = 260 };
            panel.Children.Add(new Label { Content = "Name" });
            panel.Children.Add(name_);
            panel.Children.Add(new Label { Content = "Control unit port" });
            panel.Children.Add(port_);
            panel.Children.Add(carduinoEnabled_);
            panel.Children.Add(new Label { Content = "Carduino port" });
            panel.Children.Add(carduinoPort_);
            panel.Children.Add(buttons);
            Content = panel;
        }

        public CarreraConfig Config
        {
            get { return config_; }
        }
    }
}

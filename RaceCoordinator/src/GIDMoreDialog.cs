/*
 * Builds the modal help window that a question's More button opens. GIDMoreDialog puts any content
 * above a right-aligned OK button and sizes to fit. GIDMoreText is a bold header over wrapped
 * text, both looked up as localisation keys. The factories build a fresh window on every Get,
 * because a closed WPF window cannot be shown again.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Window showing the "more" help of a guided-setup question.
    /// </summary>
    public class GIDMoreDialog : Window
    {
        public GIDMoreDialog(string title, UserControl content)
        {
            // The title is a localisation key that falls back to the key text itself.
            Title = Localization.Get(title, title);
            SizeToContent = SizeToContent.WidthAndHeight;
            // The window grows with its content up to 700 wide; wrapped text then flows into more
            // lines.
            MaxWidth = 700;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Button ok = new Button();
            ok.Content = Localization.Get("GID_DialogOk", "OK");
            ok.Width = 80;
            ok.Margin = new Thickness(5);
            // As both default and cancel, Enter and Escape each close the window.
            ok.IsDefault = true;
            ok.IsCancel = true;
            ok.HorizontalAlignment = HorizontalAlignment.Right;
            ok.Click += (sender, e) => Close();

            DockPanel panel = new DockPanel();
            panel.Margin = new Thickness(10);
            DockPanel.SetDock(ok, Dock.Bottom);
            // The button is docked and added before the content, so the content is the last child
            // and fills the rest of the panel.
            panel.Children.Add(ok);
            panel.Children.Add(content);
            Content = panel;
        }
    }

    /// <summary>
    /// A header and a text, both localisation keys.
    /// </summary>
    public class GIDMoreText : UserControl
    {
        public GIDMoreText(string header, string text)
        {
            TextBlock headerText = new TextBlock();
            headerText.Text = Localization.Get(header, header);
            headerText.FontWeight = FontWeights.Bold;
            headerText.TextWrapping = TextWrapping.Wrap;
            TextBlock moreText = new TextBlock();
            moreText.Text = Localization.Get(text, text);
            moreText.TextWrapping = TextWrapping.Wrap;
            moreText.Margin = new Thickness(0, 5, 0, 0);

            StackPanel panel = new StackPanel();
            panel.Children.Add(headerText);
            panel.Children.Add(moreText);
            Content = panel;
        }
    }

    public class GIDMoreTextFactory : GIDIMoreDialog
    {
        private string winTitle_;
        private string header_;
        private string text_;

        public GIDMoreTextFactory(string winTitle, string header, string text)
        {
            winTitle_ = winTitle;
            header_ = header;
            text_ = text;
        }

        /// <summary>
        /// Each call makes a new window from the stored keys, so More can be pressed again after
        /// the help is closed.
        /// </summary>
        public GIDMoreDialog Get()
        {
            return new GIDMoreDialog(winTitle_, new GIDMoreText(header_, text_));
        }
    }

    public class GIDMoreAudioFactory : GIDIMoreDialog
    {
        public GIDMoreDialog Get()
        {
            return new GIDMoreDialog("GID_AudioMoreWinTitle", new GIDAudioMore());
        }
    }
}

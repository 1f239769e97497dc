/*
 * A wizard question that shows a localized header and short text, can open a longer explanation in
 * a separate dialog, and moves on when yes is pressed. The hosting wizard passes its button table
 * and response handler to Active, then routes button presses to the Handle methods. Whether the
 * question is shown is left to the supplied GIDNeedsAsking object.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for GIDComment.xaml
    /// </summary>
    public partial class GIDComment : UserControl, GIDIQuestion
    {
        private string moreWinTitle_;
        private string moreHeader_;
        /// <summary>
        /// Null means there is no extended text, so the more button is not made visible and
        /// HandleMore does nothing.
        /// </summary>
        private string more_;
        private GIDNeedsAsking needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDComment(string headerText, string lessText, string moreWinTitle, string moreHeader, string more, GIDNeedsAsking needsAsking)
        {
            InitializeComponent();

            moreWinTitle_ = moreWinTitle;
            moreHeader_ = moreHeader;
            more_ = more;
            needsAsking_ = needsAsking;

            GID_Header.Text = Localization.Get(headerText, headerText);
            GID_Less.Text = Localization.Get(lessText, lessText);
        }

        public void Active(System.Collections.Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
        {
            if (opaque)
            {
                if (more_ != null)
                {
                    Button more = (Button) actionButtons["more"];
                    more.Visibility = Visibility.Visible;
                }
                Button no = (Button)actionButtons["no"];
                no.Visibility = Visibility.Hidden;
            }

            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected)
        {
        }

        public void HandleMore()
        {
            if (more_ != null)
            {
                // The title, header and body go to the dialog without localization, unlike the
                // header and short text set in the constructor, and ShowDialog blocks until the
                // dialog closes.
                new GIDMoreDialog(moreWinTitle_, new GIDMoreText(moreHeader_, more_)).ShowDialog();
            }
        }

        public void HandleNo()
        {
        }

        public void HandleYes()
        {
            responseHandler_.NextQuestion(true, true, 1);
        }

        public bool NeedsAsking()
        {
            return needsAsking_.NeedsAsking();
        }

        public void SetDefaults()
        {
        }
    }
}

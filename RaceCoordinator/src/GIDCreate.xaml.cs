/*
 * A wizard step that asks the model to create its result when yes is pressed. It moves to the next
 * question only if that succeeds; otherwise it shows a localized warning and the wizard stays on
 * this step. In opaque mode it relabels the shared yes button with a save caption. It always
 * reports that it needs asking, and its no and more handlers do nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for GIDCreate.xaml
    /// </summary>
    public partial class GIDCreate : UserControl, GIDIQuestion
    {
        private Database db_;
        private IWIZModel model_;
        private string failedTitle_;
        private string failedBody_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDCreate(Database db, IWIZModel model, string headerText, string lessText, string failedTitle, string failedBody)
        {
            db_ = db;
            model_ = model;

            InitializeComponent();
            SetDefaults();

            failedTitle_ = Localization.Get(failedTitle, failedTitle);
            failedBody_ = Localization.Get(failedBody, failedBody);

            GID_DHeader.Text = Localization.Get(headerText, headerText);
            GID_DLess.Text = Localization.Get(lessText, lessText);
        }

        public void SetDefaults()
        {
        }

        public void Active(System.Collections.Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
        {
            responseHandler_ = handler;
            if (opaque)
            {
                Button yes = (Button)actionButtons["yes"];
                yes.Content = Localization.Get("GID_DialogSave", "GID_DialogSave");
            }
        }

        public void Deactivate(bool yesSelected)
        {
        }

        /// <summary>
        /// responseHandler_ is set only in Active, so Active must run before a yes press. If Create
        /// returns false, the step stays current and yes can be pressed again.
        /// </summary>
        public void HandleYes()
        {
            if (model_.Create())
            {
                responseHandler_.NextQuestion(true, false, 1);
            }
            else
            {
                MessageBox.Show(null, failedBody_, failedTitle_, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public void HandleNo()
        {
        }

        public void HandleMore()
        {
        }

        public bool NeedsAsking()
        {
            return true;
        }
    }
}

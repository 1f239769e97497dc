/*
 * Lets the user browse the stored racers, edit one, and add, update or remove it in the driver
 * database, with an avatar image and audio callout files picked from disk. The selected racer is
 * loaded into model_ and bound as the DataContext, and model_.IsChanged drives the discard prompts
 * on switching racers and on closing. selectedDriverIndex_ holds the last accepted selection so
 * that a declined switch can be undone. After each successful database call the model's changes
 * are accepted and InitDriverList rebuilds the list. Rebuilding reselects a racer and so reloads
 * model_ through the selection handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;


using DB = RaceCoordinator.Database;

namespace RaceCoordinator
{
    public partial class ExpertDriverSetup : Window
    {
        /// <summary>
        /// The racers of the driver store in store order, as the list box shows them.
        /// </summary>
        private class DriverModelView
        {
            public List<DriverModel> AvailableDrivers = new List<DriverModel>();

            public DriverModelView()
            {
                foreach (System.Collections.Hashtable row in DriverDatabase.INSTANCE.GetDrivers())
                {
                    AvailableDrivers.Add(DriverModel.InitDriver(null, row));
                }
            }
        }

        // ATTRIBUTES ****************

        private string startDir_;
        /// <summary>
        /// Rebuilt on each InitDriverList call, so the list matches the database after every
        /// change.
        /// </summary>
        private DriverModelView dmv_;
        /// <summary>
        /// The racer being edited; it is set from the database on selection, or from the default
        /// model when nothing can be selected.
        /// </summary>
        private DriverModel model_;
        /// <summary>
        /// Holds -1 until a selection is accepted; new selections are compared against it to revert
        /// or skip.
        /// </summary>
        private int selectedDriverIndex_;


        // CONSTRUCTORES *************

        public ExpertDriverSetup(
              string startDir
            , bool allowDelete
        )
        {
            // Starting at -1 lets the first selection made during construction go through without
            // a discard prompt.
            this.selectedDriverIndex_ = -1;

            InitializeComponent();

            // The trailing separator lets the relative data folders be appended directly.
            this.startDir_ = startDir + "\\";

            this.Closing += this.HandleWindowClosing;

            // Selects the first racer if there is one, which loads model_; otherwise a default
            // model is bound. Either way model_ is set before the window can close, and
            // HandleWindowClosing relies on that.
            this.InitDriverList(0, 0);

            if (false == allowDelete)
            {
                this.Remove.IsEnabled = false;
                this.Remove.Visibility = Visibility.Hidden;
            }
        }


        // METHODSs ******************

        private void HandleWindowClosing(
              object sender
            , System.ComponentModel.CancelEventArgs cArgs
        )
        {
            // Answering No cancels the close, so unsaved edits stay on screen.
            if (true == this.model_.IsChanged)
            {
                MessageBoxResult res = MessageBox.Show(
                      "Inputs have been changed. Close without updating/adding the altered driver?"
                    , "Warning"
                    , MessageBoxButton.YesNo
                    , MessageBoxImage.Warning
                );
                if (res == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Reloads the racer list, then selects the racer whose DriverId equals id, or, when id is
        /// 0, the item at defaultSelection. Setting SelectedIndex raises
        /// DriverListBox_SelectionChanged, which loads model_. If id is not found, nothing is
        /// selected and model_ keeps its previous value. An out-of-range defaultSelection, as with
        /// an empty list, binds a default model instead.
        /// </summary>
        private void InitDriverList(int defaultSelection, int id)
        {
            this.dmv_ = new DriverModelView();
            this.DriverListBox.ItemsSource = this.dmv_.AvailableDrivers;

            if (id != 0)
            {
                for (int idx = 0; idx < dmv_.AvailableDrivers.Count; ++idx)
                {
                    if (DB.ObjectToInt(dmv_.AvailableDrivers[idx].DriverId) == id)
                    {
                        this.DriverListBox.SelectedIndex = idx;
                        break;
                    }
                }
            }
            else
            {
                if (defaultSelection >= 0 && defaultSelection < this.dmv_.AvailableDrivers.Count)
                {
                    this.DriverListBox.SelectedIndex = defaultSelection;
                }
                else
                {
                    this.model_ = DriverDatabase.GetDefaultModel(null);
                    this.DataContext = this.model_;
                    this.SetupImages();
                }
            }
            return;
        }

        #region Image/Clip Handling

        private void BrowseImageCB(
              object btn
            , RoutedEventArgs args
        )
        {
            Button button = btn as Button;
            if (null != button)
            {
                Image image = button.Content as Image;
                if (null != image)
                {
                    System.Windows.Media.Imaging.BitmapFrame bmf;
                    string ret = Utils.BrowseImageFile(this.startDir_, "data\\images\\avatars", out bmf);
                    if (null != ret)
                    {
                        // ImageUri is set through reflection on the model's runtime type, so that
                        // property must exist there.
                        this.model_.GetType().GetProperty("ImageUri").SetValue(this.model_, ret, null);
                        // The button's image is updated directly here rather than reloaded through
                        // SetupImages.
                        image.Source = bmf;
                    }
                }
            }
            return;
        }

        private void BrowseAudioCB(
              object sender
            , MouseButtonEventArgs args
        )
        {
            TextBox textBox = sender as TextBox;
            if (null != textBox)
            {
                // A cancelled dialog returns null and leaves the box unchanged.
                string ret = Utils.BrowseWavFile(this.startDir_, "data\\audio");
                if (null != ret)
                {
                    textBox.Text = ret;
                    IAudioCallout.Create(this.startDir_, ret, true);
                }
            }
            return;
        }

        #endregion Image/Clip Handling

        #region Event Callbacks

        private void DriverListBox_SelectionChanged(
              object sender
            , SelectionChangedEventArgs e
        )
        {
            ListBox listBox = sender as ListBox;
            if (null != listBox)
            {
                int sel = listBox.SelectedIndex;
                if (sel >= 0)
                {
                    bool okay = false;

                    // Prompts only when a racer has already been accepted and the current model
                    // has unsaved edits.
                    if (-1 != this.selectedDriverIndex_ && true == this.model_.IsChanged)
                    {
                        if (this.selectedDriverIndex_ == sel)
                        {
                            // Re-selecting the held index returns without a prompt; this includes
                            // the revert below, which raises this handler again.
                            return;
                        }

                        MessageBoxResult res = MessageBox.Show(
                                "Inputs have been changed. Discard changed and switch to the new driver?"
                                , "Warning"
                                , MessageBoxButton.YesNo
                                , MessageBoxImage.Warning
                        );

                        if (res == MessageBoxResult.No)
                        {
                            // Reverting raises SelectionChanged again with sel equal to
                            // selectedDriverIndex_, and the check above turns that call into a
                            // no-op.
                            listBox.SelectedIndex = this.selectedDriverIndex_;
                        }
                        else
                        {
                            okay = true;
                        }
                    }
                    else
                    {
                        okay = true;
                    }
                    if (true == okay)
                    {
                        this.selectedDriverIndex_ = sel;

                        // The racer is reloaded from the database, so discarded edits are dropped
                        // rather than carried over.
                        this.model_ = DriverDatabase.INSTANCE.GetDriver(
                            null, DB.ObjectToInt(this.dmv_.AvailableDrivers[sel].DriverId)
                        );
                        
                        this.DataContext = this.model_;

                        this.SetupImages();

                        listBox.ScrollIntoView(listBox.SelectedItem);
                    }
                }
            }
        }

        private void SetupImages()
        {
            Utils.SetupImage(ImageURI, this.model_.ImageUri, this.startDir_);
        }

        private void RemoveCB(
              object btn
            , RoutedEventArgs args
        )
        {
            int idx = this.DriverListBox.SelectedIndex;
            if (-1 == idx)
            {
                System.Windows.Forms.MessageBox.Show(
                      "Please select a driver to remove"
                    , "Selection"
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Warning
                );
                return;
            }

            int id = (int)this.dmv_.AvailableDrivers[idx].DriverId;

            string err = DriverDatabase.INSTANCE.Remove(id);
            if (null != err)
            {
                System.Windows.Forms.MessageBox.Show(
                      "Cannot remove driver [" + err + "]"
                    , "Database Error"
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Warning
                );
            }
            else
            {
                // Accepting changes clears IsChanged, so rebuilding the list and later closing do
                // not prompt about the removed racer.
                this.model_.AcceptChanges();
                this.InitDriverList(0, 0);
            }

            return;
        }

        private void UpdateCB(
              object btn
            , RoutedEventArgs args
        )
        {
            if (-1 == this.DriverListBox.SelectedIndex)
            {
                System.Windows.Forms.MessageBox.Show(
                      "Please select a driver to update"
                    , "Selection Error"
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Warning
                );
                return;
            }

            string err = DriverDatabase.INSTANCE.Update(this.model_);
            if (null != err)
            {
                System.Windows.Forms.MessageBox.Show(
                      "Cannot update driver [" + err + "]"
                    , "Database Error"
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Warning
                );
            }
            else
            {

                this.model_.AcceptChanges();
                // Reselects the updated racer by id, so it stays selected wherever it now appears
                // in the rebuilt list.
                this.InitDriverList(0, (int)this.model_.DriverId);
            }
        }

        /// <summary>
        /// Creates a record from whatever model_ holds, whether the default model or edits to a
        /// loaded racer; no selection is needed.
        /// </summary>
        private void AddCB(
            object btn
            , RoutedEventArgs args
        )
        {
            int newDriverId= 0;
            string err = DriverDatabase.INSTANCE.Create(this.model_, out newDriverId);
            if (null != err)
            {
                System.Windows.Forms.MessageBox.Show(
                      "Cannot create driver [" + err + "]"
                    , "Database Error"
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Warning
                );
            }
            else
            {
                this.model_.AcceptChanges();
                // Selects the new record by the id the database returned.
                this.InitDriverList(0, newDriverId);
            }
        }

        #endregion Event Callbacks
    }
}

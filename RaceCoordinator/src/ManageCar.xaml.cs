/*
 * Runs a window for listing, adding, updating and removing cars held by a Database object. The car
 * list is loaded into a DataSet bound to the list box, and selecting a row copies that row's name,
 * type, number and image path into the edit fields and shows the image. The add, update and remove
 * handlers validate input, call the database, then reload the list and restore a selection by row
 * index or by car id. A dirty flag is set by text edits and image browsing and cleared after
 * selections and successful saves; if it is set when the window is closing, the user is asked to
 * confirm. Image paths have the start directory removed, and images are loaded with the current
 * directory switched to the start directory.
 */
using System;
using System.IO;
using System.Data;
using System.Media;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.Concurrent;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace RaceCoordinator
{
    public partial class ManageCar : Window
    {
        private Database                    db_;
        private string                      startDir_;
        /// <summary>
        /// Rows of Tables[0] are addressed by the list box's SelectedIndex, so row positions and
        /// list positions must match; InitCarList replaces this set on every reload.
        /// </summary>
        private DataSet                     availableCarSet_;
        /// <summary>
        /// Image path saved by add and update, set by browsing or by selecting a row; it is checked
        /// for null before an image is loaded.
        /// </summary>
        private string                      imagePath_;
        private bool                        dirty_;

        public
        ManageCar(Database db, string startDir, bool allowRemove)
        {
            InitializeComponent();
            BackgroundImage.Visibility = System.Windows.Visibility.Collapsed;
            TypeGroup.Visibility = System.Windows.Visibility.Collapsed;
            TypeGroup.IsEnabled = false;
            Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);
            db_ = db;
            // The trailing backslash makes the removed prefix include the separator, so start dir
            // C:\Race and file C:\Race\img\a.png give img\a.png rather than \img\a.png.
            startDir_ = startDir + @"\";
            // Passing (0, 0) selects the first row if any exist, which fills the edit fields
            // through the selection handler.
            InitCarList(0, 0);
            // Cleared after the initial load so the window opens with no pending changes.
            dirty_ = false;
            if (!allowRemove)
            {   Remove.IsEnabled = false;
                // Hidden rather than Collapsed, so the button keeps its layout space.
                Remove.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////////////

        private void
        HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            if (dirty_)
            {   string message = "Inputs have been changed. Close without updating/adding the altered car?";
                MessageBoxResult result = System.Windows.MessageBox.Show(message, "Warning",
                                                                         MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Answering No cancels the close; Yes lets it proceed and drops the unsaved edits.
                if (result == MessageBoxResult.No)
                {    cArgs.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Reloads the car set from the database; a non-zero id selects the row with that CarId and
        /// returns, leaving the selection untouched if no row matches; otherwise defaultSelection
        /// is applied only when it is a valid row index. If GetCars fails, nothing changes.
        /// </summary>
        private void
        InitCarList(int defaultSelection, long id)
        {
            if (db_.GetCars(out availableCarSet_))
            {
                CarListBox.DataContext = availableCarSet_;
                if (id != 0)
                {
                    for (int i = 0; i < availableCarSet_.Tables[0].Rows.Count; ++i)
                    {
                        if (Database.RowKeyToLong(availableCarSet_.Tables[0].Rows[i], "CarId") == id)
                        {   CarListBox.SelectedIndex = i;
                            return;
                        }
                    }
                }
                else
                {
                    if (defaultSelection >= 0 && defaultSelection < availableCarSet_.Tables[0].Rows.Count)
                    {   CarListBox.SelectedIndex = defaultSelection;
                    }
                }
            }
        }

        private bool
        Validate()
        {
            // Each failed check shows a warning and returns false before the next check runs.
            if (CarName.Text.Length < 1)
            {
                Forms.MessageBox.Show("Car name must be at least one character long",
                                      "Parameter Error",
                                      Forms.MessageBoxButtons.OK,
                                      Forms.MessageBoxIcon.Warning);
                return false;
            }
            // The comparison is case-sensitive (ignoreCase is false), so only the exact text
            // Unlimited is rejected.
            if (string.Compare(CarType.Text, "Unlimited", false) == 0)
            {
                Forms.MessageBox.Show("Car type cannot be 'Unlimited'",
                                      "Parameter Error",
                                      Forms.MessageBoxButtons.OK,
                                      Forms.MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private void
        UpdateCB(object sender, RoutedEventArgs e)
        {
            int selIndex = CarListBox.SelectedIndex;
            if (selIndex < 0)
            {
                Forms.MessageBox.Show("Please select a car to update",
                                      "Selection Error",
                                      Forms.MessageBoxButtons.OK,
                                      Forms.MessageBoxIcon.Warning);
                return;
            }

            if (!Validate())
                return;

            // The selected index doubles as the row index into Tables[0], which is how the CarId
            // is found.
            long id = Database.RowKeyToLong(availableCarSet_.Tables[0].Rows[selIndex], "CarId");

            // The wait cursor is reset on both the failure and the success path.
            Cursor = Cursors.Wait;
            if (!db_.UpdateCar(id, CarName.Text, CarNumber.Text, CarType.Text, imagePath_))
            {   Cursor = Cursors.Arrow;
                Forms.MessageBox.Show("Cannot remove car.  Does it exist?", "Database Error",
                                      Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
                return;
            }
            // Reselecting the same index after the reload keeps the edited car highlighted when
            // the reloaded rows keep their order.
            CarListBox.SelectedIndex = selIndex;
            InitCarList(selIndex, 0);
            dirty_ = false;
            Cursor = Cursors.Arrow;
        }

        private void
        AddCB(object sender, RoutedEventArgs e)
        {
            if (!Validate())
                return;
            Cursor = Cursors.Wait;
            if (!db_.AddCar(CarName.Text, CarNumber.Text, CarType.Text, imagePath_))
            {    Cursor = Cursors.Arrow;
                 Forms.MessageBox.Show("Cannot add car", "Parameter Error",
                                       Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
                 return;
            }
            long id;
            // The new car's id is looked up by name and used to select its row after the reload;
            // if the id comes back as 0, InitCarList falls through to selecting row 0.
            db_.GetCarId(CarName.Text, out id);
            CarListBox.SelectedIndex = availableCarSet_.Tables[0].Rows.Count-1;
            InitCarList(0, id);
            dirty_ = false;
            Cursor = Cursors.Arrow;
       }

        private void
        RemoveCB(object sender, RoutedEventArgs e)
        {
            int selIndex = CarListBox.SelectedIndex;
            if (selIndex < 0)
            {
                Forms.MessageBox.Show("Please select a car to remove",
                                      "Selection Error",
                                      Forms.MessageBoxButtons.OK,
                                      Forms.MessageBoxIcon.Warning);
                return;
            }
            long id = Database.RowKeyToLong(availableCarSet_.Tables[0].Rows[selIndex], "CarId");

            Cursor = Cursors.Wait;
            if (!db_.RemoveCar(id))
            {   Cursor = Cursors.Arrow;
                Forms.MessageBox.Show("Cannot remove car.  Does it exist?", "Database Error",
                                      Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
                return;
            }
            // The first remaining row is selected after removal; with no rows left, nothing is
            // selected and the fields keep their old text.
            InitCarList(0, 0);
            Cursor = Cursors.Arrow;
        }

        private void
        BrowseImageCB(object sender, RoutedEventArgs e)
        {
            // The dialog starts in the current directory with All files as the first filter; a
            // null result means no file was chosen and skips all changes.
            string imagePath = ElementUtils.BrowseImageFile(".",
                                                         "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|" +
                                                         "bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|" +
                                                         "gif files (*.gif)|*.gif", "Select an Image file");
            if (imagePath != null)
            {
                // Replace removes every occurrence of the start directory, not just a leading one;
                // a file outside it keeps its full path.
                imagePath = imagePath.Replace(startDir_, "");
                imagePath_ = imagePath;

                // Load the image -- rebase before image load so that relative refs will resolve OK.
                string curDir = System.IO.Directory.GetCurrentDirectory();
                // The current directory is switched so that a relative path resolves against the
                // start directory, and it is restored right after the conversion.
                System.IO.Directory.SetCurrentDirectory(startDir_);
                ImageConverter converter = new ImageConverter();
                BitmapFrame image = (BitmapFrame)converter.Convert(imagePath_, null, null, null);
                System.IO.Directory.SetCurrentDirectory(curDir);
                image1.Source = image;
                dirty_ = true;
            }
        }

        /*
         * Populate fields from the db
         */
        private void
        CarListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            if (listBox != null)
            {
                int selIndex = listBox.SelectedIndex;
                if (selIndex >= 0)
                {
                    // Filling these text boxes may mark the form dirty, which is why the flag is
                    // cleared at the end of this handler.
                    CarName.Text = Database.RowKeyToString(availableCarSet_.Tables[0].Rows[selIndex], "Name");
                    CarType.Text = Database.RowKeyToString(availableCarSet_.Tables[0].Rows[selIndex], "Type");
                    CarNumber.Text = Database.RowKeyToString(availableCarSet_.Tables[0].Rows[selIndex], "Number");
                    imagePath_ = Database.RowKeyToString(availableCarSet_.Tables[0].Rows[selIndex], "ImageURI");

                    // Display image, if available.
                    if (imagePath_ != null)
                    {
                        ImageConverter converter = new ImageConverter();
                        string curDir = Directory.GetCurrentDirectory();
                        Directory.SetCurrentDirectory(startDir_);
                        BitmapFrame image = (BitmapFrame)converter.Convert(imagePath_, null, null, null);
                        Directory.SetCurrentDirectory(curDir);
                        image1.Source = image;
                    }
                    else
                    {    image1.Source = null;
                    }
                    // Keeps the selection visible when it is set from code, for example when
                    // InitCarList selects a row by id.
                    listBox.ScrollIntoView(listBox.SelectedItem);
                    dirty_ = false;
                }
            }
        }

        private void
        InputDirty(object sender, TextChangedEventArgs args)
        {
            // Any text change marks the form as altered; the flag is only cleared by a selection
            // or a successful add or update.
            dirty_ = true;
        }
    }
}

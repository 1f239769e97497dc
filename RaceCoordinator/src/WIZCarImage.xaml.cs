/*
 * Provides a wizard page for picking a car image. Construction resets the CarModel's ImageURI to a
 * blank image and previews it. The user can then browse for a file, whose path is stored relative
 * to the start directory, previewed and reported to the managing ProceedureDialog as dirty. The
 * page is always valid, so Finish never waits on it.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.IO;
using System.Windows.Media.Imaging;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZCarImage.xaml
    /// </summary>
    public partial class WIZCarImage : UserControl, IProceedureComponent
    {
        private String startDir_;
        private CarModel model_;
        private bool dirty_;
        private ProceedureDialog manager_;
        public WIZCarImage(String startDir, CarModel model)
        {
            // The trailing backslash lets BrowseImageCB strip the whole directory prefix, leaving
            // a relative path.
            startDir_ = startDir + "\\";
            model_ = model;
            InitializeComponent();
            WCAR_Image.Text = Localization.Get("WCAR_Image", WCAR_Image.Text );
            WCAR_ImageTB1.Text = Localization.Get("WCAR_ImageTB1", WCAR_ImageTB1.Text);
            WCAR_ImageTB2.Text = Localization.Get("WCAR_ImageTB2", WCAR_ImageTB2.Text);
            WCAR_ImageGroup.Content = Localization.Get("WCAR_ImageGroup", (String)WCAR_ImageGroup.Content);
            WCAR_ImageButton.ToolTip = Localization.Get("WCAR_ImageButton", (String)WCAR_ImageButton.ToolTip);
            // Set the image URI to a blank
            model_.ImageURI = "data\\images\\ui\\blank.gif";

            SetImage(image1, model_.ImageURI);

            // Starts clean so the default blank image does not count as an unsaved change.
            dirty_ = false;
        }

        public string KeyText
        {
            get { return Localization.Get("WCAR_ImageExpander", "Image"); }
        }
        public void Activated() { }
        public bool IsValid { get { return true; } }
        public bool IsDirty 
        { 
            get { return dirty_; } 
            set { dirty_ = value; } 
        }
        public void SetManager(ProceedureDialog manager)
        {
            manager_ = manager;
        }

        /// <summary>
        /// Relative paths such as the stored ImageURI are resolved against startDir_ by switching
        /// the process working directory for the conversion and switching back; the converter's
        /// result must be a BitmapFrame.
        /// </summary>
        private void SetImage(Image image, String imagePath)
        {
            ImageConverter cvt = new ImageConverter();
            String old = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(startDir_);
            object ret = cvt.Convert(imagePath, null, null, null);
            Directory.SetCurrentDirectory(old);
            image.Source = (BitmapFrame)ret;
        }

        private String BrowseImageCB(Image image)
        {
            String filename = ElementUtils.BrowseImageFile(".", "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|gif files (*.gif)|*.gif", "Select an image file");
            if (filename != null)
            {
                // With startDir_ "X\\", a chosen file "X\\data\\car.png" becomes "data\\car.png";
                // a file outside startDir_ keeps its full path.
                filename = filename.Replace(startDir_, "");
                SetImage(image1, filename);
            }
            return filename;
        }

        private void ImageButton_Click(object sender, RoutedEventArgs e)
        {
            // A null filename leaves the model, the dirty flag and the preview unchanged.
            String filename = BrowseImageCB(image1);
            if(filename != null)
            {
                model_.ImageURI = filename;
                dirty_ = true;
                // manager_ must already be set by SetManager, which ProceedureDialog's constructor
                // calls for each page.
                manager_.ComponentDirty(this);
            }
        }
    }
}

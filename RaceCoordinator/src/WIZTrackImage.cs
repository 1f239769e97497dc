/*
 * Wizard step that picks an image for a track, shows it and stores its path in
 * TrackModel.ImageURI. The path is made relative to startDir_ when the file lies under it. The
 * constructor sets a default logo path and displays it, and browsing replaces both the preview and
 * the model value and marks the control dirty.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZTrackImage.xaml
    /// </summary>
    public partial class WIZTrackImage : UserControl, IProceedureComponent
    {        
        public WIZTrackImage(string startDir, TrackModel model)
        {
            // The trailing backslash lets BrowseImageCB strip this prefix without leaving a
            // leading separator on the relative path.
            startDir_ = startDir + "\\";
            model_ = model;

            InitializeComponent();
            model_.ImageURI = "data\\images\\tracks\\RC_logo.png";
            SetImage(trackImage, model_.ImageURI);
            dirty_ = false;
        }

        #region IProceedureComponent interface

        public string KeyText
        {
            get { return "Image"; }
        }

        public void Activated()
        {
            
        }

        public bool IsValid
        {
            get { return true; }
        }

        public bool IsDirty
        {
            get { return dirty_; }
            set { dirty_ = value; }
        }

        public void SetManager(ProceedureDialog manager)
        {
            manager_ = manager;
        }

        #endregion

        #region  private methods

        private void SetImage(Image image, string imagePath)
        {
            ImageConverter conv = new ImageConverter();
            string cur = System.IO.Directory.GetCurrentDirectory();
            // The current directory is switched to startDir_ only for the conversion and then
            // restored, so relative paths such as the default one are looked up from startDir_.
            System.IO.Directory.SetCurrentDirectory(startDir_);
            BitmapFrame frame = (BitmapFrame)conv.Convert(imagePath, null, null, null);
            System.IO.Directory.SetCurrentDirectory(cur);
            image.Source = frame;
        }

        private string BrowseImageCB(Image image)
        {
            string path = ElementUtils.BrowseImageFile(".", "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|gif files (*.gif)|*.gif", "Select an image file");
            if (path != null)
            {
                // With startDir_ C:\RC\, a chosen C:\RC\data\t.png becomes data\t.png, while a
                // file outside it keeps its full path.
                path = path.Replace(startDir_, "");
                SetImage(trackImage, path);
            }
            return path;
        }

        private void BrowseTrackImageCB(object sender, System.Windows.RoutedEventArgs e)
        {
            string path = BrowseImageCB(trackImage);
            if (path != null)
            {
                model_.ImageURI = path;
                // IsValid is always true, so only ComponentDirty is needed. A browse returning
                // null changes nothing.
                this.dirty_ = true;
                if (manager_ != null)
                {
                    manager_.ComponentDirty(this);
                }
            }
        }
        #endregion

        #region  private variables
        private string startDir_;
        private TrackModel model_;
        private bool dirty_;
        private ProceedureDialog manager_;
        #endregion
    }
}

/*
 * Runs a multi-page wizard window. The constructor turns each caller-supplied list of
 * IProceedureComponent pages into an Expander of clickable labels. One content grid shows the page
 * at the current (currentExpander_, currentComponent_) position. Back, Next and label clicks move
 * that position, swap the page in the grid, refresh buttons and colours, then call the page's
 * Activated. Pages report edits through ComponentDirty and ComponentChanged, and Finish stays
 * disabled until every page is valid. Finish calls the model's Create and clears dirty flags;
 * Cancel and window closing ask before discarding dirty pages.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Drawing.Imaging;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ProceedureDialog.xaml
    /// </summary>
    public partial class ProceedureDialog : Window
    {
        /// <summary>
        /// Model whose Create is called by Finish; the dialog itself never closes or disposes it.
        /// </summary>
        private IWIZModel model_;
        private UserControl headerComponent;
        /// <summary>
        /// Pages grouped per expander: index [i][j] matches masterLabelList_[i][j], the label that
        /// names and selects that page, and expanderList_[i], the group header that holds it.
        /// </summary>
        private List<List<IProceedureComponent>> masterComponentList_;
        private List<List<Label>> masterLabelList_;
        private List<Expander> expanderList_;
        /// <summary>
        /// Current position; both start at 0, so the constructor first shows the first page of the
        /// first group.
        /// </summary>
        private int currentExpander_;
        private int currentComponent_;
        /// <summary>
        /// When true, every key-link refresh collapses all groups so that only the current page's
        /// group is reopened.
        /// </summary>
        private bool autoCollapse_;
        /// <summary>
        /// Set just before a confirmed close so Window_Closing does not ask the same discard
        /// question a second time.
        /// </summary>
        private bool closeConfirmed;

        /// <summary>
        /// Needs at least one list, a non-empty first list, and one entry in componentTitles per
        /// list, read in the same order. Each page gets this dialog as its manager so it can report
        /// edits back.
        /// </summary>
        public ProceedureDialog(IWIZModel model, string title, UserControl headerComponent, List<List<IProceedureComponent>> componentLists, List<string> componentTitles, bool autoCollapse)
        {
            model_ = model;
            InitializeComponent();
            BackgroundImage.Visibility = Visibility.Hidden;            

            Title = title;
            autoCollapse_ = autoCollapse;
            this.headerComponent = headerComponent;
            masterComponentList_ = new List<List<IProceedureComponent>>();
            masterLabelList_ = new List<List<Label>>();
            expanderList_ = new List<Expander>();
            foreach (List<IProceedureComponent> subList in componentLists)
            {
                masterComponentList_.Add(new List<IProceedureComponent>());
                masterLabelList_.Add(new List<Label>());

                // If this is not the first list of componetns 
                Expander expander = new Expander();
                expander.Foreground = new SolidColorBrush(Color.FromArgb(255,255,255,255));
                // Only the first group starts open; the others start collapsed.
                if (expanderList_.Count == 0)
                {
                    expander.IsExpanded = true;
                }
                else
                {
                    expander.IsExpanded = false;
                }
                expander.FontSize = 15;
                expander.Margin = new Thickness(5);
                // expanderList_.Count still equals the index of this list here, because the
                // expander is added to expanderList_ only a few lines below.
                expander.Header = componentTitles[expanderList_.Count];
                ExpanderRoot.Children.Add(expander);
                expanderList_.Add(expander);
                StackPanel panel = new StackPanel();
                panel.Orientation = System.Windows.Controls.Orientation.Vertical;
                expander.Content = panel;
                foreach (IProceedureComponent component in subList)
                {
                    masterComponentList_[masterComponentList_.Count - 1].Add(component);
                    component.SetManager(this);
                    Label label = new Label();
                    label.Content = component.KeyText;
                    label.FontSize = 13;
                    label.Margin = new Thickness(20,0,0,0);
                    // Tag holds the page, though HandleMouseUp finds the page by scanning the
                    // label lists instead.
                    label.Tag = component;
                    // Clicking a label jumps straight to its page.
                    label.MouseUp += new System.Windows.Input.MouseButtonEventHandler(HandleMouseUp);
                    panel.Children.Add(label);
                    masterLabelList_[masterLabelList_.Count - 1].Add(label);
                }                
            }
            headerGrid.Children.Add(headerComponent);
            // The grid holds only the current page, at child index 0, which the navigation
            // handlers rely on when they remove index 0 before adding the next page.
            contentGrid.Children.Add((UserControl)masterComponentList_[currentExpander_][currentComponent_]);
            // Finish starts enabled only if every page is already valid.
            updateFinishButton();
            updateButtons();
        }

        private void Window_Loaded(object sender, EventArgs e)
        {            
            // Make the window transparent
            try
            {
                // The window handle exists once the window is loaded, which is why this runs here
                // and not in the constructor.
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                System.Windows.Interop.HwndSource windowHost = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
                // A fully transparent composition background lets the extended glass frame show
                // through the client area.
                windowHost.CompositionTarget.BackgroundColor = Color.FromArgb(0, 0, 0, 0);
     
                // Create a Graphics instance to read DPI info
                System.Drawing.Graphics gfx = System.Drawing.Graphics.FromHwnd(hwnd);
                float dpiX = gfx.DpiX;
                float dpiY = gfx.DpiY;
                gfx.Dispose();

                // Define the margins to extend the glass frame into the client area
                NonClientRegionAPI.MARGINS margins = new NonClientRegionAPI.MARGINS();
                // Margins are given at 96 DPI and scaled to device pixels; at 144 DPI the factor
                // is 1.5, so 5 becomes 8 (Convert.ToInt32 rounds 7.5 to the even 8) and 80 becomes
                // 120.
                margins.cxLeftWidth = System.Convert.ToInt32(5 * (dpiX / 96));
                margins.cxRightWidth = System.Convert.ToInt32(5 * (dpiX / 96));
                margins.cyTopHeight = System.Convert.ToInt32(80 * (dpiX / 96));
                margins.cyBottomHeight = System.Convert.ToInt32(-5 * (dpiX / 96));

                int hr = NonClientRegionAPI.DwmExtendFrameIntoClientArea(windowHost.Handle, ref margins);

                // Half-transparent white borders are only set on the glass path.
                buttonBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
                contentBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
                keyBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            }
            catch (DllNotFoundException)
            {
                Background = Brushes.WhiteSmoke;
            }
            // Runs on both paths so the key labels get their first colours and expansion.
            updateKeyLinks();
        }

        /// <summary>
        /// Finds the clicked label by identity in the parallel label lists, moves the position to
        /// its page and shows it with the same step order as Back and Next.
        /// </summary>
        void HandleMouseUp(Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            for(int i = 0;i < masterComponentList_.Count;i++)
            {
                for(int j = 0;j < masterComponentList_[i].Count;j++)
                {
                    if(sender == masterLabelList_[i][j])
                    {
                        currentExpander_ = i;
                        currentComponent_ = j;
                        contentGrid.Children.RemoveAt(0); // Remove the current item
                        contentGrid.Children.Add((UserControl)masterComponentList_[currentExpander_][currentComponent_]); // Add the new one
                        updateButtons();
                        masterComponentList_[currentExpander_][currentComponent_].Activated();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Steps back one page, crossing into the last page of the previous group when at a group's
        /// first page; from (1,0) it moves to (0, Count-1) of group 0. At (0,0) nothing changes,
        /// and updateButtons keeps Back disabled there.
        /// </summary>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            // Move back
            if(currentComponent_ > 0)
            {
                currentComponent_--;
            }
            else if(currentExpander_ > 0)
            {
                currentExpander_--;
                currentComponent_ = masterComponentList_[currentExpander_].Count - 1;
            }
            contentGrid.Children.RemoveAt(0); // Remove the current item
            contentGrid.Children.Add((UserControl)masterComponentList_[currentExpander_][currentComponent_]); // Add the new one
            updateButtons(); 
            // Activated is called only after the page is in the grid and the colours are
            // refreshed.
            masterComponentList_[currentExpander_][currentComponent_].Activated();
        }

        /// <summary>
        /// Mirror of Back: with groups of 2 and 3 pages, Next from (0,1) finds 1 equal to Count-1,
        /// so it moves to (1,0). At the very last page the position stays put, and updateButtons
        /// disables Next there.
        /// </summary>
        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            // Move forward
            if (currentComponent_ < masterComponentList_[currentExpander_].Count - 1)
            {
                currentComponent_++;
            }
            else if (currentExpander_ < masterComponentList_.Count-1)
            {
                currentExpander_++;
                currentComponent_ = 0;
            }
            contentGrid.Children.RemoveAt(0); // Remove the current item
            contentGrid.Children.Add((UserControl)masterComponentList_[currentExpander_][currentComponent_]); // Add the new one
            updateButtons();
            masterComponentList_[currentExpander_][currentComponent_].Activated();
        }

        /// <summary>
        /// Enables Finish only when every page in every group reports IsValid; the first group with
        /// an invalid page disables it and ends the scan.
        /// </summary>
        private void updateFinishButton()
        {            
            foreach (List<IProceedureComponent> subList in masterComponentList_)
            {
                if (!componentsValid(subList))
                {
                    finishButton.IsEnabled = false;
                    return;
                }
            }
            finishButton.IsEnabled = true;
        }

        /// <summary>
        /// Next is enabled unless the position is the last page of the last group; Back is enabled
        /// unless the position is (0,0).
        /// </summary>
        private void updateButtons()
        {
            // First handle next button
            if (currentExpander_ < masterComponentList_.Count - 1 || currentComponent_ < masterComponentList_[currentExpander_].Count - 1)
            {
                nextButton.IsEnabled = true;
            }
            else
            {
                nextButton.IsEnabled = false;
            }

            // Next handle back button
            if (currentExpander_ > 0 || currentComponent_ > 0)
            {
                backButton.IsEnabled = true;
            }
            else
            {
                backButton.IsEnabled = false;
            }
            // Each navigation also refreshes the key labels so colours and expansion follow the
            // new position.
            updateKeyLinks();
        }

        /// <summary>
        /// Colours one group's labels and its header. A label gets the invalid colour if its page
        /// is invalid, else the dirty colour if dirty, else the valid colour; the header is invalid
        /// if any page is invalid, otherwise dirty if any page is dirty, otherwise valid.
        /// </summary>
        private void setExpanderColor(int expander, Brush validColor, Brush invalidColor, Brush dirtyColor)
        {
            bool valid = true;
            bool dirty = false;
            for(int i = 0;i < masterComponentList_[expander].Count;i++)
            {
                if(masterComponentList_[expander][i].IsValid)
                {
                    if(masterComponentList_[expander][i].IsDirty)
                    {
                        masterLabelList_[expander][i].Foreground = dirtyColor;
                        dirty = true;
                        continue;
                    }
                    masterLabelList_[expander][i].Foreground = validColor;
                }
                else
                {
                    valid = false;
                    masterLabelList_[expander][i].Foreground = invalidColor;
                }
            }
            if(valid)
            {
                if (dirty)
                {
                    expanderList_[expander].Foreground = dirtyColor;
                }
                else
                {
                    expanderList_[expander].Foreground = validColor;
                }
            }
            else
            {
                expanderList_[expander].Foreground = invalidColor;
            }
        }

        /// <summary>
        /// A null list is ignored, as it is in componentsDirty.
        /// </summary>
        private void setComponentClean(List<IProceedureComponent> components)
        {
            if (components != null)
            {
                foreach (IProceedureComponent component in components)
                {
                    component.IsDirty = false;
                }
            }
        }

        private bool componentsDirty(List<IProceedureComponent> components)
        {
            if (components != null)
            {
                foreach (IProceedureComponent component in components)
                {
                    if (component.IsDirty) { return true; }
                }
            }
            return false;
        }
        
        /// <summary>
        /// An empty list counts as valid.
        /// </summary>
        private bool componentsValid(List<IProceedureComponent> components)
        {
            foreach (IProceedureComponent component in components)
            {
                if (!component.IsValid)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Acts only when the given indices are the current position; any other page keeps the
        /// colour set by setExpanderColor. The current label is highlighted only while its page is
        /// valid, and the header only while its whole group is valid and clean. With expand true
        /// the current group is opened.
        /// </summary>
        private void setComponentColor(int expander, int component, bool expand)
        {
            if(currentExpander_ == expander && currentComponent_ == component)
            {
                if (masterComponentList_[expander][component].IsValid)
                {
                    masterLabelList_[expander][component].Foreground = Resources["WizardComponentCurrentColor"] as Brush;
                }
                if (componentsValid(masterComponentList_[expander]) && !componentsDirty(masterComponentList_[expander]))
                {
                    expanderList_[expander].Foreground = Resources["WizardComponentCurrentColor"] as Brush;
                }
                if (expand)
                {
                    expanderList_[expander].IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Base colours for every group must be set before setComponentColor, which overwrites them
        /// for the current entry. Collapsing first and expanding the current group afterwards
        /// leaves only that group open when autoCollapse_ is set.
        /// </summary>
        private void updateKeyLinks()
        {
            // Collapse the expanders
            if (autoCollapse_)
            {
                foreach (Expander expander in expanderList_)
                {
                    expander.IsExpanded = false;
                }
            }
            for (int i = 0; i < masterComponentList_.Count; i++)
            {
                setExpanderColor(i, Resources["WizardComponentValidColor"] as Brush, Resources["WizardComponentInvalidColor"] as Brush, Resources["WizardComponentDirtyColor"] as Brush);
                for (int j = 0;j < masterComponentList_[i].Count;j++)
                {
                    setComponentColor(i, j, true);
                }
            }
        }

        /// <summary>
        /// Recolours the page at the current position; the argument is not consulted.
        /// </summary>
        public void ComponentDirty(IProceedureComponent component)
        {
            // Set this in the components final colour (but not finish in case of controls that use ends when leaving the controls, e.g. number, email, text(box) boxes
            setComponentColor(currentExpander_, currentComponent_, false);
        }

        /// <summary>
        /// Same recolouring as ComponentDirty, plus a recheck of the Finish button because the
        /// page's validity may have changed.
        /// </summary>
        public void ComponentChanged(IProceedureComponent component)
        {
            // Set this in the components final colour and finish
            setComponentColor(currentExpander_, currentComponent_, false);
            updateFinishButton();
        }

        /// <summary>
        /// If any group has dirty pages the user is asked once; No, the default answer, returns and
        /// leaves the window open. A close with nothing dirty, or after Yes, sets closeConfirmed
        /// first so Window_Closing lets it through without asking again.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (List<IProceedureComponent> subList in masterComponentList_)
            {
                if (componentsDirty(subList))
                {
                    if (System.Windows.MessageBox.Show(this, "Do you want to discard the changes you've made?", Title, System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        closeConfirmed = true;
                        Close();
                    }
                    return;
                }
            }
            closeConfirmed = true;
            Close();
        }

        /// <summary>
        /// Handles closes that don't come through Cancel, such as the title-bar button: if any page
        /// is dirty the same question is asked and No cancels the close. A close already confirmed
        /// by Cancel passes straight through.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!closeConfirmed)
            {
                foreach (List<IProceedureComponent> subList in masterComponentList_)
                {
                    if (componentsDirty(subList))
                    {
                        if (System.Windows.MessageBox.Show(this, "Do you want to discard the changes you've made?", Title, System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            e.Cancel = false;
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                        return;
                    }
                }
                e.Cancel = false;
                return;
            }
            e.Cancel = false;
        }


        /// <summary>
        /// Reports success before the cleanup and failure after it. Dirty flags are cleared in
        /// every group whether or not Create succeeded, and all labels are recoloured without
        /// reopening any group.
        /// </summary>
        private void finishButton_Click(object sender, RoutedEventArgs e)
        {           
            
            
            bool finished = model_.Create();
            if(finished)
            {
                System.Windows.MessageBox.Show(this, "Creation was successul.", "Success", System.Windows.MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Unset the dirty flag for all of the wizard subcomponents so that if the window is closed before a new change is made the save wont come back up
            foreach (List<IProceedureComponent> subList in masterComponentList_)
            {
                setComponentClean(subList);
            }
            for (int i = 0;i < masterComponentList_.Count;i++)
            {
                setExpanderColor(i, Resources["WizardComponentValidColor"] as Brush, Resources["WizardComponentInvalidColor"] as Brush, Resources["WizardComponentDirtyColor"] as Brush);
                for (int j = 0;j < masterComponentList_[i].Count;j++)
                {
                    setComponentColor(i, j, false);                    
                }
            }
            updateFinishButton();

            if (!finished)
            {
                System.Windows.MessageBox.Show(this, "Creation failed!!!", "Failure", System.Windows.MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Don't close the model, let the proceedure be closed by the user
        }

        /// <summary>
        /// Only compiled when WITH_AUTOMATIC_SCREENSHOT is defined; without it the calls to this
        /// method are left out of the build.
        /// </summary>
        [System.Diagnostics.Conditional("WITH_AUTOMATIC_SCREENSHOT")]
        private void ScreenShot()
        {
            String spath = "c:\\jdoe\\dev\\Slot Cars\\RCSite\\ss\\ss_wiz_";
            int ss_id = ScreenCapture.GetUniqueID();
            // Pads the id to four digits: 7 gets three zeros (0007), 42 gets two (0042), 999 gets
            // one (0999), and 1000 and above get none.
            if (ss_id < 10)
            {
                spath += "0";
            }
            if (ss_id < 100)
            {
                spath += "0";
            }
            if (ss_id < 1000)
            {
                spath += "0";
            }
            spath += ss_id.ToString();
            spath += ".gif";
            ScreenCapture.CaptureWindowToFile(this, spath, ImageFormat.Gif);
        }

        private delegate void RefreshDelegate();
    }
}

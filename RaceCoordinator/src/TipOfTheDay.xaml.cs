/*
 * Shows tips read from a text file one at a time, with Previous and Next buttons that wrap around
 * and a counter of the form Tip n of m. In race-day setup mode the window restores the
 * show-at-start checkbox and the next tip number from the LastRaceSetup settings, shows that tip
 * at once, and saves both back whenever they change. In other modes no settings are read or
 * written, and no tip is shown until a button is pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Documents;
using System.Windows.Forms;

namespace RaceCoordinator
{
    public partial class TipOfTheDay : System.Windows.Window
    {
        private int curTip_ = 0;
        private string[] tips_;
        private bool raceDaySetupTips_;
       
        public TipOfTheDay(String tipsFile, Boolean raceDaySetupTips)
        {
            curTip_ = 0;
            raceDaySetupTips_ = raceDaySetupTips;
            int showTip = 0;
            if (raceDaySetupTips_)
            {
                showTip = LastRaceSetup.Default.RDSShowTip;
            }

            InitializeComponent();
            BackgroundImage.Visibility = System.Windows.Visibility.Hidden;
            // Outside race-day mode showTip stays 0, so the box starts unchecked.
            ShowCheckbox.IsChecked = ( showTip !=  0 );

            InitTips(tipsFile);

            if (raceDaySetupTips_)
            {
                ShowTip(LastRaceSetup.Default.RDSNextTip);
            }
        }

        private void InitTips(String tipsFile)
        {
            StreamReader reader = new StreamReader(tipsFile);
            string text = reader.ReadToEnd();
            // Each line of the file is one tip.
            tips_ = text.Split('\n');
            reader.Close();
        }

        private void ShowTip(int tipNumber)
        {
            if (tips_.Length > 0)
            {
                curTip_ = tipNumber;
                // Out-of-range numbers wrap: with 10 tips, -1 becomes 9 and 10 becomes 0.
                if (curTip_ < 0)
                {
                    curTip_ = tips_.Length - 1;
                }
                if (tips_.Length <= curTip_)
                {
                    curTip_ = 0;
                }
                string[] delimiters = new string[] { "<LineBreak/>", "\n" };
                // Each <LineBreak/> marker in a tip becomes a LineBreak between the Run pieces.
                string[] parms = tips_[curTip_].Split(delimiters, StringSplitOptions.None);
                Boolean first = true;
                Tip.Inlines.Clear();
                foreach (string parm in parms)
                {
                    if (!first)
                    {
                        System.Windows.Documents.LineBreak lb = new System.Windows.Documents.LineBreak();
                        Tip.Inlines.Add(lb);
                    }
                    Run r = new System.Windows.Documents.Run(parm);
                    Tip.Inlines.Add(r);
                    first = false;
                }
                TipCount.Content = "Tip " + (curTip_ + 1).ToString() + " of " + tips_.Length.ToString();

                if (raceDaySetupTips_)
                {
                    // Stores the tip after this one, so the next opening continues the sequence; a
                    // number past the end wraps to 0 when it is shown.
                    LastRaceSetup.Default.RDSNextTip = curTip_ + 1;
                    LastRaceSetup.Default.Save();
                }
            }
        }

        private void Show_Checked(object sender, RoutedEventArgs e)
        {
            if (ShowCheckbox.IsChecked.Value)
            {
                if (raceDaySetupTips_)
                {
                    LastRaceSetup.Default.RDSShowTip = 1;
                    LastRaceSetup.Default.Save();
                }
            } else {
                if (raceDaySetupTips_)
                {
                    LastRaceSetup.Default.RDSShowTip = 0;
                    LastRaceSetup.Default.Save();
                }
            }
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            // Passing curTip_ - 1 from the first tip wraps to the last one in ShowTip.
            ShowTip(curTip_ - 1);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            ShowTip(curTip_ + 1);
        }
    }
}

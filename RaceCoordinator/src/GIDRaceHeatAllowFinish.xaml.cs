/*
 * Asks how a heat may finish and stores the answer as three flags on the RaceConfig: AllowFinish,
 * AllowLapFinish and AllowLapFinishAutoSegment. Each of the four radio buttons maps to one fixed
 * combination of the flags. SetDefaults picks the full option when the race ranks by total time
 * and none otherwise. Active applies those defaults again each time the question is shown, and
 * Deactivate writes the chosen combination only on a yes answer.
 */
using Microsoft.Win32;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    public partial class GIDRaceHeatAllowFinish : UserControl, GIDIQuestion
    {
        private Database db_;
        private RaceConfig model_;
        private bool needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDRaceHeatAllowFinish(Database db, RaceConfig model, bool needsAsking)
        {
            db_ = db;
            model_ = model;
            needsAsking_ = needsAsking;

            InitializeComponent();
            SetDefaults();
            Localization.Set(GID_RHeader, "GID_RHeatAllowFinishHeader");
            Localization.Set(GID_RLess, "GID_RHeatAllowFinishLess");
            Localization.Set(GID_RLabel, "GID_RHeatAllowFinishLabel");
            Localization.Set(GID_Value1, "GID_RHeatAllowFinishNone");
            Localization.Set(GID_Value2, "GID_RHeatAllowFinishAllowOne");
            Localization.Set(GID_Value3, "GID_RHeatAllowFinishAllowOneAS");
            Localization.Set(GID_Value4, "GID_RHeatAllowFinishAllowFull");
        }

        public void SetDefaults()
        {
            // Ranking by total time defaults to the full option, with both finish flags on and
            // auto segment off. Any other ranking turns all three flags off.
            if (model_.RankTotalTime)
            {
                GID_Value4.IsChecked = true;
                model_.AllowFinish = true;
                model_.AllowLapFinish = true;
                model_.AllowLapFinishAutoSegment = false;
            }
            else
            {
                GID_Value1.IsChecked = true;
                model_.AllowFinish = false;
                model_.AllowLapFinish = false;
                model_.AllowLapFinishAutoSegment = false;
            }
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
        {
            // Resetting here means an answer given earlier is not reloaded: the radio buttons and
            // the model flags go back to the default that RankTotalTime implies.
            SetDefaults();
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected)
        {
            if (yesSelected)
            {
                // The first option turns off all three flags.
                if (GID_Value1.IsChecked.Value)
                {
                    model_.AllowFinish = false;
                    model_.AllowLapFinish = false;
                    model_.AllowLapFinishAutoSegment = false;
                }
                else if (GID_Value2.IsChecked.Value)
                {
                    model_.AllowFinish = true;
                    model_.AllowLapFinish = false;
                    model_.AllowLapFinishAutoSegment = false;
                }
                else if (GID_Value3.IsChecked.Value)
                {
                    model_.AllowFinish = true;
                    model_.AllowLapFinish = false;
                    model_.AllowLapFinishAutoSegment = true;
                }
                else
                {
                    model_.AllowFinish = true;
                    model_.AllowLapFinish = true;
                    model_.AllowLapFinishAutoSegment = false;
                }
            }
        }

        public void HandleYes()
        {
            responseHandler_.NextQuestion(true, true, 1);
        }

        public void HandleNo()
        {
            
        }

        public void HandleMore()
        {
        }

        public bool NeedsAsking()
        {
            // Besides the constructor flag, the question is skipped for the LCQ and BCD rotation
            // types.
            return (needsAsking_ && (model_.RotationType != RaceConfig.RotationTypes.LCQ) && (model_.RotationType != RaceConfig.RotationTypes.BCD));
        }
    }
}

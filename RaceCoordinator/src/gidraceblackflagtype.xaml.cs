/*
 * Asks which black-flag penalty to apply and writes the chosen RaceConfig constant to one of three
 * fields. The safety car's BlackFlagType is used when safetyCar is set; otherwise
 * BlackFlagFalseStartPenaltyType is used when falseStart is set; otherwise BlackFlagPenaltyType is
 * used. The same priority picks the localized header and text keys. SetDefaults stores None at
 * once, and Deactivate overwrites it only when yes was selected. HandleYes advances through the
 * handler that Active stores, so Active must run before HandleYes.
 */
using System.Collections;
using System.Windows.Controls;

namespace RaceCoordinator
{
    public partial class GIDRaceBlackFlagType : UserControl, GIDIQuestion
    {
        private RaceConfig model_;
        private bool needsAsking_;
        private bool falseStart_;
        private bool safetyCar_;
        /// <summary>
        /// Step count passed to NextQuestion when None is the answer; every other answer advances
        /// by 1.
        /// </summary>
        private int skipCount_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDRaceBlackFlagType(RaceConfig model, bool falseStart, bool safetyCar, int skipCount, bool needsAsking)
        {
            model_ = model;
            falseStart_ = falseStart;
            safetyCar_ = safetyCar;
            skipCount_ = skipCount;
            needsAsking_ = needsAsking;
            InitializeComponent();
            SetDefaults();

            // safetyCar wins over falseStart: with both true the keys use "SafetyCar", and with
            // neither they use the bare form such as "GID_RBlackFlagTypeHeader".
            string typeName = falseStart_ ? "FalseStart" : "";
            if (safetyCar)
            {
                typeName = "SafetyCar";
            }
            Localization.Set(GID_RHeader, "GID_RBlackFlag" + typeName + "TypeHeader");
            Localization.Set(GID_RLess, "GID_RBlackFlag" + typeName + "TypeLess");
            GID_RLabel.Content = Localization.Get("GID_RBlackFlagTypeLabel", "GID_RBlackFlagTypeLabel");
            GID_DriveThrough.Content = Localization.Get("GID_RBlackFlagTypeDriveThrough", "GID_RBlackFlagTypeDriveThrough");
            GID_StopGo.Content = Localization.Get("GID_RBlackFlagTypeStopGo", "GID_RBlackFlagTypeStopGo");
            GID_Timed.Content = Localization.Get("GID_RBlackFlagTypeTimed", "GID_RBlackFlagTypeTimed");
            GID_None.Content = Localization.Get("GID_RBlackFlagTypeNone", "GID_RBlackFlagTypeNone");
        }

        /// <summary>
        /// Checks None and writes BLACK_FLAG_NONE to the target field right away, so the model
        /// already holds a value if the question is later left without a yes.
        /// </summary>
        public void SetDefaults()
        {
            GID_None.IsChecked = true;
            if (safetyCar_)
            {
                model_.SafetyCar.BlackFlagType = RaceConfig.BLACK_FLAG_NONE;
                return;
            }
            if (falseStart_)
            {
                model_.BlackFlagFalseStartPenaltyType = RaceConfig.BLACK_FLAG_NONE;
                return;
            }
            model_.BlackFlagPenaltyType = RaceConfig.BLACK_FLAG_NONE;
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
        {
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected)
        {
            if (yesSelected)
            {
                int penaltyType;
                // Radio buttons are tested in the order DriveThrough, StopGo, Timed; if none is
                // checked, or IsChecked is null, the result is BLACK_FLAG_NONE.
                if (GID_DriveThrough.IsChecked.HasValue && GID_DriveThrough.IsChecked.Value)
                {
                    penaltyType = RaceConfig.BLACK_FLAG_DRIVE_THROUGH_;
                }
                else if (GID_StopGo.IsChecked.HasValue && GID_StopGo.IsChecked.Value)
                {
                    penaltyType = RaceConfig.BLACK_FLAG_STOP_AND_GO_;
                }
                else if (GID_Timed.IsChecked.HasValue && GID_Timed.IsChecked.Value)
                {
                    penaltyType = RaceConfig.BLACK_FLAG_TIMED_STOP_;
                }
                else
                {
                    penaltyType = RaceConfig.BLACK_FLAG_NONE;
                }
                // Same target priority as the constructor and SetDefaults, so the answer lands in
                // the field that SetDefaults reset.
                if (safetyCar_)
                {
                    model_.SafetyCar.BlackFlagType = penaltyType;
                    return;
                }
                if (falseStart_)
                {
                    model_.BlackFlagFalseStartPenaltyType = penaltyType;
                    return;
                }
                model_.BlackFlagPenaltyType = penaltyType;
            }
        }

        public void HandleYes()
        {
            // With None checked the handler gets skipCount_ as its step count instead of 1.
            if (GID_None.IsChecked.HasValue && GID_None.IsChecked.Value)
            {
                responseHandler_.NextQuestion(true, true, skipCount_);
            }
            else
            {
                responseHandler_.NextQuestion(true, true, 1);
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
            return needsAsking_;
        }
    }
}

using System.Collections.Generic;

namespace RaceCoordinator
{
    /// <summary>
    /// One group of guided-setup questions, asked in order.
    /// </summary>
    public class GIDQuestionaire
    {
        private List<GIDIQuestion> questions_;

        public GIDQuestionaire(List<GIDIQuestion> questions)
        {
            questions_ = questions;
        }

        public List<GIDIQuestion> Questions
        {
            get { return questions_; }
        }
    }

    /// <summary>
    /// What an answer does: the yes/no value passed on, whether the questionaire goes on
    /// and how many questions forward the next one is.
    /// </summary>
    public class GIDDialogProperties
    {
        public bool isYes_;
        public bool contineQuestionaire_;
        private int skipCount_;

        public GIDDialogProperties(bool isYes, bool continueQuestionaire, int skipCount)
        {
            isYes_ = isYes;
            contineQuestionaire_ = continueQuestionaire;
            skipCount_ = skipCount;
        }

        public int GetSkipCount
        {
            get { return skipCount_; }
        }
    }

    /// <summary>
    /// A fixed answer to whether a question is asked.
    /// </summary>
    public class GIDNeedsAsking : GIDIDialogNeedsAsking
    {
        private bool needsAsking_;

        public GIDNeedsAsking(bool needsAsking)
        {
            needsAsking_ = needsAsking;
        }

        public virtual bool NeedsAsking()
        {
            return needsAsking_;
        }
    }

    /// <summary>
    /// A fixed integer default.
    /// </summary>
    public class GIDIntDefault : GIDIIntDefault
    {
        private int defaultValue_;

        public GIDIntDefault(int defaultValue)
        {
            defaultValue_ = defaultValue;
        }

        public int GetDefault()
        {
            return defaultValue_;
        }
    }
}

/*
 * Wraps an audio validator so that callers on the plain two-argument validation interface can
 * still enforce a fixed list-length range. The start directory and the minimum and maximum counts
 * are fixed at construction, and each check forwards to the audio validator with those stored
 * bounds.
 */
using System.Windows.Forms;

namespace RaceCoordinator {
    public class GIDAudioPrefixValidator : GIDITextValidator {

        #region Member Variables

        private string startDir_;
        private GIDAudioValidator delegate_;
        private int minTTS_;
        private int maxTTS_;
        #endregion

        #region Constructors
        public GIDAudioPrefixValidator(string startDir, int minTTS, int maxTTS) {
            startDir_ = startDir;
            minTTS_ = minTTS;
            maxTTS_ = maxTTS;
            delegate_ = new GIDAudioValidator(startDir);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Passing a negative minTTS_ makes the delegate check a single file name, and a maxTTS_ of
        /// -1 leaves the list length unbounded.
        /// </summary>
        public bool Validate(string configOption, string value) {
            return delegate_.Validate(configOption, value, minTTS_, maxTTS_);
        }

        #endregion

    }
}

/*
 * Checks audio settings and shows a warning dialog for the first problem it finds. A value passes
 * if it names an existing file or contains no characters that are forbidden in paths or file
 * names. When a list-length minimum is given, the value may instead be a prefix for which the file
 * "1.wav" appended to it exists. Otherwise the value must be a JSON list of strings, and both the
 * list length and each entry are checked. Every failure path shows a localized dialog, prefixed
 * with the option name and value when an option name is given, and then returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace RaceCoordinator {

    internal class GIDAudioValidator : GIDITextValidator {

        #region Member Variables
        private string startDir_;
        #endregion
        #region Constructors
        public GIDAudioValidator(string startDir) {
            startDir_ = startDir;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// A maxTTS of -1 removes the upper bound. For example, with minTTS 2, maxTTS -1 and count
        /// 5, the method returns true without any dialog. The message placeholders %1, %2 and %3
        /// receive the minimum, the maximum and the actual count.
        /// </summary>
        private bool CheckTTSCount(string configOption, string value, int minTTS, int maxTTS, int count) {
            if (count >= minTTS && (
                count <= maxTTS || maxTTS == -1)) return true;
            String message = Localization.Get("GID_RAudioInvalidListLengthError", "GID_RAudioInvalidListLengthError");
            message = message.Replace("%1", minTTS.ToString());
            message = message.Replace("%2", maxTTS.ToString());
            message = message.Replace("%3", count.ToString());
            // With a null configOption, the dialog shows only the localized text.
            if (configOption != null) {
                message = configOption + "\n" + value + "\n\n" + message;
            }
            string title = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }

        /// <summary>
        /// Combines the path and file-name invalid character sets, so a value containing a
        /// directory separator is also rejected here.
        /// </summary>
        private bool ValidateTTS(string configOption, string value) {
            char[] invalidPathChars = Path.GetInvalidPathChars(); 
            char[] invalidFileChars = Path.GetInvalidFileNameChars(); 
            if (value.IndexOfAny(invalidPathChars) >= 0 || value.IndexOfAny(invalidFileChars) >= 0) {
                String message = Localization.Get("GID_RAudioInvalidCharError", "GID_RAudioInvalidCharError");
                if (configOption != null) {
                    message = configOption + "\n" + value + "\n\n" + message;
                }
                string title = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
                MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }
        /// <summary>
        /// The start directory is joined by plain concatenation, so it must already end with a
        /// separator. Text that names no file still passes if it has no forbidden characters.
        /// </summary>
        private bool ValidateString(string configOption, string value) {
            string path = startDir_ + value;
            return File.Exists(value) || File.Exists(path) || ValidateTTS(configOption, value);
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// A negative minTTS skips the list logic entirely and checks the value as one string.
        /// </summary>
        public bool Validate(string configOption, string value, int minTTS, int maxTTS) {
            if (minTTS < 0) {
                return ValidateString(configOption, value);
            }

            // Example: the value "lap" probes "lap1.wav", both as given and under startDir_. If
            // either file exists, the value is accepted as a numbered-file prefix.
            String testValue = value + "1.wav";
            string path = startDir_ + testValue;
            if (!File.Exists(testValue) && !File.Exists(path)) {
                // Any parse result that is not a list becomes null here, so a JSON object or a
                // scalar is treated like unparseable text.
                List<Object> parsed = HCJSON.parseJSONString(value) as List<Object>;
                if (parsed != null) {
                    if (!CheckTTSCount(configOption, value, minTTS, maxTTS, parsed.Count)) {
                        return false;
                    }
                    foreach (Object item in parsed) {
                        String entry = item as String;
                        if (entry == null) {
                            string message = Localization.Get("GID_RAudioInvalidJsonError", "GID_RAudioInvalidJsonError");
                            if (configOption != null) {
                                message = configOption + "\n" + value + "\n\n" + message;
                            }
                            string title = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
                            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return false;
                        }
                        // Entries are checked in order, and checking stops at the first one that
                        // fails.
                        if (!ValidateString(configOption, entry)) {
                            return false;
                        }
                    }
                    return true;
                }
                else if (value.Length > 0) {
                    string message = Localization.Get("GID_RAudioInvalidJsonError", "GID_RAudioInvalidJsonError");
                    if (configOption != null) {
                        message = configOption + "\n" + value + "\n\n" + message;
                    }
                    string title = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
                    MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks only the minimum, leaving the maximum unbounded.
        /// </summary>
        public bool Validate(string configOption, string value, int minTTS) {
            return Validate(configOption, value, minTTS, -1);
        }

        /// <summary>
        /// Checks a single value with no list handling.
        /// </summary>
        public bool Validate(string configOption, string value) {
            return Validate(configOption, value, -1, -1);
        }
        #endregion

    }
}

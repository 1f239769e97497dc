/*
 * Checks a text answer as a file path. IsValidFile accepts null or empty text, a path that exists
 * as given, or a path that exists under startDir. Validate shows an exclamation message box when
 * the check fails and returns false so the caller can stay on the question.
 */
using System.IO;
using System.Windows.Forms;

namespace RaceCoordinator
{
    /// <summary>
    /// Accepts an empty value or a file that exists, as given or under the start directory.
    /// </summary>
    public class GIDFileValidator : GIDITextValidator
    {
        private string startDir_;

        public GIDFileValidator(string startDir)
        {
            startDir_ = startDir;
        }

        public bool Validate(string configOption, string value)
        {
            if (IsValidFile(startDir_, value))
            {
                return true;
            }
            string message = Localization.Get("GID_FileNotFoundError", "File not found");
            if (configOption != null)
            {
                // When the option name is given, the message reads name, value, a blank line, then
                // the error.
                message = configOption + "\n" + value + "\n\n" + message;
            }
            string title = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }

        public static bool IsValidFile(string startDir, string value)
        {
            // The empty check comes first, so a null value never reaches Path.Combine; a rooted
            // value makes Path.Combine return the value itself.
            return string.IsNullOrEmpty(value) || File.Exists(value) || File.Exists(Path.Combine(startDir, value));
        }
    }
}

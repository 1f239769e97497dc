// Test-only stand-in for the Windows Forms message box, which the Linux test host cannot load. The program
// names it in the error branches of the methods under test; the tests fail if one is ever shown.
namespace System.Windows.Forms
{
    public enum DialogResult { None, OK, Cancel, Abort, Retry, Ignore, Yes, No }
    public enum MessageBoxButtons { OK, OKCancel, AbortRetryIgnore, YesNoCancel, YesNo, RetryCancel }
    public enum MessageBoxIcon { None, Hand = 16, Question = 32, Exclamation = 48, Asterisk = 64 }

    public static class MessageBox
    {
        public static DialogResult Show(string text) { throw new NotSupportedException(text); }
        public static DialogResult Show(string text, string caption) { throw new NotSupportedException(text); }
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) { throw new NotSupportedException(text); }
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) { throw new NotSupportedException(text); }
    }
}

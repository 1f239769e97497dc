/*
 * Turns key and modifier names, given as text, into WPF Key and ModifierKeys values, and lists the
 * key names it accepts. Two static dictionaries hold the tables. Every public method first calls
 * InitDictionary, which fills both tables on the first call and returns at once after that, so
 * callers need no setup step. Lookups are exact, case-sensitive string matches, and an unknown
 * name gives Key.None or ModifierKeys.None instead of an exception. Many keys can be reached under
 * more than one name, so the table is many-to-one and cannot be inverted to get a single name back
 * from a Key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace RaceCoordinator
{
    /// <summary>
    /// キーボードのキー情報を提供する
    /// </summary>
    public class Keyboard
    {
        /// <summary>
        /// キーボードのキー名とキーのマッピング
        /// </summary>
        static Dictionary<string, Key> keyMapping_;
        /// <summary>
        /// キーボードのModifier名とキーのマッピング
        /// </summary>
        static Dictionary<string, ModifierKeys> modifierMapping_;

        /// <summary>
        /// Returns the Key registered under str, or Key.None when str is not in the table. For
        /// example "Enter" and "Return" both give Key.Return, while "enter" gives Key.None because
        /// the dictionary uses the default ordinal, case-sensitive string comparer. A null str goes
        /// straight to TryGetValue, which throws ArgumentNullException.
        /// </summary>
        public static Key GetKeyMapping(string str)
        {
            // Must run before the lookup, because keyMapping_ stays null until the first
            // InitDictionary call.
            InitDictionary();
            Key key;
            if (keyMapping_.TryGetValue(str, out key))
            {
                return key;
            }
            else
            {
                // Key.None also serves as the not-found result, so callers cannot tell an unknown
                // name from a deliberate None; no entry in the table maps to Key.None.
                return Key.None;
            }
        }

        /// <summary>
        /// Maps a single modifier name (Alt, Control, Shift or Windows) to its ModifierKeys flag. A
        /// combined string such as "Control+Shift" is not split and gives ModifierKeys.None, so a
        /// caller wanting several modifiers must look up each name and OR the flags together.
        /// </summary>
        public static ModifierKeys GetModifierMapping(string str)
        {
            // Uses the same lazy setup even though only modifierMapping_ is read, because
            // InitDictionary fills both tables together.
            InitDictionary();
            ModifierKeys key;
            if (modifierMapping_.TryGetValue(str, out key))
            {
                return key;
            }
            else
            {
                // ModifierKeys.None is the zero flag, so OR-ing it into a combination leaves that
                // combination unchanged.
                return ModifierKeys.None;
            }
        }

        /// <summary>
        /// Lists every name GetKeyMapping accepts, aliases included, so the list is longer than the
        /// set of distinct keys; for example both "PageUp" and "Prior" appear. A new list is built
        /// on each call, so callers may change it without affecting the table. Modifier names are
        /// not included, and the order follows the dictionary's enumeration, which Dictionary does
        /// not promise.
        /// </summary>
        public static List<string> GetKeyNames()
        {
            InitDictionary();

            List<string> ret = new List<string>();
            foreach (KeyValuePair<string, Key> s in keyMapping_)
            {
                // The pair's Key is the name string; the WPF Key value is the pair's Value.
                ret.Add(s.Key);
            }
            return ret;
        }

        /// <summary>
        /// Builds both tables once. The null check on keyMapping_ stands for both tables, which
        /// works because modifierMapping_ is created and filled before keyMapping_ is assigned.
        /// </summary>
        private static void InitDictionary()
        {
            if (keyMapping_ != null)
            {
                return;
            }

            //modifierMapping_
            modifierMapping_ = new Dictionary<string, ModifierKeys>();
            // The four names match the ModifierKeys member names.
            modifierMapping_.Add("Alt", ModifierKeys.Alt);
            modifierMapping_.Add("Control", ModifierKeys.Control);
            modifierMapping_.Add("Shift", ModifierKeys.Shift);
            modifierMapping_.Add("Windows", ModifierKeys.Windows);

            //keyMapping_
            keyMapping_ = new Dictionary<string, Key>();

            // Each name may appear only once, because Dictionary.Add throws ArgumentException on a
            // duplicate key. Aliases are separate names that point at the same Key value, and Add
            // allows that.
            keyMapping_.Add("Cancel", Key.Cancel);
            keyMapping_.Add("Back", Key.Back);
            keyMapping_.Add("Tab", Key.Tab);
            keyMapping_.Add("LineFeed", Key.LineFeed);
            keyMapping_.Add("Clear", Key.Clear);
            keyMapping_.Add("Return", Key.Return);
            // Alias: "Enter" and "Return" both resolve to Key.Return, and the same holds for the
            // other adjacent pairs below that share a value.
            keyMapping_.Add("Enter", Key.Return);
            keyMapping_.Add("Pause", Key.Pause);
            keyMapping_.Add("CapsLock", Key.Capital);
            keyMapping_.Add("Capital", Key.Capital);
            // "HangulMode" and "KanaMode" give the same value here, as do "KanjiMode" and
            // "HanjaMode" just below.
            keyMapping_.Add("HangulMode", Key.KanaMode);
            keyMapping_.Add("KanaMode", Key.KanaMode);
            keyMapping_.Add("JunjaMode", Key.JunjaMode);
            keyMapping_.Add("FinalMode", Key.FinalMode);
            keyMapping_.Add("KanjiMode", Key.HanjaMode);
            keyMapping_.Add("HanjaMode", Key.HanjaMode);
            keyMapping_.Add("Escape", Key.Escape);
            keyMapping_.Add("ImeConvert", Key.ImeConvert);
            keyMapping_.Add("ImeNonConvert", Key.ImeNonConvert);
            keyMapping_.Add("ImeAccept", Key.ImeAccept);
            keyMapping_.Add("ImeModeChange", Key.ImeModeChange);
            keyMapping_.Add("Space", Key.Space);
            // The PageUp/Prior and PageDown/Next pairs expose the paging keys under both
            // spellings.
            keyMapping_.Add("PageUp", Key.Prior);
            keyMapping_.Add("Prior", Key.Prior);
            keyMapping_.Add("PageDown", Key.Next);
            keyMapping_.Add("Next", Key.Next);
            keyMapping_.Add("End", Key.End);
            keyMapping_.Add("Home", Key.Home);
            keyMapping_.Add("Left", Key.Left);
            keyMapping_.Add("Up", Key.Up);
            keyMapping_.Add("Right", Key.Right);
            keyMapping_.Add("Down", Key.Down);
            keyMapping_.Add("Select", Key.Select);
            keyMapping_.Add("Print", Key.Print);
            keyMapping_.Add("Execute", Key.Execute);
            keyMapping_.Add("Snapshot", Key.Snapshot);
            keyMapping_.Add("PrintScreen", Key.Snapshot);
            keyMapping_.Add("Insert", Key.Insert);
            keyMapping_.Add("Delete", Key.Delete);
            keyMapping_.Add("Help", Key.Help);
            // Top-row digits: both "D0" and "0" give Key.D0. The numeric keypad digits can only be
            // reached as NumPad0 to NumPad9 further down.
            keyMapping_.Add("D0", Key.D0);
            keyMapping_.Add("0", Key.D0);
            keyMapping_.Add("D1", Key.D1);
            keyMapping_.Add("1", Key.D1);
            keyMapping_.Add("D2", Key.D2);
            keyMapping_.Add("2", Key.D2);
            keyMapping_.Add("D3", Key.D3);
            keyMapping_.Add("3", Key.D3);
            keyMapping_.Add("D4", Key.D4);
            keyMapping_.Add("4", Key.D4);
            keyMapping_.Add("D5", Key.D5);
            keyMapping_.Add("5", Key.D5);
            keyMapping_.Add("D6", Key.D6);
            keyMapping_.Add("6", Key.D6);
            keyMapping_.Add("D7", Key.D7);
            keyMapping_.Add("7", Key.D7);
            keyMapping_.Add("D8", Key.D8);
            keyMapping_.Add("8", Key.D8);
            keyMapping_.Add("D9", Key.D9);
            keyMapping_.Add("9", Key.D9);
            // Letters are registered in upper case only, so "a" returns Key.None.
            keyMapping_.Add("A", Key.A);
            keyMapping_.Add("B", Key.B);
            keyMapping_.Add("C", Key.C);
            keyMapping_.Add("D", Key.D);
            keyMapping_.Add("E", Key.E);
            keyMapping_.Add("F", Key.F);
            keyMapping_.Add("G", Key.G);
            keyMapping_.Add("H", Key.H);
            keyMapping_.Add("I", Key.I);
            keyMapping_.Add("J", Key.J);
            keyMapping_.Add("K", Key.K);
            keyMapping_.Add("L", Key.L);
            keyMapping_.Add("M", Key.M);
            keyMapping_.Add("N", Key.N);
            keyMapping_.Add("O", Key.O);
            keyMapping_.Add("P", Key.P);
            keyMapping_.Add("Q", Key.Q);
            keyMapping_.Add("R", Key.R);
            keyMapping_.Add("S", Key.S);
            keyMapping_.Add("T", Key.T);
            keyMapping_.Add("U", Key.U);
            keyMapping_.Add("V", Key.V);
            keyMapping_.Add("W", Key.W);
            keyMapping_.Add("X", Key.X);
            keyMapping_.Add("Y", Key.Y);
            keyMapping_.Add("Z", Key.Z);
            keyMapping_.Add("LWin", Key.LWin);
            keyMapping_.Add("RWin", Key.RWin);
            keyMapping_.Add("Apps", Key.Apps);
            keyMapping_.Add("Sleep", Key.Sleep);
            keyMapping_.Add("NumPad0", Key.NumPad0);
            keyMapping_.Add("NumPad1", Key.NumPad1);
            keyMapping_.Add("NumPad2", Key.NumPad2);
            keyMapping_.Add("NumPad3", Key.NumPad3);
            keyMapping_.Add("NumPad4", Key.NumPad4);
            keyMapping_.Add("NumPad5", Key.NumPad5);
            keyMapping_.Add("NumPad6", Key.NumPad6);
            keyMapping_.Add("NumPad7", Key.NumPad7);
            keyMapping_.Add("NumPad8", Key.NumPad8);
            keyMapping_.Add("NumPad9", Key.NumPad9);
            keyMapping_.Add("Multiply", Key.Multiply);
            keyMapping_.Add("Add", Key.Add);
            keyMapping_.Add("Separator", Key.Separator);
            keyMapping_.Add("Subtract", Key.Subtract);
            keyMapping_.Add("Decimal", Key.Decimal);
            keyMapping_.Add("Divide", Key.Divide);
            // F1 through F24 map one to one, with no aliases.
            keyMapping_.Add("F1", Key.F1);
            keyMapping_.Add("F2", Key.F2);
            keyMapping_.Add("F3", Key.F3);
            keyMapping_.Add("F4", Key.F4);
            keyMapping_.Add("F5", Key.F5);
            keyMapping_.Add("F6", Key.F6);
            keyMapping_.Add("F7", Key.F7);
            keyMapping_.Add("F8", Key.F8);
            keyMapping_.Add("F9", Key.F9);
            keyMapping_.Add("F10", Key.F10);
            keyMapping_.Add("F11", Key.F11);
            keyMapping_.Add("F12", Key.F12);
            keyMapping_.Add("F13", Key.F13);
            keyMapping_.Add("F14", Key.F14);
            keyMapping_.Add("F15", Key.F15);
            keyMapping_.Add("F16", Key.F16);
            keyMapping_.Add("F17", Key.F17);
            keyMapping_.Add("F18", Key.F18);
            keyMapping_.Add("F19", Key.F19);
            keyMapping_.Add("F20", Key.F20);
            keyMapping_.Add("F21", Key.F21);
            keyMapping_.Add("F22", Key.F22);
            keyMapping_.Add("F23", Key.F23);
            keyMapping_.Add("F24", Key.F24);
            keyMapping_.Add("NumLock", Key.NumLock);
            keyMapping_.Add("Scroll", Key.Scroll);
            // Left and right Shift, Ctrl and Alt are ordinary Key entries here, separate from the
            // modifier flags in modifierMapping_.
            keyMapping_.Add("LeftShift", Key.LeftShift);
            keyMapping_.Add("RightShift", Key.RightShift);
            keyMapping_.Add("LeftCtrl", Key.LeftCtrl);
            keyMapping_.Add("RightCtrl", Key.RightCtrl);
            keyMapping_.Add("LeftAlt", Key.LeftAlt);
            keyMapping_.Add("RightAlt", Key.RightAlt);
            keyMapping_.Add("BrowserBack", Key.BrowserBack);
            keyMapping_.Add("BrowserForward", Key.BrowserForward);
            keyMapping_.Add("BrowserRefresh", Key.BrowserRefresh);
            keyMapping_.Add("BrowserStop", Key.BrowserStop);
            keyMapping_.Add("BrowserSearch", Key.BrowserSearch);
            keyMapping_.Add("BrowserFavorites", Key.BrowserFavorites);
            keyMapping_.Add("BrowserHome", Key.BrowserHome);
            keyMapping_.Add("VolumeMute", Key.VolumeMute);
            keyMapping_.Add("VolumeDown", Key.VolumeDown);
            keyMapping_.Add("VolumeUp", Key.VolumeUp);
            keyMapping_.Add("MediaNextTrack", Key.MediaNextTrack);
            keyMapping_.Add("MediaPreviousTrack", Key.MediaPreviousTrack);
            keyMapping_.Add("MediaStop", Key.MediaStop);
            keyMapping_.Add("MediaPlayPause", Key.MediaPlayPause);
            keyMapping_.Add("LaunchMail", Key.LaunchMail);
            keyMapping_.Add("SelectMedia", Key.SelectMedia);
            keyMapping_.Add("LaunchApplication1", Key.LaunchApplication1);
            keyMapping_.Add("LaunchApplication2", Key.LaunchApplication2);
            // Several Oem keys are listed under both a numbered name and a descriptive name; for
            // example "OemSemicolon" and "Oem1" both give Key.Oem1. Oem8 has only its numbered
            // name, and OemPlus, OemComma, OemMinus and OemPeriod have only descriptive names.
            keyMapping_.Add("OemSemicolon", Key.Oem1);
            keyMapping_.Add("Oem1", Key.Oem1);
            keyMapping_.Add("OemPlus", Key.OemPlus);
            keyMapping_.Add("OemComma", Key.OemComma);
            keyMapping_.Add("OemMinus", Key.OemMinus);
            keyMapping_.Add("OemPeriod", Key.OemPeriod);
            keyMapping_.Add("OemQuestion", Key.Oem2);
            keyMapping_.Add("Oem2", Key.Oem2);
            keyMapping_.Add("OemTilde", Key.Oem3);
            keyMapping_.Add("Oem3", Key.Oem3);
            keyMapping_.Add("AbntC1", Key.AbntC1);
            keyMapping_.Add("AbntC2", Key.AbntC2);
            keyMapping_.Add("OemOpenBrackets", Key.Oem4);
            keyMapping_.Add("Oem4", Key.Oem4);
            keyMapping_.Add("OemPipe", Key.Oem5);
            keyMapping_.Add("Oem5", Key.Oem5);
            keyMapping_.Add("OemCloseBrackets", Key.Oem6);
            keyMapping_.Add("Oem6", Key.Oem6);
            keyMapping_.Add("OemQuotes", Key.Oem7);
            keyMapping_.Add("Oem7", Key.Oem7);
            keyMapping_.Add("Oem8", Key.Oem8);
            keyMapping_.Add("OemBackslash", Key.Oem102);
            keyMapping_.Add("Oem102", Key.Oem102);
            keyMapping_.Add("ImeProcessed", Key.ImeProcessed);
            keyMapping_.Add("System", Key.System);
            // From here to "DbeEnterDialogConversionMode", each name starting with Dbe is paired
            // with another name that gives the same value; for example "DbeAlphanumeric" and
            // "OemAttn" both give Key.OemAttn.
            keyMapping_.Add("OemAttn", Key.OemAttn);
            keyMapping_.Add("DbeAlphanumeric", Key.OemAttn);
            keyMapping_.Add("OemFinish", Key.OemFinish);
            keyMapping_.Add("DbeKatakana", Key.OemFinish);
            keyMapping_.Add("DbeHiragana", Key.OemCopy);
            keyMapping_.Add("OemCopy", Key.OemCopy);
            keyMapping_.Add("DbeSbcsChar", Key.OemAuto);
            keyMapping_.Add("OemAuto", Key.OemAuto);
            keyMapping_.Add("DbeDbcsChar", Key.OemEnlw);
            keyMapping_.Add("OemEnlw", Key.OemEnlw);
            keyMapping_.Add("OemBackTab", Key.OemBackTab);
            keyMapping_.Add("DbeRoman", Key.OemBackTab);
            keyMapping_.Add("DbeNoRoman", Key.Attn);
            keyMapping_.Add("Attn", Key.Attn);
            keyMapping_.Add("CrSel", Key.CrSel);
            keyMapping_.Add("DbeEnterWordRegisterMode", Key.CrSel);
            keyMapping_.Add("ExSel", Key.ExSel);
            keyMapping_.Add("DbeEnterImeConfigureMode", Key.ExSel);
            keyMapping_.Add("EraseEof", Key.EraseEof);
            keyMapping_.Add("DbeFlushString", Key.EraseEof);
            keyMapping_.Add("Play", Key.Play);
            keyMapping_.Add("DbeCodeInput", Key.Play);
            keyMapping_.Add("DbeNoCodeInput", Key.Zoom);
            keyMapping_.Add("Zoom", Key.Zoom);
            keyMapping_.Add("NoName", Key.NoName);
            keyMapping_.Add("DbeDetermineString", Key.NoName);
            keyMapping_.Add("DbeEnterDialogConversionMode", Key.Pa1);
            keyMapping_.Add("Pa1", Key.Pa1);
            keyMapping_.Add("OemClear", Key.OemClear);
            // Any new name must be added inside InitDictionary before a lookup can see it, and it
            // must not repeat an existing name.
            keyMapping_.Add("DeadCharProcessed", Key.DeadCharProcessed);
        }
    }
}

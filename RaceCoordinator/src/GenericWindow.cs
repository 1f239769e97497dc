/*
 * Builds a WPF window from a XAML file and swaps its texts for localized ones. While reading, it
 * keeps a table of named elements and a set of every object created. It then uses that set to
 * replace the text of labels, text blocks, text boxes, menu items and buttons, and the window
 * title, with localized strings and optional font sizes. Load resolves the file against a start
 * directory, switching the process's current directory while it works, wraps a root that is not a
 * window in a new Window and sets its icon. Show, ShowDialog and FindElementByName act only on
 * what a successful Load produced.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xaml;
using System.IO;
using System.Windows.Media.Imaging;

namespace RaceCoordinator
{
    public class GenericWindow : IElementFinder
    {
        /// <summary>
        /// One level of object nesting during the XAML read: the type being built, the member
        /// currently being set, any name found for it, and the finished instance.
        /// </summary>
        private class Frame
        {
            public XamlType Type { get; set; }

            public XamlMember Member { get; set; }

            public string Name { get; set; }

            public object Instance { get; set; }
        }

        /// <summary>
        /// Filled by LoadXaml and never cleared, so a second load on the same object keeps the
        /// earlier entries, and a name seen twice makes Add throw.
        /// </summary>
        private Dictionary<string, object> nameTable_ = new Dictionary<string, object>();
        private HashSet<object> allInstances_ = new HashSet<object>();

        // The name the window was asked for (before any lane-count substitution).
        public string XamlFile { get; private set; }

        /// <summary>
        /// Records the requested name before delegating, so XamlFile can differ from the file
        /// actually read; the two-argument overload leaves XamlFile untouched.
        /// </summary>
        public bool Load(string startDir, string xamlFile, string originalXamlFile)
        {
            XamlFile = originalXamlFile;
            return Load(startDir, xamlFile);
        }

        /// <summary>
        /// Returns false when LoadXaml fails, after it has already shown the error; otherwise
        /// returns true with Win set.
        /// </summary>
        public bool Load(string startDir, string xamlFile)
        {
            string tmp = Directory.GetCurrentDirectory();
            // The current directory is switched to startDir for the read and then restored, so
            // relative paths met while loading resolve against the install path. It is switched
            // again around the icon lookup for the same reason.
            Directory.SetCurrentDirectory(startDir);

            string tempUri = startDir + "//" + xamlFile;
            object result = null;
            // A file found under startDir wins; otherwise the name is passed on as given.
            if (File.Exists(tempUri))
            {
                result = LoadXaml(startDir, tempUri);
            }
            else
            {
                result = LoadXaml(startDir, xamlFile);
            }
            Directory.SetCurrentDirectory(tmp);
            if (result != null)
            {
                window_ = result as Window;
                // A root that is not a Window, such as a panel or user control, becomes the
                // Content of a fresh Window, so Win is always a Window after success.
                if (window_ == null)
                {
                    window_ = new Window();
                    window_.Content = result;
                }


                Directory.SetCurrentDirectory(startDir);

                // Set the icon
                ImageConverter iconConv = new ImageConverter();
                // The icon path is relative, so it depends on the current directory set just
                // above.
                BitmapFrame convIcon = (BitmapFrame)iconConv.Convert("./data/resources/RCp.ico", null, null, null);
                window_.Icon = convIcon;


                Directory.SetCurrentDirectory(tmp);

                return true;
            }
            else
            { 
                return false;
            }
        }

        private Window window_ = null;
        public Window Win { get { return window_; } }

        /// <summary>
        /// Show and ShowDialog need a successful Load first; before that window_ is null and the
        /// call throws.
        /// </summary>
        public void Show()
        {
            window_.Show();
        }

        public void ShowDialog()
        {
            window_.ShowDialog();
        }

        /// <summary>
        /// Looks up a name collected from Name or x:Name attributes; an unknown name yields null,
        /// because TryGetValue leaves the out value at its default.
        /// </summary>
        public object FindElementByName(string name)
        {
            object target = null;

            nameTable_.TryGetValue(name, out target);

            return target;
        }

        /// <summary>
        /// Feeds every node to the object writer first, then mirrors the nesting on frameStack, so
        /// each frame knows its type, current member and name, and gets its instance when the
        /// object ends. Any exception, including a bad file or a duplicate name, shows two message
        /// boxes and returns null.
        /// </summary>
        private object LoadXaml(string startDir, string strURI)
        {
            try
            {
                // Uses xaml avalon reader and writer rather than XmlReader, with the support of a frame class this code 
                // records all object instances created during loading so it can walk them later and handle all the localization
                // substitutions
                Stack<Frame> frameStack = new Stack<Frame>();
                using XmlReader xr = XmlReader.Create(strURI);

                XamlReader xamlReader = new XamlXmlReader(xr);
                XamlObjectWriter xamlWriter = new XamlObjectWriter(xamlReader.SchemaContext);

                while (xamlReader.Read())
                {
                    xamlWriter.WriteNode(xamlReader);

                    switch (xamlReader.NodeType)
                    {
                        case XamlNodeType.StartObject:
                            Frame frame = new Frame();
                            frame.Type = xamlReader.Type;
                            frameStack.Push(frame);
                            break;

                        // GetObject means an existing member value, such as a collection, is being
                        // filled rather than created, so its type comes from the member open on
                        // the parent frame.
                        case XamlNodeType.GetObject:
                            Frame frame2 = new Frame();
                            frame2.Type = frameStack.Peek().Member.Type;
                            frameStack.Push(frame2);
                            break;
                        case XamlNodeType.StartMember:

                            frameStack.Peek().Member = xamlReader.Member;
                            break;

                        case XamlNodeType.EndMember:
                            frameStack.Peek().Member = null;
                            break;

                        // Because WriteNode already ran for this EndObject, the writer's Result is
                        // taken as the object just finished and recorded before the frame is
                        // popped.
                        case XamlNodeType.EndObject:
                            {
                                // Keep the name table with this information too
                                frameStack.Peek().Instance = xamlWriter.Result;
                                Frame f = frameStack.Peek();
                                if (f.Name != null)
                                {
                                    nameTable_.Add(f.Name, f.Instance);
                                }
                                allInstances_.Add(f.Instance);
                                frameStack.Pop();
                            }
                            break;

                        case XamlNodeType.Value:

                            // A value counts as a name when the member being set is either the
                            // property the type declares as its name alias or x:Name itself. For
                            // example, Name="StartButton" on a Button stores StartButton in the
                            // frame.
                            XamlMember xm = frameStack.Peek().Type.GetAliasedProperty(XamlLanguage.Name);
                            if (frameStack.Peek().Member == xm || frameStack.Peek().Member == XamlLanguage.Name)
                            {
                                frameStack.Peek().Name = xamlReader.Value as string;
                            }
                            break;
                    }
                }

                // The Instance of the top element is the instance of the object we created.
                object root = xamlWriter.Result;

                // Walk all controls and handle localization
                foreach (object t in allInstances_)
                {
                    // Each found text becomes a key. A Label reading Start is replaced by
                    // Localization.Get("RD_Start"), and if RDFont_Start maps to 14 the font size
                    // becomes 14. An empty font string means no change, and a font value that is
                    // not a base-10 integer is ignored.
                    Label l = t as Label;
                    if (l != null)
                    {
                        string txt = l.Content as string;
                        if (txt != null)
                        {
                            l.Content = Localization.Get("RD_" + txt);
                            string fontsize = Localization.GetWithDefault("RDFont_" + txt, "");
                            if (fontsize.Length > 0)
                            {
                                try
                                {
                                    l.FontSize = Convert.ToInt32(fontsize, 10);
                                }
                                catch { }
                            }
                        }
                        // The first matching type ends the checks for this instance.
                        continue;
                    }
                    TextBlock tb = t as TextBlock;
                    if (tb != null)
                    {
                        string txt = tb.Text;
                        // TextBlock and TextBox text is always replaced; an empty text becomes the
                        // key RD_.
                        tb.Text = Localization.Get("RD_" + txt);

                        string fontsize = Localization.GetWithDefault("RDFont_" + txt, "");
                        if (fontsize.Length > 0)
                        {
                            try
                            {
                                tb.FontSize = Convert.ToInt32(fontsize, 10);
                            }
                            catch { }
                        }

                        continue;
                    }
                    TextBox tbx = t as TextBox;
                    if (tbx != null)
                    {
                        string txt = tbx.Text;
                        tbx.Text = Localization.Get("RD_" + txt);
                        string fontsize = Localization.GetWithDefault("RDFont_" + txt, "");
                        if (fontsize.Length > 0)
                        {
                            try
                            {
                                tbx.FontSize = Convert.ToInt32(fontsize, 10);
                            }
                            catch { }
                        }
                        continue;
                    }

                    MenuItem mi = t as MenuItem;
                    if (mi != null)
                    {
                        // Only a string header is replaced; a header holding other content keeps
                        // it, while the font lookup still runs.
                        string txt = mi.Header as string;
                        if (txt != null)
                            mi.Header = Localization.Get("RD_" + txt);
                        string fontsize = Localization.GetWithDefault("RDFont_" + txt, "");
                        if (fontsize.Length > 0)
                        {
                            try
                            {
                                mi.FontSize = Convert.ToInt32(fontsize, 10);
                            }
                            catch { }
                        }
                        continue;
                    }

                    Button b = t as Button;
                    if (b != null)
                    {
                        string txt = b.Content as string;
                        if (txt != null)
                        {
                            b.Content = Localization.Get("RD_" + txt);
                            string fontsize = Localization.GetWithDefault("RDFont_" + txt, "");
                            if (fontsize.Length > 0)
                            {
                                try
                                {
                                    b.FontSize = Convert.ToInt32(fontsize, 10);
                                }
                                catch { }
                            }
                        }
                        continue;
                    }
                }

                // Window is not among the types checked above, so its title is localized here on
                // the root object.
                Window w = root as Window;
                if (w != null)
                {
                    w.Title = Localization.Get("RD_" + w.Title);
                }


                return root;
            }
            catch (Exception e)
            {
                // Shows the paths tried first and the full exception second; returning null then
                // makes Load return false.
                System.Windows.Forms.MessageBox.Show("Can not load request xaml file: install path='" + startDir + "', xamlFile='" + strURI + "'",
                    "XAML Load Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                System.Windows.Forms.MessageBox.Show("Actual error:  " + e.ToString(),
                    "XAML Load Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return null;
            }

        }
    }
}

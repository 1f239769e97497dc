/*
 * Remembers where named WPF windows were placed and restores that placement when a window of the
 * same name is registered again. Placements are kept as JSON in the "WindowPlacement" setting; the
 * constructor loads them into a table from name to a list of slots, each pairing an optional open
 * window with an optional placement. AddWindow claims a slot and applies its placement, and
 * HandleWindowClosing records the final placement, saves the whole table and frees the slot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Windows;
using System.Windows.Forms;

namespace RaceCoordinator {
    public class WindowPlacementManager {
        /// <summary>
        /// A slot for one window of a given name: a null owner_ means the slot is free to be
        /// claimed, and a null position_ means no placement has been recorded for it yet.
        /// </summary>
        public class PositionOwner {
            public System.Windows.Window owner_;
            public Hashtable position_;

            public PositionOwner(System.Windows.Window owner, Hashtable position) {
                owner_ = owner;
                position_ = position;
            }
        }

        private Settings settings_;
        private Dictionary<System.Windows.Window, string> windowToNameTable_ = new Dictionary<System.Windows.Window, string>();
        /// <summary>
        /// Slot lists per name; a slot's index in its list decides which window, in order of
        /// registration, gets which saved placement.
        /// </summary>
        private Dictionary<string, List<PositionOwner>> namePositionTable_ = new Dictionary<string, List<PositionOwner>>();

        public WindowPlacementManager(Settings settings) {
            settings_ = settings;
            FromJSON();
        }

        public void AddWindow(System.Windows.Window window, string name, bool changeWindowState) {
            // Backslashes become forward slashes, so a name passed with either separator reaches
            // the same slot list.
            name = name.Replace("\\", "/");

            // Dictionary.Add throws if the window is already registered; a window leaves this
            // table only when it closes or on Reset.
            windowToNameTable_.Add(window, name);

            List<PositionOwner> posList;
            namePositionTable_.TryGetValue(name, out posList);

            if(posList == null) {
                posList = new List<PositionOwner>();
                namePositionTable_.Add(name, posList);
            }

            // If there is an existing post with no owner pick that otherwise create a new one.
            bool found = false;
            // Example: with two slots loaded for one name, the first window takes slot 0, the
            // second slot 1, and a third gets a new slot with no placement, so it keeps its own
            // size and position.
            foreach(PositionOwner p in posList)
            {
                if(p.owner_ == null) {
                    p.owner_ = window;
                    found = true;
                    break;
                }
            }

            if(!found) {
                posList.Add(new PositionOwner(window, null));
            }

            window.Closing += HandleWindowClosing;

            SetWindowPlacement(window, changeWindowState);
        }

        static bool IsSizeOk(int w, int h) {
            if (w <= 0 || h <= 0)
                return false;
            return true;
        }

        static bool IsLocationOk(int x, int y, int w, int h) {
            return true;
        }

        /// <summary>
        /// Returns false only when there is no placement; a state other than "Normal" or
        /// "Maximized" leaves the window unchanged but still returns true. The numbers are cast
        /// (int)(double), so each must be held as a boxed double or the cast throws.
        /// </summary>
        bool SetWindowPlacement(System.Windows.Window window, Hashtable placement, bool changeWindowState) {
            if(placement == null) {
                return false;
            }

            string state = (string) placement["State"];
            if(state == "Normal") {
                int left = (int)(double)placement["Left"];
                int top = (int)(double)placement["Top"];
                int width = (int)(double)placement["Width"];
                int height = (int)(double)placement["Height"];
                bool boundsOk = IsLocationOk(left, top, width, height);
                bool sizeOk = IsSizeOk(width, height);
                if(boundsOk) {
                    // A Normal placement is applied only when width and height are both positive;
                    // a 0 by 0 placement leaves the window as it was.
                    if(sizeOk != false) {
                        window.Left = left;
                        window.Top = top;
                        window.Width = width;
                        window.Height = height;
                        window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                        if(changeWindowState) {
                            window.WindowState = System.Windows.WindowState.Normal;
                        }
                    }
                }
                else {
                    if(sizeOk) {
                        window.Width = width;
                        window.Height = height;
                    }
                }
            }
            else if(state == "Maximized") {
                // Saved coordinates are ignored for a maximized placement; only Left and Top are
                // fixed at 100, and width and height stay whatever the window already has.
                window.Left = 100;
                window.Top = 100;
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;

                if(changeWindowState)
                    window.WindowState = System.Windows.WindowState.Maximized;
            }
            return true;
        }

        public bool SetWindowPlacement(System.Windows.Window window, bool changeWindowState) {
            Hashtable placement = GetWindowPlacement(window);
            return SetWindowPlacement(window, placement, changeWindowState);
        }

        /// <summary>
        /// Returns null when the window is not registered or its slot has no placement yet, such as
        /// a new slot added by AddWindow.
        /// </summary>
        public Hashtable GetWindowPlacement(System.Windows.Window window) {
            string name;
            if(windowToNameTable_.TryGetValue(window, out name)) {
                List<PositionOwner> posList;
                namePositionTable_.TryGetValue(name, out posList);
                foreach (PositionOwner p in posList) {
                    if(window == p.owner_) {
                        return p.position_;
                    }
                }
            }
            return null;
        }

        void FromJSON() {
            string str = settings_.GetString("WindowPlacement");
            // The setting must hold a JSON array of objects, each with a string Name and a
            // Placement array of placement objects; a name appearing twice makes Dictionary.Add
            // throw.
            Object o = HCJSON.parseJSONString(str);
            
            List<object> nameValues = (List<object>)o;
            if(nameValues != null) {
                foreach(Hashtable tableL0 in nameValues) {
                    string name = (string)tableL0["Name"];
                    List<object> placementsForName = (List<object>)tableL0["Placement"];
                    List<PositionOwner> posOwners = new List<PositionOwner>();
                    namePositionTable_.Add(name, posOwners);
                    foreach (Hashtable placementForName in placementsForName) {
                        posOwners.Add(new PositionOwner(null, placementForName));
                    }
                }
            }
        }

        /// <summary>
        /// For example ToJSON(10, 20, 800, 600, "Normal") gives
        /// {"Left":10,"Top":20,"Width":800,"Height":600,"State":"Normal"}.
        /// </summary>
        string ToJSON(int left, int top, int width, int height, string state) {
            return "{\"Left\":" + left.ToString() + ",\"Top\":" + top.ToString() + ",\"Width\":" +
                width.ToString() + ",\"Height\":" + height.ToString() + ",\"State\":\"" + state + "\"}";
        }

        /// <summary>
        /// Serializes every name and its slots in the shape FromJSON reads. A slot without a
        /// placement gets one as a side effect: the open window's current placement, or a maximized
        /// 0, 0, 100 by 100 default when there is no window or it is minimized.
        /// </summary>
        string ToJSON() {
            string str = "[";
            int i = 0;
            foreach (KeyValuePair<string, List<PositionOwner>> pair in namePositionTable_) {
                if (i != 0)
                    str += ",";

                // Backslashes are doubled so the name stays a valid JSON string.
                string name = pair.Key.Replace("\\", "\\\\");
                str += "{\"Name\":\"" + name + "\", \"Placement\":[";

                List<PositionOwner> posList = pair.Value;
                for (int j = 0; j < posList.Count; ++j) {
                    if (j != 0) {
                        str += ",";
                    }


                    if (posList[j].position_ == null) {
                        Hashtable hashtable = CreateWindowPlacement(posList[j].owner_);
                        if (hashtable == null) { // No data handle default.
                            string json = ToJSON(0, 0, 100, 100, System.Windows.WindowState.Maximized.ToString());
                            posList[j].position_ = (Hashtable)HCJSON.parseJSONString(json);
                        }
                        else { // save temporarilly.
                            posList[j].position_ = hashtable;
                        }
                    }

                    str += ToJSON((int)(double)posList[j].position_["Left"], (int)(double)posList[j].position_["Top"], 
                        (int)(double)posList[j].position_["Width"], (int)(double)posList[j].position_["Height"], (string)posList[j].position_["State"]);
                }
                str += "]";
                str += "}";
                i++;
            }
            str += "]";
            return str;
        }

        Hashtable CreateWindowPlacement(System.Windows.Window window) {
            // At the time of window close we can't detect either maximized or normal states because the
            // window state has changed already.  Anyway avoid saving placement if possible.
            if (window == null || window.WindowState == System.Windows.WindowState.Minimized)
                return null;

            // Coordinates are truncated to int, so a Left of 120.7 is saved as 120, and the state
            // is stored by its enum name.
            String json = ToJSON((int)window.Left, (int)window.Top, (int)window.Width, (int)window.Height, window.WindowState.ToString());
            return (Hashtable)HCJSON.parseJSONString(json);
        }

        void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs) {
            System.Windows.Window window = sender as System.Windows.Window;
            string name;
            if(windowToNameTable_.TryGetValue(window, out name)) {
                List<PositionOwner> posList;
                namePositionTable_.TryGetValue(name, out posList);
                foreach(PositionOwner p in posList) {
                    if(p.owner_ == window) {
                        // The placement is captured before serializing and before the slot is
                        // freed; a minimized window leaves the slot's earlier placement in place.
                        Hashtable htable = CreateWindowPlacement(window);
                        if(htable != null) {
                            p.position_ = htable;
                        }
                        settings_.Set("WindowPlacement", ToJSON());
                        settings_.Save();
                        // Freeing the slot keeps its placement, so the next window registered
                        // under this name reuses it.
                        p.owner_ = null;
                        break;
                    }
                }
                windowToNameTable_.Remove(window);
                window.Closing -= HandleWindowClosing;
            }
        }

        /// <summary>
        /// Forgets all windows and placements and saves an empty array. Windows still open stay
        /// hooked to Closing, but since they are no longer in the window table their close saves
        /// nothing.
        /// </summary>
        public void Reset() {
            windowToNameTable_.Clear();
            namePositionTable_.Clear();
            settings_.Set("WindowPlacement", ToJSON());
            settings_.Save();
        }
    }
}

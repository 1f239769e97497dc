/*
 * Remembers which windows were open for each owner name and keeps that list saved as JSON under
 * the OpenWindows setting. The constructor loads the saved list. AddOpenWindows appends an entry
 * and saves; GetOpenWindows hands back one owner's entry, deletes it and saves again, so each
 * recorded set is returned once. Owner names are stored with backslashes turned into slashes and
 * quotes escaped, and lookups apply the same change before comparing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

// because windows forms has its own settings
using Settings = RaceCoordinator.Settings;
using System.Collections;

namespace RaceCoordinator
{
    public class OpenWindowManager
    {
        public class OpenOwner
        {
            /// <summary>
            /// Holds the owner name as already cleaned, and the caller's list kept by reference
            /// rather than copied.
            /// </summary>
            public string ownerName_;
            public List<string> windows_;

            public OpenOwner(string name, List<string> windows)
            {
                ownerName_ = name;
                windows_ = windows;
            }
        }

        private Settings settings_;
        private List<OpenOwner> openWindows_ = new List<OpenOwner>();

        public OpenWindowManager(Settings settings)
        {
            settings_ = settings;
            FromJson();
        }

        // removes the recorded windows that match this owner
        // returns the list of window type names that were recorded for it
        public List<string> GetOpenWindows(string owner)
        {
            List<string> ret = null;

            // The lock keeps the search, removal and rewrite together when more than one thread
            // calls in.
            lock (openWindows_)
            {
                string ownerClean = owner.Replace("\\", "/");
                ownerClean = ownerClean.Replace("\"", "\\\"");

                // Takes only the first entry with a matching owner. AddOpenWindows never replaces
                // entries, so others for the same owner stay for later calls. When none match, the
                // method returns null and saves nothing.
                for (int i = 0; i < openWindows_.Count; i++ )
                {
                    if ( openWindows_[i].ownerName_ == ownerClean )
                    {
                        ret = openWindows_[i].windows_;

                        openWindows_.RemoveAt(i);
                        break;
                    }
                }

                if (ret != null)
                {
                    // Saving right after the removal means a restart will not hand back the same
                    // set again.
                    settings_.Set("OpenWindows", ToJson());
                    settings_.Save();
                }
            }

            return ret;
        }

        /// <summary>
        /// Add new set of open windows keyed by owner
        /// </summary>
        public void AddOpenWindows(string owner, List<string> windows)
        {
            string ownerClean = owner.Replace("\\", "/");
            ownerClean = ownerClean.Replace("\"", "\\\"");

            lock (openWindows_)
            {
                OpenOwner oo = new OpenOwner(ownerClean, windows);
                openWindows_.Add(oo);
            }

            settings_.Set("OpenWindows", ToJson());
            settings_.Save();
        }

        /// <summary>
        /// Expects a list of tables, each holding an Owner string and a Windows list of strings;
        /// any other shape makes a cast throw, and that exception leaves the constructor.
        /// </summary>
        private void FromJson()
        {
            string jsonString = settings_.GetString("OpenWindows");
            
            object obj = HCJSON.parseJSONString(jsonString);
            List<object> list = (List<object>)obj;

            if (list != null) // empty is ok
            {
                foreach (Hashtable hash in list)
                {
                    string owner = (string)hash["Owner"];

                    List<object> windows = (List<object>)hash["Windows"];

                    List<string> liStr = new List<string>();

                    foreach( string str in windows)
                    {
                        liStr.Add(str);
                    }

                    OpenOwner oo = new OpenOwner(owner, liStr);

                    openWindows_.Add(oo);
                }
            }
        }

        /// <summary>
        /// Builds the JSON by string concatenation. Owner a\b with windows X and Y gives
        /// [{"Owner":"a/b", "Windows":["X","Y"]}], and no owners give [].
        /// </summary>
        private string ToJson()
        {
            string ownersStr = "[";
            int ownerCnt = 0;
            foreach (OpenOwner oo in openWindows_)
            {
                if (ownerCnt != 0)
                {
                    ownersStr += ",";
                }

                string ownerClean = oo.ownerName_.Replace("\\", "/");
                ownerClean = ownerClean.Replace("\"", "\\\"");
                string ownerStr = "{\"Owner\":\"" + ownerClean + "\", \"Windows\":[";
                for (int i = 0; i < oo.windows_.Count; i++)
                {
                    if (i != 0)
                    {
                        ownerStr += ",";
                    }

                    string windowClean = oo.windows_[i].Replace("\\", "/");
                    windowClean = windowClean.Replace("\"", "\\\"");
                    ownerStr += "\"" + windowClean + "\"";
                }
                ownerStr += "]";
                ownerStr += "}";

                ownersStr += ownerStr;
                ownerCnt++;
            }
            ownersStr += "]";

            return ownersStr;
        }

    }
}

/*
 * Holds one game port's button mapping: a name, the call button, an invert-lanes value and a
 * button number for each of eight lanes. Copy overwrites every field from another config. ToJSON
 * writes a single JSON object, with the lanes as an eight-number array in lane order. FromJSON
 * rebuilds a config from the Hashtable that HCJSON's builder produces for such an object, where
 * every number arrives as a double.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.IO.Ports;
using U16 = System.UInt16;
using System.Net.Sockets;
using System.Windows.Threading;
using System.IO.Pipes;
using Microsoft.DirectX.DirectSound;
using System.ServiceModel;
using System.Runtime.Caching;
using System.Xml.Serialization;
using System.Windows.Media.Effects;
using Newtonsoft.Json;
using Phidgets;
using Phidgets.Events;
using System.Windows.Media.Animation;
using OfficeOpenXml;

namespace RaceCoordinator
{
    // ----------------------------------------------------------------------------
    public class GamePortPortConfig
    {
        public string name_;
        public int callbuttonButton_;
        public int globalInvertLanes_;

        /// <summary>
        /// One button per lane; lane1Button_ is index 0 of the JSON Lanes array and lane8Button_ is
        /// index 7.
        /// </summary>
        public int lane1Button_;
        public int lane2Button_;
        public int lane3Button_;
        public int lane4Button_;
        public int lane5Button_;
        public int lane6Button_;
        public int lane7Button_;
        public int lane8Button_;

        // -------------------------------------------------------------------------
        public GamePortPortConfig(string name, int callbuttonButton, int globalInvertLanes,
            int lane1Button, int lane2Button, int lane3Button, int lane4Button,
            int lane5Button, int lane6Button, int lane7Button, int lane8Button)
        {
            name_ = name;
            callbuttonButton_ = callbuttonButton;
            globalInvertLanes_ = globalInvertLanes;

            lane1Button_ = lane1Button;
            lane2Button_ = lane2Button;
            lane3Button_ = lane3Button;
            lane4Button_ = lane4Button;
            lane5Button_ = lane5Button;
            lane6Button_ = lane6Button;
            lane7Button_ = lane7Button;
            lane8Button_ = lane8Button;
        }

        // -------------------------------------------------------------------------
        public void Copy(GamePortPortConfig copy)
        {
            // Overwrites every field in place, so code that already holds a reference to this
            // object sees the new values.
            name_ = copy.name_;
            callbuttonButton_ = copy.callbuttonButton_;
            globalInvertLanes_ = copy.globalInvertLanes_;

            lane1Button_ = copy.lane1Button_;
            lane2Button_ = copy.lane2Button_;
            lane3Button_ = copy.lane3Button_;
            lane4Button_ = copy.lane4Button_;
            lane5Button_ = copy.lane5Button_;
            lane6Button_ = copy.lane6Button_;
            lane7Button_ = copy.lane7Button_;
            lane8Button_ = copy.lane8Button_;
        }

        public string ToJSON(int interfaceType)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a"b becomes a\"b. A null name is written as an empty
            // string.
            string str = "{" +
                        "\"Name\":\"" + (name_ ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", " +
                        "\"Interface\":" + interfaceType.ToString() + ", " +
                        "\"Callbutton\":" + callbuttonButton_.ToString() + ", " +
                        "\"InvertLanes\":" + globalInvertLanes_.ToString();

            str += ", \"Lanes\":[" + lane1Button_.ToString() + "," + lane2Button_ + "," + lane3Button_ + "," + lane4Button_.ToString() + "," +
                lane5Button_.ToString() + "," + lane6Button_ + "," + lane7Button_ + "," + lane8Button_ + "]";

            str += "}";
            return str;
        }

        // -------------------------------------------------------------------------
        public static GamePortPortConfig FromJSON(Hashtable table)
        {
            string name = (string)table["Name"];
            List<Object> lanes = (List<Object>)table["Lanes"];
            // Numbers come back as boxed doubles and are cast to int, so 3.0 becomes 3. A missing
            // key makes the unboxing throw.
            int callbutton = (int)(double)table["Callbutton"];
            int invertLanes = (int)(double)table["InvertLanes"];

            // Lanes must be a List<Object> with at least eight entries, as HCJSON.parseJSONString
            // builds it. An ArrayList from JSON.JsonDecode fails the cast, and entries past the
            // eighth are ignored.
            GamePortPortConfig gpConfig = new GamePortPortConfig(name, callbutton, invertLanes,
                (int)(double)lanes[0], (int)(double)lanes[1], (int)(double)lanes[2], (int)(double)lanes[3],
                (int)(double)lanes[4], (int)(double)lanes[5], (int)(double)lanes[6], (int)(double)lanes[7]);

            return gpConfig;
        }
    }
}

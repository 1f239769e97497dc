/*
 * Holds one lane's display colors and length. A lane is built either from a stored row read by the
 * static key names or through the public constructor, and ToHashtable writes it back to a row
 * under the same keys. The #define must come before the using directives, because C# accepts
 * preprocessor definitions only ahead of other code. It keeps the calls in this file to the method
 * marked Conditional("WITH_DIGITAL").
 */
#define WITH_DIGITAL
using System.Collections;
using System.Diagnostics;
namespace RaceCoordinator
{
    /// <summary>
    /// レイン情報
    /// </summary>
    public class LaneModel : ModelBase
    {
        public static readonly string COLOR = "color";
        public static readonly string FONT_COLOR = "font_color";
        public static readonly string FONT_ALERT_COLOR = "font_alert_color";
        public static readonly string LENGTH = "length";
        /// <summary>
        /// Fallback value for each key. Default returns this same instance, so any change to it is
        /// seen by every caller.
        /// </summary>
        private static Hashtable defaults_ = new Hashtable() {
            { COLOR, "Black" },
            { FONT_COLOR, "White" },
            { FONT_ALERT_COLOR, "Red" },
            { LENGTH, 0.0 }};

        string color_;
        string fontColor_;
        string fontAlertColor_;
        double length_;

        private LaneModel() { }

        /** A lane from a stored row of the track database */
        public static LaneModel InitLane(Hashtable row)
        {
            LaneModel lane = new LaneModel();
            lane.color_ = Database.RowKeyToString(row, COLOR);
            lane.fontColor_ = Database.RowKeyToString(row, FONT_COLOR);
            lane.fontAlertColor_ = Database.RowKeyToString(row, FONT_ALERT_COLOR);
            lane.length_ = Database.RowKeyToDouble(row, LENGTH);
            return lane;
        }

        /** The shared default row; clone it before changing it */
        public static Hashtable Default { get { return defaults_; } }

        public override Hashtable ToHashtable()
        {
            Hashtable row = new Hashtable();
            row[COLOR] = color_;
            row[FONT_COLOR] = fontColor_;
            row[FONT_ALERT_COLOR] = fontAlertColor_;
            row[LENGTH] = length_;
            return row;
        }

        public string BackgroundColor
        {
            get { return color_; }
            // Writes the same field as Color, but only this setter raises a change notification.
            set { color_ = value; NotifyPropertyChanged("BackgroundColor"); }
        }
        public string FontAlertColor
        {
            get { return fontAlertColor_; }
            set { fontAlertColor_ = value; NotifyPropertyChanged("FontAlertColor"); }
        }

        /// <summary>
        /// With WITH_DIGITAL defined, the color arguments go to SetDigitalColor, which sets color_
        /// to "transparent" and leaves fontColor_ and fontAlertColor_ null. The length is stored as
        /// given.
        /// </summary>
        public LaneModel(string color, string fontColor, double length)
        {
            SetDigitalColor(color, fontColor);
            length_ = length;
        }

        /// <summary>
        /// The compiler drops calls to this method unless WITH_ANALOG is defined; this file defines
        /// only WITH_DIGITAL.
        /// </summary>
        [Conditional("WITH_ANALOG")]
        void SetAnalogColor(string color, string fontColor)
        {
            color_ = color;
            fontColor_ = fontColor;
        }

        [Conditional("WITH_DIGITAL")]
        void SetDigitalColor(string color, string fontColor)
        {
            color_ = "transparent";
        }

        public string Color
        {
            get { return color_; }
            private set { color_ = value; }
        }
        public string FontColor
        {
            get { return fontColor_; }
        }
        public double Length
        {
            get { return length_; }
            private set { length_ = value; }
        }
    }
}

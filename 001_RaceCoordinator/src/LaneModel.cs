#define WITH_DIGITAL
using System.Diagnostics;
namespace RaceCoordinator
{
    /// <summary>
    /// レイン情報
    /// </summary>
    public class LaneModel
    {
        string color_;
        string fontColor_;
        double length_;

        public LaneModel(string color, string fontColor, double length)
        {
            SetDigitalColor(color, fontColor);
            length_ = length;
        }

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

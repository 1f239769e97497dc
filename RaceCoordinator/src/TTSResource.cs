/*
 * Wraps a callout template and speaks it through the shared text-to-speech singleton, after
 * putting the lap time, driver names and lane in place of its placeholders.
 */
using System;

namespace RaceCoordinator
{
    public class TTSResource : IAudioCallout
    {
        private String text_;
        private Boolean canPlay_;

        public TTSResource(String text)
        {
            text_ = text;
            if (text_.Length > 0)
            {
                canPlay_ = true;
            }
            else
            {
                canPlay_ = false;
            }
        }

        public override Boolean CanPlay()
        {
            return canPlay_;
        }

        public override Boolean Play(DriverModel driver, Double time, Int32 lane, String color)
        {
            if (canPlay_)
            {
                String tformat = "{0:0.000}";
                String str_Time = String.Format(tformat, time);
                String TTSCopy = text_.Replace("%t", str_Time);
                if (driver != null)
                {
                    // %nn must be replaced before %n, or %n would match the start of %nn and leave
                    // a stray n after the name.
                    TTSCopy = TTSCopy.Replace("%nn", driver.Nickname);
                    TTSCopy = TTSCopy.Replace("%n", driver.Name);
                }
                TTSCopy = TTSCopy.Replace("%i", lane.ToString());

                TextToSpeech.TTS(TTSCopy);
            }
            // Reports success even when the template was empty and nothing was spoken.
            return true;
        }

        public override void Dispose()
        {
        }
    }
}

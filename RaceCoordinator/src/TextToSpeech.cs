/*
 * Provides one process-wide speech service that spreads announcements across a pool of five
 * synthesizers, so that several can be spoken at the same time. The single instance is built when
 * the type is first used. Its constructor prints every installed voice, with its audio formats, to
 * the console and then creates the pool. Callers go through the static TTS method or ToSpeech,
 * which picks a free synthesizer in rotation and starts asynchronous speech on it.
 */
using System;
using System.Collections.Generic;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;

namespace RaceCoordinator
{
    public class TextToSpeech
    {
        private static TextToSpeech INSTANCE_ = new TextToSpeech();
        public static TextToSpeech GetInstance()
        {
            return TextToSpeech.INSTANCE_;
        }

        private Logger log_ = Logger.GetInstance();
        private int commentator_ = 0;

        /// <summary>
        /// The pool size sets how many announcements can overlap, and the rotation in ToSpeech
        /// wraps by this array's length.
        /// </summary>
        private SpeechSynthesizer[] synthesizer_ = new SpeechSynthesizer[5];

        private TextToSpeech()
        {
            SpeechSynthesizer ss = new SpeechSynthesizer();
            Console.WriteLine("Listing installed speech synthesizer voices...");
            foreach (InstalledVoice voice in ss.GetInstalledVoices())
            {
                Console.WriteLine("Name:\t{0}", voice.VoiceInfo.Name);
                Console.WriteLine("Desc:\t{0}", voice.VoiceInfo.Description);
                Console.WriteLine("Id:\t{0}", voice.VoiceInfo.Id);
                Console.WriteLine("Gender:\t{0}", voice.VoiceInfo.Gender);
                Console.WriteLine("Age:\t{0}", voice.VoiceInfo.Age);
                Console.WriteLine("Supported Audio Formats:");
                foreach (SpeechAudioFormatInfo fmt in voice.VoiceInfo.SupportedAudioFormats)
                {
                    Console.WriteLine("\tEncodingFormat:\t{0}", fmt.EncodingFormat);
                    Console.WriteLine("\tChannelCount:\t{0}", fmt.ChannelCount);
                    Console.WriteLine("\tBits/sec:\t{0}", fmt.BitsPerSample);
                    Console.WriteLine("\tAvg Bytes/sec:\t{0}", fmt.AverageBytesPerSecond);
                    Console.WriteLine("\tSamples/sec:\t{0}", fmt.SamplesPerSecond);
                    Console.WriteLine("\tBlockAlign:\t{0}", fmt.BlockAlign);
                }
                Console.WriteLine("Additional Information:");
                foreach (KeyValuePair<string, string> kvp in voice.VoiceInfo.AdditionalInfo)
                {
                    Console.WriteLine("\t{0}:  {1}", kvp.Key, kvp.Value);
                }
                Console.WriteLine();
            }
            Console.WriteLine("Finished listing installed voices.");
            ss.Dispose();
            for (int i = 0; i < synthesizer_.Length; i++)
            {
                 synthesizer_[i] = new SpeechSynthesizer();
            }
        }


        public static void TTS(String txt)
        {
            TextToSpeech.INSTANCE_.ToSpeech(txt);
        }

        public void ToSpeech(String txt, Int32 logLevel = 0)
        {
            if (log_.LogLevel(logLevel))
            {
                // Steps past synthesizers that are still speaking, at most one full lap; if all
                // five are busy, commentator_ ends where it started and that one is still
                // speaking.
                for (int i = 0; i < synthesizer_.Length && synthesizer_[commentator_].State == SynthesizerState.Speaking; i++)
                {
                    commentator_ = (commentator_ + 1) % synthesizer_.Length;
                }
                // A speaking synthesizer matches neither case, so the text is dropped; a paused
                // one is resumed and this text is not queued.
                switch (synthesizer_[commentator_].State)
                {
                    case SynthesizerState.Ready:
                        synthesizer_[commentator_].SpeakAsync(txt);
                        break;
                    case SynthesizerState.Paused:
                        synthesizer_[commentator_].Resume();
                        break;
                }
                // Make ready for next commentary
                commentator_++;
                // Advancing afterwards makes the next call try the following synthesizer first,
                // e.g. speaking on 1 leaves commentator_ at 2.
                commentator_ %= synthesizer_.Length;
            }
        }
    }
}

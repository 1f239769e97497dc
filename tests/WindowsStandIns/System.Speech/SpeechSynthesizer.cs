// Test-only stand-in for the Windows speech engine, which off Windows only throws. The program's TextToSpeech lists the
// installed voices when first used (the safety car takes it); here there are none and nothing is ever spoken.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Speech.AudioFormat;

namespace System.Speech.AudioFormat
{
    public enum EncodingFormat { Pcm, ALaw, ULaw }

    public class SpeechAudioFormatInfo
    {
        public EncodingFormat EncodingFormat { get; }
        public int ChannelCount { get; }
        public int BitsPerSample { get; }
        public int AverageBytesPerSecond { get; }
        public int SamplesPerSecond { get; }
        public int BlockAlign { get; }
    }
}

namespace System.Speech.Synthesis
{
    public enum VoiceGender { NotSet, Male, Female, Neutral }
    public enum VoiceAge { NotSet, Child, Teen, Adult, Senior }

    public class VoiceInfo
    {
        public string Name { get; }
        public string Description { get; }
        public string Id { get; }
        public VoiceGender Gender { get; }
        public VoiceAge Age { get; }
        public ReadOnlyCollection<SpeechAudioFormatInfo> SupportedAudioFormats { get; }
        public IDictionary<string, string> AdditionalInfo { get; }
    }

    public class InstalledVoice
    {
        public VoiceInfo VoiceInfo { get; }
    }

    public sealed class SpeechSynthesizer
    {
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() { return new ReadOnlyCollection<InstalledVoice>(new List<InstalledVoice>()); }
        public void Dispose() { }
    }
}

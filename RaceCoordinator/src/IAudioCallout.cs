/*
 * A race callout: a sound file (AudioResource) or text spoken by text to speech (TTSResource).
 * A name that is no file found under startDir is spoken, unless it names a .wav file. A list
 * is given by a prefix: the files <prefix>0.wav .. <prefix>n.wav (with n -1, as many as there
 * are from <prefix>0.wav or <prefix>1.wav on), or else a JSON list of names or texts.
 */
using System;
using System.Collections.Generic;

namespace RaceCoordinator
{
    public abstract class IAudioCallout : IDisposable
    {
        public abstract bool CanPlay();

        public abstract bool Play(DriverModel driver, double time, int lane, string color);

        public abstract void Dispose();

        // test: a setup window trying the callout, so say what is missing and play it at once.
        public static IAudioCallout Create(string startDir, string file, bool test)
        {
            IAudioCallout callout;
            if (file == null)
            {
                callout = new TTSResource("");
            }
            else if (AudioResource.IsFileFound(startDir, file) || file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                callout = new AudioResource(startDir, file, test);
            }
            else
            {
                callout = new TTSResource(file);
            }
            if (test && callout.CanPlay())
            {
                callout.Play(null, 0.0, 0, null);
            }
            return callout;
        }

        public static List<IAudioCallout> CreateList(string startDir, string prefix, bool test, int n)
        {
            List<IAudioCallout> ret = new List<IAudioCallout>();
            if (prefix == null)
            {
                prefix = "";
            }
            int first = AudioResource.IsFileFound(startDir, prefix + "0.wav") ? 0 : 1;
            if (AudioResource.IsFileFound(startDir, prefix + first.ToString() + ".wav"))
            {
                for (int i = (n < 0) ? first : 0; n < 0 ? AudioResource.IsFileFound(startDir, prefix + i.ToString() + ".wav") : i <= n; ++i)
                {
                    ret.Add(Create(startDir, prefix + i.ToString() + ".wav", test));
                }
                return ret;
            }
            List<object> names = HCJSON.parseJSONString(prefix) as List<object>;
            if (names != null)
            {
                foreach (object name in names)
                {
                    ret.Add(Create(startDir, name as string, test));
                }
            }
            while (ret.Count <= n || ret.Count == 0)
            {
                ret.Add(Create(startDir, "", false));
            }
            return ret;
        }
    }
}

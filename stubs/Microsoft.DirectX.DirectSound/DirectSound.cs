// Stand-in for the unserved Managed DirectX DirectSound library: one default device, and a
// SecondaryBuffer that reads a wave file and plays it through NAudio's wave output.
using System;
using NAudio.Wave;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel { Normal = 1, Priority = 2, WritePrimary = 3 }

    [Flags]
    public enum BufferDescriptionFlags { None = 0, ControlVolume = 0x80 }

    [Flags]
    public enum BufferPlayFlags { Default = 0, Looping = 1 }

    public class DeviceInformation
    {
        public Guid DriverGuid { get; set; }
        public string Description { get; set; }
    }

    public class DevicesCollection
    {
        private DeviceInformation[] devices_ = { new DeviceInformation { DriverGuid = Guid.Empty, Description = "Primary Sound Driver" } };

        public int Count { get { return devices_.Length; } }

        public DeviceInformation this[int index] { get { return devices_[index]; } }
    }

    public class Device : IDisposable
    {
        public Device(Guid driverGuid)
        {
        }

        public void SetCooperativeLevel(IntPtr owner, CooperativeLevel level)
        {
        }

        public void Dispose()
        {
        }
    }

    public class BufferDescription
    {
        public BufferDescriptionFlags Flags { get; set; }
        public bool ControlEffects { get; set; }
    }

    public class SecondaryBuffer : IDisposable
    {
        private WaveFileReader reader_;
        private WaveOut output_;

        public SecondaryBuffer(string fileName, BufferDescription desc, Device device)
        {
            reader_ = new WaveFileReader(fileName);
        }

        // Plays from the start; a buffer already playing goes on.
        public void Play(int priority, BufferPlayFlags flags)
        {
            if (output_ == null)
            {
                output_ = new WaveOut();
                output_.Init(reader_);
            }
            if (output_.PlaybackState != PlaybackState.Playing)
            {
                reader_.Position = 0;
                output_.Play();
            }
        }

        public void Dispose()
        {
            if (output_ != null)
            {
                output_.Dispose();
                output_ = null;
            }
            reader_.Dispose();
        }
    }
}

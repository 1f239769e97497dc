/*
 * Sets up one shared DirectSound output device for the program and turns sound files into playable
 * buffers. Create builds the single instance on its first call and clears the debug log first. The
 * constructor walks the installed devices until one accepts the window as its cooperative owner.
 * LoadSound then loads each file with that device and one shared buffer description, or returns
 * null if no device worked.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics;
using Microsoft.DirectX.DirectSound;

namespace RaceCoordinator
{
    public class AudioPlayer : IDisposable
    {
        private const string DEBUG_FILE = "AudioDebug.txt";

        /// <summary>
        /// Set only by Create; AudioResource reads it directly and loads nothing while it is null.
        /// </summary>
        public static AudioPlayer INSTANCE = null;
        private bool isDisposed_ = false;
        private DevicesCollection devList_ = null;
        private Device dSound_ = null;
        private BufferDescription desc_ = null;

        #region Public Interface

        /// <summary>
        /// Later calls return the existing instance and ignore their window argument, so the first
        /// caller's window owns the device.
        /// </summary>
        public static AudioPlayer Create(Window window)
        {
            if (INSTANCE == null)
            {
                // Clear previous debug file.
                try
                {
                    var dataDir = App.GetDataFolder();
                    // Any failure, such as a missing log file or data folder, is swallowed so
                    // start-up goes on.
                    System.IO.File.Delete(dataDir + '\\' + DEBUG_FILE);
                }
                catch { }

                INSTANCE = new AudioPlayer(window);
            }

            return INSTANCE;
        }

        #endregion

        #region Debug

        /// <summary>
        /// Calls are compiled out unless DEBUG is defined; each one appends a single timestamped
        /// line and closes the file again.
        /// </summary>
        [Conditional("DEBUG")]
        public void LogMsg(string msg)
        {
            var dataDir = App.GetDataFolder();
            System.IO.StreamWriter sw = System.IO.File.AppendText(dataDir + '\\' + DEBUG_FILE);
            try
            {
                string text = String.Format("{0:G}: {1}.", System.DateTime.Now, msg);
                sw.WriteLine(text);
            }
            finally
            {
                sw.Close();
            }
        }
        #endregion

        #region Constructors

        // Note: singleton.
        private AudioPlayer(Window window)
        {            
            devList_ = new DevicesCollection();
            // The first device that both constructs and accepts the cooperative level wins. A
            // failure resets dSound_ and moves to the next device, and if every device fails
            // dSound_ stays null.
            for(int ii = 0; ii < devList_.Count; ++ii)
            {
                try
                {
                    dSound_ = new Device(devList_[ii].DriverGuid);

                    // Set co-operative level.
                    IntPtr playWindow = new WindowInteropHelper(window).Handle;
                    dSound_.SetCooperativeLevel(playWindow, CooperativeLevel.Priority);

                    // Create play buffer.
                    desc_ = new BufferDescription();
                    desc_.Flags = BufferDescriptionFlags.ControlVolume;
                    desc_.ControlEffects = false;
                }
                catch
                {
                    if (dSound_ != null)
                    {
                        dSound_.Dispose();
                    }
                    dSound_ = null;
                    continue;
                }

                break;
            }
        }

        ~AudioPlayer()
        {
            Dispose(false);
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                if (disposing && dSound_ != null)
                {
                    dSound_.Dispose();
                    dSound_ = null;
                }
                isDisposed_ = true;
            }
        }

        #endregion

        #region Local Methods.

        /// <summary>
        /// Each call makes a new buffer that the caller owns and must dispose; returns null when no
        /// device was set up.
        /// </summary>
        public SecondaryBuffer LoadSound(string file)
        {
            // Simple waveform play.
            if (dSound_ != null)
            {
                return new SecondaryBuffer(file, desc_, dSound_);
            }

            return null;
        }
        #endregion
    }
}

/*
 * Wraps one sound file as a race callout that can be played. The constructor looks for the file
 * under startDir or as given, and can warn when it is not found. It then asks the shared
 * AudioPlayer for a buffer, so AudioPlayer.Create must run first. CanPlay and Play depend only on
 * whether that buffer loaded, and Dispose releases it.
 */
using System;
using Microsoft.DirectX.DirectSound;

namespace RaceCoordinator
{
    public class AudioResource : IAudioCallout
    {
        string file_ = null;

        public string GetFile
        {
            get{ return file_; }
        }

        // If file is found anywhere (ignore errors).
        public static bool IsFileFound(string startDir, string file)
        {
            if (file != null && file.Length > 0)
            {
                // Check local directory is there. First grab current dir.
                string currentDir = System.IO.Directory.GetCurrentDirectory();
                // Throws if startDir does not exist, before the working directory has changed.
                System.IO.Directory.SetCurrentDirectory(startDir);

                // Try to load to this file.
                string audioFile = startDir + "//" + file;

                // Source can vary
                if (System.IO.File.Exists(audioFile))
                {
                    System.IO.Directory.SetCurrentDirectory(currentDir);
                    return true;

                }
                else if (System.IO.File.Exists(file))
                {
                    System.IO.Directory.SetCurrentDirectory(currentDir);
                    return true;
                }

                System.IO.Directory.SetCurrentDirectory(currentDir);
            }

            return false;
        }


        // Show file error.
        public AudioResource(string startDir, string file, bool showError)
        {
            file_ = file;

            // With no file name or no AudioPlayer instance this returns at once, leaving buffer_
            // null so CanPlay reports false.
            if (file != null && file.Length > 0 && AudioPlayer.INSTANCE != null)
            {
                // Check local directory is there. First grab current dir.
                string currentDir = System.IO.Directory.GetCurrentDirectory();
                System.IO.Directory.SetCurrentDirectory(startDir);

                // Try to load to this file.
                string audioFile = startDir + "//" + file;

                // Source can vary
                if (System.IO.File.Exists(audioFile))
                {
                    // Found.
                }
                else if (System.IO.File.Exists(file))
                {
                    // The name itself exists, for example as an absolute path, so it is used
                    // unchanged.
                    audioFile = file;
                }
                else
                {
                    // Not found.
                    if (showError)
                    {
                        System.Windows.Forms.MessageBox.Show("File '" + file + "' not found.", "Audio Load Error",
                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                    System.IO.Directory.SetCurrentDirectory(currentDir);

                    // Returns without a buffer; the object stays usable but never plays.
                    return;
                }

                System.IO.Directory.SetCurrentDirectory(currentDir);

                buffer_ = AudioPlayer.INSTANCE.LoadSound(audioFile);
            }
        }
        ~AudioResource()
        {
            Dispose(false);
        }
        
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The buffer is only released on an explicit Dispose, not from the finalizer; isDisposed_
        /// is set either way, so later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                if (disposing)
                {
                    if (null != buffer_)
                    {
                        buffer_.Dispose();
                        buffer_ = null;
                    }
                }
            }
            isDisposed_ = true;
        }

        #region IAudioCallout members

        public override bool CanPlay()
        {
            return buffer_ != null;
        }

        public override bool Play(DriverModel driver, double time, int lane, string color)
        {
            if (buffer_ != null)
            {
                // Plays without looping at priority 0; the driver, time, lane and color arguments
                // are not used.
                buffer_.Play(0, BufferPlayFlags.Default);
                return true;
            }
            return false;
        }
        #endregion

        private bool isDisposed_;
        private SecondaryBuffer buffer_ = null;
    }
}

/*
 * The program-wide log. Messages at or above the level picked in Preferences (1 Debug .. 8 Fatal,
 * 0 Disabled) are written to CarDataLog.txt in the data folder, one line each:
 * "MM/dd/yyyy HH:mm:ss.fff <owner> -- <LEVEL>: <message>", the layout the log reader parses.
 * Lines are kept in memory until the flush rate is reached or Flush is called.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RaceCoordinator
{
    /// <summary>
    /// Named levels for callers that log by name; the values are Logger levels.
    /// </summary>
    public enum LogLevel
    {
        CommDetail = 1,
        DEBUG = 1,
        TRACE = 2,
        WARN = 6
    }

    public class Logger
    {
        public const int SPAM = 1;
        public const int DATA = 2;
        public const int BACKEND_DEBUG = 3;
        public const int FE_DEBUG = 4;
        public const int LogCategory_TrackManagement = 4;
        public const int MINOR = 5;
        public const int MAJOR = 6;
        public const int BACKEND_ERROR = 7;
        public const int ERROR = 7;
        public const int Error = 7;

        public static class Level
        {
            public const int FINEST = 1;
            public const int INFO = 5;
            public const int WARNING = 6;
            public const int SEVERE = 7;
        }

        private static readonly string[] levelNames_ = { "NONE", "DEBUG1", "DEBUG2", "DEBUG3", "DEBUG4", "INFO", "WARN", "ERROR", "FATAL" };
        private static Logger instance_;

        private int logLevel_ = 0;
        private int flushRate_ = 0;
        private List<string> lines_ = new List<string>();
        private string file_;

        public static Logger GetInstance()
        {
            lock (levelNames_)
            {
                if (instance_ == null)
                {
                    instance_ = new Logger(Constants.DataFolder() + "\\CarDataLog.txt");
                }
                return instance_;
            }
        }

        public Logger(string file)
        {
            file_ = file;
        }

        /// <summary>
        /// True when a message of this level would be written.
        /// </summary>
        public bool LogLevel(int level)
        {
            return logLevel_ > 0 && level >= logLevel_;
        }

        public void SetLogLevel(int level)
        {
            logLevel_ = level;
        }

        public void SetLogLevel(RaceCoordinator.LogLevel level)
        {
            SetLogLevel((int)level);
        }

        /// <summary>
        /// Number of lines held before they are written; 0 or 1 writes every line at once.
        /// </summary>
        public void SetFlushRate(int rate)
        {
            flushRate_ = rate;
            if (lines_.Count >= flushRate_)
            {
                Flush();
            }
        }

        public void LogMsg(string owner, string msg)
        {
            LogMsg(BACKEND_DEBUG, owner, msg);
        }

        public void LogMsg(RaceCoordinator.LogLevel level, string owner, string msg)
        {
            LogMsg((int)level, owner, msg);
        }

        public void LogMsg(int level, string owner, string msg)
        {
            if (!LogLevel(level))
            {
                return;
            }

            string name = levelNames_[Math.Min(level, levelNames_.Length - 1)];
            string line = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " " + owner + " -- " + name + ": " + msg;
            lock (lines_)
            {
                lines_.Add(line);
                if (lines_.Count >= flushRate_)
                {
                    Flush();
                }
            }
        }

        public void Flush()
        {
            lock (lines_)
            {
                if (lines_.Count == 0)
                {
                    return;
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file_)));
                    File.AppendAllLines(file_, lines_);
                    lines_.Clear();
                }
                catch (IOException)
                {
                    // Kept for the next flush while the file is busy.
                }
            }
        }
    }
}

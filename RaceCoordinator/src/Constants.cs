using System;
using System.IO;

namespace RaceCoordinator
{
    public static class Constants
    {
        /// <summary>
        /// The time a protocol reports for a device that has no time (as DSxxx reports 0).
        /// </summary>
        public const double NoTime = 0.0;

        /// <summary>
        /// The data folder as App.GetDataFolder gives it, for the classes that must work without
        /// the window assembly.
        /// </summary>
        internal static string DataFolder()
        {
            string d = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return d.Length == 0 ? Directory.GetCurrentDirectory() : d + "\\Scorpius RMS";
        }
    }
}

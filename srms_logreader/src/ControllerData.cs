/*
 * Holds one throttle reading and one brake reading as raw bytes, fixed at construction and
 * read-only afterwards; the reader pairs each with its log time and the window scales both to
 * percent.
 */
using System;

namespace srms_logreader
{
    /// <summary>
    /// Class to store the controller data
    /// </summary>
    public class ControllerData
    {
        // Constructor for the controller data
        public ControllerData(byte throttle, byte brake)
        {
            throttle_ = throttle;
            brake_ = brake;
        }

        /// <summary>
        /// Property for accessing the throttle value
        /// </summary>
        public Byte Throttle { get { return throttle_; } }

        /// <summary>
        /// Property for accessing the brake value
        /// </summary>
        public Byte Brake { get { return brake_; } }

        private Byte throttle_;
        private Byte brake_;
    }
}

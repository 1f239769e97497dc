/*
 * Wraps one Phidget InterfaceKit digital I/O board. It opens the board by the configured serial
 * number and applies ratiometric and analog sensitivity settings whenever the board attaches. The
 * kit's attach, detach, input, output and sensor events are re-raised to this class's own
 * subscribers. Outputs are written through SetDOUT, and Dispose unhooks the handlers and closes
 * the kit.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Phidgets;
using Phidgets.Events;

namespace RaceCoordinator
{
    public class PhidgetConnection : IDisposable
    {
        #region Member Fields

        bool isDisposed_;
        PhidgetConfig config_;
        InterfaceKit ifKit_;

        #endregion

        #region Constructors/Destructors

        public PhidgetConnection(PhidgetConfig config)
        {
            config_ = config;

            // Handlers are hooked before Open, so no attach or input event raised after opening is
            // missed.
            ifKit_ = new InterfaceKit();

            ifKit_.Attach += new AttachEventHandler(IfKitAttach);
            ifKit_.Detach += new DetachEventHandler(IfKitDetach);
            ifKit_.Error += new ErrorEventHandler(IfKitError);
            ifKit_.InputChange += new InputChangeEventHandler(IfKitInputChange);
            ifKit_.OutputChange += new OutputChangeEventHandler(IfKitOutputChange);
            ifKit_.SensorChange += new SensorChangeEventHandler(IfKitSensorChange);
        }

        ~PhidgetConnection()
        {
            Dispose(false);
        }

        #endregion

        #region Event Handlers

        public event InputChangeEventHandler InputChanged_;
        public event OutputChangeEventHandler OutputChanged_;
        public event SensorChangeEventHandler SensorChanged_;
        public event AttachEventHandler AttachedChanged_;
        public event DetachEventHandler DetachedChanged_;
        #endregion

        #region Public Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unsubscribing with new delegate instances works because delegates compare equal by
        /// target and method. The kit is closed and dropped only on explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                // SHUTDOWN managed resources
                if (disposing == true)
                {
                    if (ifKit_ != null)
                    {
                        ifKit_.Attach -= new AttachEventHandler(IfKitAttach);
                        ifKit_.Detach -= new DetachEventHandler(IfKitDetach);
                        ifKit_.InputChange -= new InputChangeEventHandler(IfKitInputChange);
                        ifKit_.OutputChange -= new OutputChangeEventHandler(IfKitOutputChange);
                        ifKit_.SensorChange -= new SensorChangeEventHandler(IfKitSensorChange);
                        ifKit_.Error -= new ErrorEventHandler(IfKitError);
                        ifKit_.close();
                        ifKit_ = null;
                    }
                }
            }

            isDisposed_ = true;
        }

        /// <summary>
        /// Returns false only when open throws a PhidgetException; attachment of the board is
        /// reported separately through AttachedChanged_.
        /// </summary>
        public bool Open()
        {
            try
            {
                ifKit_.open(config_.serialNumber_);
            }
            catch (PhidgetException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Settings are reapplied on every attach, including a reattach after a detach. Each
        /// setting has its own try, so a failure in one does not skip the other or the forwarded
        /// attach event.
        /// </summary>
        private void IfKitAttach(object sender, AttachEventArgs e)
        {
            InterfaceKit child = (InterfaceKit)sender;
            try
            {
                child.ratiometric = (config_.ratiometric_ != 0);
            }
            catch (PhidgetException)
            {
            }
            try
            {
                for (int i = 0; i < child.sensors.Count; i++)
                    child.sensors[i].Sensitivity = config_.AINSensitivity_;
            }
            catch (PhidgetException)
            {
            }

            if (AttachedChanged_ != null)
                AttachedChanged_(sender, e);
        }
        private void IfKitDetach(object sender, DetachEventArgs e)
        {
            InterfaceKit child = (InterfaceKit)sender;

            if (DetachedChanged_ != null)
                DetachedChanged_(sender, e);
        }
        /// <summary>
        /// Errors are received here but not passed on to subscribers.
        /// </summary>
        private void IfKitError(object sender, ErrorEventArgs e)
        {
            Phidget p = (Phidget)sender;
        }
        private void IfKitInputChange(object sender, InputChangeEventArgs e)
        {
            if (InputChanged_ != null)
                InputChanged_(sender, e);
        }
        private void IfKitOutputChange(object sender, OutputChangeEventArgs e)
        {
            if (OutputChanged_ != null)
                OutputChanged_(sender, e);
        }
        private void IfKitSensorChange(object sender, SensorChangeEventArgs e)
        {
            if (SensorChanged_ != null)
                SensorChanged_(sender, e);

        }

        /// <summary>
        /// Indexes at or beyond the board's output count are ignored.
        /// </summary>
        public void SetDOUT(int index, bool on)
        {
            if (index < ifKit_.outputs.Count)
                ifKit_.outputs[index] = on;
        }

        #endregion
    }
}

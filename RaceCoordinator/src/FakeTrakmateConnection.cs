/*
 * Simulates a lap-counting device for demo races. Each lane has its own periodic timer whose tick
 * reports a lap through the FakeTrakmate instance and then draws a new random lap period. Stop
 * halts every timer and loads a random reaction time as the next period, so the first lap after
 * Start comes after a reaction delay. Pause halts the timers but keeps their current periods.
 * Opening the connection and sending data do nothing and report success.
 */
namespace RaceCoordinator
{
   using System;
   using System.Windows.Threading;
   using Multimedia;

   /// <summary>
   /// Fake TrakMate serial connection
   /// </summary>
   public class FakeTrakmateConnection : IConnection
   {
      /// <summary>
      /// Lets Dispose run its cleanup only once, whether it is called directly or from the
      /// finalizer.
      /// </summary>
      private bool isDisposed_ = false;
      private int numLanes_;
      private FakeTrakmate trakmate_;
      /// <summary>
      /// One timer per lane, indexed from zero, so lane 1 uses element 0.
      /// </summary>
      private Timer[] lapTimers_;

      /// <summary>
      /// Event that is fired when data has been received from the other end of the connection. This event should
      /// always be fired using BeginInvoke to ensure that it is fired on the UI thread since it will most
      /// likely result in the UI being updated.
      /// </summary>
      /// <param name="data"></param>
      public event DataReceivedEventHandler DataReceived_;

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="numLanes">Number of lanes we are simulating</param>
      public FakeTrakmateConnection(int numLanes)
      {
         numLanes_ = numLanes;
         trakmate_ = new FakeTrakmate();
         lapTimers_ = new Timer[numLanes_];

         // Every lane gets a timer, but only the first eight lanes get a Tick handler below, so a
         // timer for any further lane has no subscriber.
         for (int i = 0; i < numLanes_; i++)
         {
            lapTimers_[i] = new Timer();
            lapTimers_[i].Resolution = 0;
            // Periodic mode would keep firing at the same period, but each tick calls Lap, which
            // sets a new period and restarts the timer.
            lapTimers_[i].Mode = TimerMode.Periodic;
         }

         // The first lane is indexed without a check, so the constructor needs numLanes to be at
         // least one.
         lapTimers_[0].Tick += new EventHandler(LapCB1);

         if (numLanes_ > 1)
         {
            lapTimers_[1].Tick += new EventHandler(LapCB2);
         }

         if (numLanes_ > 2)
         {
            lapTimers_[2].Tick += new EventHandler(LapCB3);
         }

         if (numLanes_ > 3)
         {
            lapTimers_[3].Tick += new EventHandler(LapCB4);
         }

         if (numLanes_ > 4)
         {
            lapTimers_[4].Tick += new EventHandler(LapCB5);
         }

         if (numLanes_ > 5)
         {
            lapTimers_[5].Tick += new EventHandler(LapCB6);
         }

         if (numLanes_ > 6)
         {
            lapTimers_[6].Tick += new EventHandler(LapCB7);
         }

         if (numLanes_ > 7)
         {
            lapTimers_[7].Tick += new EventHandler(LapCB8);
         }

         // Initialize the "pause" state by setting the timer period to the reaction time
         Stop();
      }

      /// <summary>
      /// Destructor
      /// </summary>
      ~FakeTrakmateConnection()
      {
         // Passes false so that the finalizer does not touch the timer objects.
         Dispose(false);
      }

      /// <summary>
      /// Implement IDisposable
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Implement IDisposable
      /// </summary>
      /// <param name="disposing"></param>
      protected virtual void Dispose(bool disposing)
      {
         if (!isDisposed_)
         {
            // Timers are stopped and released only on an explicit Dispose, because they are
            // managed objects.
            if (disposing)
            {
               // dispose managed resources
               for (int i = 0; i < numLanes_; i++)
               {
                  lapTimers_[i].Stop();
                  lapTimers_[i] = null;
               }
            }
         }

         // Set after both paths, so a later Dispose call or the finalizer skips the cleanup.
         isDisposed_ = true;
      }

      /// <summary>
      /// Randomize the next lap event of a given lane by changing the timer period and restarting it.
      /// </summary>
      /// <param name="idx"></param>
      private void Lap(int idx)
      {
         // Change to a random lap time between the min and max
         lapTimers_[idx].Period = Randomizer.RandomNumber
            ((int)(LastRaceSetup.Default.DemoLapTimeMin * 1000), (int)(LastRaceSetup.Default.DemoLapTimeMax * 1000));

         // Stopping and starting again makes the new period count from this tick. For example,
         // with a minimum of 3.5 and a maximum of 6 seconds, the next lap comes 3500 to 6000 ms
         // from now, depending on what Randomizer returns.
         lapTimers_[idx].Stop();
         lapTimers_[idx].Start();

         // Passes the current DataReceived_ delegate, so the fake device can report the lap to
         // whoever is subscribed.
         trakmate_.Lap(idx, DataReceived_);
      }

      /// <summary>
      /// Handle lap events for lane 1
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void LapCB1(object sender, EventArgs e) { Lap(0); }


      /// <summary>
      /// Handle lap events for lane 2
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void LapCB2(object sender, EventArgs e) { Lap(1); }


      /// <summary>
      /// Handle lap events for lane 3
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void LapCB3(object sender, EventArgs e) { Lap(2); }


      /// <summary>
      /// Handle lap events for lane 4
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void LapCB4(object sender, EventArgs e) { Lap(3); }


      /// <summary>
      /// Handle lap events for lane 5
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void LapCB5(object sender, EventArgs e) { Lap(4); }

      /// <summary>
      /// Handle lap events for lane 6
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void LapCB6(object sender, EventArgs e) { Lap(5); }


      /// <summary>
      /// Handle lap events for lane 7
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void LapCB7(object sender, EventArgs e) { Lap(6); }


      /// <summary>
      /// Handle lap events for lane 8
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void LapCB8(object sender, EventArgs e) { Lap(7); }


      /// <summary>
      /// Open the connection.
      /// </summary>
      /// <returns></returns>
      public bool Open()
      {
         // No port is opened, so this always succeeds.
         return true;
      }


      /// <summary>
      /// Send data from a buffer.
      /// </summary>
      /// <param name="data">The data</param>
      /// <returns></returns>
      public bool SendData(byte[] data)
      {
         // Outgoing data is discarded and success is reported, so callers act as if a device were
         // attached.
         return true;
      }


      /// <summary>
      /// Send data from a buffer.
      /// </summary>
      /// <param name="data">The buffer</param>
      /// <param name="length">The length of the buffer</param>
      /// <returns></returns>
      public bool SendData(byte[] data, int length)
      {
         return true;
      }

      /// <summary>
      /// Start the race
      /// </summary>
      public void Start()
      {
         // Start the lap timers
         for (int i = 0; i < numLanes_; i++)
         {
            // Each timer starts with the period it currently holds: a reaction time after Stop or
            // the constructor, or the last lap period after Pause.
            lapTimers_[i].Start();
         }
      }

      /// <summary>
      /// Stop the race
      /// </summary>
      public void Stop()
      {
         // The constructor calls this to set up the first reaction periods, so Start can be called
         // right after construction.
         for (int i = 0; i < numLanes_; i++)
         {
            // Stop the lap timers
            lapTimers_[i].Stop();

            // Change to a random reaction time between the min and max
            lapTimers_[i].Period = Randomizer.RandomNumber
               ((int)(LastRaceSetup.Default.DemoReactionTimeMin * 1000), (int)(LastRaceSetup.Default.DemoReactionTimeMax * 1000));
         }
      }

      /// <summary>
      /// Pause the race. The timers are not changed to the new reaction time.
      /// </summary>
      public void Pause()
      {
         // Keeping the periods means that after the next Start each lane waits its last lap period
         // again instead of a reaction time.
         for (int i = 0; i < numLanes_; i++)
         {
            lapTimers_[i].Stop();
         }
      }
   }
}

/*
 * Runs the start-light countdown in a window. A one-second DispatcherTimer counts seconds_ down,
 * and each tick updates the per-lane lamp images, plays the matching countdown callout, and sends
 * staging-lamp and race-state updates to every communication protocol. The last interval before
 * the start is randomized. At zero the race either starts or, under a Go-type safety car while
 * racing yellow, ends the yellow phase instead. After a start, a second timer closes the window
 * one second later, and closing the window stops both timers and tells the Race whether the start
 * happened.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RaceCoordinator
{
    public class RaceStartManager
    {
        private Window window_;
        private IElementFinder elements_;
        private List<ICommunicationProtocol> comm_;
        private Race race_;
        private string startDir_;
        private RaceConfig raceConfig_;

        private double randomDelay_;

        private DispatcherTimer secondTimer_;
        private DispatcherTimer delayTimer_;
        private int seconds_;
        private List<List<Image>> lamps_;

        /// <summary>
        /// Shared by all instances and rebuilt on every InitAudio call, which disposes the previous
        /// callouts first.
        /// </summary>
        private static List<IAudioCallout> audioStartCountdown_;

        private bool started_;
        private bool starting_;

        private bool closed_;


        private Logger log_;

        public RaceStartManager(Window window, IElementFinder elements, RaceConfig raceConfig, List<ICommunicationProtocol> comm, int startDelay, double randomDelay, Race race, string startDir, bool starting)
        {
            log_ = Logger.GetInstance();

            window_ = window;
            elements_ = elements;
            comm_ = comm;
            raceConfig_ = raceConfig;
            race_ = race;
            startDir_ = startDir;
            starting_ = starting;

            randomDelay_ = randomDelay;

            closed_ = false;

            window_.Closed += new EventHandler(HandleWindowClosed);

            lamps_ = ElementUtils.SetupPerLaneImageObserver(elements_, "StartLamp");

            InitAudio(startDir_, raceConfig_, lamps_);


            secondTimer_ = new DispatcherTimer();
            secondTimer_.Interval = new TimeSpan(0, 0, 1);
            secondTimer_.Tick += new EventHandler(SecondsCB);
            secondTimer_.Start();

            delayTimer_ = new DispatcherTimer();
            delayTimer_.Interval = new TimeSpan(0, 0, 1);
            delayTimer_.Tick += new EventHandler(DelayCB);

            // Turn off Go lamps
            foreach (ICommunicationProtocol com in comm_)
            {
                com.SetOffLamp(-1, true);
            }


            // One step per lamp, one extra step and the configured delay; the immediate SecondsCB
            // call uses up the first step. For example, 4 lamps and startDelay 2 give 7, shown at
            // once as 6, so the lamps stay red until the count reaches 4 about two seconds later.
            seconds_ = lamps_.Count + 1 + startDelay;
            SecondsCB(null, null);

            started_ = false;
        }

        private void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, "RSM", msg);
        }

        private static void InitAudio(string startDir, RaceConfig config, List<List<Image>> lamps)
        {
            if (audioStartCountdown_ != null)
            {
                foreach (IAudioCallout audio in audioStartCountdown_)
                {
                    audio.Dispose();
                }
                audioStartCountdown_.Clear();
                audioStartCountdown_ = null;
            }

            int numLights = 0;

            if (lamps != null)
            {
                numLights = lamps.Count;
            }

            audioStartCountdown_ = IAudioCallout.CreateList(startDir, config.AudioStartPrefix, false, numLights);

        }

        /// <summary>
        /// Rebuilds the shared list with zero lights and returns its first entry, the callout
        /// SecondsCB plays at zero; this disposes and replaces whatever list an active countdown
        /// holds.
        /// </summary>
        public static IAudioCallout GetGoSound(string startDir, RaceConfig config)
        {
            InitAudio(startDir, config, null);

            return audioStartCountdown_[0];
        }

        public int Seconds
        {
            get { return seconds_; }
        }


        private void SecondsCB(object sender, EventArgs e)
        {
            seconds_--;
            // On the step to 1, the next interval becomes a random 1 to 1+randomDelay seconds.
            // TimeSpan counts in 100 ns ticks, 10,000,000 per second, so mul 1.3 gives 13,000,000
            // ticks.
            if(seconds_ == 1)
            {
                secondTimer_.Stop();
                double mul = Randomizer.NextDouble(1.0, 1.0 + randomDelay_);
                long delay = (long)(mul * 10000000.0);

                secondTimer_.Interval = new TimeSpan(delay);
                secondTimer_.Start();

            }
            else if (seconds_ == 0)
            {
                // Under a SectorGo or SFGo safety car while the race is racing yellow, reaching
                // zero only ends the yellow phase. Otherwise the race starts and delayTimer_ is
                // armed to close the window after one second.
                secondTimer_.Stop();
                if ((raceConfig_.SafetyCar.CarType == SafetyCarConfig.SafetyCarType.SectorGo || raceConfig_.SafetyCar.CarType == SafetyCarConfig.SafetyCarType.SFGo) && race_.CurrentRaceState == Race.RaceState.RacingYellow)
                {
                    LogMsg(5, "Waiting for safety car to start race");
                    race_.EndRacingYellow();
                }
                else
                {
                    LogMsg(5, "Starting Race");
                    delayTimer_.Start();
                    started_ = true;
                    race_.Start(starting_);
                }
            }

            // Lamps stay red until seconds_ falls to the lamp count, then turn yellow from the
            // last lamp backwards. With 4 lamps, at 4 only lamp 3 is yellow, at 2 lamps 1 to 3 are
            // yellow, at 1 all are yellow, and at 0 all turn green.
            for (int c = 0; c < lamps_.Count; c++)
            {
                string imagename = raceConfig_.RedStartFlagImage;

                if (seconds_ <= lamps_.Count)
                {
                    if (seconds_ == 0)
                    {
                        imagename = raceConfig_.GreenStartFlagImage;
                    }
                    else if (seconds_ <= c + 1)
                    {
                        imagename = raceConfig_.YellowStartFlagImage;
                    }
                }

                ElementUtils.UpdateImages(startDir_, lamps_[c], imagename, false);
            }

            // Make sure seconds_ is the same as the size of the array.  If it's not then the start audio 
            // will be missing the number of lanes audio (i.e. `4` )
            if (seconds_ < audioStartCountdown_.Count)
            {
                // dont play final (Go!) sound if race is starting under safety car
                if (!((raceConfig_.SafetyCar.CarType == SafetyCarConfig.SafetyCarType.SectorGo || raceConfig_.SafetyCar.CarType == SafetyCarConfig.SafetyCarType.SFGo) && race_.CurrentRaceState == Race.RaceState.RacingYellow && seconds_ == 0))
                {
                    // The callout index is the remaining count, so entry 0 is the go sound, and
                    // counts at or past the list size play nothing.
                    audioStartCountdown_[seconds_].Play(null, seconds_, 0, "none");
                }
            }

            foreach (ICommunicationProtocol com in comm_)
            {
                // At zero each protocol gets the go lamp and a state with lamp index -2; before
                // that it gets staging lamp seconds_ - 1 with the same index, and starting_ picks
                // Starting or Restarting.
                if (seconds_ == 0)
                {
                    com.SetGoLamp(-1, true);

                    if (starting_)
                    {
                        com.SetRaceState(Race.RaceState.Starting, -2, null);
                    }
                    else
                    {
                        com.SetRaceState(Race.RaceState.Restarting, -2, null);
                    }
                }
                else
                {
                    com.SetStagingLamp(seconds_ - 1, true);

                    if (starting_)
                    {
                        com.SetRaceState(Race.RaceState.Starting, seconds_ - 1, null);
                    }
                    else
                    {
                        com.SetRaceState(Race.RaceState.Restarting, seconds_ - 1, null);
                    }
                }
            }
        }

        private void DelayCB(object sender, EventArgs e)
        {
            // Closing the window leads to HandleWindowClosed, which stops both timers and calls
            // FinishStart.
            window_.Close();
            race_.SendRaceState(null);
        }

        public bool IsCountingDown
        {
            get 
            {
                // True from construction until the count reaches zero, unless the window is closed
                // first.
                return (!IsClosed && Seconds > 0);
            }
        }

        public bool IsClosed
        {
            get { return closed_; }
        }

        /// <summary>
        /// Runs however the window closes. If it closes early, mid-countdown, started_ is still
        /// false and FinishStart is told the race did not start.
        /// </summary>
        private void HandleWindowClosed(object sender, EventArgs cArgs)
        {
            closed_ = true;
            secondTimer_.Stop();
            delayTimer_.Stop();

            race_.FinishStart(started_);
        }




    }
}

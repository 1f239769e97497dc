/*
 * Binds a WPF layout window to a shared Race so the window shows the race's state and sends user
 * actions back to it. At construction the manager finds the layout's text, image, button and
 * text-box elements by naming convention. It subscribes to the race's change events and asks the
 * race to publish its current values, and each handler then writes formatted values into every
 * matching element. Per-driver elements sit in arrays indexed first by view (lane, heat position,
 * race, group, team, season-race and season leader) and then by row, and a write is skipped when
 * the layout has no element for that row. Input returns through RoutedCommands bound on the window
 * and through click and text handlers that look up their row in a shared context table. The
 * manager can open further layouts, each run by its own RaceDayManager on the same race; on close
 * it unsubscribes, closes them and records their names so the next Loaded can reopen them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using MenuItem = System.Windows.Controls.MenuItem;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;

namespace RaceCoordinator
{
    /// <summary>
    /// Holds no race logic of its own: state lives in race_, and this class only maps race events
    /// onto named UI elements and maps UI input onto race_ calls. One instance exists per open
    /// layout window, including each child window it spawns.
    /// </summary>
    public class RaceDayManager
    {
        /// <summary>
        /// The window, element finder and race are stored before SetupRaceObservers runs, because
        /// setup both looks up elements and calls race_ notify methods whose handlers write into
        /// those elements straight away. openName is the layout file name, and it doubles as the
        /// key for remembering child windows.
        /// </summary>
        public RaceDayManager(Window window, IElementFinder elements, WindowPlacementManager placementManager, OpenWindowManager openWindowManager, Database db, Race race, RaceConfig config, string startDir, string openName)
        {
            string version = Environment.Version.ToString();

            dispatcher_ = window.Dispatcher;
            window_ = window;
            placementManager_ = placementManager;
            openWindowManager_ = openWindowManager;
            managerWindows_ = new List<RaceDayManager>();
            hardcodedWindows_ = new List<HardcodedWindow>();
            elements_ = elements;
            db_ = db;
            raceConfig_ = config;
            startDir_ = startDir;
            openName_ = openName;
            race_ = race;

            // Closed undoes the race subscriptions and saves child window names, and Loaded
            // reopens those children. Both are hooked before setup so a manager is never
            // subscribed to the race without a matching unsubscribe path.
            window_.Closed += new EventHandler(this.HandleWindowClosed);
            window_.Loaded += new RoutedEventHandler(this.HandleLoaded);

            // Must run last in the constructor: it reads elements_, race_ and startDir_, and the
            // notify calls inside it fire handlers at once.
            SetupRaceObservers();
        }

        /// <summary>
        /// The layout file name this manager was opened with. The parent records it when saving
        /// open windows, and HandleLoaded uses it to ask which child windows were open last time.
        /// </summary>
        public string Name
        {
            get
            {
                return openName_;
            }
        }

        /// <summary>
        /// The window this manager drives. Parents compare it against a closed window's sender to
        /// find which child entry to drop.
        /// </summary>
        public Window Win
        {
            get
            {
                return window_;
            }
        }

        /// <summary>
        /// Walks elements named baseName_1, baseName_2 and so on, setting IsEnabled on each Button
        /// or MenuItem found, and stops at the first index with neither. For example, with Save_1
        /// and Save_2 present and Save_3 absent, two elements are updated; a gap such as a missing
        /// Save_2 leaves Save_3 untouched.
        /// </summary>
        private void EnableButtons(string baseName, bool enable)
        {
            int id = 1;
            while (true)
            {
                Button button = elements_.FindElementByName(baseName + "_" + id.ToString()) as Button;
                if (button != null)
                {
                    button.IsEnabled = enable;
                    ++id;
                }
                else
                {
                    MenuItem menu = elements_.FindElementByName(baseName + "_" + id.ToString()) as MenuItem;
                    if (menu != null)
                    {
                        menu.IsEnabled = enable;
                        ++id;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lap editing is allowed whenever the race is not actively running: paused, not started,
        /// heat over or race over. CanSave and CanExport use the same four-state test.
        /// </summary>
        private bool CanEditLaps()
        {
            return (race_.IsPaused || race_.NotStarted || race_.IsHeatOver || race_.IsRaceOver);
        }

        /// <summary>
        /// Forcing lane power on or off is refused only while the race reports IsRacing; every
        /// other state permits it.
        /// </summary>
        private bool CanForcePower()
        {
            return (!race_.IsRacing);
        }

        /// <summary>
        /// Ghost data can be saved only when the race is paused and the heat rotation is the
        /// ghost-car recording mode; both pause and ghost-save handlers check this before opening a
        /// save dialog.
        /// </summary>
        private bool CanSaveGhostData()
        {
            return race_.IsPaused && race_.Config.RotationType == ManageHeat.GHOST_CAR_RECORDING;
        }

        private bool CanSave()
        {
            return (race_.IsPaused || race_.NotStarted || race_.IsHeatOver || race_.IsRaceOver);
        }

        /// <summary>
        /// The toggle control counts as enabled if either a manual start or a manual pause is
        /// currently possible, matching a single button that alternates between the two.
        /// </summary>
        private bool CanToggle()
        {
            return (CanManualStart() || CanManualPause());
        }

        private bool CanManualStart()
        {
            return race_.CanManualStart;
        }

        /// <summary>
        /// True once SetupRaceObservers has bound at least one SaveDynamicGhost_N element, so
        /// callers can tell whether this layout offers ghost recording.
        /// </summary>
        public bool CanRecord
        {
            get { return canRecord_; }
        }

        private bool CanManualPause()
        {
            return race_.CanManualPause;
        }

        private bool CanManualRestart()
        {
            return race_.CanManualRestart;
        }

        /// <summary>
        /// Advancing is allowed only after a heat has ended and while the race as a whole has not,
        /// so the final heat offers no next heat.
        /// </summary>
        private bool CanNextHeat()
        {
            return (race_.IsHeatOver && !race_.IsRaceOver);
        }

        private bool CanAdjustDeslots()
        {
            return (race_.IsPaused || race_.NotStarted || race_.IsHeatOver);
        }

        /// <summary>
        /// Returns true in every state, so the AddLap, SubtractLap and AddLaps groups are always
        /// enabled and AddLapsCommandHandler never refuses.
        /// </summary>
        private bool CanAddLaps()
        {
            return true;
        }

        /// <summary>
        /// Heats can be rearranged only before the race starts and not for a quick race.
        /// </summary>
        private bool CanModifyHeats()
        {
            return (race_.NotStarted && !race_.QuickRace);
        }

        private bool CanExport()
        {
            return (race_.IsPaused || race_.NotStarted || race_.IsHeatOver || race_.IsRaceOver);
        }

        /// <summary>
        /// Requires both that the race supports car identification and that it is not actively
        /// running (the same four idle states as CanSave).
        /// </summary>
        private bool CanIDCar()
        {
            return (race_.CanIDCar() && (race_.IsPaused || race_.NotStarted || race_.IsHeatOver || race_.IsRaceOver));
        }

        /// <summary>
        /// Deferring needs an unstarted heat, no step-up configuration and at least one heat after
        /// the current one. With six heats (indices 0 to 5), HeatNumber 4 gives 4 &lt; 5 and is
        /// allowed, while HeatNumber 5 gives 5 &lt; 5 and is refused.
        /// </summary>
        private bool CanDeferHeat()
        {
            return (race_.NotStarted && !race_.Config.StepUp && race_.HeatNumber < race_.Config.Heats.Count - 1);
        }

        /// <summary>
        /// Skipping a heat is allowed only when paused or not yet started, so a heat that has
        /// already finished cannot be skipped here.
        /// </summary>
        private bool CanSkipHeat()
        {
            return (race_.IsPaused || race_.NotStarted);
        }

        private bool CanSkipRace()
        {
            return (race_.IsPaused || race_.NotStarted);
        }

        /// <summary>
        /// Runs on every race state change and recomputes button enablement for each named group
        /// from the Can* predicates. Groups not listed here, such as Window, Dialog, ClearLane,
        /// ViewHeats and SaveDynamicGhost, keep whatever enabled state the layout gave them.
        /// </summary>
        private void RaceStateChangedHandler(object o, RaceStateChangedEventArgs e)
        {
            // The race supplies the image path for the new state; it is resolved against
            // startDir_.
            ElementUtils.UpdateImages(startDir_, stateImages_, e.raceStateImageURI_, false);
            EnableButtons("Start", CanManualStart());
            EnableButtons("Pause", CanManualPause());
            EnableButtons("Toggle", CanToggle());
            EnableButtons("AddLap", CanAddLaps());
            // Subtracting uses the same predicate as adding, so both buttons are enabled together.
            EnableButtons("SubtractLap", CanAddLaps());

            EnableButtons("RestartHeat", CanManualRestart());
            EnableButtons("NextHeat", CanNextHeat());
            EnableButtons("AddLaps", CanAddLaps());
            EnableButtons("ModifyHeats", CanModifyHeats());
            EnableButtons("Export", CanExport());
            EnableButtons("IDCar", CanIDCar());
            EnableButtons("DeferHeat", CanDeferHeat());
            EnableButtons("SkipHeat", CanSkipHeat());
            EnableButtons("SkipRace", CanSkipRace());
            EnableButtons("Save", CanSave());
            EnableButtons("SaveAs", CanSave());
            // Power on and off share CanForcePower, so both become disabled at once when racing
            // begins.
            EnableButtons("PowerOn", CanForcePower());
            EnableButtons("PowerOff", CanForcePower());
            EnableButtons("AdjustDeslot", CanAdjustDeslots());
            EnableButtons("LapEditor", CanEditLaps());
        }

        private void RaceFilterChangedHandler(object o, RaceFilterChangedEventArgs e)
        {
            ElementUtils.UpdateTextFields(raceFilters_, e.raceFilter_, null, null);
        }

        private void RaceNameChangedHandler(object o, RaceNameChangedEventArgs e)
        {
            ElementUtils.UpdateTextFields(raceNames_, e.raceName_, null, null);
        }

        /// <summary>
        /// Refreshes every heat-related label from one event, so the total, current, next and group
        /// numbers never disagree.
        /// </summary>
        private void HeatChangedHandler(object o, HeatChangedEventArgs e)
        {
            // The next-heat label is the incoming heat number plus one: an event with heatNumber_
            // 3 shows 3 as the current heat and 4 as the next.
            int nextHeat = e.heatNumber_ + 1;
            ElementUtils.UpdateTextFields(numHeats_, e.numHeats_.ToString(), null, null);
            ElementUtils.UpdateTextFields(heatNumbers_, e.heatNumber_.ToString(), null, null);
            ElementUtils.UpdateTextFields(nextHeatNumbers_, nextHeat.ToString(), null, null);
            ElementUtils.UpdateTextFields(curGroupNumbers_, e.groupNumber_.ToString(), null, null);
        }

        private void RaceLapsChangedHandler(object o, RaceLapsChangedEventArgs e)
        {
            ElementUtils.UpdateTextFields(raceLaps_, e.raceLaps_.ToString(), null, null);
        }

        /// <summary>
        /// The raw race time is turned into display text by ElementUtils.FormatTime before being
        /// written to every RaceTime element.
        /// </summary>
        private void RaceTimeChangedHandler(object o, RaceTimeChangedEventArgs e)
        {
            ElementUtils.UpdateTextFields(raceTimes_, ElementUtils.FormatTime(e.RaceTime), null, null);
        }

        /// <summary>
        /// The track name and the track image come from the same event, so both change together;
        /// the image path is resolved against startDir_.
        /// </summary>
        private void TrackChangedHandler(object o, TrackChangedEventArgs e)
        {
            ElementUtils.UpdateTextFields(trackNames_, e.track_.Name, null, null);
            ElementUtils.UpdateImages(startDir_, trackImages_, e.track_.ImageURI, false);
        }

        private void EndHeatValueChangedHandler(object o, EndHeatValueChangedEventArgs e)
        {
            ElementUtils.UpdateTextFields(endHeatValues_, e.endValue_.ToString(), null, null);
        }

        /// <summary>
        /// Writes the record and best values for the whole race. Names fall back to "--" when null
        /// and times fall back to "--" when not positive, through the two helpers below; null
        /// colors leave element styling to ElementUtils.
        /// </summary>
        private void RaceStatsChangedHandler(object o, RaceStatsChangedEventArgs e)
        {
            HandleStatName(recordName_, e.recordName_, null, null);
            HandleStatName(recordNickname_, e.recordNickname_, null, null);
            HandleStatValue(recordValue_, e.recordLapTime_, null, null);
            HandleStatName(recordScoreName_, e.recordScoreName_, null, null);
            HandleStatName(recordScoreNickname_, e.recordScoreNickname_, null, null);
            HandleStatValue(recordScoreValue_, e.recordScore_, null, null);

            HandleStatName(bestName_, e.bestName_, null, null);
            HandleStatName(bestNickname_, e.bestNickname_, null, null);
            HandleStatValue(bestValue_, e.bestLapTime_, null, null);
            HandleStatName(bestHeatName_, e.bestHeatName_, null, null);
            HandleStatName(bestHeatNickname_, e.bestHeatNickname_, null, null);
            HandleStatValue(bestHeatValue_, e.bestHeatLapTime_, null, null);

        }

        /// <summary>
        /// A null name shows "--" rather than an empty field, so a stat with no holder yet is
        /// visibly blank.
        /// </summary>
        private void HandleStatName(List<ITextElement> elements, string name, string color, string fontColor)
        {
            if (name == null)
            {
                ElementUtils.UpdateTextFields(elements, "--", color, fontColor);
            }
            else
            {
                ElementUtils.UpdateTextFields(elements, name, color, fontColor);
            }
        }

        /// <summary>
        /// Picks the element list for one row of a per-row stat. A context beyond the list is
        /// ignored, so layouts may show fewer rows than there are lanes or positions.
        /// </summary>
        private void HandleStatNameList(int context, List<List<ITextElement>> elements, string name, string color, string fontColor)
        {
            if (context < elements.Count)
            {
                HandleStatName(elements[context], name, color, fontColor);
            }
        }

        /// <summary>
        /// Only positive values are treated as real times and formatted with LAP_TIME_FORMAT; zero
        /// or negative values show "--". For example, 0.0 for a record with no laps yet displays
        /// "--".
        /// </summary>
        private void HandleStatValue(List<ITextElement> elements, double value, string color, string fontColor)
        {
            if (value > 0.0)
            {
                ElementUtils.UpdateTextFields(elements, value, ElementUtils.LAP_TIME_FORMAT, false, color, fontColor);
            }
            else
            {
                ElementUtils.UpdateTextFields(elements, "--", color, fontColor);
            }
        }

        private void HandleStatValueList(int context, List<List<ITextElement>> elements, double value, string color, string fontColor)
        {
            if (context < elements.Count)
            {
                HandleStatValue(elements[context], value, color, fontColor);
            }
        }

        /// <summary>
        /// index selects the view slot (4 is the team leader view) and id selects the row. Names
        /// and scores are checked separately, because a layout may have TeamName rows without
        /// matching TeamScore rows.
        /// </summary>
        private void HandleTeamChanged(string name, double score, int id, int index)
        {
            if (id < (teamNames_[index]).Count)
            {
                ElementUtils.UpdateTextFields(teamNames_[index][id], name, null, null);
            }
            if (id < (teamScores_[index]).Count)
            {
                // Team scores use RACE_SCORE_FORMAT and no lane colors, since team rows are not
                // tied to a lane.
                ElementUtils.UpdateTextFields(teamScores_[index][id], score, ElementUtils.RACE_SCORE_FORMAT, false, null, null);
            }
        }

        /// <summary>
        /// Shared writer for every per-driver view. idx picks the view (0 lane, 1 heat position, 2
        /// race leader, 3 group leader, 4 team leader, 5 season race leader, 6 season leader) and
        /// context picks the row. Callers choose heat-level or whole-race values, and the lane
        /// colors or null, before calling.
        /// </summary>
        private void HandleGlobalAndHeatChanged(DriverModel driver, CarModel car, int laneNumber, int driverSeed, int group, double standingValue, double totalLaps, double totalTime, double totalExtendedTime, int heatPosition, double numLaps, double reactionTime, double driverBestLapTime, List<double> driverBestLapSegmentTimes, double avgLapTime, double medianLapTime, double totalHeatLapTime, double gapLeader, double gapPosition, int lapsLed, string color, string fontColor, string teamName, int idx, int context, string perfSelfImage, string perfHeatImage, string perfTrackImage, string driftLapImage, string recordLaneName, string recordLaneNickname, double recordLaneLapTime, string bestLaneName, string bestLaneNickname, double bestLaneLapTime, double fuelLevel, double fuelCapacity, List<System.Windows.Media.Imaging.BitmapFrame> fuelImages, double tireWearPct, double tireWearRecoveryTime, List<System.Windows.Media.Imaging.BitmapFrame> tireWearImages, string deslotCount)
        {
            // Each field is guarded by context < Count, so a missing element for this row is
            // skipped rather than indexed out of range. The same guard is repeated for every field
            // below.
            if (context < (names_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(names_[idx][context], driver.Name, color, fontColor);
            }
            if (context < (nicknames_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(nicknames_[idx][context], driver.Nickname, color, fontColor);
            }
            if (context < (seeds_[idx]).Count)
            {
                // A seed of zero or below means the driver is unseeded and shows "(--)"; seed 3
                // shows "(3)".
                if (driverSeed <= 0)
                {
                    ElementUtils.UpdateTextFields(seeds_[idx][context], "(--)", color, fontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(seeds_[idx][context], "(" + driverSeed.ToString() + ")", color, fontColor);
                }
            }
            if (context < (ids_[idx]).Count)
            {
                // Lanes are zero-based internally but displayed from 1, so laneNumber 0 is shown
                // as "1".
                int id = laneNumber + 1;
                ElementUtils.UpdateTextFields(ids_[idx][context], id.ToString(), color, fontColor);
            }

            if (context < (driverBestLapTimes_[idx]).Count)
            {
                // A best lap of zero means no completed lap yet, so "--" is shown instead of
                // 0.000.
                if (driverBestLapTime > 0.0)
                {
                    ElementUtils.UpdateTextFields(driverBestLapTimes_[idx][context], driverBestLapTime, ElementUtils.LAP_TIME_FORMAT, false, color, fontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(driverBestLapTimes_[idx][context], "--", color, fontColor);
                }
            }

            // The per-segment times of the best lap are written as a list, one value per segment,
            // using RACE_SCORE_FORMAT.
            if (context < (driverBestLapSegmentTimes_[idx]).Count)
            {
                ElementUtils.UpdateTextFieldsMdlList(driverBestLapSegmentTimes_[idx][context], driverBestLapSegmentTimes, ElementUtils.RACE_SCORE_FORMAT, false, color, fontColor);
            }

            if (context < (teamNames_[idx]).Count)
            {
                // Team names are drawn without lane colors even in lane-colored views.
                ElementUtils.UpdateTextFields(teamNames_[idx][context], teamName, null, null);
            }

            // Per-lane record and best-lap holders go through the list helpers, which apply the
            // same null-name and non-positive-time fallbacks as the race-wide stats.
            HandleStatNameList(context, recordLaneName_[idx], recordLaneName, color, fontColor);
            HandleStatNameList(context, recordLaneNickname_[idx], recordLaneNickname, color, fontColor);
            HandleStatValueList(context, recordLaneValue_[idx], recordLaneLapTime, color, fontColor);

            HandleStatNameList(context, bestLaneName_[idx], bestLaneName, color, fontColor);
            HandleStatNameList(context, bestLaneNickname_[idx], bestLaneNickname, color, fontColor);
            HandleStatValueList(context, bestLaneValue_[idx], bestLaneLapTime, color, fontColor);

            if (context < (avatars_[idx]).Count)
            {
                ElementUtils.UpdateImages(startDir_, avatars_[idx][context], driver.ImageURI, true);
            }

            // A missing car, or a car without an image, leaves mfgImageURI null, and that null is
            // still passed to UpdateImages so a previous car's image is not left in place.
            string mfgImageURI = null;
            if (car != null)
            {
                if (car.ImageURI != null)
                {

                    mfgImageURI = car.ImageURI;
                }
            }
            if (context < (cars_[idx]).Count)
            {
                ElementUtils.UpdateImages(startDir_, cars_[idx][context], mfgImageURI, true);
            }

            // The performance and drift-lap images come as ready paths from the event and are
            // resolved against startDir_.
            if (context < (perfSelf_[idx]).Count)
            {
                ElementUtils.UpdateImages(startDir_, perfSelf_[idx][context], perfSelfImage, false);
            }

            if (context < (perfHeat_[idx]).Count)
            {
                ElementUtils.UpdateImages(startDir_, perfHeat_[idx][context], perfHeatImage, false);
            }

            if (context < (perfTrack_[idx]).Count)
            {
                ElementUtils.UpdateImages(startDir_, perfTrack_[idx][context], perfTrackImage, false);
            }

            if (context < (driftLapImage_[idx]).Count)
            {
                ElementUtils.UpdateImages(startDir_, driftLapImage_[idx][context], driftLapImage, false);
            }

            // A negative lap count sets posBlank, which asks the formatter to blank the field
            // rather than print the negative number.
            if (context < (laps_[idx]).Count)
            {
                bool posBlank = false;
                if (numLaps < 0.0)
                {
                    posBlank = true;
                }
                // Leader views (idx 2 and up) show laps in RACE_SCORE_FORMAT. Lane and position
                // views use POSITION_FORMAT and show "--" until the driver has a best lap, a
                // reaction time or at least one lap.
                if (idx >= 2)
                {
                    ElementUtils.UpdateTextFields(laps_[idx][context], numLaps, ElementUtils.RACE_SCORE_FORMAT, posBlank, color, fontColor);
                }
                else
                {
                    if (driverBestLapTime > 0.0 || reactionTime > 0.0 || numLaps > 0.0)
                    {
                        ElementUtils.UpdateTextFields(laps_[idx][context], numLaps, ElementUtils.POSITION_FORMAT, posBlank, color, fontColor);
                    }
                    else
                    {
                        ElementUtils.UpdateTextFields(laps_[idx][context], "--", color, fontColor);
                    }
                }
            }

            // Average, median and total heat times share one rule: a positive value is formatted
            // as a lap time, otherwise "--" is shown.
            if (context < (avgLapTimes_[idx]).Count)
            {
                if (avgLapTime > 0.0)
                {
                    ElementUtils.UpdateTextFields(avgLapTimes_[idx][context], avgLapTime, ElementUtils.LAP_TIME_FORMAT, false, color, fontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(avgLapTimes_[idx][context], "--", color, fontColor);
                }
            }

            if (context < (medianLapTimes_[idx]).Count)
            {
                if (medianLapTime > 0.0)
                {
                    ElementUtils.UpdateTextFields(medianLapTimes_[idx][context], medianLapTime, ElementUtils.LAP_TIME_FORMAT, false, color, fontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(medianLapTimes_[idx][context], "--", color, fontColor);
                }
            }

            if (context < (totalLapTimes_[idx]).Count)
            {
                if (totalHeatLapTime > 0.0)
                {
                    ElementUtils.UpdateTextFields(totalLapTimes_[idx][context], totalHeatLapTime, ElementUtils.LAP_TIME_FORMAT, false, color, fontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(totalLapTimes_[idx][context], "--", color, fontColor);
                }
            }

            if (context < (heatPositions_[idx]).Count)
            {
                // FinalPosition is zero-based, so the display adds one: a leader with heatPosition
                // 0 is shown as 1.
                ElementUtils.UpdateTextFields(heatPositions_[idx][context], heatPosition + 1, ElementUtils.POSITION_FORMAT, false, color, fontColor);
            }

            if (context < (gapLeaders_[idx]).Count)
            {
                // A gap of exactly zero (the leader itself, or no data) shows "--"; any other
                // value is formatted with the formatter's flag set to true.
                if (gapLeader != 0.0)
                {
                    ElementUtils.UpdateTextFields(gapLeaders_[idx][context], gapLeader, ElementUtils.LAP_TIME_FORMAT, true, color, fontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(gapLeaders_[idx][context], "--", color, fontColor);
                }
            }

            if (context < (gapPositions_[idx]).Count)
            {
                if (gapPosition != 0.0)
                {
                    ElementUtils.UpdateTextFields(gapPositions_[idx][context], gapPosition, ElementUtils.LAP_TIME_FORMAT, true, color, fontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(gapPositions_[idx][context], "--", color, fontColor);
                }
            }

            if (context < (led_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(led_[idx][context], lapsLed, ElementUtils.POSITION_FORMAT, false, color, fontColor);
            }

            if (context < (groupNumbers_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(groupNumbers_[idx][context], group, ElementUtils.POSITION_FORMAT, false, color, fontColor);
            }


            // Standing follows the lap-count pattern: a negative value blanks the field, and
            // leader views use the score format while lane and position views use the position
            // format.
            if (context < (standingValues_[idx]).Count)
            {
                bool standingBlank = false;
                if (standingValue < 0.0)
                {
                    standingBlank = true;
                }
                if (idx >= 2)
                {
                    ElementUtils.UpdateTextFields(standingValues_[idx][context], standingValue, ElementUtils.RACE_SCORE_FORMAT, standingBlank, color, fontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(standingValues_[idx][context], standingValue, ElementUtils.POSITION_FORMAT, standingBlank, color, fontColor);
                }
            }
            // Total laps are blanked when negative and otherwise always use RACE_SCORE_FORMAT,
            // whatever the view.
            if (context < (totalLaps_[idx]).Count)
            {
                bool lapsBlank = false;
                if (totalLaps < 0.0)
                {
                    lapsBlank = true;
                }
                ElementUtils.UpdateTextFields(totalLaps_[idx][context], totalLaps, ElementUtils.RACE_SCORE_FORMAT, lapsBlank, color, fontColor);
            }
            if (context < (totalTime_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(totalTime_[idx][context], totalTime, ElementUtils.RACE_SCORE_FORMAT, false, color, fontColor);
            }
            if (context < (totalExtendedTime_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(totalExtendedTime_[idx][context], totalExtendedTime, ElementUtils.RACE_SCORE_FORMAT, false, color, fontColor);
            }
            // The deslot count arrives already as text from the event and is written unchanged.
            if (context < (deslots_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(deslots_[idx][context], deslotCount, color, fontColor);
            }
            // fuel
            if (context < (fuelImages_[idx]).Count && fuelImages.Count > 0)
            {
                // Frame 0 is kept for empty or unknown fuel. Otherwise the level fraction, capped
                // at 1.0, is scaled onto frames 1 to Count-1 with rounding. With 11 frames, level
                // 3 and capacity 10 give 10 × 0.3 + 0.5 = 3.5, so frame 3.
                int imageFrame = 0;
                if (fuelCapacity > 0 && fuelImages.Count > 1 && fuelLevel > 0)
                {
                    double pct = fuelLevel / fuelCapacity;
                    if (pct > 1.0) { pct = 1.0; }
                    imageFrame = (int)((fuelImages.Count - 1) * pct + 0.5);
                    // Any positive fuel that rounds down to frame 0 is raised to frame 1, so frame
                    // 0 appears only when the tank is empty. Level 0.2 of 10 gives 0.7, which
                    // becomes 0 and is raised to 1.
                    if (imageFrame == 0) { imageFrame = 1; }
                }
                ElementUtils.UpdateImages(fuelImages_[idx][context], fuelImages[imageFrame]);
            }
            if (context < (fuelLevels_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(fuelLevels_[idx][context], fuelLevel, ElementUtils.POSITION_FORMAT, false, color, fontColor);
            }

            if (context < (fuelLevelPCTs_[idx]).Count)
            {
                // A zero or negative capacity shows 0 percent and avoids division by zero; level
                // 7.5 of capacity 10 shows 75.
                double pct = (fuelCapacity > 0) ? (fuelLevel / fuelCapacity * 100) : 0.0;
                ElementUtils.UpdateTextFields(fuelLevelPCTs_[idx][context], pct, ElementUtils.POSITION_FORMAT, false, color, fontColor);
            }

            if (context < (fuelCapacities_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(fuelCapacities_[idx][context], fuelCapacity, ElementUtils.POSITION_FORMAT, false, color, fontColor);
            }

            // tire wear
            if (context < (tireWearPct_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(tireWearPct_[idx][context], tireWearPct, ElementUtils.POSITION_FORMAT, false, color, fontColor);
            }

            // The recovery time is hidden when zero or negative, but its value is written in both
            // cases, so it is already current when it next becomes visible.
            if (context < tireWearRecoveryTime_[idx].Count)
            {
                if (tireWearRecoveryTime <= 0)
                {
                    ElementUtils.UpdateTextVisibility(tireWearRecoveryTime_[idx][context], false);
                }
                else
                {
                    ElementUtils.UpdateTextVisibility(tireWearRecoveryTime_[idx][context], true);
                }
                ElementUtils.UpdateTextFields(tireWearRecoveryTime_[idx][context], tireWearRecoveryTime, ElementUtils.POSITION_FORMAT, false, color, fontColor);
            }

            if (context < (tireWearImages_[idx]).Count && tireWearImages.Count > 0)
            {
                int imageFrame = 0;

                // Tire wear arrives as a percentage and is scaled onto the frame list. With 5
                // frames and 50 percent wear, 4 × 0.5 + 0.5 = 2.5, so frame 2.
                double pct = tireWearPct / 100.0;
                imageFrame = (int)((tireWearImages.Count - 1) * pct + 0.5);
                // A small positive wear that rounds to frame 0 is raised to frame 1, so frame 0
                // means no wear at all. For example, 5 percent with 5 frames gives 0.7, which
                // becomes frame 1.
                if (imageFrame == 0 && pct > 0.0) { imageFrame = 1; }

                ElementUtils.UpdateImages(tireWearImages_[idx][context], tireWearImages[imageFrame]);
            }

        }

        /// <summary>
        /// Divides distance by 5280 and time by 3600, then multiplies the quotient by scale. A
        /// distance of 52.8 over 3.6 time units gives 0.01 / 0.001 = 10, times scale.
        /// </summary>
        private double CalculateMPH(double distance, double time, double scale)
        {
            double hours = (distance / 5280) / (time / 60 / 60);

            return (hours * scale);
        }

        /// <summary>
        /// Same shape as CalculateMPH with 3280.8399 as the distance divisor. A distance of
        /// 32.808399 over 3.6 gives 0.01 / 0.001 = 10, times scale.
        /// </summary>
        private double CalculateKPH(double distance, double time, double scale)
        {
            double hours = (distance / 3280.8399) / (time / 60 / 60);

            return (hours * scale);
        }

        /// <summary>
        /// Plain distance over time, times scale: 20 over 2 with scale 64 gives 640. A zero time
        /// would give an infinite double rather than an exception.
        /// </summary>
        private double CalculateFPS(double distance, double time, double scale)
        {
            return ((distance / time) * scale);
        }

        /// <summary>
        /// Used for the two heat views: idx 0 addresses rows by lane and idx 1 by heat position. It
        /// writes heat-level values with lane colors through the shared writer, then fills the
        /// fields only these views carry, such as per-lap lists, speeds and black-flag state.
        /// </summary>
        private void DriverChangedHandlerByIndex(DriverChangedEventArgs e, int idx, int context)
        {
            // Unlike the leader handlers, this passes heat values (NumLaps, BestHeatLapTime,
            // BestHeatLapSegmentTimes) and the lane's colors, so these rows describe the current
            // heat only.
            HandleGlobalAndHeatChanged(e.heatDriver_.Driver.Driver, e.heatDriver_.Driver.Car, e.laneNumber_, e.heatDriver_.Driver.Seed, e.group_, e.standingValue_, e.totalLaps_, e.totalTime_, e.totalExtendedTime_, e.heatDriver_.FinalPosition, e.heatDriver_.NumLaps, e.heatDriver_.ReactionTime, e.heatDriver_.BestHeatLapTime, e.heatDriver_.BestHeatLapSegmentTimes, e.heatDriver_.AvgLapTime, e.heatDriver_.MedianLapTime, e.heatDriver_.TotalLapTime, e.heatDriver_.GapLeader, e.heatDriver_.GapPosition, e.heatDriver_.LapsLed, e.lane_.Color, e.lane_.FontColor, e.teamName_, idx, context, e.perfSelfImage_, e.perfHeatImage_, e.perfTrackImage_, e.driftLapImage_, e.recordLaneName_, e.recordLaneNickname_, e.recordLaneLapTime_, e.bestLaneName_, e.bestLaneNickname_, e.bestLaneLapTime_, e.fuelLevel_, e.fuelCapacity_, e.fuelImages_, e.tireWearPct_, e.tireWearRecoveryTime_, e.tireWearImages_, e.deslotCount_);

            if (context < (reactionTimes_[idx]).Count)
            {
                if (e.heatDriver_.ReactionTime > 0.0)
                {
                    ElementUtils.UpdateTextFields(reactionTimes_[idx][context], e.heatDriver_.ReactionTime, ElementUtils.LAP_TIME_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(reactionTimes_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
            }

            // A driver with no raw laps shows "--"; otherwise every recorded lap time is
            // collected, oldest index first, as GetLastLapTime(i) returns them.
            if (context < (lapTimes_[idx]).Count)
            {
                if (e.heatDriver_.RawNumLaps == 0)
                {
                    ElementUtils.UpdateTextFields(lapTimes_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    // timeList_ is one scratch list reused for lap times, MPH, KPH and FPS, so
                    // each block clears it before filling, and one field's values never carry into
                    // the next.
                    timeList_.Clear();
                    for (int i = 0; i < e.heatDriver_.RawNumLaps; i++)
                    {
                        if (e.heatDriver_.RawNumLaps <= i) break;
                        double thisLap = e.heatDriver_.GetLastLapTime(i);
                        timeList_.Add(thisLap);
                    }
                    ElementUtils.UpdateTextFieldsList(lapTimes_[idx][context], timeList_, ElementUtils.LAP_TIME_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
                }
            }

            if (context < (segmentTimes_[idx]).Count)
            {
                MultidimensionalList<double> segTimes = e.heatDriver_.GetSegmentTimes();
                ElementUtils.UpdateTextFieldsMdl(segmentTimes_[idx][context], segTimes, ElementUtils.RACE_SCORE_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
            }

            // Speeds need at least one lap and a positive lane length; otherwise "--" is shown.
            // Each lap time is converted with the lane length and track scale from the event and
            // then displayed with LAP_TIME_FORMAT.
            if (context < (mph_[idx]).Count)
            {
                if (e.heatDriver_.RawNumLaps == 0 || e.laneLength_ <= 0.0)
                {
                    ElementUtils.UpdateTextFields(mph_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    this.timeList_.Clear();
                    for (int i = 0; i < e.heatDriver_.RawNumLaps; i++)
                    {
                        if (e.heatDriver_.RawNumLaps <= i) break;
                        double thisLap = e.heatDriver_.GetLastLapTime(i);
                        double mph = this.CalculateMPH(e.laneLength_, thisLap, e.trackScale_);
                        this.timeList_.Add(mph);
                    }
                    ElementUtils.UpdateTextFieldsList(mph_[idx][context], timeList_, ElementUtils.LAP_TIME_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
                }
            }

            if (context < (kph_[idx]).Count)
            {
                if (e.heatDriver_.RawNumLaps == 0 || e.laneLength_ <= 0.0)
                {
                    ElementUtils.UpdateTextFields(kph_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    this.timeList_.Clear();
                    for (int i = 0; i < e.heatDriver_.RawNumLaps; i++)
                    {
                        if (e.heatDriver_.RawNumLaps <= i) break;
                        double thisLap = e.heatDriver_.GetLastLapTime(i);
                        double kph = this.CalculateKPH(e.laneLength_, thisLap, e.trackScale_);
                        this.timeList_.Add(kph);
                    }
                    ElementUtils.UpdateTextFieldsList(kph_[idx][context], timeList_, ElementUtils.LAP_TIME_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
                }
            }

            if (context < (fps_[idx]).Count)
            {
                if (e.heatDriver_.RawNumLaps == 0 || e.laneLength_ <= 0.0)
                {
                    ElementUtils.UpdateTextFields(fps_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    this.timeList_.Clear();
                    for (int i = 0; i < e.heatDriver_.RawNumLaps; i++)
                    {
                        if (e.heatDriver_.RawNumLaps <= i) break;
                        double thisLap = e.heatDriver_.GetLastLapTime(i);
                        double fps = this.CalculateFPS(e.laneLength_, thisLap, e.trackScale_);
                        this.timeList_.Add(fps);
                    }
                    ElementUtils.UpdateTextFieldsList(fps_[idx][context], timeList_, ElementUtils.LAP_TIME_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
                }
            }

            if (context < (gapLeaders_[idx]).Count)
            {
                if (e.heatDriver_.GapLeader != 0.0)
                {
                    ElementUtils.UpdateTextFields(gapLeaders_[idx][context], e.heatDriver_.GapLeader, ElementUtils.LAP_TIME_FORMAT, true, e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(gapLeaders_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
            }

            if (context < (gapPositions_[idx]).Count)
            {
                if (e.heatDriver_.GapPosition != 0.0)
                {
                    ElementUtils.UpdateTextFields(gapPositions_[idx][context], e.heatDriver_.GapPosition, ElementUtils.LAP_TIME_FORMAT, true, e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(gapPositions_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
            }

            if (context < (led_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(led_[idx][context], e.heatDriver_.LapsLed, ElementUtils.POSITION_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
            }

            // The penalty element is always made visible here; a positive penalty is shown as a
            // time and zero or less as "--".
            if (context < blackFlagPenalties_[idx].Count)
            {
                ElementUtils.UpdateTextVisibility(blackFlagPenalties_[idx][context], true);
                if (e.blackFlagPenalty_ > 0.0)
                {
                    ElementUtils.UpdateTextFields(blackFlagPenalties_[idx][context], e.blackFlagPenalty_, ElementUtils.LAP_TIME_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(blackFlagPenalties_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
            }

            // Tolerance has three display cases: a positive count shows the number, exactly zero
            // shows "DQ", and a negative value shows "--".
            if (context < blackFlagTolerance_[idx].Count)
            {
                ElementUtils.UpdateTextVisibility(blackFlagTolerance_[idx][context], true);
                if (e.blackFlagTolerance_ > 0)
                {
                    ElementUtils.UpdateTextFields(blackFlagTolerance_[idx][context], e.blackFlagTolerance_, ElementUtils.POSITION_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
                }
                else if (e.blackFlagTolerance_ == 0)
                {
                    ElementUtils.UpdateTextFields(blackFlagTolerance_[idx][context], "DQ", e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    ElementUtils.UpdateTextFields(blackFlagTolerance_[idx][context], "--", e.lane_.Color, e.lane_.FontColor);
                }
            }

            // The running penalty total is shown only when positive and is hidden otherwise, not
            // written as zero.
            if (context < blackFlagPenaltyTotal_[idx].Count)
            {
                if (e.blackFlagPenaltyTotal_ > 0)
                {
                    ElementUtils.UpdateTextVisibility(blackFlagPenaltyTotal_[idx][context], true);
                    ElementUtils.UpdateTextFields(blackFlagPenaltyTotal_[idx][context], e.blackFlagPenaltyTotal_, ElementUtils.POSITION_FORMAT, false, e.lane_.Color, e.lane_.FontColor);
                }
                else
                {
                    ElementUtils.UpdateTextVisibility(blackFlagPenaltyTotal_[idx][context], false);
                }
            }

            // The black-flag image appears only while tolerance is positive, so it disappears both
            // at DQ (zero) and when the feature is off (negative).
            if (context < blackFlagImages_[idx].Count)
            {
                if (e.blackFlagTolerance_ > 0)
                {
                    ElementUtils.UpdateImageVisibility(blackFlagImages_[idx][context], true);
                    ElementUtils.UpdateImages(startDir_, blackFlagImages_[idx][context], e.blackFlagImage_, false);
                }
                else
                {
                    ElementUtils.UpdateImageVisibility(blackFlagImages_[idx][context], false);
                }
            }

            // The indicator scales the penalty against the maximum penalty onto frames 1 to
            // Count-1, using frame 0 when there is no penalty. With 6 frames, penalty 2 and
            // maximum 5, the result is 5 × 0.4 + 0.5 = 2.5, so frame 2; it is shown only while
            // tolerance is positive.
            if (context < blackFlagIndicatorImages_[idx].Count && e.blackFlagIndicatorImages_.Count > 0)
            {
                if (e.blackFlagTolerance_ > 0)
                {
                    double pct = 1.0;
                    int imageFrame = 0;
                    if (e.blackFlagPenalty_ > 0 && e.blackFlagIndicatorImages_.Count > 1)
                    {
                        pct = e.blackFlagPenalty_ / e.blackFlagMaxPenalty_;
                        imageFrame = (int)((e.blackFlagIndicatorImages_.Count - 1) * pct + 0.5);
                        // A small positive penalty that rounds down to frame 0 is raised to frame
                        // 1, keeping frame 0 for no penalty.
                        if (imageFrame == 0) { imageFrame = 1; }
                    }
                    ElementUtils.UpdateImageVisibility(blackFlagIndicatorImages_[idx][context], true);
                    ElementUtils.UpdateImages(blackFlagIndicatorImages_[idx][context], e.blackFlagIndicatorImages_[imageFrame]);
                }
                else
                {
                    ElementUtils.UpdateImageVisibility(blackFlagIndicatorImages_[idx][context], false);
                }
            }

            if (context < (driverStateImages_[idx]).Count)
            {
                ElementUtils.UpdateImages(startDir_, driverStateImages_[idx][context], e.driverStateImage_, false);
            }
        }

        /// <summary>
        /// Rows are indexed by lane number. A null driver means the lane is empty next heat, so the
        /// image is cleared and the text is blanked with transparent background and font.
        /// </summary>
        private void NextHeatChangedHandler(object o, NextHeatDriverChangedEventArgs e)
        {
            if (e.laneNumber_ < nextHeatImages_.Count)
            {
                if (e.driver_ == null)
                {
                    ElementUtils.UpdateImages(startDir_, nextHeatImages_[e.laneNumber_], null, true);
                }
                else
                {
                    ElementUtils.UpdateImages(startDir_, nextHeatImages_[e.laneNumber_], e.driver_.Driver.ImageURI, true);
                }
            }
            if (e.laneNumber_ < nextHeatNames_.Count)
            {
                if (e.driver_ == null)
                {
                    ElementUtils.UpdateTextFields(nextHeatNames_[e.laneNumber_], "", "Transparent", "Transparent");
                }
                else
                {
                    ElementUtils.UpdateTextFields(nextHeatNames_[e.laneNumber_], e.driver_.Driver.Name, e.lane_.Color, e.lane_.FontColor);
                }
            }
            if (e.laneNumber_ < nextHeatNicknames_.Count)
            {
                if (e.driver_ == null)
                {
                    ElementUtils.UpdateTextFields(nextHeatNicknames_[e.laneNumber_], "", "Transparent", "Transparent");
                }
                else
                {
                    ElementUtils.UpdateTextFields(nextHeatNicknames_[e.laneNumber_], e.driver_.Driver.Nickname, e.lane_.Color, e.lane_.FontColor);
                }
            }
        }

        /// <summary>
        /// Rows are indexed by sit-out slot, not by lane. Each slot still shows the lane the driver
        /// will enter (laneNumber + 1) in that lane's colors, and a null driver clears the slot.
        /// </summary>
        private void OnDeckChangedHandler(object o, OnDeckDriverChangedEventArgs e)
        {
            if (e.sitOutNumber_ < onDeckImages_.Count)
            {
                if (e.driver_ == null)
                {
                    ElementUtils.UpdateImages(startDir_, onDeckImages_[e.sitOutNumber_], null, true);
                }
                else
                {
                    ElementUtils.UpdateImages(startDir_, onDeckImages_[e.sitOutNumber_], e.driver_.Driver.ImageURI, true);
                }
            }
            if (e.sitOutNumber_ < onDeckNames_.Count)
            {
                if (e.driver_ == null)
                {
                    ElementUtils.UpdateTextFields(onDeckNames_[e.sitOutNumber_], "", "Transparent", "Transparent");
                }
                else
                {
                    ElementUtils.UpdateTextFields(onDeckNames_[e.sitOutNumber_], e.driver_.Driver.Name, e.lane_.Color, e.lane_.FontColor);
                }
            }
            if (e.sitOutNumber_ < onDeckIds_.Count)
            {
                if (e.driver_ == null)
                {
                    ElementUtils.UpdateTextFields(onDeckIds_[e.sitOutNumber_], "", "Transparent", "Transparent");
                }
                else
                {
                    // The displayed id is the one-based lane the on-deck driver goes to:
                    // laneNumber 2 shows "3".
                    int id = e.laneNumber_ + 1;
                    ElementUtils.UpdateTextFields(onDeckIds_[e.sitOutNumber_], id.ToString(), e.lane_.Color, e.lane_.FontColor);
                }
            }
            if (e.sitOutNumber_ < onDeckNicknames_.Count)
            {
                if (e.driver_ == null)
                {
                    ElementUtils.UpdateTextFields(onDeckNicknames_[e.sitOutNumber_], "", "Transparent", "Transparent");
                }
                else
                {
                    ElementUtils.UpdateTextFields(onDeckNicknames_[e.sitOutNumber_], e.driver_.Driver.Nickname, e.lane_.Color, e.lane_.FontColor);
                }
            }
        }

        /// <summary>
        /// Group leader board (view 3), one row per e.position_. It mixes whole-race driver totals
        /// (laps, best lap) with heat averages and gaps, and passes null colors so rows are not
        /// lane-colored.
        /// </summary>
        private void DriverGroupPositionChangedHandler(object o, DriverChangedEventArgs e)
        {
            HandleGlobalAndHeatChanged(e.heatDriver_.Driver.Driver, e.heatDriver_.Driver.Car, e.laneNumber_, e.heatDriver_.Driver.Seed, e.group_, e.standingValue_, e.totalLaps_, e.totalTime_, e.totalExtendedTime_, e.heatDriver_.FinalPosition, e.heatDriver_.Driver.NumLaps, e.heatDriver_.ReactionTime, e.heatDriver_.Driver.BestLapTime, e.heatDriver_.Driver.BestLapSegmentTime, e.heatDriver_.AvgLapTime, e.heatDriver_.MedianLapTime, e.heatDriver_.TotalLapTime, e.heatDriver_.GapLeader, e.heatDriver_.GapPosition, e.heatDriver_.LapsLed, null, null, e.teamName_, 3, e.position_, e.perfSelfImage_, e.perfHeatImage_, e.perfTrackImage_, e.driftLapImage_, e.recordLaneName_, e.recordLaneNickname_, e.recordLaneLapTime_, e.bestLaneName_, e.bestLaneNickname_, e.bestLaneLapTime_, e.fuelLevel_, e.fuelCapacity_, e.fuelImages_, e.tireWearPct_, e.tireWearRecoveryTime_, e.tireWearImages_, e.deslotCount_);
        }

        /// <summary>
        /// Season race leader board (view 5): like the overall board, but every statistic comes
        /// from the driver's race totals instead of the heat.
        /// </summary>
        private void DriverSeasonRaceLeaderChangedHandler(object o, DriverChangedEventArgs e)
        {
            HandleGlobalAndHeatChanged(e.heatDriver_.Driver.Driver, e.heatDriver_.Driver.Car, e.laneNumber_, e.heatDriver_.Driver.Seed, e.group_, e.standingValue_, e.totalLaps_, e.totalTime_, e.totalExtendedTime_, e.heatDriver_.FinalPosition, e.heatDriver_.Driver.NumLaps, e.heatDriver_.ReactionTime, e.heatDriver_.Driver.BestLapTime, e.heatDriver_.Driver.BestLapSegmentTime, e.heatDriver_.Driver.AvgLapTime, e.heatDriver_.Driver.MedianLapTime, e.heatDriver_.TotalLapTime, e.heatDriver_.Driver.GapLeader, e.heatDriver_.Driver.GapPosition, e.heatDriver_.Driver.LapsLed, null, null, e.teamName_, 5, e.position_, e.perfSelfImage_, e.perfHeatImage_, e.perfTrackImage_, e.driftLapImage_, e.recordLaneName_, e.recordLaneNickname_, e.recordLaneLapTime_, e.bestLaneName_, e.bestLaneNickname_, e.bestLaneLapTime_, e.fuelLevel_, e.fuelCapacity_, e.fuelImages_, e.tireWearPct_, e.tireWearRecoveryTime_, e.tireWearImages_, e.deslotCount_);
        }

        /// <summary>
        /// Season leaders (view 6) carry only name, nickname and score, so they skip the shared
        /// writer. The score uses RACE_SCORE_FORMAT without lane colors.
        /// </summary>
        private void DriverSeasonLeaderChangedHandler(object o, SeasonDriverChangedEventArgs e)
        {
            int idx = 6;
            if (e.position_ < (names_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(names_[idx][e.position_], e.name_, null, null);
            }
            if (e.position_ < (nicknames_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(nicknames_[idx][e.position_], e.nickname_, null, null);
            }
            if (e.position_ < (standingValues_[idx]).Count)
            {
                ElementUtils.UpdateTextFields(standingValues_[idx][e.position_], e.score_, ElementUtils.RACE_SCORE_FORMAT, false, null, null);
            }

            // The season race count is written on every season leader event, regardless of whether
            // this row exists in the layout.
            ElementUtils.UpdateTextFields(seasonRaces_, e.numRaces_.ToString(), null, null);
        }

        /// <summary>
        /// Team leader rows live in view 4 and are addressed by the team's position.
        /// </summary>
        private void DriverTeamPositionChangedHandler(object o, TeamChangedEventArgs e)
        {
            HandleTeamChanged(e.name_, e.score_, e.position_, 4);
        }

        /// <summary>
        /// Overall race leader board (view 2), filled with whole-race driver statistics and no lane
        /// colors, one row per race position.
        /// </summary>
        private void DriverOverallPositionChangedHandler(object o, DriverChangedEventArgs e)
        {
            HandleGlobalAndHeatChanged(e.heatDriver_.Driver.Driver, e.heatDriver_.Driver.Car, e.laneNumber_, e.heatDriver_.Driver.Seed, e.group_, e.standingValue_, e.totalLaps_, e.totalTime_, e.totalExtendedTime_, e.heatDriver_.FinalPosition, e.heatDriver_.Driver.NumLaps, e.heatDriver_.ReactionTime, e.heatDriver_.Driver.BestLapTime, e.heatDriver_.Driver.BestLapSegmentTime, e.heatDriver_.Driver.AvgLapTime, e.heatDriver_.Driver.MedianLapTime, e.heatDriver_.TotalLapTime, e.heatDriver_.Driver.GapLeader, e.heatDriver_.Driver.GapPosition, e.heatDriver_.Driver.LapsLed, null, null, e.teamName_, 2, e.position_, e.perfSelfImage_, e.perfHeatImage_, e.perfTrackImage_, e.driftLapImage_, e.recordLaneName_, e.recordLaneNickname_, e.recordLaneLapTime_, e.bestLaneName_, e.bestLaneNickname_, e.bestLaneLapTime_, e.fuelLevel_, e.fuelCapacity_, e.fuelImages_, e.tireWearPct_, e.tireWearRecoveryTime_, e.tireWearImages_, e.deslotCount_);
        }

        /// <summary>
        /// Heat position view: rows follow each driver's current place in the heat, so a driver's
        /// row moves as places change.
        /// </summary>
        private void DriverPositionChangedHandler(object o, DriverChangedEventArgs e)
        {
            DriverChangedHandlerByIndex(e, 1, e.position_);
        }

        /// <summary>
        /// Lane view: rows stay fixed to the physical lane regardless of standings.
        /// </summary>
        private void DriverChangedHandler(object o, DriverChangedEventArgs e)
        {
            DriverChangedHandlerByIndex(e, 0, e.laneNumber_);
        }

        /// <summary>
        /// Builds the editable lap-count boxes for the lane view (slot 0) and heat position view
        /// (slot 1). Each box's row index goes into contextTable_ so the text-changed handlers can
        /// tell which row was edited.
        /// </summary>
        private List<List<TextBox>>[] SetupChangeLapCounts(string baseName, TextChangedEventHandler laneChangedHandler, TextChangedEventHandler positionChangedHandler)
        {
            List<List<TextBox>>[] ret = new List<List<TextBox>>[2];

            ret[0] = ElementUtils.SetupPerLaneTextBox(elements_, baseName + "_Lane", laneChangedHandler, contextTable_);
            ret[1] = ElementUtils.SetupPerLaneTextBox(elements_, baseName + "_Position", positionChangedHandler, contextTable_);
            
            return ret;
        }

        /// <summary>
        /// Same two-slot layout as the lap-count boxes, but for buttons. Each button gets a click
        /// handler and, if given, a double-click handler and a routed command, and its row is
        /// recorded in contextTable_.
        /// </summary>
        private List<List<Button>>[] SetupLanePositionButtons(string baseName, RoutedCommand routedCommandL, RoutedCommand routedCommandP, RoutedEventHandler laneClickHandler, RoutedEventHandler positionClickHandler, MouseButtonEventHandler laneDoubleClickHandler, 
            MouseButtonEventHandler positionDoubleClickHandler)
        {
            List<List<Button>>[] ret = new List<List<Button>>[2];

            ret[0] = ElementUtils.SetupPerLaneButton(window_, elements_, baseName + "_Lane", routedCommandL, laneClickHandler, laneDoubleClickHandler, contextTable_);
            ret[1] = ElementUtils.SetupPerLaneButton(window_, elements_, baseName + "_Position", routedCommandP, positionClickHandler, positionDoubleClickHandler, contextTable_);

            return ret;
        }

        /// <summary>
        /// Builds the seven view slots for one label family by appending a suffix to baseName:
        /// Name_Lane, Name_Position, Name_RaceLeader and so on. Only the lane and position slots
        /// accept double-click handlers; leader views are read-only.
        /// </summary>
        private List<List<ITextElement>>[] SetupLanePositionLabelObserver(string baseName, MouseButtonEventHandler laneDblClickHandler, MouseButtonEventHandler positionDblClickHandler)
        {
            List<List<ITextElement>>[] ret = new List<List<ITextElement>>[7];

            ret[0] = ElementUtils.SetupPerLaneLabelObserver(elements_, baseName + "_Lane", laneDblClickHandler, contextTable_);
            ret[1] = ElementUtils.SetupPerLaneLabelObserver(elements_, baseName + "_Position", positionDblClickHandler, contextTable_);
            ret[2] = ElementUtils.SetupPerLaneLabelObserver(elements_, baseName + "_RaceLeader", null, contextTable_);
            ret[3] = ElementUtils.SetupPerLaneLabelObserver(elements_, baseName + "_GroupLeader", null, contextTable_);
            ret[4] = ElementUtils.SetupPerLaneLabelObserver(elements_, baseName + "_TeamLeader", null, contextTable_);
            ret[5] = ElementUtils.SetupPerLaneLabelObserver(elements_, baseName + "_SeasonRaceLeader", null, contextTable_);
            ret[6] = ElementUtils.SetupPerLaneLabelObserver(elements_, baseName + "_SeasonLeader", null, contextTable_);

            return ret;
        }

        /// <summary>
        /// The image counterpart of the label setup, with the same seven suffixes, so slot numbers
        /// line up between text and image arrays.
        /// </summary>
        private List<List<Image>>[] SetupLanePositionImageObserver(string baseName)
        {
            List<List<Image>>[] ret = new List<List<Image>>[7];

            ret[0] = ElementUtils.SetupPerLaneImageObserver(elements_, baseName + "_Lane");
            ret[1] = ElementUtils.SetupPerLaneImageObserver(elements_, baseName + "_Position");
            ret[2] = ElementUtils.SetupPerLaneImageObserver(elements_, baseName + "_RaceLeader");
            ret[3] = ElementUtils.SetupPerLaneImageObserver(elements_, baseName + "_GroupLeader");
            ret[4] = ElementUtils.SetupPerLaneImageObserver(elements_, baseName + "_TeamLeader");
            ret[5] = ElementUtils.SetupPerLaneImageObserver(elements_, baseName + "_SeasonRaceLeader");
            ret[6] = ElementUtils.SetupPerLaneImageObserver(elements_, baseName + "_SeasonLeader");

            return ret;
        }

        /// <summary>
        /// Reads one integer from a parameter string written with single quotes and without braces.
        /// For example, 'context':2,'inc':1 becomes the JSON {"context":2,"inc":1}, and asking for
        /// inc gives 1 and true.
        /// </summary>
        private bool GetBindingValue(string context, string key, out int value)
        {
            value = 0;

            if (context != null)
            {
                // Layouts cannot easily embed double quotes or braces in an attribute, so the
                // string is wrapped and its quotes are swapped before parsing.
                string newString = "{" + context + "}";
                newString = newString.Replace("'", "\"");
                Hashtable ht = (Hashtable)HCJSON.parseJSONString(newString);
                try
                {
                    if (ht.ContainsKey(key))
                    {
                        // JSON numbers come back boxed as double, so the value is unboxed to
                        // double first and then truncated: 2.7 becomes 2. A missing key returns
                        // false; a non-number value or a null table throws inside the try, which
                        // returns false with value left at 0.
                        value = (int)((double)ht[key]);
                        return true;
                    }
                }
                catch
                {
                }

            }

            return false;
        }

        /// <summary>
        /// Binds a routed command to every element named baseName_1, baseName_2 and so on, stopping
        /// at the first missing index, and returns how many were bound. Start_1 and Start_2 present
        /// with Start_3 absent returns 2.
        /// </summary>
        private int BindElements(string baseName, RoutedCommand command)
        {
            int id = 1;
            while (true)
            {
                ButtonBase button = elements_.FindElementByName(baseName + "_" + id.ToString()) as ButtonBase;
                if (button != null)
                {
                    // Each element's CommandParameter and its DataContext string are handed to
                    // BindKeyboard so a keyboard shortcut fires the same command with the same
                    // parameter. A DataContext that is not a string makes this cast throw.
                    ElementUtils.BindKeyboard(window_, button, command, button.CommandParameter, (string)button.DataContext);
                    button.Command = command;
                }
                else
                {
                    MenuItem menu = elements_.FindElementByName(baseName + "_" + id.ToString()) as MenuItem;
                    if (menu != null)
                    {
                        ElementUtils.BindKeyboard(window_, menu, command, menu.CommandParameter, (string)menu.DataContext);
                        menu.Command = command;
                    }
                    else
                    {
                        break;
                    }
                }

                ++id;
            }

            // id has moved one past the last element found, so id - 1 is the count: 0 when
            // baseName_1 does not exist.
            return(id - 1);
        }
        
        // setup observers

        private void SetupRaceObservers()
        {
            // Maps each interactive element to its row index. The per-lane setup calls fill it,
            // and the click and text handlers read it back using the sender, so it has to exist
            // before any of those calls.
            contextTable_ = new Dictionary<object, object>();

            // Single-value labels and images are found first; these lists are what the race-wide
            // handlers write to.
            trackNames_ = ElementUtils.SetupLabelObserver(elements_, "TrackName", null, contextTable_);
            trackImages_ = ElementUtils.SetupImageObserver(elements_, "TrackImage");
            raceTimes_ = ElementUtils.SetupLabelObserver(elements_, "RaceTime", null, contextTable_);
            raceLaps_ = ElementUtils.SetupLabelObserver(elements_, "RaceLaps", null, contextTable_);
            raceNames_ = ElementUtils.SetupLabelObserver(elements_, "RaceName", null, contextTable_);
            raceFilters_ = ElementUtils.SetupLabelObserver(elements_, "RaceFilter", null, contextTable_);
            heatNumbers_ = ElementUtils.SetupLabelObserver(elements_, "HeatNumber", null, contextTable_);
            nextHeatNumbers_ = ElementUtils.SetupLabelObserver(elements_, "NextHeatNumber", null, contextTable_);
            curGroupNumbers_ = ElementUtils.SetupLabelObserver(elements_, "GroupNumber", null, contextTable_);
            endHeatValues_ = ElementUtils.SetupLabelObserver(elements_, "EndHeatValue", null, contextTable_);
            numHeats_ = ElementUtils.SetupLabelObserver(elements_, "NumHeats", null, contextTable_);
            stateImages_ = ElementUtils.SetupImageObserver(elements_, "RaceStateImage");

            onDeckImages_ = ElementUtils.SetupPerLaneImageObserver(elements_, "OnDeckImage");
            // On-deck and next-heat rows are display-only and need no row lookup, so no context
            // table is passed.
            onDeckNames_ = ElementUtils.SetupPerLaneLabelObserver(elements_, "OnDeckName", null, null);
            onDeckNicknames_ = ElementUtils.SetupPerLaneLabelObserver(elements_, "OnDeckNickname", null, null);
            onDeckIds_ = ElementUtils.SetupPerLaneLabelObserver(elements_, "OnDeckId", null, null);

            nextHeatImages_ = ElementUtils.SetupPerLaneImageObserver(elements_, "NextHeatImage");
            nextHeatNames_ = ElementUtils.SetupPerLaneLabelObserver(elements_, "NextHeatName", null, null);
            nextHeatNicknames_ = ElementUtils.SetupPerLaneLabelObserver(elements_, "NextHeatNickname", null, null);
            
            recordName_ = ElementUtils.SetupLabelObserver(elements_, "RecordName", null, contextTable_);
            recordNickname_ = ElementUtils.SetupLabelObserver(elements_, "RecordNickname", null, contextTable_);
            recordValue_ = ElementUtils.SetupLabelObserver(elements_, "RecordTime", null, contextTable_);
            recordScoreName_ = ElementUtils.SetupLabelObserver(elements_, "RecordScoreName", null, contextTable_);
            recordScoreNickname_ = ElementUtils.SetupLabelObserver(elements_, "RecordScoreNickname", null, contextTable_);
            recordScoreValue_ = ElementUtils.SetupLabelObserver(elements_, "RecordScore", null, contextTable_);
            bestName_ = ElementUtils.SetupLabelObserver(elements_, "BestName", null, contextTable_);
            bestNickname_ = ElementUtils.SetupLabelObserver(elements_, "BestNickname", null, contextTable_);
            bestValue_ = ElementUtils.SetupLabelObserver(elements_, "BestTime", null, contextTable_);
            bestHeatName_ = ElementUtils.SetupLabelObserver(elements_, "BestHeatName", null, contextTable_);
            bestHeatNickname_ = ElementUtils.SetupLabelObserver(elements_, "BestHeatNickname", null, contextTable_);
            bestHeatValue_ = ElementUtils.SetupLabelObserver(elements_, "BestHeatTime", null, contextTable_);

            seasonRaces_ = ElementUtils.SetupLabelObserver(elements_, "SeasonRaces", null, contextTable_);

            // Lane and position buttons. Most of them act on a single click; AdjustDeslot also
            // binds routed commands for keyboard use and uses double-click to decrement.
            addLapSectionButtons_ = SetupLanePositionButtons("AddLapSections", null, null, AddLapSectionsByLane, AddLapSectionsByHeatPosition, null, null);
            changeDriverButtons_ = SetupLanePositionButtons("ChangeDriver", null, null, ChangeDriverByLane, ChangeDriverByHeatPosition, null, null);
            changeCarButtons_ = SetupLanePositionButtons("ChangeCar", null, null, ChangeCarByLane, ChangeCarByHeatPosition, null, null);
            changeLapCounts_ = SetupChangeLapCounts("ChangeLapCount", ChangeLapCountByLane, ChangeLapCountByHeatPosition);

            // For deslot buttons, a click calls the +1 handler and a double-click calls the -1
            // handler, for both the lane and position versions.
            adjustDeslotsButtons_ = SetupLanePositionButtons("AdjustDeslot", adjustDeslotCommandL_, adjustDeslotCommandP_, AdjustDeslotByLane1, AdjustDeslotByHeatPosition1, AdjustDeslotByLane2, AdjustDeslotByHeatPosition2);

            // Double-clicking a name or nickname in the lane or position view opens the driver
            // change for that row, through the same handlers as the ChangeDriver buttons.
            names_ = SetupLanePositionLabelObserver("Name", ChangeDriverByLane, ChangeDriverByHeatPosition);
            nicknames_ = SetupLanePositionLabelObserver("Nickname", ChangeDriverByLane, ChangeDriverByHeatPosition);
            seeds_ = SetupLanePositionLabelObserver("Seed", null, null);
            ids_ = SetupLanePositionLabelObserver("Id", null, null);
            standingValues_ = SetupLanePositionLabelObserver("Standing", null, null);
            totalLaps_ = SetupLanePositionLabelObserver("TotalLaps", null, null);
            totalTime_ = SetupLanePositionLabelObserver("TotalTime", null, null);
            totalExtendedTime_ = SetupLanePositionLabelObserver("TotalExtendedTime", null, null);
            laps_ = SetupLanePositionLabelObserver("Lap", null, null);
            lapTimes_ = SetupLanePositionLabelObserver("LapTime", null, null);
            segmentTimes_ = SetupLanePositionLabelObserver("SegmentTime", null, null);
            mph_ = SetupLanePositionLabelObserver("MPH", null, null);
            kph_ = SetupLanePositionLabelObserver("KPH", null, null);
            fps_ = SetupLanePositionLabelObserver("FPS", null, null);
            reactionTimes_ = SetupLanePositionLabelObserver("ReactionTime", null, null);
            heatPositions_ = SetupLanePositionLabelObserver("HeatPosition", null, null);
            avgLapTimes_ = SetupLanePositionLabelObserver("AverageTime", null, null);
            medianLapTimes_ = SetupLanePositionLabelObserver("MedianTime", null, null);
            totalLapTimes_ = SetupLanePositionLabelObserver("TotalHeatTime", null, null);
            driverBestLapTimes_ = SetupLanePositionLabelObserver("BestLapTime", null, null);
            driverBestLapSegmentTimes_ = SetupLanePositionLabelObserver("BestLapSegmentTime", null, null);
            gapLeaders_ = SetupLanePositionLabelObserver("GapLeader", null, null);
            gapPositions_ = SetupLanePositionLabelObserver("GapPosition", null, null);
            led_ = SetupLanePositionLabelObserver("Led", null, null);
            groupNumbers_ = SetupLanePositionLabelObserver("Group", null, null);

            avatars_ = SetupLanePositionImageObserver("Avatar");
            cars_ = SetupLanePositionImageObserver("CarImage");
            perfSelf_ = SetupLanePositionImageObserver("SelfPerformance");
            perfHeat_ = SetupLanePositionImageObserver("HeatPerformance");
            perfTrack_ = SetupLanePositionImageObserver("TrackPerformance");
            driftLapImage_ = SetupLanePositionImageObserver("DriftLap");

            recordLaneName_ = SetupLanePositionLabelObserver("RecordLaneName", null, null);
            recordLaneNickname_ = SetupLanePositionLabelObserver("RecordLaneNickname", null, null);
            recordLaneValue_ = SetupLanePositionLabelObserver("RecordLaneTime", null, null);

            bestLaneName_ = SetupLanePositionLabelObserver("BestLaneName", null, null);
            bestLaneNickname_ = SetupLanePositionLabelObserver("BestLaneNickname", null, null);
            bestLaneValue_ = SetupLanePositionLabelObserver("BestLaneTime", null, null);
            teamNames_ = SetupLanePositionLabelObserver("TeamName", null, null);
            teamScores_ = SetupLanePositionLabelObserver("TeamScore", null, null);
            blackFlagPenalties_ = SetupLanePositionLabelObserver("BlackFlagPenalty", null, null);
            blackFlagTolerance_ = SetupLanePositionLabelObserver("BlackFlagTolerance", null, null);
            blackFlagPenaltyTotal_ = SetupLanePositionLabelObserver("BlackFlagPenaltyTotal", null, null);
            blackFlagImages_ = SetupLanePositionImageObserver("BlackFlagImage");
            blackFlagIndicatorImages_ = SetupLanePositionImageObserver("BlackFlagIndicatorImage");
            driverStateImages_ = SetupLanePositionImageObserver("DriverStateImage");
            fuelImages_ = SetupLanePositionImageObserver("FuelImage");
            fuelLevels_ = SetupLanePositionLabelObserver("FuelLevel", null, null);
            fuelLevelPCTs_ = SetupLanePositionLabelObserver("FuelLevelPCT", null, null);
            fuelCapacities_ = SetupLanePositionLabelObserver("FuelCapacity", null, null);
            tireWearImages_ = SetupLanePositionImageObserver("TireWearImage");
            tireWearPct_ = SetupLanePositionLabelObserver("TireWearPct", null, null);
            tireWearRecoveryTime_ = SetupLanePositionLabelObserver("TireWearRecoveryTime", null, null);
            deslots_ = SetupLanePositionLabelObserver("DeslotCount", null, null);

            // Each subscription is followed by the matching notify call, so the handler runs once
            // now with the current value and the window is filled on open instead of waiting for
            // the next change. All element lists above must already exist, because the handlers
            // index them.
            race_.handlers_.TrackChanged_ += this.TrackChangedHandler;
            race_.NotifyTrackChanged();

            race_.handlers_.EndHeatValueChanged_ += this.EndHeatValueChangedHandler;
            race_.NotifyEndHeatValueChanged();

            // No notify follows this subscription, so race-wide record and best labels keep their
            // layout text until the race raises its next stats event.
            race_.handlers_.RaceStatsChanged_ += this.RaceStatsChangedHandler;
            
            race_.handlers_.DriverChanged_ += this.DriverChangedHandler;
            race_.handlers_.DriverPositionChanged_ += this.DriverPositionChangedHandler;
            race_.handlers_.DriverOverallPositionChanged_ += this.DriverOverallPositionChangedHandler;
            race_.handlers_.DriverGroupPositionChanged_ += this.DriverGroupPositionChangedHandler;
            race_.handlers_.DriverTeamPositionChanged_ += this.DriverTeamPositionChangedHandler;
            race_.handlers_.DriverSeasonRaceLeaderChanged_ += this.DriverSeasonRaceLeaderChangedHandler;
            race_.handlers_.DriverSeasonLeaderChanged_ += this.DriverSeasonLeaderChangedHandler;
            race_.handlers_.OnDeckDriverChanged_ += this.OnDeckChangedHandler;
            race_.handlers_.NextHeatDriverChanged_ += this.NextHeatChangedHandler;
            // A single NotifyAllDriversChanged fills every per-driver view at once, so it comes
            // after all nine driver-related subscriptions.
            race_.NotifyAllDriversChanged();
            
            race_.handlers_.RaceTimeChanged_ += this.RaceTimeChangedHandler;
            race_.NotifyRaceTimeChanged();

            race_.handlers_.RaceLapsChanged_ += this.RaceLapsChangedHandler;
            race_.NotifyRaceLapsChanged();

            race_.handlers_.RaceFilterChanged_ += this.RaceFilterChangedHandler;
            race_.NotifyRaceFilterChanged();

            race_.handlers_.RaceNameChanged_ += this.RaceNameChangedHandler;
            race_.NotifyRaceNameChanged();

            race_.handlers_.HeatChanged_ += this.HeatChangedHandler;
            race_.NofityHeatChanged();

            // State is notified last, so the first button-enable pass sees a window whose other
            // fields are already filled.
            race_.handlers_.RaceStateChanged_ += this.RaceStateChangedHandler;
            race_.NotifyRaceStateChanged();
            
            // Each command is bound on this window only. Because every manager creates its own
            // command instances, a button in one window never runs another window's handler.
            CommandBinding startCommand = new CommandBinding(startCommand_, this.StartCommandHandler);
            window_.CommandBindings.Add(startCommand);
            CommandBinding pauseCommand = new CommandBinding(pauseCommand_, this.PauseCommandHandler);
            window_.CommandBindings.Add(pauseCommand);
            CommandBinding toggleCommand = new CommandBinding(toggleCommand_, this.ToggleCommandHandler);
            window_.CommandBindings.Add(toggleCommand);

            CommandBinding addLapCommand = new CommandBinding(this.addLapCommand_, this.AddLapCommandHandler);
            window_.CommandBindings.Add(addLapCommand);

            CommandBinding subtractLapCommand = new CommandBinding(this.subtractLapCommand_, this.SubtractLapCommandHandler);
            window_.CommandBindings.Add(subtractLapCommand);

            CommandBinding nextHeatCommand = new CommandBinding(nextHeatCommand_, this.NextHeatCommandHandler);
            window_.CommandBindings.Add(nextHeatCommand);

            CommandBinding addLapsCommand = new CommandBinding(this.addLapsCommand_, this.AddLapsCommandHandler);
            window_.CommandBindings.Add(addLapsCommand);

            CommandBinding adjustDeslotCommandL = new CommandBinding(this.adjustDeslotCommandL_, this.AdjustDeslotLCommandHandler);
            window_.CommandBindings.Add(adjustDeslotCommandL);

            CommandBinding adjustDeslotCommandP = new CommandBinding(this.adjustDeslotCommandP_, this.AdjustDeslotPCommandHandler);
            window_.CommandBindings.Add(adjustDeslotCommandP);

            CommandBinding restartHeatCommand = new CommandBinding(this.restartHeatCommand_, this.RestartHeatCommandHandler);
            window_.CommandBindings.Add(restartHeatCommand);

            CommandBinding skipHeatCommand = new CommandBinding(this.skipHeatCommand_, this.SkipHeatCommandHandler);
            window_.CommandBindings.Add(skipHeatCommand);

            CommandBinding deferHeatCommand = new CommandBinding(this.deferHeatCommand_, this.DeferHeatCommandHandler);
            window_.CommandBindings.Add(deferHeatCommand);

            CommandBinding skipRaceCommand = new CommandBinding(this.skipRaceCommand_, this.SkipRaceCommandHandler);
            window_.CommandBindings.Add(skipRaceCommand);
            
            CommandBinding modifyHeatsCommand = new CommandBinding(modifyHeatsCommand_, this.ModifyHeatsCommandHandler);
            window_.CommandBindings.Add(modifyHeatsCommand);

            CommandBinding exportCommand = new CommandBinding(this.exportCommand_, this.ExportCommandHandler);
            window_.CommandBindings.Add(exportCommand);

            CommandBinding idCarCommand = new CommandBinding(this.idCarCommand_, this.IDCarCommandHandler);
            window_.CommandBindings.Add(idCarCommand);

            CommandBinding clearLaneCommand = new CommandBinding(this.clearLaneCommand_, this.ClearLaneCommandHandler);
            window_.CommandBindings.Add(clearLaneCommand);
            
            CommandBinding powerOnCommand = new CommandBinding(this.powerOnCommand_, this.PowerOnCommandHandler);
            window_.CommandBindings.Add(powerOnCommand);

            CommandBinding powerOffCommand = new CommandBinding(this.powerOffCommand_, this.PowerOffCommandHandler);
            window_.CommandBindings.Add(powerOffCommand);

            CommandBinding windowCommand = new CommandBinding(this.windowCommand_, this.WindowCommandHandler);
            window_.CommandBindings.Add(windowCommand);

            CommandBinding dialogCommand = new CommandBinding(this.dialogCommand_, this.DialogCommandHandler);
            window_.CommandBindings.Add(dialogCommand);

            CommandBinding viewHeatsCommand = new CommandBinding(this.viewHeatsCommand_, this.ViewHeatsCommandHandler);
            window_.CommandBindings.Add(viewHeatsCommand);

            CommandBinding saveCommand = new CommandBinding(this.saveCommand_, this.SaveCommandHandler);
            window_.CommandBindings.Add(saveCommand);

            CommandBinding saveAsCommand = new CommandBinding(this.saveAsCommand_, this.SaveAsCommandHandler);
            window_.CommandBindings.Add(saveAsCommand);

            CommandBinding lapEditorCommand = new CommandBinding(this.lapEditorCommand_, this.LapEditorCommandHandler);
            window_.CommandBindings.Add(lapEditorCommand);

            CommandBinding dynamicGhostCommand = new CommandBinding(this.dynamicGhostCommand_, this.SaveDynamicGhostCommandHandler);
            window_.CommandBindings.Add(dynamicGhostCommand);

            // Attaches the commands to the layout's numbered elements; a group absent from the
            // layout binds nothing.
            BindElements("Start", startCommand_);
            BindElements("Pause", pauseCommand_);

            BindElements("AddLap", addLapCommand_);
            BindElements("SubtractLap", subtractLapCommand_);
            BindElements("Toggle", toggleCommand_);
            BindElements("AddLaps", addLapsCommand_);
            BindElements("NextHeat", nextHeatCommand_);
            BindElements("DeferHeat", deferHeatCommand_);
            BindElements("SkipHeat", skipHeatCommand_);
            BindElements("SkipRace", skipRaceCommand_);
            BindElements("RestartHeat", restartHeatCommand_);
            BindElements("ModifyHeats", modifyHeatsCommand_);
            BindElements("Export", exportCommand_);
            BindElements("IDCar", idCarCommand_);
            BindElements("Window", windowCommand_);
            BindElements("Dialog", dialogCommand_);
            BindElements("ClearLane", clearLaneCommand_);
            BindElements("PowerOn", powerOnCommand_);
            BindElements("PowerOff", powerOffCommand_);
            BindElements("ViewHeats", viewHeatsCommand_);
            BindElements("Save", saveCommand_);
            BindElements("SaveAs", saveAsCommand_);
            BindElements("LapEditor", lapEditorCommand_);
            // The layout offers ghost recording exactly when it contains at least one
            // SaveDynamicGhost_N element, which CanRecord then reports.
            if (BindElements("SaveDynamicGhost", dynamicGhostCommand_) > 0 )
            {
                canRecord_ = true;
            }
        }

        /// <summary>
        /// Reopens the child windows that were open when this layout last closed, as recorded under
        /// Name. The two built-in window names rebuild their built-in windows, and any other name
        /// is loaded as a layout file.
        /// </summary>
        private void HandleLoaded(object sender, EventArgs cArgs)
        {
            List<string> openWindows = openWindowManager_.GetOpenWindows(Name);
            if (openWindows != null)
            {
                foreach (string filename in openWindows)
                {
                    if (filename == "Hardcoded_ViewHeats")
                    {
                        // Called with null arguments, which the built-in handlers allow by
                        // checking e before setting Handled.
                        ViewHeatsCommandHandler(null, null);
                    }
                    else if (filename == "Hardcoded_AddLaps")
                    {
                        AddLapsCommandHandler(null, null);
                    }
                    else
                    {
                        CreateNewWindow(filename, true);
                    }
                }
                // Focus returns to this window after the children open, so the main layout stays
                // in front.
                window_.Focus();
            }
        }

        /// <summary>
        /// Detaches every race handler attached in SetupRaceObservers so the race stops writing to
        /// a closed window. It then closes every child window and records their names for
        /// HandleLoaded to restore next time.
        /// </summary>
        private void HandleWindowClosed(object sender, EventArgs cArgs)
        {
            race_.handlers_.TrackChanged_ -= this.TrackChangedHandler;
            race_.handlers_.EndHeatValueChanged_ -= this.EndHeatValueChangedHandler;
            race_.handlers_.RaceStatsChanged_ -= this.RaceStatsChangedHandler;
            race_.handlers_.DriverChanged_ -= this.DriverChangedHandler;
            race_.handlers_.DriverPositionChanged_ -= this.DriverPositionChangedHandler;
            race_.handlers_.DriverOverallPositionChanged_ -= this.DriverOverallPositionChangedHandler;
            race_.handlers_.DriverGroupPositionChanged_ -= this.DriverGroupPositionChangedHandler;
            race_.handlers_.DriverTeamPositionChanged_ -= this.DriverTeamPositionChangedHandler;
            race_.handlers_.DriverSeasonRaceLeaderChanged_ -= this.DriverSeasonRaceLeaderChangedHandler;
            race_.handlers_.DriverSeasonLeaderChanged_ -= this.DriverSeasonLeaderChangedHandler;
            race_.handlers_.OnDeckDriverChanged_ -= this.OnDeckChangedHandler;
            race_.handlers_.NextHeatDriverChanged_ -= this.NextHeatChangedHandler;
            race_.handlers_.RaceTimeChanged_ -= this.RaceTimeChangedHandler;
            race_.handlers_.RaceLapsChanged_ -= this.RaceLapsChangedHandler;
            race_.handlers_.RaceFilterChanged_ -= this.RaceFilterChangedHandler;
            race_.handlers_.RaceNameChanged_ -= this.RaceNameChangedHandler;
            race_.handlers_.HeatChanged_ -= this.HeatChangedHandler;
            race_.handlers_.RaceStateChanged_ -= this.RaceStateChangedHandler;

            List<string> openWindows = new List<string>();

            // Each entry is removed before its window is closed, so when Close raises Closed,
            // HandleManagerWindowClosed finds nothing left to remove and index 0 stays valid. Each
            // child's own Closed handler records its own children under its own Name.
            while (managerWindows_.Count > 0)
            {
                openWindows.Add(managerWindows_[0].Name);
                Window win = managerWindows_[0].Win;
                managerWindows_.RemoveAt(0);
                win.Close();
            }
            
            managerWindows_.Clear();

            // Built-in windows are handled the same way, and their fixed names are recorded so
            // HandleLoaded can recognise them.
            while (hardcodedWindows_.Count > 0)
            {
                openWindows.Add(hardcodedWindows_[0].name_);
                Window win = hardcodedWindows_[0].window_;
                hardcodedWindows_.RemoveAt(0);
                win.Close();
            }

            hardcodedWindows_.Clear();

            // The list is saved only when at least one child was open, so a window closed with no
            // children leaves the stored list under Name unchanged.
            if (openWindows.Count > 0)
            {
                openWindowManager_.AddOpenWindows(Name, openWindows);
            }
        }

        /// <summary>
        /// Drops the entry for a built-in window the user closed, so it is neither closed again nor
        /// recorded as open later. Only the first match is removed.
        /// </summary>
        private void HandleHardcodedWindowClosed(object sender, EventArgs cArgs)
        {
            Window closedWindow = sender as Window;

            for (int i = 0; i < hardcodedWindows_.Count; ++i)
            {
                if (hardcodedWindows_[i].window_ == closedWindow)
                {
                    hardcodedWindows_.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Counterpart for child layout windows: removes the manager whose Win is the closed
        /// window, so the list holds only windows that are still open.
        /// </summary>
        private void HandleManagerWindowClosed(object sender, EventArgs cArgs)
        {
            // remove race day manager
            Window closedWindow = sender as Window;

            for (int i = 0; i < managerWindows_.Count; ++i)
            {
                if (managerWindows_[i].Win == closedWindow)
                {
                    managerWindows_.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Loads a layout into a new window and gives it its own RaceDayManager on the same race,
        /// database, placement and open-window managers. window chooses modeless Show or modal
        /// ShowDialog.
        /// </summary>
        private void CreateNewWindow(string filename, bool window)
        {
            GenericWindow manager = new GenericWindow();
            string name = filename;
            // The name is tried relative to startDir_ first and then as a path in the install
            // directory. If both fail, the method returns without opening or recording anything,
            // so a stale saved name is simply skipped.
            if (manager.Load(startDir_, name) == false)
            {
                // not in startDir, now try install directory.. the dialogs live there
                string homeFile = App.GetInstallDirectory() + @"\" + filename;

                if (manager.Load(startDir_, homeFile) == false)
                {
                    return;
                }
            }

            // Registered with the placement manager under the layout file name before the child
            // manager is built.
            placementManager_.AddWindow(manager.Win, filename, true);

            // The child manager subscribes to the race in its own constructor, and its own Closed
            // handler removes those subscriptions.
            RaceDayManager subManager = new RaceDayManager(manager.Win, manager, placementManager_, openWindowManager_, db_, race_, raceConfig_, startDir_, filename);
            // The child is tracked before it is shown, so even a modal dialog is in
            // managerWindows_ while it is open, and the parent can close and record it.
            manager.Win.Closed += this.HandleManagerWindowClosed;
            managerWindows_.Add(subManager);
            if (window)
            {
                manager.Show();
            }
            else
            {
                manager.ShowDialog();
            }
        }
        
        /// <summary>
        /// The command parameter is the layout file name to open as a modeless window.
        /// </summary>
        private void WindowCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            string filename = e.Parameter as string;

            CreateNewWindow(filename, true);

            e.Handled = true;
        }

        /// <summary>
        /// Opens the heat list for the current track, heats and heat number, and tracks it under a
        /// fixed name so a reload can recreate it. It can be called with null arguments from
        /// HandleLoaded.
        /// </summary>
        private void ViewHeatsCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Window window = new HeatDisplayWindow(db_, race_.Config.Track, race_.Config.Heats, race_.HeatNumber);
            string name = "Hardcoded_ViewHeats";
            placementManager_.AddWindow(window, name, true);
            window.Closed += this.HandleHardcodedWindowClosed;
            hardcodedWindows_.Add(new HardcodedWindow(window, name));
            window.Show();

            if (e != null) e.Handled = true;
        }

        /// <summary>
        /// Like WindowCommandHandler but modal, so execution stays here until the dialog closes.
        /// </summary>
        private void DialogCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            string filename = e.Parameter as string;

            CreateNewWindow(filename, false);

            e.Handled = true;
        }

        /// <summary>
        /// Reuses the last save name when there is one. Otherwise it falls through to Save As,
        /// which asks for a file; a race in a non-saveable state is left unsaved and the command
        /// unhandled.
        /// </summary>
        private void SaveCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (race_.SaveName != null)
            {
                if (CanSave())
                {
                    race_.Save(race_.SaveName, false);
                    e.Handled = true;

                    // The confirmation uses a Windows Forms message box with the warning icon even
                    // on success.
                    System.Windows.Forms.MessageBox.Show("Race saved as " + race_.SaveName, "Save Complete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                SaveAsCommandHandler(sender, e);
            }
        }

        /// <summary>
        /// Only allowed in an idle state. The chosen file becomes race_.SaveName before saving, so
        /// later plain Save calls write to the same file; cancelling the dialog changes nothing.
        /// </summary>
        private void SaveAsCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanSave())
            {
                SaveFileDialog saveFile = new SaveFileDialog();

                saveFile.Filter = "json files (*.json)|*.json|All files (*.*)|*.*";
                saveFile.FilterIndex = 1;
                saveFile.RestoreDirectory = true;

                if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    race_.SaveName = saveFile.FileName;
                    race_.Save(saveFile.FileName, false);
                    e.Handled = true;

                    System.Windows.Forms.MessageBox.Show("Race saved as " + saveFile.FileName, "SaveAs Complete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Saves ghost data only when CanSaveGhostData holds. SaveGhostData returns null on success
        /// and an error message otherwise, and either outcome is reported in a message box.
        /// </summary>
        private void DynamicGhostCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanSaveGhostData())
            {
                SaveFileDialog saveFile = new SaveFileDialog();

                saveFile.Filter = "json files (*.json)|*.json|All files (*.*)|*.*";
                saveFile.FilterIndex = 1;
                saveFile.RestoreDirectory = true;

                if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string msg = race_.SaveGhostData(saveFile.FileName);
                    if (msg == null)
                    {
                        System.Windows.Forms.MessageBox.Show("Ghost data saved as " + saveFile.FileName, "Save Complete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("ERROR: " + msg, "Save Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    if (e != null) e.Handled = true;
                }
            }
        }

        /// <summary>
        /// One control that first pauses and then saves: while a pause is possible it pauses, and
        /// PauseCommandHandler then tries the ghost save. Otherwise it goes straight to the ghost
        /// save, which checks its own conditions.
        /// </summary>
        private void SaveDynamicGhostCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanManualPause())
            {
                PauseCommandHandler(sender, e);
            }
            else
            {
                DynamicGhostCommandHandler(sender, e);
            }
        }

        /// <summary>
        /// Opens the modal lap editor when the race is idle. After it closes, every driver display
        /// is refreshed so edits show up without waiting for the next race event.
        /// </summary>
        private void LapEditorCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanEditLaps())
            {
                EditRaceStats editDialog = new EditRaceStats(race_);
                placementManager_.AddWindow(editDialog, "SYSSETUP_EditRaceStats", true);
                editDialog.ShowDialog();
                race_.NotifyAllDriversChanged();
            }
        }
        
        /// <summary>
        /// Logs whether a manual start is possible, then asks the race to show its start window
        /// only when it is.
        /// </summary>
        public void StartCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Logger.GetInstance().LogMsg(5, "RDM", "StartCommandHandler: " + CanManualStart().ToString());

            if (CanManualStart())
            {
                race_.ShowStartWindow();
                if (e != null) e.Handled = true;
            }
        }

        /// <summary>
        /// After pausing, the ghost save is tried at once; it opens a file dialog only if the race
        /// now reports paused and uses ghost recording.
        /// </summary>
        public void PauseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Logger.GetInstance().LogMsg(5, "RDM", "PauseCommandHandler: " + CanManualPause().ToString());

            if (CanManualPause())
            {
                race_.Pause(0, true);
                if (e != null) e.Handled = true;
                DynamicGhostCommandHandler(sender, e);
            }
        }
        
        /// <summary>
        /// Calls the race's button callback with lane -1, without first checking CanToggle; the
        /// race decides whether that press starts or pauses.
        /// </summary>
        public void ToggleCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Logger.GetInstance().LogMsg(5, "RDM", "ToggleCommandHandler");

            race_.CallbuttonCB(-1, true, raceConfig_.YellowFlagDelay);
        }

        /// <summary>
        /// The parameter is a lane number in string form. A missing or non-numeric parameter makes
        /// the conversion throw, the exception is swallowed and nothing happens; Handled is never
        /// set here.
        /// </summary>
        private void AddLapCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                int lane = System.Convert.ToInt32((string)e.Parameter);
                race_.AddLapByLane(lane, 1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Identical to AddLapCommandHandler except that it passes -1 to AddLapByLane.
        /// </summary>
        private void SubtractLapCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                int lane = System.Convert.ToInt32((string)e.Parameter);
                race_.AddLapByLane(lane, -1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the add-laps window for the current heat under a fixed name, so a later reload
        /// recreates it. CanAddLaps always holds, so this always opens.
        /// </summary>
        private void AddLapsCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanAddLaps())
            {
                Window window = new ManageAddLaps(db_, race_, raceConfig_.Track, race_.Config.Heats, race_.HeatNumber, null, -1, -1);
                string name = "Hardcoded_AddLaps";
                placementManager_.AddWindow(window, name, true);
                window.Closed += this.HandleHardcodedWindowClosed;
                hardcodedWindows_.Add(new HardcodedWindow(window, name));
                window.Show();

                if (e != null) e.Handled = true;
            }
        }

        /// <summary>
        /// The restart is only forwarded when the race reports a manual restart is possible;
        /// otherwise the command is left unhandled.
        /// </summary>
        public void RestartHeatCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Logger.GetInstance().LogMsg(5, "RDM", "RestartHeat CommandHandler: " + CanManualRestart().ToString());

            if (CanManualRestart())
            {
                race_.RestartHeat(true, true);
                if (e != null) e.Handled = true;
            }
        }

        /// <summary>
        /// Click handlers for per-row buttons find their row by looking up the sender in
        /// contextTable_. The sender is expected to be registered by the per-lane setup, since the
        /// Dictionary indexer throws for a key it does not hold.
        /// </summary>
        private void AddLapSectionsByLane(object sender, RoutedEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int laneNumber = (int)id;
                    race_.AddLapSectionsByLane(laneNumber);
                    e.Handled = true;
                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Heat-position variant. In the ghost recording state it first offers to save the ghost
        /// data, then adds lap sections for the position whether or not a file was chosen.
        /// </summary>
        private void AddLapSectionsByHeatPosition(object sender, RoutedEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    // if pace car drift scenario and paused, allow user to download ghost data
                    if (CanSaveGhostData())
                    {
                        SaveFileDialog saveFile = new SaveFileDialog();

                        saveFile.Filter = "json files (*.json)|*.json|All files (*.*)|*.*";
                        saveFile.FilterIndex = 1;
                        saveFile.RestoreDirectory = true;

                        if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            string msg = race_.SaveGhostData(saveFile.FileName);
                            if (msg == null)
                            {
                                System.Windows.Forms.MessageBox.Show("Pace car data saved as " + saveFile.FileName, "Save Complete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show("ERROR: " + msg, "Save Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }

                            e.Handled = true;
                        }
                    }

                    // Any exception from saving, casting or the race call is swallowed, so a
                    // failure leaves the click without effect.
                    int position = (int)id;
                    race_.AddLapSectionsByHeatPosition(position);
                    e.Handled = true;
                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Wraps the string in braces and swaps single quotes for double quotes before parsing, as
        /// GetBindingValue does, but without catching a parse failure.
        /// </summary>
        private Hashtable ParameterToHashtable(string cmdParams)
        {
            string newString = "{" + cmdParams + "}";
            newString = newString.Replace("'", "\"");
            return (Hashtable)HCJSON.parseJSONString(newString);
        }

        /// <summary>
        /// The parameter carries the row ('context') and the step ('inc'). A missing key or a
        /// non-number value makes the cast throw, which is swallowed, and the command is marked
        /// handled either way.
        /// </summary>
        private void AdjustDeslotLCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Hashtable ht = ParameterToHashtable(e.Parameter as string);

            try
            {
                int laneNumber = (int)((double)ht["context"]);
                int inc = (int)((double)ht["inc"]);
                race_.AdjustDeslotsByLane(laneNumber, inc);
            }
            catch
            {
            }
            e.Handled = true;
        }

        /// <summary>
        /// Heat-position version of the lane handler; the variable named laneNumber here holds the
        /// heat position read from 'context'.
        /// </summary>
        private void AdjustDeslotPCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Hashtable ht = ParameterToHashtable(e.Parameter as string);

            try
            {
                int laneNumber = (int)((double)ht["context"]);
                int inc = (int)((double)ht["inc"]);
                race_.AdjustDeslotsByHeatPosition(laneNumber, inc);
            }
            catch
            {
            }
            e.Handled = true;
        }

        /// <summary>
        /// Single-click handler for lane deslot buttons, adding one deslot to the lane recorded for
        /// the sender.
        /// </summary>
        private void AdjustDeslotByLane1(object sender, RoutedEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int laneNumber = (int)id;
                    race_.AdjustDeslotsByLane(laneNumber, 1);
                    e.Handled = true;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Double-click handler for the same buttons, removing one deslot. It is wired as a
        /// MouseButtonEventHandler, which is why it takes MouseButtonEventArgs.
        /// </summary>
        private void AdjustDeslotByLane2(object sender, MouseButtonEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int laneNumber = (int)id;
                    race_.AdjustDeslotsByLane(laneNumber, -1);
                    e.Handled = true;
                }
                catch
                {
                }
            }
        }

        private void AdjustDeslotByHeatPosition1(object sender, RoutedEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int position = (int)id;
                    race_.AdjustDeslotsByHeatPosition(position, 1);
                    e.Handled = true;
                }
                catch
                {
                }
            }
        }

        private void AdjustDeslotByHeatPosition2(object sender, MouseButtonEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int position = (int)id;
                    race_.AdjustDeslotsByHeatPosition(position, -1);
                    e.Handled = true;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Used both by ChangeDriver lane buttons and by double-clicks on lane name and nickname
        /// labels; the race handles the actual driver change.
        /// </summary>
        private void ChangeDriverByLane(object sender, RoutedEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int laneNumber = (int)id;
                    race_.ChangeDriverByLane(laneNumber);
                    e.Handled = true;
                }
                catch
                {
                }

            }
        }

        private void ChangeDriverByHeatPosition(object sender, RoutedEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int position = (int)id;
                    race_.ChangeDriverByHeatPosition(position);
                    e.Handled = true;
                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Runs on every text change in a lap-count box and passes the raw text, so partial input
        /// such as an empty box reaches the race as typed. Errors, including a non-TextBox sender,
        /// are swallowed.
        /// </summary>
        private void ChangeLapCountByLane(object sender, EventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int laneNumber = (int)id;
                    TextBox box = sender as TextBox;

                    race_.ChangeLapCountByLane(laneNumber, box.Text);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Heat-position counterpart of ChangeLapCountByLane, passing the box's raw text for the
        /// position recorded for the sender.
        /// </summary>
        private void ChangeLapCountByHeatPosition(object sender, EventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int position = (int)id;
                    TextBox box = sender as TextBox;

                    race_.ChangeLapCountByHeatPosition(position, box.Text);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Asks the race to change the car for the lane recorded for the clicked button; failures
        /// are swallowed.
        /// </summary>
        private void ChangeCarByLane(object sender, RoutedEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int laneNumber = (int)id;
                    race_.ChangeCarByLane(laneNumber);
                    e.Handled = true;
                }
                catch
                {
                }

            }
        }

        private void ChangeCarByHeatPosition(object sender, RoutedEventArgs e)
        {
            object id = contextTable_[sender];
            if (id != null)
            {
                try
                {
                    int position = (int)id;
                    race_.ChangeCarByHeatPosition(position);
                    e.Handled = true;
                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Typed with RoutedEventArgs, which ExecutedRoutedEventArgs derives from, so it serves as
        /// a command handler. It acts only before the race starts and never for a quick race.
        /// </summary>
        private void ModifyHeatsCommandHandler(object sender, RoutedEventArgs e)
        {
            if (CanModifyHeats())
            {
                race_.ModifyHeats();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Export runs only in the idle states; otherwise the command is left unhandled.
        /// </summary>
        private void ExportCommandHandler(object sender, RoutedEventArgs e)
        {
            if (CanExport())
            {
                race_.Export();
                e.Handled = true;
            }
        }

        private void IDCarCommandHandler(object sender, RoutedEventArgs e)
        {
            if (CanIDCar())
            {
                race_.IDCar();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Layout parameters count lanes from 1 and the race counts from 0, so the parameter "1"
        /// clears lane 0. A non-numeric or missing parameter is ignored, and the command is marked
        /// handled either way.
        /// </summary>
        private void ClearLaneCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            string lane = e.Parameter as string;

            try
            {
                int id = System.Convert.ToInt32(lane, 10);
                race_.ClearLane(id - 1);
            }
            catch
            {
            }
            e.Handled = true;
        }

        /// <summary>
        /// Same one-based lane parameter as ClearLane. Power is forced only when not racing; the
        /// command is marked handled even when refused or when the parameter is not a number.
        /// </summary>
        private void PowerOnCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanForcePower())
            {
                string lane = e.Parameter as string;

                try
                {
                    int id = System.Convert.ToInt32(lane, 10);
                    race_.UserForcePower(true /*on*/, id - 1);
                }
                catch
                {
                }
            }
            e.Handled = true;
        }

        private void PowerOffCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanForcePower())
            {
                string lane = e.Parameter as string;

                try
                {
                    int id = System.Convert.ToInt32(lane, 10);
                    race_.UserForcePower(false /*off*/, id - 1);
                }
                catch
                {
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Logs the check result, then advances only after a heat has ended and while heats remain.
        /// </summary>
        public void NextHeatCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Logger.GetInstance().LogMsg(5, "RDM", "NextHeatCommandHandler: " + CanNextHeat().ToString());

            if (CanNextHeat())
            {
                race_.NextHeat();
                if (e != null) e.Handled = true;
            }
        }

        /// <summary>
        /// Defers the current heat only under CanDeferHeat's conditions: not started, no step-up,
        /// and a later heat exists.
        /// </summary>
        private void DeferHeatCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanDeferHeat())
            {
                race_.DeferHeat();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Skips only when paused or not started, leaving the command unhandled otherwise.
        /// </summary>
        private void SkipHeatCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanSkipHeat())
            {
                race_.SkipHeat();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Skipping the race means closing this window, which runs HandleWindowClosed: the race
        /// handlers are detached and child windows are closed and recorded.
        /// </summary>
        private void SkipRaceCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            if (CanSkipRace())
            {
                window_.Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pairs a built-in window with the fixed name stored in the open-window list, since these
        /// windows have no RaceDayManager to report a Name.
        /// </summary>
        private class HardcodedWindow
        {
            public HardcodedWindow(Window window, string name)
            {
                window_ = window;  name_ = name;
            }
            public Window window_;
            public string name_;
        }
        
        private System.Windows.Threading.Dispatcher dispatcher_;
        private Window window_;
        private WindowPlacementManager placementManager_;
        private OpenWindowManager openWindowManager_;
        /// <summary>
        /// Child layout managers spawned from this window, in opening order; entries are removed
        /// when their windows close.
        /// </summary>
        private List<RaceDayManager> managerWindows_;
        /// <summary>
        /// Built-in windows opened from this window, such as the heat list and add-laps window.
        /// </summary>
        private List<HardcodedWindow> hardcodedWindows_;
        /// <summary>
        /// Locates named elements in this layout; also passed to the ElementUtils setup methods.
        /// </summary>
        private IElementFinder elements_;

        private Database db_;
        private RaceConfig raceConfig_;
        private Race race_;

        private string startDir_;
        private string openName_;
        /// <summary>
        /// Set only during setup, when the layout has SaveDynamicGhost elements; CanRecord exposes
        /// it.
        /// </summary>
        private bool canRecord_;

        /// <summary>
        /// Element-to-row map shared by all per-row buttons, labels and text boxes of this window;
        /// keys are the UI elements and values are boxed int indices.
        /// </summary>
        private Dictionary<object, object> contextTable_;

        private List<ITextElement> trackNames_;
        private List<ITextElement> raceTimes_;
        private List<ITextElement> raceLaps_;
        private List<ITextElement> raceFilters_;
        private List<ITextElement> raceNames_;
        private List<ITextElement> numHeats_;
        private List<ITextElement> seasonRaces_;
        
        private List<ITextElement> heatNumbers_;
        private List<ITextElement> nextHeatNumbers_;
        private List<ITextElement> curGroupNumbers_;
        private List<ITextElement> endHeatValues_;

        private List<Image> trackImages_;
        private List<Image> stateImages_;
        
        /// <summary>
        /// On-deck and next-heat displays are indexed by slot or lane and then hold every element
        /// found for that slot.
        /// </summary>
        private List<List<Image>> onDeckImages_;
        private List<List<ITextElement>> onDeckNames_;
        private List<List<ITextElement>> onDeckNicknames_;
        private List<List<ITextElement>> onDeckIds_;
        
        private List<List<Image>> nextHeatImages_;
        private List<List<ITextElement>> nextHeatNames_;
        private List<List<ITextElement>> nextHeatNicknames_;

        /// <summary>
        /// Two-slot arrays: index 0 is the lane view and index 1 the heat position view.
        /// </summary>
        private List<List<Button>>[] addLapSectionButtons_;
        private List<List<Button>>[] changeDriverButtons_;
        private List<List<Button>>[] changeCarButtons_;
        private List<List<Button>>[] adjustDeslotsButtons_;
        private List<List<TextBox>>[] changeLapCounts_;
        /// <summary>
        /// Seven-slot arrays, in the slot order of SetupLanePositionLabelObserver and
        /// SetupLanePositionImageObserver: lane, position, race leader, group leader, team leader,
        /// season race leader and season leader. Each slot is a list of rows, and each row is a
        /// list of elements.
        /// </summary>
        private List<List<ITextElement>>[] names_;
        private List<List<ITextElement>>[] nicknames_;
        private List<List<ITextElement>>[] ids_;
        private List<List<ITextElement>>[] seeds_;
        private List<List<Image>>[] avatars_;
        private List<List<Image>>[] cars_;
        private List<List<Image>>[] perfSelf_;
        private List<List<Image>>[] perfHeat_;
        private List<List<Image>>[] perfTrack_;
        private List<List<Image>>[] driftLapImage_;
        private List<List<ITextElement>>[] standingValues_;
        private List<List<ITextElement>>[] totalLaps_;
        private List<List<ITextElement>>[] totalTime_;
        private List<List<ITextElement>>[] totalExtendedTime_;
        private List<List<ITextElement>>[] laps_;
        private List<List<ITextElement>>[] lapTimes_;
        private List<List<ITextElement>>[] segmentTimes_;
        private List<List<ITextElement>>[] avgLapTimes_;
        private List<List<ITextElement>>[] medianLapTimes_;
        private List<List<ITextElement>>[] totalLapTimes_;
        private List<List<ITextElement>>[] heatPositions_;
        private List<List<ITextElement>>[] mph_;
        private List<List<ITextElement>>[] kph_;
        private List<List<ITextElement>>[] fps_;
        private List<List<ITextElement>>[] gapLeaders_;
        private List<List<ITextElement>>[] gapPositions_;
        private List<List<ITextElement>>[] led_;
        private List<List<ITextElement>>[] reactionTimes_;
        private List<List<ITextElement>>[] driverBestLapTimes_;
        private List<List<ITextElement>>[] driverBestLapSegmentTimes_;
        private List<List<ITextElement>>[] groupNumbers_;

        private List<List<ITextElement>>[] blackFlagPenalties_;
        private List<List<ITextElement>>[] blackFlagTolerance_;
        private List<List<ITextElement>>[] blackFlagPenaltyTotal_;
        private List<List<Image>>[] blackFlagImages_;
        private List<List<Image>>[] blackFlagIndicatorImages_;
        private List<List<Image>>[] driverStateImages_;
        private List<List<Image>>[] fuelImages_;
        private List<List<ITextElement>>[] fuelLevels_;
        private List<List<ITextElement>>[] fuelLevelPCTs_;
        private List<List<ITextElement>>[] fuelCapacities_;
        private List<List<Image>>[] tireWearImages_;
        private List<List<ITextElement>>[] tireWearPct_;
        private List<List<ITextElement>>[] tireWearRecoveryTime_;
        private List<List<ITextElement>>[] deslots_;

        private List<List<ITextElement>>[] recordLaneName_;
        private List<List<ITextElement>>[] recordLaneNickname_;
        private List<List<ITextElement>>[] recordLaneValue_;

        private List<List<ITextElement>>[] bestLaneName_;
        private List<List<ITextElement>>[] bestLaneNickname_;
        private List<List<ITextElement>>[] bestLaneValue_;

        private List<ITextElement> recordName_;
        private List<ITextElement> recordNickname_;
        private List<ITextElement> recordValue_;
        private List<ITextElement> recordScoreName_;
        private List<ITextElement> recordScoreNickname_;
        private List<ITextElement> recordScoreValue_;
        private List<ITextElement> bestName_;
        private List<ITextElement> bestNickname_;
        private List<ITextElement> bestValue_;
        private List<ITextElement> bestHeatName_;
        private List<ITextElement> bestHeatNickname_;
        private List<ITextElement> bestHeatValue_;

        private List<List<ITextElement>>[] teamNames_;
        private List<List<ITextElement>>[] teamScores_;

        /// <summary>
        /// Scratch buffer reused in turn for lap times and the three speed lists; it is cleared
        /// before each fill.
        /// </summary>
        private List<double> timeList_ = new List<double>();
        
        /// <summary>
        /// Command objects created per manager; SetupRaceObservers binds each one to a handler on
        /// window_ and to the layout's numbered elements.
        /// </summary>
        private RoutedCommand startCommand_ = new RoutedCommand(); 
        private RoutedCommand pauseCommand_ = new RoutedCommand();

        private RoutedCommand toggleCommand_ = new RoutedCommand();

        private RoutedCommand addLapCommand_ = new RoutedCommand();
        private RoutedCommand subtractLapCommand_ = new RoutedCommand();
        private RoutedCommand nextHeatCommand_ = new RoutedCommand();
        private RoutedCommand skipRaceCommand_ = new RoutedCommand();
        private RoutedCommand skipHeatCommand_ = new RoutedCommand();
        private RoutedCommand deferHeatCommand_ = new RoutedCommand();
        private RoutedCommand restartHeatCommand_ = new RoutedCommand();

        private RoutedCommand addLapsCommand_ = new RoutedCommand();
        
        private RoutedCommand modifyHeatsCommand_ = new RoutedCommand();
        private RoutedCommand exportCommand_ = new RoutedCommand();
        private RoutedCommand lapEditorCommand_ = new RoutedCommand();

        private RoutedCommand idCarCommand_ = new RoutedCommand();


        private RoutedCommand adjustDeslotCommandL_ = new RoutedCommand();
        private RoutedCommand adjustDeslotCommandP_ = new RoutedCommand();

        private RoutedCommand clearLaneCommand_ = new RoutedCommand();

        private RoutedCommand powerOnCommand_ = new RoutedCommand();
        private RoutedCommand powerOffCommand_ = new RoutedCommand();

        private RoutedCommand windowCommand_ = new RoutedCommand();

        private RoutedCommand dialogCommand_ = new RoutedCommand();

        private RoutedCommand viewHeatsCommand_ = new RoutedCommand();

        private RoutedCommand saveCommand_ = new RoutedCommand();
        private RoutedCommand saveAsCommand_ = new RoutedCommand();

        /// <summary>
        /// Bound to SaveDynamicGhostCommandHandler, which pauses first when it can and then offers
        /// the ghost data save.
        /// </summary>
        private RoutedCommand dynamicGhostCommand_ = new RoutedCommand();
    }
}

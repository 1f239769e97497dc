using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    // The yellow flag with a safety car, black flags and the standings notifications, on races built and run as RaceTests does
    public class RaceFlagTests
    {
        // With a safety car the yellow races on in RacingYellow: a car passing under it is out of order and black flagged
        // past the segment tolerance; the restart ends the yellow when the restart leader reaches its next segment
        [Fact]
        public void SafetyCarYellowHoldsTheProcessionUntilTheRestart()
        {
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            SafetyCarConfig sc = race.Config.SafetyCar;
            sc.CarType = SafetyCarConfig.SafetyCarType.SectorGo;
            sc.BlackFlagType = RaceConfig.BLACK_FLAG_DRIVE_THROUGH_;
            sc.BlackFlagLapTolerance = 3;
            race.Start(true);
            protocol.Car(0, 2, 0.5);
            protocol.Car(1, 1, 0.5);

            race.CallbuttonCB(-1, true, 0.0);
            Assert.Equal(Race.RaceState.RacingYellow, race.CurrentRaceState);
            protocol.Car(1, 3, 0.5);
            Assert.Equal(3, race.GetDriverByLane(1).Driver.BlackFlagTolerance);
            Assert.Equal(-1, race.GetDriverByLane(0).Driver.BlackFlagTolerance);

            race.EndRacingYellow();
            Assert.Equal(Race.RaceState.RacingYellow, race.CurrentRaceState);
            protocol.Car(0, 4, 0.5);
            Assert.Equal(Race.RaceState.Racing, race.CurrentRaceState);
        }

        // Under the safety car's yellow a controller past the yellow flag throttle draws a black flag, which the race day is told
        [Fact]
        public void ThrottlePastTheYellowFlagLimitIsBlackFlagged()
        {
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            race.Config.SafetyCar.CarType = SafetyCarConfig.SafetyCarType.ReadyGo;
            race.Config.BlackFlagAutoControlRacingYellow = true;
            race.Config.BlackFlagYellowFlagThrottlePCT = 50.0;
            race.Config.BlackFlagPenaltyType = RaceConfig.BLACK_FLAG_TIMED_STOP_;
            race.Config.BlackFlagLapTolerance = 2;
            race.Config.BlackFlagTime = 5.0;
            List<DriverChangedEventArgs> told = new List<DriverChangedEventArgs>();
            race.handlers_.DriverChanged_ += (o, e) => told.Add(e);
            race.Start(true);
            protocol.Car(0, 1, 0.9);

            race.CallbuttonCB(-1, false, 0.0);
            protocol.Car(0, 2, 0.4);
            protocol.Car(1, 2, 0.6);
            DriverChangedEventArgs flagged = told.FindLast(e => e.laneNumber_ == 1);
            Assert.Equal(2, flagged.blackFlagTolerance_);
            Assert.Equal(5.0, flagged.blackFlagPenalty_);
            Assert.Equal(5.0, flagged.blackFlagMaxPenalty_);
            Assert.Equal(-1, told.FindLast(e => e.laneNumber_ == 0).blackFlagTolerance_);
        }

        // False starts under a false-start black flag type give that flag. A timed stop counts down while the car stays in the
        // pit bay, held to the black flag pit throttle, and clears; a drive-through clears as the car comes into the pits
        [Fact]
        public void BlackFlagsAreServedInThePits()
        {
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            race.Config.HotStart = true;
            race.Config.BlackFlagFalseStartLapTolerance = 3;
            race.Config.BlackFlagFalseStartTime = 1.0;
            race.Config.BlackFlagPitThrottlePCT = 30.0;
            RaceTests.Countdown(race);
            race.Config.BlackFlagFalseStartPenaltyType = RaceConfig.BLACK_FLAG_TIMED_STOP_;
            protocol.Lap(0, 1.0);
            race.Config.BlackFlagFalseStartPenaltyType = RaceConfig.BLACK_FLAG_DRIVE_THROUGH_;
            protocol.Lap(1, 1.0);
            RaceParticpant timed = race.GetDriverByLane(0).Driver;
            RaceParticpant through = race.GetDriverByLane(1).Driver;
            Assert.Equal(3, timed.BlackFlagTolerance);
            Assert.Equal(1, through.BlackFlagPenaltyTotal);
            race.Start(true);

            protocol.Car(0, -1, 0.0, CarLocation.PitBay);
            Assert.Equal(0.3, protocol.Throttles[0]);
            Thread.Sleep(300);
            race.Tick();
            Assert.InRange(timed.BlackFlagTime, 0.01, 0.8);
            Thread.Sleep(800);
            race.Tick();
            Assert.Equal(-1, timed.BlackFlagTolerance);
            Assert.Equal(1.0, protocol.Throttles[0]);
            protocol.Car(1, -1, 0.0, CarLocation.PitRow);
            Assert.Equal(-1, through.BlackFlagTolerance);
        }

        // Each lap with the flag unserved takes one off its tolerance (the car is placed by its laps meanwhile); at 0 the car is
        // disqualified: it takes the DQ time and the standings place it last whatever its laps
        [Fact]
        public void UnservedBlackFlagDisqualifiesAfterItsToleranceLaps()
        {
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            race.Config.MaxLaps = 5;
            race.Config.HotStart = true;
            race.Config.BlackFlagFalseStartPenaltyType = RaceConfig.BLACK_FLAG_STOP_AND_GO_;
            race.Config.BlackFlagFalseStartLapTolerance = 2;
            race.Config.BlackFlagDQTimePenalty = 10.0;
            RaceTests.Countdown(race);
            protocol.Lap(0, 1.0);
            race.Start(true);
            DriverHeatModel flagged = race.GetDriverByLane(0);
            protocol.Lap(1, 3.0);
            protocol.Lap(1, 3.0);
            protocol.Lap(0, 4.0);
            Assert.Equal(1, flagged.Driver.BlackFlagTolerance);
            Assert.Same(race.GetDriverByLane(1), race.Standings.GetDriverByHeatPosition(0));

            protocol.Lap(0, 4.0);
            protocol.Lap(0, 4.0);
            Assert.Equal(0, flagged.Driver.BlackFlagTolerance);
            Assert.Equal(10.0, flagged.PenaltyTime);
            Assert.Same(race.GetDriverByLane(1), race.Standings.GetDriverByHeatPosition(0));
        }

        // A fuel race hands the race day the fuel indicator's frames (prefix + 0, 1, ... .png)
        [Fact]
        public void FuelRaceHandsTheViewItsFuelFrames()
        {
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol, c => { c.FuelDigitalUse = true; c.FuelIndicatorPrefixURI = Path.Combine(AppContext.BaseDirectory, "data", "images", "ui", "fuel_"); });
            DriverChangedEventArgs told = null;
            race.handlers_.DriverChanged_ += (o, e) => told = e;
            race.NotifyAllDriversChanged();
            Assert.Equal(2, told.fuelImages_.Count);
        }

        // A season race tells the season's standings after each heat, this race's points among its earlier races'
        [Fact]
        public void SeasonRaceTellsTheSeasonStandingsAfterEachHeat()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Database db = Database.InitDb(dir);
            Assert.True(db.AddSeason("Winter", 0));
            long id;
            db.GetSeasonId("Winter", out id);
            Season season = Season.GetSeason(db, dir, id, false);
            season.SetRaceScores("old.json", "2024-01-01", 0, new List<DriverModel> { new DriverModel("", 2, "Driver 2") }, new List<double> { 10.0 }, true);

            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            race.Config.SeasonBonusLedOverallLaps = 3;
            typeof(Race).GetField("season_", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(race, season);
            SeasonDriverChangedEventArgs[] told = new SeasonDriverChangedEventArgs[2];
            race.handlers_.DriverSeasonLeaderChanged_ += (o, e) => told[e.position_] = e;
            DriverChangedEventArgs raceFirst = null;
            race.handlers_.DriverSeasonRaceLeaderChanged_ += (o, e) => raceFirst = e.position_ == 0 ? e : raceFirst;
            RaceTests.RunHeat(race, protocol);

            DriverModel driver;
            double total, dropped;
            int races;
            for (int i = 0; i < 2; i++)
            {
                season.GetInfoByPosition(i, out driver, out total, out dropped, out races);
                Assert.Equal(driver.Name, told[i].name_);
                Assert.Equal(total, told[i].score_);
                Assert.Equal(2, told[i].numRaces_);
            }
            Assert.Equal("Driver 2", told[0].name_);
            Assert.Equal(3.0, told[1].score_);
            Assert.Equal("Driver 1", raceFirst.heatDriver_.Driver.Driver.Name);
            Assert.Equal(3.0, raceFirst.standingValue_);
        }
    }
}

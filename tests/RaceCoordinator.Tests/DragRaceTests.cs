/*
 * Tests for how king-of-the-hill and bracket heat managers pair drivers from one matchup to the
 * next, for two race states run against a stub race, and for a row store saved to a file. The
 * helpers build a race model with a given lane count and series length, a list of seeded drivers,
 * and a heat result. Each test feeds the previous matchup back into NextMatchup. Bracket tests
 * also call EndMatchup between matchups so that the winner advances.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RaceCoordinator;
using Xunit;

public class DragRaceTests
{
    /// <summary>
    /// Builds a race whose track has one empty row per lane under TrackModel.LANES. BestOf sets how
    /// many heats a series may run; with BestOf 3 a single win does not decide it.
    /// </summary>
    private static RaceModel Race(int lanes, int bestOf)
    {
        List<Hashtable> laneRows = new List<Hashtable>();
        for (int i = 0; i < lanes; i++)
        {
            laneRows.Add(new Hashtable());
        }
        RaceModel race = new RaceModel();
        race.TrackModel = new TrackModel(new Hashtable { { TrackModel.LANES, laneRows } });
        race.BestOf = bestOf;
        return race;
    }

    /// <summary>
    /// Seeds run from 1 to count, so drivers[i] has seed i + 1. The driver id equals the seed, and
    /// the name is "Driver n".
    /// </summary>
    private static List<RaceParticpant> Drivers(int count)
    {
        List<RaceParticpant> drivers = new List<RaceParticpant>();
        for (int seed = 1; seed <= count; seed++)
        {
            drivers.Add(new RaceParticpant(new DriverModel("", seed, "Driver " + seed), null, seed));
        }
        return drivers;
    }

    /// <summary>
    /// Lane wins the heat: the matchup counts it, the heat ranks it first.
    /// </summary>
    private static void Win(MatchupModel matchup, int lane)
    {
        // The matchup tallies the win first; the heat's winner flag and standings are then set by
        // hand.
        matchup.Winner(lane);
        matchup.Heat.Drivers[lane].IsWinner = true;
        matchup.Heat.Standings[0] = matchup.Heat.Drivers[lane];
        // Using 1 - lane for the loser assumes a two-lane heat with lanes 0 and 1.
        matchup.Heat.Standings[1] = matchup.Heat.Drivers[1 - lane];
    }

    [Fact]
    public void KingOfTheHillWinnerStaysAndTheQueueFillsTheOtherLane()
    {
        List<RaceParticpant> drivers = Drivers(3);
        // No race type is set here, and the assertions expect king-of-the-hill pairing: seeds 1
        // and 2 first, seed 3 waiting.
        IHeatManager koth = HeatManager.Create(Race(2, 1), drivers);

        MatchupModel first = koth.NextMatchup(null);
        Assert.Same(drivers[0], first.Heat.Drivers[0].Driver);
        Assert.Same(drivers[1], first.Heat.Drivers[1].Driver);

        // Seed 2 wins on lane 1. The test expects it to keep that lane while seed 3, next in the
        // queue, takes lane 0 in heat 2.
        Win(first, 1);
        MatchupModel second = koth.NextMatchup(first);
        Assert.NotSame(first, second);
        Assert.Equal(2, second.Heat.Number);
        Assert.Same(drivers[2], second.Heat.Drivers[0].Driver);
        Assert.Same(drivers[1], second.Heat.Drivers[1].Driver);

        // Seed 3 wins from lane 0, so seed 2 leaves and seed 1 returns on lane 1.
        Win(second, 0);
        MatchupModel third = koth.NextMatchup(second);
        Assert.Same(drivers[2], third.Heat.Drivers[0].Driver);
        Assert.Same(drivers[0], third.Heat.Drivers[1].Driver);
    }

    [Fact]
    public void UndecidedBestOfSeriesIsRerunWithItsWins()
    {
        List<RaceParticpant> drivers = Drivers(2);
        KingOfTheHill koth = new KingOfTheHill(Race(2, 3), drivers);
        MatchupModel first = koth.NextMatchup(null);

        // One win out of a best-of-3 decides nothing, so Winner returns -1. A second win on the
        // same lane makes it return that lane.
        Assert.Equal(-1, first.Winner(1));
        MatchupModel rerun = koth.NextMatchup(first);

        // The same matchup object comes back with its win count kept, rather than a new pairing.
        Assert.Same(first, rerun);
        Assert.Same(drivers[1], rerun.Heat.Drivers[1].Driver);
        Assert.Equal(1, rerun.Wins[1]);
        Assert.Equal(1, rerun.Winner(1));
    }

    [Fact]
    public void BracketSeedsPairAndWinnersMeetInTheFinal()
    {
        List<RaceParticpant> drivers = Drivers(4);
        // The cast holds because Create returns a Bracket for the bracket race type.
        Bracket bracket = (Bracket)HeatManager.Create(RaceWithType(RaceModel.RACE_TYPE_BRACKET), drivers);

        // Four seeds pair top against bottom: 1 against 4, then 2 against 3.
        MatchupModel semi1 = bracket.NextMatchup(null);
        Assert.Same(drivers[0], semi1.Heat.Drivers[0].Driver);
        Assert.Same(drivers[3], semi1.Heat.Drivers[1].Driver);
        Win(semi1, 0);
        // EndMatchup marks the winner as overall winner in round 0's entry.
        bracket.EndMatchup(semi1);
        Assert.True(bracket.Rounds[0][0].Drivers[0].IsOverallWinner);

        MatchupModel semi2 = bracket.NextMatchup(semi1);
        Assert.Same(drivers[1], semi2.Heat.Drivers[0].Driver);
        Assert.Same(drivers[2], semi2.Heat.Drivers[1].Driver);
        Win(semi2, 1);
        bracket.EndMatchup(semi2);

        // The two lane-0 and lane-1 winners meet on lanes matching their seed order. The final's
        // heat number is 1.
        MatchupModel final = bracket.NextMatchup(semi2);
        Assert.Same(drivers[0], final.Heat.Drivers[0].Driver);
        Assert.Same(drivers[2], final.Heat.Drivers[1].Driver);
        Assert.Equal(1, final.Heat.Number);
        Win(final, 0);
        bracket.EndMatchup(final);
        // After the final is ended there is no further matchup, so NextMatchup returns null.
        Assert.Null(bracket.NextMatchup(final));
    }

    // Without rotation an undecided series is rerun at once under the next heat number, and the next matchup takes the one after
    [Fact]
    public void BracketRerunOfABestOfSeriesTakesTheNextHeatNumber()
    {
        RaceModel race = RaceWithType(RaceModel.RACE_TYPE_BRACKET);
        race.BestOf = 3;
        Bracket bracket = new Bracket(race, Drivers(4));

        MatchupModel semi1 = bracket.NextMatchup(null);
        Win(semi1, 0);
        MatchupModel rerun = bracket.NextMatchup(semi1);
        Assert.Same(semi1, rerun);
        Assert.Equal(2, rerun.Heat.Number);
        Win(rerun, 0);
        Assert.Equal(3, bracket.NextMatchup(rerun).Heat.Number);
    }

    [Fact]
    public void BracketByeIsSkippedAndItsDriverAdvances()
    {
        List<RaceParticpant> drivers = Drivers(3);
        RaceModel race = RaceWithType(RaceModel.RACE_TYPE_BRACKET);
        // With three seeds and SkipBye, seed 1 gets the bye. The first heat is seeds 2 against 3,
        // and seed 1 already sits on lane 0 of round 1.
        race.SkipBye = true;
        Bracket bracket = new Bracket(race, drivers);

        MatchupModel first = bracket.NextMatchup(null);

        Assert.Same(drivers[1], first.Heat.Drivers[0].Driver);
        Assert.Same(drivers[2], first.Heat.Drivers[1].Driver);
        Assert.Same(drivers[0], bracket.Rounds[1][0].Drivers[0].Driver);
    }

    // A race with the given model and heat whose other members do nothing
    public class StateRace : System.Reflection.DispatchProxy
    {
        public RaceModel Model;
        public HeatModel Heat;

        /// <summary>
        /// Interface property getters arrive under their compiled names get_Model and get_Heat.
        /// Every other member returns a default: a zeroed value for value types, and null for
        /// reference types and void.
        /// </summary>
        protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
        {
            if (method.Name == "get_Model") return Model;
            if (method.Name == "get_Heat") return Heat;
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? System.Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    /// <summary>
    /// The heat comes from the first matchup of a two-driver manager built from the same model, so
    /// a bracket on four lanes still gives a two-driver heat.
    /// </summary>
    private static IRace StateRaceFor(RaceModel model)
    {
        IRace race = System.Reflection.DispatchProxy.Create<IRace, StateRace>();
        ((StateRace)(object)race).Model = model;
        ((StateRace)(object)race).Heat = HeatManager.Create(model, Drivers(2)).NextMatchup(null).Heat;
        return race;
    }

    [Fact]
    public void BracketOnAFourLaneTrackLetsTheEmptyLanesEnterSetup()
    {
        RaceModel model = Race(4, 1);
        model.Type = RaceModel.RACE_TYPE_BRACKET;
        IRace race = StateRaceFor(model);

        Assert.Equal(2, race.Heat.Drivers.Count);
        // Record.Exception returns null when the lambda does not throw, so this checks that Enter
        // copes with the lanes that have no driver.
        Assert.Null(Record.Exception(() => new RaceCoordinator.RaceStates.NotStarted(race, null, 2).Enter()));
    }

    [Fact]
    public void StartIsNotReportedDuringTheStartDelay()
    {
        RaceModel model = Race(2, 1);
        model.StartDelay = 2.0;
        model.StartInterval = 0.5;
        RaceCoordinator.RaceStates.Starting starting = new RaceCoordinator.RaceStates.Starting(StateRaceFor(model), null, 1, RaceCoordinator.RaceStates.Starting.StartType_Sportsman);

        starting.Enter();
        // The timer reaches 1.0 s, inside the 2.0 s start delay, so the state still reports
        // "Starting".
        starting.RaceTimerCB(1.0);

        Assert.Equal("Starting", starting.GetInfo());
    }

    private static RaceModel RaceWithType(int type)
    {
        RaceModel race = Race(2, 1);
        race.Type = type;
        return race;
    }

    [Fact]
    public void StoreKeepsRowsByIdAndRefusesATakenName()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // "name" is the unique column. A null return means success, and a non-null one is the
        // refusal for a taken name, both on add and on update.
        Library.Database store = new Library.Database(path, "name");
        int first, second;

        Assert.Null(store.AddRow(new Hashtable { { "name", "A" } }, out first));
        Assert.Null(store.AddRow(new Hashtable { { "name", "B" } }, out second));
        // Row ids are handed out consecutively.
        Assert.Equal(first + 1, second);
        Assert.NotNull(store.AddRow(new Hashtable { { "name", "A" } }, out int refused));
        Assert.NotNull(store.UpdateRow(second, new Hashtable { { "name", "A" } }));
        // Version becomes 0.5. After reopening, row B keeps its name "B" and gains lanes = 2 from
        // this table.
        Assert.Null(store.Update(0.5, new Hashtable { { "name", "" }, { "lanes", 2 } }));
        Assert.Null(store.RemoveRow(first));

        // Reopening reads everything in at construction, so the file can be deleted before the
        // asserts.
        Library.Database reopened = new Library.Database(path, "name");
        File.Delete(path);
        Assert.Equal(0.5, reopened.Version);
        Assert.Single(reopened.GetRows());
        Assert.Null(reopened.GetRow(first, false));
        Hashtable row = reopened.GetRow(second, true);
        Assert.Equal("B", row["name"]);
        Assert.Equal(2, Database.RowKeyToInt(row, "lanes"));
    }
}

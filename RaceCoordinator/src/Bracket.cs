/*
 * Builds a single-elimination bracket from seeded drivers and hands out heats one at a time. The
 * constructor places each driver in a binary tree of BracketNodes by the Gray code of its seed. It
 * then turns each tree level into a round of two-slot Matchups and interleaves each round's list.
 * NextMatchup walks the current round in order and returns one MatchupModel per heat. It races or
 * skips byes, re-runs or queues undecided best-of series, and pushes winners into the next round's
 * slots through AdvanceWinner. EndMatchup copies heat results back into the round's rows; call it
 * before NextMatchup is given the same matchup, because that call can move curRound_ to the next
 * round.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace RaceCoordinator
{
    public class Bracket : ModelBase, IHeatManager
    {
        /// <summary>
        /// One driver's slot in a bracket matchup, holding the latest results copied in by
        /// EndMatchup; every setter raises a change notification so bound views refresh.
        /// </summary>
        public class MatchupData : ModelBase
        {
            public MatchupData(RaceParticpant driver)
            {
                driver_ = driver;
            }

            /// <summary>
            /// Set by AdvanceWinner when a winner moves into this slot; null means the slot is
            /// still empty or is a bye.
            /// </summary>
            public RaceParticpant Driver
            {
                get
                {

                    return driver_;
                }
                set
                {
                    driver_ = value;
                    NotifyPropertyChanged("Driver");
                }
            }

            /// <summary>
            /// Set only for the driver at the matchup's winning position, unlike IsWinner, which
            /// mirrors the last heat alone.
            /// </summary>
            public bool IsOverallWinner
            {
                get { return isOverallWinner_; }
                set
                {
                    isOverallWinner_ = value;
                    NotifyPropertyChanged("IsOverallWinner");
                }
            }

            /// <summary>
            /// Copied from MatchupModel.Wins at this driver's heat position, so it holds the series
            /// count rather than one heat's result.
            /// </summary>
            public int Wins
            {
                get { return wins_; }
                set
                {
                    wins_ = value;
                    NotifyPropertyChanged("Wins");
                }
            }

            public bool IsWinner
            {
                get { return isWinner_; }
                set
                {
                    isWinner_ = value;
                    NotifyPropertyChanged("IsWinner");
                }
            }
            public double FinishTime
            {
                get { return finishTime_; }
                set
                {
                    finishTime_ = value;
                    NotifyPropertyChanged("FinishTime");
                }
            }
            public bool IsDQ
            {
                get { return isDQ_; }
                set
                {
                    isDQ_ = value;
                    NotifyPropertyChanged("IsDQ");
                }
            }
            /// <summary>
            /// Derived from a null driver, so it is left out of JSON.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public bool IsBye
            {
                get
                {
                    return driver_ == null;
                }
            }

            public override Hashtable ToHashtable()
            {
                return null;
            }
            private RaceParticpant driver_;
            private double finishTime_;
            private Boolean isWinner_;
            private Boolean isDQ_;
            private int wins_;
            private bool isOverallWinner_;
        }

        /// <summary>
        /// A data class to store both drivers in a bracket matchup
        /// </summary>
        public class Matchup : ModelBase
        {
            /// <summary>
            /// Slot order matters: index 0 is slot A and races in lane 0, index 1 is slot B in lane
            /// 1, and NextMatchup treats a null slot B as a bye.
            /// </summary>
            public Matchup(RaceParticpant a, RaceParticpant b)
            {
                matchup_ = new List<MatchupData>();
                matchup_.Add(new MatchupData(a));
                matchup_.Add(new MatchupData(b));
            }

            public List<MatchupData> Drivers
            {
                get { return matchup_; }
            }

            public override Hashtable ToHashtable()
            {
                return null;
            }

            private List<MatchupData> matchup_;
        }

        /// <summary>
        /// Collects one list per round, from the leaves (round 1) up to the root (the final).
        /// Rounds after the first start with null drivers that AdvanceWinner fills in. The first
        /// NextMatchup call begins at round 1, matchup 0, heat 1.
        /// </summary>
        public Bracket(RaceModel raceModel, List<RaceParticpant> drivers)
        {
            raceModel_ = raceModel;
            this.drivers_ = drivers;

            CreateBracket();
            this.rounds_ = new List<List<Matchup>>();

            int i = 0;
            for (i = 1; i <= NumRounds(); i++)
            {
                this.rounds_.Add(Round(i));
            }
            // Re-order the bracket so wins are closer to the finals
            foreach (List<Matchup> matchup in rounds_)
            {
                // Interleaves the two halves: [a0 a1 a2 a3 b0 b1 b2 b3] becomes [a0 b0 a1 b1 a2 b2
                // a3 b3] as j=0,1,2 move b0, b1, b2 to indexes 1, 3, 5; b3 is already last, hence
                // half - 1. Lists of two or fewer are unchanged. AdvanceWinner's index arithmetic
                // works on this order.
                int half = matchup.Count / 2;
                for (int j = 0; j < half - 1; j++)
                {
                    Matchup tmp = matchup[half + j];
                    for (int k = half + j; k >= j * 2 + 1; k--)
                    {
                        matchup[k] = matchup[k - 1];
                    }
                    matchup[j * 2 + 1] = tmp;
                }
            }

            NotifyPropertyChanged("Rounds");

            curRound_ = 1;
            curMatchup_ = 0;
            heatNumber_ = 1;

            // Holds undecided series waiting their turn under RotateMatchups, and each issued
            // MatchupModel's 1-based position in its round.
            bestofMatchups_ = new List<MatchupModel>();
            matchupToIndex_ = new Dictionary<MatchupModel, int>();
        }

        /// <summary>
        /// Finds this matchup's rows through matchupToIndex_ (1-based, hence index - 1) in the
        /// current round. It copies each heat driver's result into the row with the same driver and
        /// flags the row at the winner's heat position as overall winner. A heat driver with no
        /// matching row updates nothing.
        /// </summary>
        public void EndMatchup(MatchupModel prevMatchup)
        {
            int winner = prevMatchup.GetWinner();
            // Update the data in the matchup
            for (int i = 0; i < prevMatchup.Heat.Drivers.Count; i++)
            {
                DriverHeatModel model = prevMatchup.Heat.Drivers[i];
                int index = matchupToIndex_[prevMatchup];
                foreach (var row in rounds_[curRound_ - 1][index - 1].Drivers)
                {
                    if (model.Driver == row.Driver)
                    {
                        row.IsWinner = model.IsWinner;
                        row.FinishTime = model.FinishTime;
                        row.IsDQ = model.IsDQ;
                        row.Wins = prevMatchup.Wins[i];
                        if (i == winner)
                        {
                            row.IsOverallWinner = true;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the next heat of an undecided series with the same drivers and lanes in fresh
        /// DriverHeatModels. It uses a new heat number and replaces model.Heat, so the previous
        /// heat's results are not carried over.
        /// </summary>
        private void ResumeMatchup(MatchupModel model)
        {
            List<DriverHeatModel> models = new List<DriverHeatModel>();
            foreach (DriverHeatModel driverHeat in model.Heat.Drivers)
            {
                DriverHeatModel tmp = new DriverHeatModel(driverHeat.Driver, driverHeat.Lane, raceModel_.TrackModel.Traps.Count);
                tmp.RaceModel = raceModel_;
                models.Add(tmp);
            }

            HeatModel heat = new HeatModel(heatNumber_);
            heatNumber_++;
            heat.Drivers = models;

            model.Heat = heat;
        }

        /// <summary>
        /// Moves the advancing driver to the next bracket. If need be, moves to
        /// next round of the bracket. If no more matchups left to be run, returns
        /// null.
        /// </summary>
        /// <returns>MatchupModel or null if no more matchups left</returns>
        public MatchupModel NextMatchup(MatchupModel prevMatchup)
        {
            // A null prevMatchup only starts the scan, as on the first call.
            if (prevMatchup != null)
            {
                // The matchup has been decided
                if (prevMatchup.GetWinner() >= 0)
                {
                    // The decided winner moves on, using the position recorded when the matchup
                    // was issued.
                    RaceParticpant winner = FindWinner(prevMatchup);
                    int index = matchupToIndex_[prevMatchup];
                    this.AdvanceWinner(index - 1, winner);
                }
                //This is a best of series
                else if (raceModel_.RotateMatchups)
                {
                    // With rotation, the series goes to the back of the queue and the rest of the
                    // round runs first.
                    bestofMatchups_.Add(prevMatchup);
                }
                else
                {
                    // Without rotation, the same series is rerun at once.
                    ResumeMatchup(prevMatchup);
                    return prevMatchup;
                }
            }

            // Each pass scans the rest of the current round from curMatchup_, then drains queued
            // series, and only then moves to the next round. curRound_ therefore never changes
            // while a series of this round is pending, which AdvanceWinner and EndMatchup rely on.
            do
            {
                List<DriverHeatModel> driverModels = new List<DriverHeatModel>();
                for (int i = curMatchup_; i < rounds_[curRound_ - 1].Count; i++)
                {
                    // Byes are looked for only in slot B. With SkipBye, the slot A driver advances
                    // without a heat and the scan goes on; otherwise it races the participant
                    // built from DriverModel.GetFakeModel() in lane 1.
                    if (raceModel_.SkipBye && rounds_[curRound_ - 1][i].Drivers[1].Driver == null)
                    {
                        // The bye matchup should be skipped, advance the driver to the next round
                        this.AdvanceWinner(i, rounds_[curRound_ - 1][i].Drivers[0].Driver);
                    }
                    else
                    {
                        DriverHeatModel tmp = new DriverHeatModel(rounds_[curRound_ - 1][i].Drivers[0].Driver, 0, raceModel_.TrackModel.Traps.Count);
                        driverModels.Add(tmp);
                        tmp.RaceModel = raceModel_;
                        if (rounds_[curRound_ - 1][i].Drivers[1].Driver == null)
                        {
                            tmp = new DriverHeatModel(new RaceParticpant(DriverModel.GetFakeModel(), null, -1), 1, raceModel_.TrackModel.Traps.Count);
                        }
                        else
                        {
                            tmp = new DriverHeatModel(rounds_[curRound_ - 1][i].Drivers[1].Driver, 1, raceModel_.TrackModel.Traps.Count);
                        }
                        driverModels.Add(tmp);
                        tmp.RaceModel = raceModel_;
                        // A new matchup takes the current heat number, and the counter then moves
                        // on.
                        HeatModel heat = new HeatModel(heatNumber_);
                        heat.Drivers = driverModels;
                        heatNumber_++;
                        // Leaving curMatchup_ just past this matchup makes the next call resume
                        // after it; the same value is the 1-based position recorded for the
                        // returned MatchupModel.
                        curMatchup_ = i + 1;

                        MatchupModel matchup = new MatchupModel(raceModel_);
                        matchupToIndex_[matchup] = curMatchup_;
                        matchup.Heat = heat;

                        return matchup;
                    }
                }

                // Reached once every new matchup of the round has been issued; queued series run
                // first in, first out until all are decided.
                if (bestofMatchups_.Count > 0)
                {
                    MatchupModel model = bestofMatchups_[0];
                    bestofMatchups_.RemoveAt(0);
                    ResumeMatchup(model);
                    return model;
                }

                // Heat numbers restart at 1 each round; once curRound_ passes NumRounds(), the
                // loop ends and null is returned.
                curRound_++;
                curMatchup_ = 0;
                heatNumber_ = 1;
            } while (curRound_ <= NumRounds());

            return null;
        }

        /// <summary>
        /// Returns the first heat driver flagged IsWinner, or null if none is.
        /// </summary>
        private RaceParticpant FindWinner(MatchupModel matchup)
        {
            foreach (DriverHeatModel model in matchup.Heat.Drivers)
            {
                if (model.IsWinner)
                {
                    return model.Driver;
                }
            }
            return null;
        }

        /// <summary>
        /// Advances the winner of the previous matchup to the next
        /// round of the bracket.
        /// </summary>
        /// <param name="matchup">Index of the matchup the driver won</param>
        /// <param name="winner">The driver who won the matchup</param>
        private void AdvanceWinner(int matchup, RaceParticpant winner)
        {
            // curRound_ is 1-based, so rounds_[curRound_] is the next round, and the final has
            // none.
            if (curRound_ >= rounds_.Count)
            {
                return;
            }
            // The winner's seed picks its slot. Shifting its Gray code right NumRounds() -
            // curRound_ - 1 times leaves the bit of the tree level this match feeds into.
            int grayCode = GrayCode(winner.Seed - 1);

            for (int i = 0; i < NumRounds() - curRound_ - 1; i++)
            {
                grayCode = grayCode >> 1;
            }

            // With eight drivers, round 1 is [1v8, 2v7, 4v5, 3v6]. Seed 4 winning index 2 has Gray
            // code 2, shifted to 1: it goes to matchup (2/2)/2*2 = 0, slot B. Seed 2 winning index
            // 1 has Gray code 1, shifted to 0: the index is odd, so it goes to 1/2 - 0 + 1 = 1,
            // slot A.
            int nextMatchup = (matchup / 2) / 2 * 2;
            if ((matchup % 2) != 0)
            {
                int offset = grayCode % 2;
                nextMatchup = matchup / 2 - offset + 1;
            }

            if (grayCode % 2 == 0)
            {
                rounds_[curRound_][nextMatchup].Drivers[0].Driver = winner;
            }
            else
            {
                rounds_[curRound_][nextMatchup].Drivers[1].Driver = winner;
            }
        }

        /// <summary>
        /// Each step down uses the low Gray code bit to choose left (0) or right (1), creating
        /// nodes as needed; at the leaf the next bit picks driverA_ (0) or driverB_ (1). The root
        /// split thus uses bit 0 and the slot uses bit NumRounds() - 1.
        /// </summary>
        private void AddTeamHelper(BracketNode node, int level, RaceParticpant driver, int grayCode)
        {
            if (level == 0)
            {
                if (grayCode % 2 == 0)
                {
                    node.driverA_ = driver;
                }
                else
                {
                    node.driverB_ = driver;
                }
                return;
            }
            if (grayCode % 2 == 0)
            {
                if (node.left_ == null)
                {
                    node.left_ = new BracketNode();
                }
                AddTeamHelper(node.left_, level - 1, driver, grayCode >> 1);
            }
            else
            {
                if (node.right_ == null)
                {
                    node.right_ = new BracketNode();
                }
                AddTeamHelper(node.right_, level - 1, driver, grayCode >> 1);
            }
        }

        /// <summary>
        /// Only leaves receive drivers from AddTeamHelper, unless there is a single round and the
        /// root is the leaf.
        /// </summary>
        public class BracketNode
        {
            public BracketNode() { left_ = null; right_ = null; driverA_ = null; driverB_ = null; }
            public BracketNode left_;
            public BracketNode right_;
            public RaceParticpant driverA_;
            public RaceParticpant driverB_;
        }

        /// <summary>
        /// Populates the bracket based on the seeds. Each driver is added into the bracket
        /// based on their seed binary and their gray code.
        /// Example with gray code shown:
        ///            |
        ///       -----7--------
        ///      |              |
        ///   ----5----       ---4---
        ///  |         |     |       |
        ///  3         1     2       X
        /// Seed 1 : 0th gray code, 0th and 1st bit, so going left path
        /// Seed 2 : 1st gray code, 1st and 0th bit, so going right path
        /// Seed 3 : 2nd gray code, 2nd and 1st bit, so going left path
        /// </summary>
        private void CreateBracket()
        {
            // With four drivers and two rounds, seeds 1-4 have Gray codes 0, 1, 3, 2. Bit 0 sends
            // seeds 1 and 4 left and seeds 2 and 3 right. Bit 1 puts 1 and 2 in driverA_ and 3 and
            // 4 in driverB_, giving 1 vs 4 and 2 vs 3.
            root_ = new BracketNode();
            for (int i = 0; i < drivers_.Count; i++)
            {
                this.AddTeamHelper(root_, this.NumRounds() - 1, drivers_[i], GrayCode(drivers_[i].Seed - 1));
            }
        }

        /// <summary>
        /// Reflected binary Gray code, where consecutive inputs differ in one bit: 2 gives 3, 3
        /// gives 2.
        /// </summary>
        private int GrayCode(int value)
        {
            return value ^ (value >> 1);
        }

        /// <summary>
        /// Counts up from the driver count until EXP_MAP has the key, the smallest power of two at
        /// or above it. For example, 5 drivers reach 8, giving 3 rounds, and 0 to 2 drivers give 1.
        /// Counts above 1024 are capped at 10 rounds. The value is recomputed on every call.
        /// </summary>
        private int NumRounds()
        {
            int cnt = drivers_.Count;
            if (cnt > 1024)
            {
                return Bracket.EXP_MAP[1024];
            }
            while (true)
            {
                if (EXP_MAP.ContainsKey(cnt))
                {
                    return EXP_MAP[cnt];
                }
                cnt++;
            }
        }

        public List<List<Matchup>> Rounds { get { return this.rounds_; } }

        /// <summary>
        /// Collects the nodes exactly reverseLevel steps below node, left to right, as matchups;
        /// missing subtrees add nothing. Internal nodes still have null drivers, so later rounds
        /// start empty.
        /// </summary>
        private void RoundHelper(List<Matchup> matchups, BracketNode node, int reverseLevel)
        {
            if (node != null)
            {
                if (reverseLevel == 0)
                {
                    matchups.Add(new Matchup(node.driverA_, node.driverB_));
                    return;
                }

                RoundHelper(matchups, node.left_, reverseLevel - 1);
                RoundHelper(matchups, node.right_, reverseLevel - 1);
            }
        }

        /// <summary>
        /// Level 1 maps to the leaves (reverseLevel NumRounds() - 1) and level NumRounds() to the
        /// root, which is the final.
        /// </summary>
        private List<Matchup> Round(int level)
        {
            List<Matchup> matchups = new List<Matchup>();
            RoundHelper(matchups, root_, NumRounds() - level);
            return matchups;
        }

        public override Hashtable ToHashtable()
        {
            return null;
        }

        /// <summary>
        /// Maps each bracket size to its round count, its log base 2.
        /// </summary>
        private static Dictionary<int, int> EXP_MAP = new Dictionary<int, int>() {
            { 2, 1 },
            { 4, 2 },
            { 8, 3 },
            { 16, 4 },
            { 32, 5 },
            { 64, 6 },
            { 128, 7 },
            { 256, 8 },
            { 512, 9 }, 
            { 1024, 10 } };

        private RaceModel raceModel_;
        private List<RaceParticpant> drivers_;
        private BracketNode root_;
        /// <summary>
        /// The 1-based round being run; its list is rounds_[curRound_ - 1].
        /// </summary>
        private int curRound_;
        private List<List<Matchup>> rounds_;
        /// <summary>
        /// Index in the current round where the next scan starts.
        /// </summary>
        private int curMatchup_;
        /// <summary>
        /// Number for the next new heat; restarts at 1 each round.
        /// </summary>
        private int heatNumber_;
        private List<MatchupModel> bestofMatchups_;
        private Dictionary<MatchupModel, int> matchupToIndex_;
    }
}

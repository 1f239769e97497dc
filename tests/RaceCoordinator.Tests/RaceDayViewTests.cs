/*
 * Loads every race-day XAML view that RaceConfig names, across all 32 combinations of Deslot,
 * Fuel, TireWear, images and heat sorting. Each view's x:Name values are checked against the
 * string literals and observer names found in RaceDayManager's source. A view must carry the
 * standing and leader elements for lanes 1 to 8, and an option's elements only when that option is
 * on. The sorted and unsorted views must match name for name, apart from the row key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    // The race-day views that ship, one for each option combination RaceConfig names a file for
    public class RaceDayViewTests
    {
        [Fact]
        public void EveryOptionCombinationHasAViewWithTheElementsRaceDayManagerFills()
        {
            // Walks up from the test output folder until one holds a RaceCoordinator folder, which
            // gives the path to the source tree.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "RaceCoordinator")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            dir = Path.Combine(dir, "RaceCoordinator");
            string manager = File.ReadAllText(Path.Combine(dir, "src", "RaceDayManager.cs"));
            // A view's names start with a literal RaceDayManager looks up; the options fill these per-lane/standing observers
            HashSet<string> literals = new HashSet<string>(Regex.Matches(manager, "\"(\\w+)\"").Select(m => m.Groups[1].Value));
            List<string> observed = Regex.Matches(manager, "SetupLanePosition(?:Label|Image)Observer\\(\"(\\w+)\"").Select(m => m.Groups[1].Value).ToList();
            // Option o is bit 1 << o of the combination; the last pattern matches observer names
            // that start with Avatar or CarImage.
            string[] options = { "Deslot", "Fuel", "TireWear", "Avatar|CarImage" };
            string[] everyView = ("OnDeckName OnDeckNickname OnDeckId OnDeckImage TeamName_TeamLeader TeamScore_TeamLeader Name_GroupLeader " +
                "Nickname_GroupLeader Standing_GroupLeader Name_SeasonRaceLeader Nickname_SeasonRaceLeader Standing_SeasonRaceLeader " +
                "Name_SeasonLeader Nickname_SeasonLeader Standing_SeasonLeader").Split(' ');
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";

            RaceConfig config = new RaceConfig(null, "");
            List<string>[] views = new List<string>[32];
            for (int bits = 0; bits < 32; bits++)
            {
                // Bit 8 turns images on and also selects the Avatar|CarImage option, so those
                // observers are expected only when images are shown; a set bit 16 means unsorted
                // heats.
                config.XamlShowImages = (bits & 8) != 0;
                config.XamlSortHeats = (bits & 16) == 0;
                string file = config.GetRaceDayXamlFile("RaceDay_", 8, (bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0);
                XDocument view = XDocument.Load(Path.Combine(dir, "data", "xaml", file));
                Assert.Equal("http://schemas.microsoft.com/winfx/2006/xaml/presentation", view.Root.Name.NamespaceName);
                List<string> names = view.Descendants().Select(e => (string)e.Attribute(x + "Name")).Where(n => n != null).ToList();
                Assert.Equal(names.Count, names.Distinct().Count());
                // Only the part before the first underscore is checked; for example,
                // BlackFlagImage_Position_3 needs the literal BlackFlagImage.
                Assert.All(names, n => Assert.Contains(n.Split('_')[0], literals));
                Assert.Contains("SeasonRaces", names);
                views[bits] = names;
                string row = (bits & 16) != 0 ? "_Lane_" : "_Position_";
                for (int n = 1; n <= 8; n++)
                {
                    Assert.All(everyView, b => Assert.Contains(b + "_" + n, names));
                    // The performance and drift-lap elements are expected only when images are on.
                    Assert.All(("BlackFlagImage BlackFlagTolerance BlackFlagPenalty BlackFlagIndicatorImage" + ((bits & 8) != 0 ? " SelfPerformance HeatPerformance TrackPerformance DriftLap" : "")).Split(' '), b => Assert.Contains(b + row + n, names));
                    for (int o = 0; o < options.Length; o++)
                    {
                        foreach (string b in observed.Where(b => Regex.IsMatch(b, "^(" + options[o] + ")")))
                        {
                            // For example, bits = 2 turns on Fuel alone, so each Fuel observer
                            // must appear in both its row form and its race-leader form, and no
                            // Deslot observer may appear.
                            Assert.Equal((bits >> o & 1) == 1, names.Contains(b + row + n));
                            Assert.Equal((bits >> o & 1) == 1, names.Contains(b + "_RaceLeader_" + n));
                        }
                    }
                }
            }
            // Unsorted heats keep the rows by lane; sorted ones show them by heat position, the lane's own controls beside Id_Lane_N
            for (int bits = 0; bits < 16; bits++)
            {
                Assert.DoesNotContain(views[bits + 16], n => n.Contains("_Position_"));
                // Renaming the unsorted view's _Lane_ names to _Position_ and adding Id_Lane_1 to
                // Id_Lane_8 must give exactly the sorted view's names.
                Assert.Equal(views[bits + 16].Select(n => n.Replace("_Lane_", "_Position_")).Concat(Enumerable.Range(1, 8).Select(n => "Id_Lane_" + n)).OrderBy(n => n),
                    views[bits].OrderBy(n => n));
            }
        }
    }
}

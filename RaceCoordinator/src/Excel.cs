/*
 * Fills an Excel template with race results and saves it as a new workbook using EPPlus.
 * ExportSingleRaceStats opens the template and output packages and hands them to CopyTemplate.
 * CopyTemplate ranks the drivers once, then copies each template sheet through CopySheetTemplate:
 * once per heat for a sheet named "#Heat", once per season race for "#SeasonRaces", and once
 * otherwise. CopySheetTemplate walks every template cell and sends string cells to
 * GetTemplateCells, which splits tags into pieces, looks each one up in the static mapping tables
 * and builds a grid of CellData through the Get...Cells helpers and AddCell/AddCells. Chart tags
 * fill a shared list of ChartInstance and a dictionary of ChartData, and CreateChart pairs them
 * only after every sheet is written.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RaceCoordinator
{
    /// <summary>
    /// Every field and method of Excel itself is static. Per-export state, such as the chart list,
    /// the chart data dictionary and the final standings, is created in CopyTemplate and passed
    /// down as parameters, so two exports share only the read-only tables.
    /// </summary>
    public class Excel
    {
        /// <summary>
        /// A chart requested by a "Graph..." tag. It is queued while sheets are written and drawn
        /// later by CreateChart, but only if chart data exists under the same type_ key.
        /// </summary>
        private class ChartInstance
        {
            /// <summary>
            /// Sheet the chart is drawn on, which is the sheet that held the Graph tag.
            /// </summary>
            public ExcelWorksheet dstSheet_;
            /// <summary>
            /// Zero-based drawing coordinates: the tag's destination row and column minus one, in
            /// the form SetPosition expects.
            /// </summary>
            public int row_;
            public int column_;
            /// <summary>
            /// Heat index for heat charts and 0 for the overall chart. It selects which block of
            /// rows CreateChart reads from the data sheet, and it is appended to the chart's
            /// drawing name so each heat's chart gets a distinct name.
            /// </summary>
            public int context_;
            /// <summary>
            /// The Graph tag text, for example "GraphHeatLapTimesData". The data builders store
            /// their ChartData under "Graph" plus the data tag name, so this value is the key
            /// CopyTemplate uses to pair a chart with its data.
            /// </summary>
            public String type_;
            public String title_;
            /// <summary>
            /// One header per series, taken from the heat's lanes for heat charts or from the
            /// configured drivers for the overall chart. CreateChart indexes it by series number,
            /// so it must have at least numSeries_ entries.
            /// </summary>
            public List<String> seriesLabels_;
        }

        /// <summary>
        /// Location of the rows behind a chart. Each Get...LapTimesCells or LeadChangesCells helper
        /// builds one of these, at most once per export.
        /// </summary>
        private class ChartData
        {
            /// <summary>
            /// Sheet that received the data block. It can differ from the sheet the chart is drawn
            /// on.
            /// </summary>
            public ExcelWorksheet dataSheet_;
            /// <summary>
            /// Destination row of the data tag, which is the first row of the block. CreateChart
            /// reads counts and series from column 1 of this row onward, so the data tag must land
            /// in column A for the ranges to point at the written cells.
            /// </summary>
            public int startRow_;
            /// <summary>
            /// Series per block: the lane count of the first heat for heat data, or the configured
            /// driver count for overall data.
            /// </summary>
            public int numSeries_;
        }

        /// <summary>
        /// One value to write into the new sheet, with optional font and fill colours. Color.Empty
        /// in either colour means that colour is not applied and the template's style stays.
        /// </summary>
        private class CellData
        {
            /// <summary>
            /// Boxed int, double, bool or string, or null. A null value clears the destination
            /// cell.
            /// </summary>
            public Object cellValue_;
            public System.Drawing.Color fontColor_;
            public System.Drawing.Color backroundColor_;

            public CellData(Object value)
            {
                cellValue_ = value;
                fontColor_ = Color.Empty;
                backroundColor_ = Color.Empty;
            }

            /// <summary>
            /// Coloured cell, used for lane-based output so each lane keeps its track colours.
            /// </summary>
            public CellData(Object value, Color fontColor, Color backgroundColor)
            {
                cellValue_ = value;
                fontColor_ = fontColor;
                backroundColor_ = backgroundColor;
            }
        }

        /// <summary>
        /// Rewrites a raw value before it is written. The race is passed so a decorator can compare
        /// values against the race being exported.
        /// </summary>
        private interface ValueDecorator
        {
            Object Decorate(Race race, Object value);
        }

        /// <summary>
        /// Turns a zero-based position into a one-based one, so 0 shows as 1. The value must be a
        /// boxed int; anything else makes the unboxing throw.
        /// </summary>
        private class PositionDecorator : ValueDecorator
        {
            public Object Decorate(Race race, Object value)
            {
                int pos = (int)value;
                pos++;
                return pos;
            }
        }

        /// <summary>
        /// Shows "--" for a double at or below zero, such as a timing value that was never
        /// recorded. Any other value is returned unchanged.
        /// </summary>
        private class DashDecorator : ValueDecorator
        {
            public Object Decorate(Race race, Object value)
            {
                // Unboxing throws for anything that is not a boxed double, including null and
                // boxed ints. Those values are logged in the catch and returned as they came, so
                // ints and strings pass through this decorator.
                try
                {
                    double val = (double)value;
                    if (val <= 0.0)
                    {
                        return "--";
                    }
                }
                catch (Exception)
                {
                    Logger.GetInstance().LogMsg(5, "XLS", "Exception caught");
                }
                return value;
            }
        }

        /// <summary>
        /// Replaces a record date with "***NEW***" when it equals the date of the race being
        /// exported, so records set in this race stand out.
        /// </summary>
        private class NewRecordDecorator : ValueDecorator
        {
            public Object Decorate(Race race, Object value)
            {
                String date = (String)value;
                // A null value or a null race date leaves the text unchanged. Otherwise only an
                // exact string match, where CompareTo returns 0, triggers the marker.
                if (value != null && race.RaceDate != null && race.RaceDate.CompareTo(date) == 0)
                {
                    date = "***NEW***";
                }
                return date;
            }
        }

        /// <summary>
        /// Fixed column width requested by a "*Width_n" tag. These widths are applied after
        /// autofit, so they override it.
        /// </summary>
        private class WidthData
        {
            /// <summary>
            /// Template column number of the tag. The same index is set on the new sheet, without
            /// the horizontal shift that expanded cells get.
            /// </summary>
            public int column_;
            public int width_;

            public WidthData(int column, int width)
            {
                column_ = column;
                width_ = width;
            }

        }

        static readonly Dictionary<string, ValueDecorator> SeasonModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
        };

        static readonly Dictionary<String, String> SeasonMappings_ = new Dictionary<string, string>()
        {
            {"Season", "PenaltyTime" },
            {"PenaltyLaps", "PenaltyLaps" },
            {"AdjustedTimes", "TimeAdjustment" },
            {"AdjustedLaps", "LapAdjustment" },
        };

        /// <summary>
        /// Empty, so accumulated values get no decorator, but GetTemplateCells still looks tags up
        /// here.
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> DHDAccumulationModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
        };

        /// <summary>
        /// Tag pieces whose heat-driver property GetDHDAccumulatedValueCells sums over every heat
        /// per driver and lists in standings order. Keys are tag pieces and values are property
        /// names read by reflection.
        /// </summary>
        static readonly Dictionary<String, String> DHDAccumulationMappings_ = new Dictionary<string, string>()
        {
            {"PenaltyTimes", "PenaltyTime" },
            {"PenaltyLaps", "PenaltyLaps" },
            {"AdjustedTimes", "TimeAdjustment" },
            {"AdjustedLaps", "LapAdjustment" },
        };

        /// <summary>
        /// Tags that read a DriverModel property per heat lane through GetDriverModelHeatCells,
        /// with no segment padding, so each value stands alone.
        /// </summary>
        static readonly Dictionary<String, String> DriverModelHeatMappings_ = new Dictionary<string, string>()
        {
            {"HeatName", "Name" },
            {"HeatNickname", "Nickname" },
        };

        /// <summary>
        /// Same properties as the heat table, but padded to maxSegments+1 cells so they line up
        /// with the segment lap time layout.
        /// </summary>
        static readonly Dictionary<String, String> DriverModelHeatSegmentMappings_ = new Dictionary<string, string>()
        {
            {"HeatSegmentName", "Name" },
            {"HeatSegmentNickname", "Nickname" },
        };

        /// <summary>
        /// Decorators for the per-heat driver data tags. Timing values show "--" when not positive,
        /// and HeatPosition becomes one-based.
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> DHDModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
            {"HeatReactionTime", new DashDecorator() },
            {"HeatAverageLap", new DashDecorator() },
            {"HeatMedianLap", new DashDecorator() },
            {"HeatTotalLapTime", new DashDecorator() },
            {"HeatBestLap", new DashDecorator() },
            {"HeatWorstLap", new DashDecorator() },
            {"HeatGapLeader", new DashDecorator() },
            {"HeatGapPosition", new DashDecorator() },
            {"HeatPosition", new PositionDecorator() },
        };

        /// <summary>
        /// Per-heat driver data read by reflection from each RaceDriverModel in
        /// GetDriverHeatDataHeatCells. On whole-race sheets, numeric values are summed per driver
        /// and lane.
        /// </summary>
        static readonly Dictionary<String, String> DHDMappings_ = new Dictionary<string, string>()
        {
            {"HeatReactionTime", "ReactionTime" },
            {"HeatLaps", "NumLaps" },
            {"HeatBestLap", "BestHeatLapTime" },
            {"HeatWorstLap", "WorstHeatLapTime" },
            {"HeatAverageLap", "AvgLapTime" },
            {"HeatMedianLap", "MedianLapTime" },
            {"HeatTotalLapTime", "TotalLapTime" },
            {"HeatGapLeader", "GapLeader" },
            {"HeatGapPosition", "GapPosition" },
            {"HeatLed", "LapsLed" },
            {"HeatPenaltyLaps", "PenaltyLaps" },
            {"HeatPenaltyLapTime", "PenaltyTime" },
            {"HeatAdjustedLap", "LapAdjustment" },
            {"HeatScore", "FinalValue" },
            {"HeatPosition", "FinalPosition" },
        };

        /// <summary>
        /// Same decorators as the heat table, keyed by the segment tag names.
        /// </summary>
        static readonly Dictionary<String, ValueDecorator> DHDSegmentModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
            {"HeatSegmentReactionTime", new DashDecorator() },
            {"HeatSegmentAverageLap", new DashDecorator() },
            {"HeatSegmentMedianLap", new DashDecorator() },
            {"HeatSegmentTotalLapTime", new DashDecorator() },
            {"HeatSegmentBestLap", new DashDecorator() },
            {"HeatSegmentWorstLap", new DashDecorator() },
            {"HeatSegmentGapLeader", new DashDecorator() },
            {"HeatSegmentGapPosition", new DashDecorator() },
            {"HeatSegmentPosition", new PositionDecorator() },
        };

        /// <summary>
        /// Same properties as DHDMappings_, but each value is surrounded by blanks filling
        /// maxSegments+1 cells so it sits in the segment layout.
        /// </summary>
        static readonly Dictionary<String, String> DHDSegmentMappings_ = new Dictionary<string, string>()
        {
            {"HeatSegmentReactionTime", "ReactionTime" },
            {"HeatSegmentLaps", "NumLaps" },
            {"HeatSegmentBestLap", "BestHeatLapTime" },
            {"HeatSegmentWorstLap", "WorstHeatLapTime" },
            {"HeatSegmentAverageLap", "AvgLapTime" },
            {"HeatSegmentMedianLap", "MedianLapTime" },
            {"HeatSegmentTotalLapTime", "TotalLapTime" },
            {"HeatSegmentGapLeader", "GapLeader" },
            {"HeatSegmentGapPosition", "GapPosition" },
            {"HeatSegmentLed", "LapsLed" },
            {"HeatSegmentPenaltyLaps", "PenaltyLaps" },
            {"HeatSegmentPenaltyLapTime", "PenaltyTime" },
            {"HeatSegmentAdjustedLap", "LapAdjustment" },
            {"HeatSegmentScore", "FinalValue" },
            {"HeatSegmentPosition", "FinalPosition" },
        };

        /// <summary>
        /// Empty, so DriverModel values are written undecorated.
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> DriverModelModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
        };

        /// <summary>
        /// Tags read from each standings participant's Driver object, in standings order.
        /// </summary>
        static readonly Dictionary<String, String> DriverModelMappings_ = new Dictionary<string, string>()
        {
            {"Name", "Name" },
            {"Nickname", "Nickname" },
        };

        /// <summary>
        /// Timing columns show "--" when not positive. Seed, Led and the lap counts have no
        /// decorator.
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> RaceParticipantModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
            {"AvgLaps", new DashDecorator() },
            {"MedianLaps", new DashDecorator() },
            {"TotalTime", new DashDecorator() },
            {"FastestLaps", new DashDecorator() },
            {"GapLeader", new DashDecorator() },
            {"GapPosition", new DashDecorator() },
        };

        /// <summary>
        /// Tags read from each RaceParticpant in standings order. Keys are tag pieces and values
        /// are the property names passed to reflection.
        /// </summary>
        static readonly Dictionary<String, String> RaceParticipantMappings_ = new Dictionary<string, string>()
        {
            {"AvgLaps", "AvgLapTime" },
            {"MedianLaps", "MedianLapTime" },
            {"FastestLaps", "BestLapTime" },
            {"WorstLaps", "WorstLapTime" },
            {"TotalLaps", "NumLaps" },
            {"TotalTime", "TotalLapTime" },
            {"GapLeader", "GapLeader" },
            {"GapPosition", "GapPosition" },
            {"Led", "LapsLed" },
            {"Seed", "Seed" },
        };

        /// <summary>
        /// Record dates are compared with this race's date and shown as "***NEW***" on a match.
        /// Record times at or below zero show "--".
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> RecordLaneLapModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
            {"RecordDate", new NewRecordDecorator() },
            {"RecordLapTime", new DashDecorator() },
            {"HeatRecordLapTime", new DashDecorator() },
            {"HeatRecordDate", new NewRecordDecorator() },
        };

        /// <summary>
        /// Per-lane record holders from race.RecordLaneLaps, which is indexed by lane.
        /// </summary>
        static readonly Dictionary<String, String> RecordLaneLapMappings_ = new Dictionary<string, string>()
        {
            {"RecordLaneName", "Name" },
            {"RecordLaneNickname", "Nickname" },
            {"RecordLapTime", "Value" },
            {"RecordDate", "Date" },
        };

        /// <summary>
        /// Per-lane best lap times at or below zero show "--".
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> BestLaneLapModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
            {"BestLaneLapTime", new DashDecorator() },
        };

        /// <summary>
        /// Per-lane best lap holders from race.BestLaneLaps, which is indexed by lane.
        /// </summary>
        static readonly Dictionary<String, String> BestLaneLapMappings_ = new Dictionary<string, string>()
        {
            {"BestLaneName", "Name" },
            {"BestLaneNickname", "Nickname" },
            {"BestLaneLapTime", "Value" },
        };

        /// <summary>
        /// Decorators for the single race-wide record lap holder.
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> RecordLapTimeModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
            {"RecordLap", new DashDecorator() },
            {"RecordLapDate", new NewRecordDecorator() },
        };

        /// <summary>
        /// Properties of race.RecordLap, written as one cell each.
        /// </summary>
        static readonly Dictionary<String, String> RecordLapTimeMappings_ = new Dictionary<string, string>()
        {
            {"RecordLapName", "Name" },
            {"RecordLapNickname", "Nickname" },
            {"RecordLap", "Value" },
            {"RecordLapDate", "Date" },
        };

        /// <summary>
        /// A record score date matching this race is marked as new.
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> RecordScoreModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
            {"RecordScoreDate", new NewRecordDecorator() },
        };

        /// <summary>
        /// Properties of race.RecordScore, written as one cell each.
        /// </summary>
        static readonly Dictionary<String, String> RecordScoreMappings_ = new Dictionary<string, string>()
        {
            {"RecordScoreName", "Name" },
            {"RecordScoreNickname", "Nickname" },
            {"RecordScore", "Value" },
            {"RecordScoreDate", "Date" },
        };

        /// <summary>
        /// A best lap at or below zero shows "--".
        /// </summary>
        static readonly Dictionary<string, ValueDecorator> BestLapTimeModifyiers_ = new Dictionary<string, ValueDecorator>()
        {
            {"BestLap", new DashDecorator() },
        };

        /// <summary>
        /// Properties of race.BestLap, written as one cell each.
        /// </summary>
        static readonly Dictionary<String, String> BestLapTimeMappings_ = new Dictionary<string, string>()
        {
            {"BestLapName", "Name" },
            {"BestLapNickname", "Nickname" },
            {"BestLap", "Value" },
        };

        /// <summary>
        /// Properties of each standings participant's Car. A participant without a car shows "--".
        /// </summary>
        static readonly Dictionary<String, String> CarMappings_ = new Dictionary<string, string>()
        {
            {"CarName", "Name" },
            {"CarNumber", "Number" },
            {"CarType", "Type" },
        };

        /// <summary>
        /// Fallback lane background colours for lanes the track does not define. The entry is
        /// picked by lane index modulo the list size, so zero-based lane 8 reuses "Tomato". Entries
        /// are HTML colour names parsed by ColorTranslator.FromHtml.
        /// </summary>
        static readonly List<String> DefaultLaneColors = new List<String>()
        {
            "Tomato", // red
            "White", // white
            "DodgerBlue", // blue
            "Yellow", // yellow
            "MediumOrchid", // purple
            "Black", // black
            "Orange", // orange
            "LawnGreen", // green
        };

        /// <summary>
        /// Font colours matched entry by entry to DefaultLaneColors: white text only on the black
        /// lane and black text everywhere else. Both lists must keep the same length and order.
        /// </summary>
        static readonly List<String> DefaultLaneFontColors = new List<String>()
        {
            "Black", // red
            "Black", // white
            "Black", // blue
            "Black", // yellow
            "Black", // purple
            "White", // black
            "Black", // orange
            "Black", // green
        };

        /// <summary>
        /// Adds a list of cells to the grid, whose outer list is sheet rows and whose inner lists
        /// are columns. columnsFirst without flat makes the list a new row. columnsFirst with flat
        /// appends it to the first row, so repeated calls build one long row. flat alone gives each
        /// cell its own row, a single column. Neither flag appends item i to row i, so each call
        /// adds one column.
        /// </summary>
        private static void AddCells(List<List<CellData>> cells, bool columnsFirst, bool flat, List<CellData> newCells)
        {
            if (columnsFirst)
            {
                if (flat)
                {
                    // The first flat list becomes row 0 itself; later lists extend it.
                    if (cells.Count == 0)
                    {
                        cells.Add(newCells);
                    }
                    else
                    {
                        foreach (CellData cell in newCells)
                        {
                            cells[0].Add(cell);
                        }
                    }
                }
                else
                {
                    cells.Add(newCells);
                }
            }
            else if (flat)
            {
                foreach (CellData cell in newCells)
                {
                    cells.Add(new List<CellData>());
                    cells[cells.Count - 1].Add(cell);
                }
            }
            else
            {
                // Row i is padded with nulls up to the length row i-1 had before this call, so
                // every new value lands in the same column. Example: with rows of lengths 2, 2 and
                // 1 and a three-cell list, rows 0 and 1 grow to 3, and row 2 gets one null and
                // then its value, also ending at 3.
                int largest = 0;
                for (int i = 0; i < newCells.Count; ++i)
                {
                    // A list longer than any earlier one creates the missing rows here, padded to
                    // the previous row's length.
                    if (cells.Count <= i)
                    {
                        cells.Add(new List<CellData>());

                        while (cells[i].Count < largest)
                        {
                            cells[i].Add(null);
                        }
                    }

                    // Push back if we need to
                    while (cells[i].Count < largest)
                    {
                        cells[i].Add(null);
                    }

                    largest = cells[i].Count;
                    while (cells[i].Count < largest)
                    {
                        cells[i].Add(null);
                    }

                    cells[i].Add(newCells[i]);
                }
            }
        }

        /// <summary>
        /// Adds one cell. columnsFirst appends it to the first row, making a horizontal run;
        /// otherwise it opens a new row, making a vertical run. flat has no effect here.
        /// </summary>
        private static void AddCell(List<List<CellData>> cells, bool columnsFirst, bool flat, CellData newCell)
        {
            if (columnsFirst)
            {
                if (cells.Count == 0)
                {
                    cells.Add(new List<CellData>());
                }
                cells[0].Add(newCell);
            }
            else
            {
                cells.Add(new List<CellData>());
                cells[cells.Count - 1].Add(newCell);
            }
        }

        /// <summary>
        /// Only boxed doubles count. Floats and decimals return false, so they are neither rounded
        /// nor summed as decimals.
        /// </summary>
        private static bool IsDecimal(CellData value)
        {
            if (value.cellValue_ is double)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ints and doubles are the only types the accumulation code adds together. Any other type,
        /// a long for instance, is treated as non-numeric and replaced by the newer value instead.
        /// </summary>
        private static bool IsNumeric(CellData value)
        {
            if (value.cellValue_ is Int32 || value.cellValue_ is Double)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rounds a double in place to three decimal places, so 12.34567 becomes 12.346; Math.Round
        /// rounds exact halves to even. Null and non-double cells are returned unchanged, so
        /// callers can pass empty slots straight through.
        /// </summary>
        private static CellData GetCell(CellData value)
        {
            if (value != null && IsDecimal(value))
            {
                value.cellValue_ = Math.Round((double)value.cellValue_, 3);
            }

            return value;
        }

        /// <summary>
        /// Writes per-lap lists, where the table maps a driver id to one list per lane and some
        /// slots may be null. For a single heat, it walks that heat's lanes and splits each lane's
        /// list into maxSegments+1 interleaved groups. For the whole race, where heatIdx is below
        /// zero, it walks drivers in standings order and emits every lane's cells one by one. Each
        /// cell is decorated and rounded as it is emitted.
        /// </summary>
        private static void GetListHeatCells(List<List<CellData>> cells, bool columnsFirst, bool flat, Race race, int heatIdx, List<RaceParticpant> finalStandings, Dictionary<long, List<List<CellData>>> nameTable, ValueDecorator decorator, int maxSegments)
        {
            // Figure out our heat range
            if (heatIdx >= 0)
            {
                HeatModel model = race.Config.Heats[heatIdx];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    RaceDriverModel heatDriver = model.Drivers[lane];
                    List<List<CellData>> namedList;
                    // Lanes whose driver id is not in the table produce nothing.
                    if (nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                    {
                        List<CellData> heatCells = new List<CellData>();
                        // A lane with no laps still emits maxSegments+1 null cells, one per group,
                        // so later lanes keep their group positions.
                        if (namedList[lane].Count == 0)
                        {
                            for (int seg = 0; seg <= maxSegments; ++seg)
                            {
                                heatCells.Add(null);
                            }
                        }
                        else
                        {
                            for (int seg = 0; seg < namedList[lane].Count; ++seg)
                            {
                                CellData cell = namedList[lane][seg];
                                
                                if (decorator != null)
                                {
                                    cell.cellValue_ = decorator.Decorate(race, cell.cellValue_);
                                }
                                cell = GetCell(cell);
                                heatCells.Add(cell);
                            }
                        }
                        // Builders store cells lap by lap as segment values followed by the lap
                        // value, so cell i belongs to group i mod (maxSegments+1). Example:
                        // maxSegments 2 with two laps gives [s1,s2,lap,s1,s2,lap]; group 0 takes
                        // indices 0 and 3, group 1 takes 1 and 4, and group 2 takes 2 and 5. Each
                        // group becomes one row or one column through AddCells.
                        for (int seg = 0; seg <= maxSegments; ++seg)
                        {
                            List<CellData> singleSegment = new List<CellData>();
                            for (int i = 0; i < heatCells.Count; ++i)
                            {
                                if (i % (maxSegments + 1) == seg)
                                {
                                    singleSegment.Add(heatCells[i]);
                                }
                            }
                            AddCells(cells, columnsFirst, flat, singleSegment);
                        }
                    }
                }
            }
            else
            {
                // Lists were filled heat by heat under each lane, so a driver's cells come out
                // grouped by lane first and by heat within each lane.
                foreach (RaceParticpant driver in finalStandings)
                {
                    List<List<CellData>> namedList;
                    if (nameTable.TryGetValue(driver.Driver.DriverId, out namedList))
                    {
                        foreach (List<CellData> dataList in namedList)
                        {
                            // A null slot is a lane this driver never used.
                            if (dataList != null)
                            {
                                for (int i = 0; i < dataList.Count; ++i)
                                {
                                    CellData cell = dataList[i];
                                    if (decorator != null)
                                    {
                                        cell.cellValue_ = decorator.Decorate(race, cell.cellValue_);
                                    }
                                    cell = GetCell(cell);
                                    AddCell(cells, columnsFirst, flat, cell);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one value per driver and lane, wrapped in blank cells so it fills the span of one
        /// lap in the segment layout. It puts maxSegments/2 blanks before the value and
        /// maxSegments-maxSegments/2 after, maxSegments+1 cells in all. With maxSegments 3, that is
        /// one blank, the value, then two blanks; with 0, just the value. Single-heat mode walks
        /// that heat's lanes. Whole-race mode walks standings and emits each lane the driver raced.
        /// </summary>
        private static void GetHeatCells(List<List<CellData>> cells, bool columnsFirst, bool flat, TrackModel track, Race race, int heatIdx, List<RaceParticpant> finalStandings, Dictionary<long, List<CellData>> nameTable, ValueDecorator decorator, int maxSegments)
        {
            // Figure out our heat range
            if (heatIdx >= 0)
            {
                HeatModel model = race.Config.Heats[heatIdx];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    RaceDriverModel heatDriver = model.Drivers[lane];

                    List<CellData> namedList;
                    if (nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                    {
                        CellData cell;
                        // Put the blanks in the first two segments
                        for (int seg = 0; seg < (maxSegments / 2); ++seg)
                        {
                            // Blank cells carry the lane's colours, so the coloured band runs
                            // unbroken across the whole span.
                            cell = new CellData(null, GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                            AddCell(cells, columnsFirst, flat, cell);
                        }

                        // The slot can be null when the builder left this lane empty. In that case
                        // no decorator runs, and GetCell and the sheet writer both accept the null
                        // cell.
                        cell = namedList[lane];
                        if (cell != null)
                        {
                            if (decorator != null)
                            {
                                cell.cellValue_ = decorator.Decorate(race, cell.cellValue_);
                            }
                        }

                        cell = GetCell(cell);
                        AddCell(cells, columnsFirst, flat, cell);
                        // Put the blanks in the rest of the segments
                        for (int seg = maxSegments/2; seg < maxSegments; ++seg)
                        {
                            cell = new CellData(null, GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                            AddCell(cells, columnsFirst, flat, cell);
                        }
                    }
                }
            }
            else
            {
                // Whole-race blanks are uncoloured, unlike the single-heat ones.
                foreach (RaceParticpant driver in finalStandings)
                {
                    List<CellData> namedList;
                    if (nameTable.TryGetValue(driver.Driver.DriverId, out namedList))
                    {
                        // Only lanes holding a value produce a span.
                        foreach (CellData cell in namedList)
                        {
                            if (cell != null)
                            {
                                // Put the blanks in the first two segments
                                for (int seg = 0; seg < (maxSegments / 2); ++seg)
                                {
                                    CellData noCell = new CellData(null);
                                    AddCell(cells, columnsFirst, flat, noCell);
                                }

                                if (decorator != null)
                                {
                                    cell.cellValue_ = decorator.Decorate(race, cell.cellValue_);
                                }

                                CellData realCell = GetCell(cell);
                                AddCell(cells, columnsFirst, flat, realCell);
                                // Put the blanks in the rest of the segments
                                for (int seg = maxSegments / 2; seg < maxSegments; ++seg)
                                {
                                    CellData noCell = new CellData(null);
                                    AddCell(cells, columnsFirst, flat, noCell);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one property from every heat driver by reflection, keyed by driver id and lane,
        /// over either the given heat or all heats. When a driver comes up in the same lane again,
        /// ints or doubles are summed and other values are replaced by the later heat's value. The
        /// table then goes to GetHeatCells. Example: a numeric value of 10 in one heat and 12 in
        /// another gives 22 for that lane on a whole-race sheet.
        /// </summary>
        private static void GetDriverHeatDataHeatCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                       TrackModel track, Race race,
                                                       List<RaceParticpant> finalStandings, int heatIdx, String property, ValueDecorator decorator,
                                                       bool doSegmentTimes)
        {
            // Figure out our heat range
            int heatStart = 0;
            // heatEnd is inclusive. With heatIdx -1 the whole race is covered, otherwise only that
            // heat. An empty heat list gives heatEnd -1, so no heats are visited.
            int heatEnd = race.Config.Heats.Count - 1;
            if (heatIdx >= 0)
            {
                heatStart = heatIdx;
                heatEnd = heatIdx;
            }

            int maxSegments = 0;
            // Segment padding is used only by the segment tag variants.
            if (doSegmentTimes)
            {
                maxSegments = GetMaxSegment(race, heatStart, heatEnd);
            }

            Dictionary<long, List<CellData>> nameTable = new Dictionary<long, List<CellData>>();
            for (int heat = heatStart; heat <= heatEnd; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    RaceDriverModel heatDriver = model.Drivers[lane];

                    List<CellData> namedList;
                    System.Type measureType = heatDriver.GetType();
                    // GetProperty returns null for an unknown name, and GetValue would then fail,
                    // so every mapped property name must exist on the runtime type of the heat
                    // driver.
                    System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                    CellData cell = new CellData(measureProperty.GetValue(heatDriver, null), GetLaneFontColor(track, lane), GetLaneColor(track, lane));

                    if (nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                    {
                        if (namedList[lane] != null)
                        {
                            if (IsNumeric(cell))
                            {
                                if (IsDecimal(cell))
                                {
                                    // Unboxing requires the earlier value to be a double as well.
                                    // The sum is written into the new cell, which then replaces
                                    // the old one; both carry the same lane colours.
                                    double prev = (double)namedList[lane].cellValue_;
                                    double current = (double)cell.cellValue_;
                                    cell.cellValue_ = prev + current;
                                    namedList[lane] = cell;
                                }
                                else
                                {
                                    int prev = (int)namedList[lane].cellValue_;
                                    int current = (int)cell.cellValue_;
                                    cell.cellValue_ = prev + current;
                                    namedList[lane] = cell;
                                }
                            }
                            else
                            {
                                namedList[lane] = cell;
                            }
                        }
                        else
                        {
                            namedList[lane] = cell;
                        }
                    }
                    else
                    {
                        // First time this driver is seen: it gets one null slot per lane of the
                        // current heat, then this lane's cell.
                        namedList = new List<CellData>();
                        for (int idx = 0; idx < model.Drivers.Length; ++idx)
                        {
                            namedList.Add(null);
                        }
                        namedList[lane] = cell;
                        nameTable.Add(heatDriver.Driver.Driver.DriverId, namedList);
                    }
                }
            }

            GetHeatCells(cells, columnsFirst, flat, track, race, heatIdx, finalStandings, nameTable, decorator, maxSegments);
        }

        /// <summary>
        /// Builds one cell per recorded lap (RawNumLaps) holding a lap number, in the per-lane list
        /// layout GetListHeatCells expects. heatLapNumber restarts at 1 in every heat. Otherwise a
        /// counter per driver continues across heats, so 5 laps in one heat and 4 in the next give
        /// 1 to 5 and then 6 to 9.
        /// </summary>
        private static void GetHeatLapNumberCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                  TrackModel track, Race race,
                                                  List<RaceParticpant> finalStandings, int heatIdx, bool heatLapNumber)
        {
            // Figure out our heat range
            int heatStart = 0;
            int heatEnd = race.Config.Heats.Count - 1;
            if (heatIdx >= 0)
            {
                heatStart = heatIdx;
                heatEnd = heatIdx;
            }

            Dictionary<long, List<List<CellData>>> nameTable = new Dictionary<long, List<List<CellData>>>();
            Dictionary<long, int> lapCountTable = new Dictionary<long, int>();
            for (int heat = heatStart; heat <= heatEnd; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    RaceDriverModel heatDriver = model.Drivers[lane];

                    List<List<CellData>> namedList;
                    if (!nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                    {
                        namedList = new List<List<CellData>>();
                        for (int idx = 0; idx < model.Drivers.Length; ++idx)
                        {
                            namedList.Add(null);
                        }
                        nameTable.Add(heatDriver.Driver.Driver.DriverId, namedList);
                        // The running count starts at 1 for the driver's first heat.
                        lapCountTable.Add(heatDriver.Driver.Driver.DriverId, 1);
                    }

                    if (namedList[lane] == null)
                    {
                        namedList[lane] = new List<CellData>();
                    }

                    if (heatLapNumber)
                    {
                        for (int lap = 0; lap < heatDriver.RawNumLaps; ++lap)
                        {
                            CellData cell = new CellData(lap + 1, GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                            namedList[lane].Add(cell);
                        }
                    }
                    else
                    {
                        int current = 1;
                        // Every driver gets an entry above, so the out value replaces the initial
                        // 1 with the running count.
                        lapCountTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out current);
                        for (int lap = 0; lap < heatDriver.RawNumLaps; ++lap)
                        {
                            CellData cell = new CellData(current, GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                            namedList[lane].Add(cell);
                            current++;
                        }
                        // Stored back after the loop, so the driver's next heat continues from one
                        // past the last number written.
                        lapCountTable[heatDriver.Driver.Driver.DriverId] = current;
                    }

                }
            }

            // There are no segments here, so maxSegments 0 keeps all lap numbers of a lane in one
            // group.
            GetListHeatCells(cells, columnsFirst, flat, race, heatIdx, finalStandings, nameTable, null, 0);
        }

        /// <summary>
        /// Reads a DriverModel property for every lane of every heat, ignoring the current heat
        /// index, and passes each heat as one list to AddCells. Lanes whose driver id is 0 show
        /// "Empty" instead of the property value. With the default layout, each heat becomes a row
        /// with lanes across.
        /// </summary>
        private static void GetHeatLaneDriverModelCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                        TrackModel track, Race race, String property)
        {
            // This list is horizontal, as the heats are the columns and the lanes are the rows

            for (int heat = 0; heat < race.Config.Heats.Count; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                List<CellData> namedList = new List<CellData>();
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    Type measureType = model.Drivers[lane].Driver.Driver.GetType();
                    System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                    // The property is read before the id check, so even an empty lane's driver
                    // object must have the property.
                    CellData cell = new CellData(measureProperty.GetValue(model.Drivers[lane].Driver.Driver, null), GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                    if (model.Drivers[lane].Driver.Driver.DriverId == 0)
                    {
                        cell.cellValue_ = "Empty";
                        namedList.Add(cell);
                    }
                    else
                    {
                        namedList.Add(cell);
                    }
                }
                AddCells(cells, columnsFirst, flat, namedList);
            }
        }

        /// <summary>
        /// Finds the largest number of segment entries recorded for any lap of any lane in the
        /// inclusive heat range, and returns one less. Example: laps with 3 entries give 2, which
        /// the segment layout uses as the number of segment columns before the lap value. No
        /// entries at all give 0.
        /// </summary>
        private static int GetMaxSegment(Race race, int heatStart, int heatEnd)
        {
            int maxSegments = 0;
            // Figure out our maximum segment count
            for (int heat = heatStart; heat <= heatEnd; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    MultidimensionalList<Double> segmentTimes = model.Drivers[lane].GetSegmentTimes();
                    for (int lap = 0; lap < segmentTimes.Count(); ++lap)
                    {
                        if (segmentTimes.Count(lap) > maxSegments)
                        {
                            maxSegments = segmentTimes.Count(lap);
                        }
                    }
                }
            }

            // Account for 0, segments are 1 index based
            if (maxSegments > 0)
            {
                maxSegments--;
            }
            return maxSegments;
        }

        /// <summary>
        /// Header labels for the segment lap time layout, written only on heat sheets. For each
        /// lane it writes "Segment 1" to "Segment n" followed by "Lap Time", where n comes from
        /// GetMaxSegment for this heat. All labels go to AddCells as one list, in the same
        /// lane-then-segment order as the groups GetListHeatCells writes for HeatSegmentLapTimes.
        /// </summary>
        private static void GetHeatSegmentLabelCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                     TrackModel track, Race race,
                                                     List<RaceParticpant> finalStandings, int heatIdx)
        {
            // Returns nothing on whole-race sheets. The caller then writes a null placeholder, so
            // the tag text is cleared.
            if (heatIdx < 0)
            {
                return;
            }

            // Figure out our maximum segment count
            int maxSegments = GetMaxSegment(race, heatIdx, heatIdx);

            List<CellData> namedList = new List<CellData>();
            HeatModel model = race.Config.Heats[heatIdx];
            for (int lane = 0; lane < model.Drivers.Length; ++lane)
            {
                for (int seg = 0; seg < maxSegments; ++seg)
                {
                    CellData cell = new CellData("Segment " + (seg + 1).ToString(), GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                    namedList.Add(cell);
                }
                CellData lapCell = new CellData("Lap Time", GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                namedList.Add(lapCell);
            }
            AddCells(cells, columnsFirst, flat, namedList);
        }

        /// <summary>
        /// For each lap a heat driver recorded, builds maxSegments segment cells followed by the
        /// lap's own value from a list property, either a list of doubles or a list of bools, all
        /// in lane colours. With a list present, every lap takes maxSegments+1 cells. The per-lane
        /// lists then go to GetListHeatCells, which splits them by segment.
        /// </summary>
        private static void GetHeatLapTimeCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                TrackModel track, Race race,
                                                List<RaceParticpant> finalStandings, int heatIdx, String property, bool doSegmentTimes)
        {
            // Figure out our heat range
            int heatStart = 0;
            int heatEnd = race.Config.Heats.Count - 1;
            if (heatIdx >= 0)
            {
                heatStart = heatIdx;
                heatEnd = heatIdx;
            }

            int maxSegments = 0;
            if (doSegmentTimes)
            {
                    maxSegments = GetMaxSegment(race, heatStart, heatEnd);
            }

            Dictionary<long, List<List<CellData>>> nameTable = new Dictionary<long, List<List<CellData>>>();
            for (int heat = heatStart; heat <= heatEnd; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    RaceDriverModel heatDriver = model.Drivers[lane];

                    List<List<CellData>> namedList;
                    if (!nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                    {
                        namedList = new List<List<CellData>>();
                        for (int idx = 0; idx < model.Drivers.Length; ++idx)
                        {
                            namedList.Add(null);
                        }
                        nameTable.Add(heatDriver.Driver.Driver.DriverId, namedList);
                    }

                    if (namedList[lane] == null)
                    {
                        namedList[lane] = new List<CellData>();
                    }
                    
                    // Build in our segments
                    System.Type measureType = heatDriver.GetType();
                    System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                    List<double> measureField;
                    List<bool> measureField2;
                    // The direct cast throws when the property is not a List<double>, leaving
                    // measureField null. The second read uses as, which yields null on a mismatch,
                    // so at most one of the two lists is set.
                    try
                    {
                        measureField = (List<double>)measureProperty.GetValue(heatDriver, null);
                    }
                    catch (Exception)
                    {
                        measureField = null;
                    }
                    try
                    {
                        measureField2 = measureProperty.GetValue(heatDriver, null) as List<bool>;
                    }
                    catch (Exception)
                    {
                        measureField2 = null;
                    }                
                    for (int lap = 0; lap < heatDriver.RawNumLaps; ++lap)
                    {
                        for (int seg = 0; seg < maxSegments; ++seg)
                        {
                            if (measureField != null)
                            {
                                MultidimensionalList<double> segmentTimes = heatDriver.GetSegmentTimes();
                                CellData cell;
                                // A segment value is shown only when the segment times hold a
                                // later lap than this one and this lap has an entry beyond seg;
                                // every other slot shows "--". Example: 4 recorded laps of 3
                                // entries each give values for laps 0 to 2 and segments 0 and 1.
                                int maxLap = segmentTimes.Count()-1;
                                int maxSeg = segmentTimes.Count(lap) - 1;
                                if (maxLap > lap && maxSeg > seg)
                                {
                                    cell = new CellData(segmentTimes[lap, seg, 0],
                                                        GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                                    cell = GetCell(cell);
                                }
                                else
                                {
                                    cell = new CellData("--",
                                                        GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                                }
                                namedList[lane].Add(cell);
                            }
                            else
                            {
                                // Without a list of doubles, segment slots are empty strings, so a
                                // bool list still fills maxSegments+1 cells per lap.
                                CellData cell = new CellData("",
                                                            GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                                namedList[lane].Add(cell);
                            }
                        }

                        // add in our final
                        if (measureField != null)
                        {
                            // The list is indexed by lap up to RawNumLaps, so it must hold at
                            // least that many entries.
                            CellData cell = new CellData(measureField[lap],
                                                        GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                            namedList[lane].Add(cell);
                        }
                        else if (measureField2 != null)
                        {
                            CellData cell = new CellData(measureField2[lap],
                                                        GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                            namedList[lane].Add(cell);
                        } 

                    }
                }
            }
            GetListHeatCells(cells, columnsFirst, flat, race, heatIdx, finalStandings, nameTable, null, maxSegments);
        }

        /// <summary>
        /// One cell per recorded lap holding the one-based lane number, in the same layout as the
        /// lap time lists, so each lap's lane sits beside its time.
        /// </summary>
        private static void GetHeatLapLaneNumberCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                      TrackModel track, Race race,
                                                      List<RaceParticpant> finalStandings, int heatIdx)
        {
            // Figure out our heat range
            int heatStart = 0;
            int heatEnd = race.Config.Heats.Count - 1;
            if (heatIdx >= 0)
            {
                heatStart = heatIdx;
                heatEnd = heatIdx;
            }

            Dictionary<long, List<List<CellData>>> nameTable = new Dictionary<long, List<List<CellData>>>();
            Dictionary<long, int> lapCountTable = new Dictionary<long, int>();
            for (int heat = heatStart; heat <= heatEnd; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    RaceDriverModel heatDriver = model.Drivers[lane];

                    List<List<CellData>> namedList;
                    if (!nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                    {
                        namedList = new List<List<CellData>>();
                        for (int idx = 0; idx < model.Drivers.Length; ++idx)
                        {
                            namedList.Add(null);
                        }
                        nameTable.Add(heatDriver.Driver.Driver.DriverId, namedList);
                        lapCountTable.Add(heatDriver.Driver.Driver.DriverId, 1);
                    }

                    if (namedList[lane] == null)
                    {
                        namedList[lane] = new List<CellData>();
                    }

                    for (int lap = 0; lap < heatDriver.RawNumLaps; ++lap)
                    {
                        CellData cell = new CellData(lane+1, GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                        namedList[lane].Add(cell);
                    }
                }
            }
            GetListHeatCells(cells, columnsFirst, flat, race, heatIdx, finalStandings, nameTable, null, 0);
        }

        /// <summary>
        /// One-based lane number per driver and lane, written through GetHeatCells. On a whole-race
        /// sheet a driver gets one cell per lane raced, and later heats overwrite the same slot
        /// with the same number.
        /// </summary>
        private static void GetHeatLaneNumberCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                      TrackModel track, Race race,
                                                      List<RaceParticpant> finalStandings, int heatIdx)
        {
            // Figure out our heat range
            int heatStart = 0;
            int heatEnd = race.Config.Heats.Count - 1;
            if (heatIdx >= 0)
            {
                heatStart = heatIdx;
                heatEnd = heatIdx;
            }

            Dictionary<long, List<CellData>> nameTable = new Dictionary<long, List<CellData>>();
            for (int heat = heatStart; heat <= heatEnd; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    RaceDriverModel heatDriver = model.Drivers[lane];

                    List<CellData> namedList;
                    if (!nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                    {
                        namedList = new List<CellData>();
                        for (int idx = 0; idx < model.Drivers.Length; ++idx)
                        {
                            namedList.Add(null);
                        }
                        nameTable.Add(heatDriver.Driver.Driver.DriverId, namedList);
                    }

                    // lane is zero-based, so the first lane shows 1.
                    CellData cell = new CellData(lane + 1, GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                    namedList[lane] = cell;
                }
            }
            GetHeatCells(cells, columnsFirst, flat, track, race, heatIdx, finalStandings, nameTable, null, 0);
        }

        /// <summary>
        /// Works like GetDriverHeatDataHeatCells but reads from the driver's DriverModel and takes
        /// no decorator. When the same driver and lane come up again, numbers are added into the
        /// stored cell in place, and other values, such as names, are replaced by the newer cell.
        /// </summary>
        private static void GetDriverModelHeatCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                    TrackModel track, Race race,
                                                    List<RaceParticpant> finalStandings, int heatIdx, String property,
                                                    bool doSegmentTimes)
        {
            // Figure out our heat range
            int heatStart = 0;
            int heatEnd = race.Config.Heats.Count - 1;
            if (heatIdx >= 0)
            {
                heatStart = heatIdx;
                heatEnd = heatIdx;
            }

            int maxSegments = 0;
            if (doSegmentTimes)
            {
                maxSegments = GetMaxSegment(race, heatStart, heatEnd);
            }

            Dictionary<long, List<CellData>> nameTable = new Dictionary<long, List<CellData>>();
            for (int heat = heatStart; heat <= heatEnd; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    RaceDriverModel heatDriver = model.Drivers[lane];

                    List<CellData> namedList;
                    System.Type measureType = heatDriver.Driver.Driver.GetType();
                    System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                    object measureObject = measureProperty.GetValue(heatDriver.Driver.Driver, null);
                    CellData cell = new CellData(measureObject, GetLaneFontColor(track, lane), GetLaneColor(track, lane));

                    if (nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                    {
                        if (namedList[lane] != null)
                        {
                            if (IsNumeric(cell))
                            {
                                if (IsDecimal(cell))
                                {
                                    double prev = (double)namedList[lane].cellValue_;
                                    double current = (double)cell.cellValue_;
                                    namedList[lane].cellValue_ = prev + current;
                                }
                                else
                                {
                                    int prev = (int)namedList[lane].cellValue_;
                                    int current = (int)cell.cellValue_;
                                    namedList[lane].cellValue_ = prev + current;
                                }
                            }
                            else
                            {
                                namedList[lane] = cell;
                            }
                        }
                        else
                        {
                            namedList[lane] = cell;
                        }
                    }
                    else
                    {
                        namedList = new List<CellData>();
                        for (int idx = 0; idx < model.Drivers.Length; ++idx)
                        {
                            namedList.Add(null);
                        }
                        namedList[lane] = cell;
                        nameTable.Add(heatDriver.Driver.Driver.DriverId, namedList);
                    }
                }
            }

            GetHeatCells(cells, columnsFirst, flat, track, race, heatIdx, finalStandings, nameTable, null, maxSegments);
        }

        /// <summary>
        /// One cell per standings participant from a property of its Driver object, decorated and
        /// then rounded. AddCell is used, so the tag's layout decides whether the values form a row
        /// or a column.
        /// </summary>
        private static void GetDriverModelCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                    Race race,
                                                    List<RaceParticpant> finalStandings, String property, ValueDecorator decorator)
        {
            Dictionary<long, List<CellData>> nameTable = new Dictionary<long, List<CellData>>();
            foreach (RaceParticpant driver in finalStandings)
            {
                System.Type measureType = driver.Driver.GetType();
                System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                object value = measureProperty.GetValue(driver.Driver, null);
                if (decorator != null)
                {
                    value = decorator.Decorate(race, value);
                }
                CellData cell = new CellData(value);
                cell = GetCell(cell);
                AddCell(cells, columnsFirst, flat, cell);
            }
        }

        /// <summary>
        /// Writes the data behind the overall race leader chart, at most once per export because
        /// the key is checked first. The block is one row of lap counts, one per configured driver
        /// and 1 for a driver with no laps, followed by two rows per driver: values from LapTimes,
        /// then a rank per lap. These always go down as rows, whatever the tag flags say, because
        /// CreateChart reads them by row and column.
        /// </summary>
        private static void GetOverallLapTimesCells(List<List<CellData>> cells, String type, int srcRow, ExcelWorksheet sheet, Race race, Dictionary<String, ChartData> chartData)
        {
            // The prefix produces the same key the Graph tag stores in ChartInstance.type_, which
            // lets CopyTemplate pair chart and data.
            type = "Graph" + type;

            if (chartData.ContainsKey(type))
            {
                return;
            }

            ChartData data = new ChartData();
            data.dataSheet_ = sheet;
            // srcRow is the destination row of the tag cell, so the block starts where it is
            // written.
            data.startRow_ = srcRow;
            data.numSeries_ = race.Config.Drivers.Count;

            List<CellData> maxLapNumbers = new List<CellData>();
            for (int driver = 0; driver < race.Config.Drivers.Count; ++driver)
            {
                CellData cell;
                // A driver with no laps still gets a count of 1 and a single zero point, so the
                // chart range for that series is never empty.
                if (race.Config.Drivers[driver].LapTimes.Count == 0)
                {
                    cell = new CellData(1);
                }
                else
                {
                    cell = new CellData(race.Config.Drivers[driver].LapTimes.Count);
                }
                cell = GetCell(cell);
                maxLapNumbers.Add(cell);
            }
            AddCells(cells, true, false, maxLapNumbers);

            for (int driver = 0; driver < race.Config.Drivers.Count; ++driver)
            {
                List<CellData> lapCells = new List<CellData>();
                List<CellData> lapNumbers = new List<CellData>();
                if (race.Config.Drivers[driver].LapTimes.Count == 0)
                {
                    CellData cell = new CellData(0);
                    cell = GetCell(cell);
                    lapCells.Add(cell);
                    cell = new CellData(0);
                    cell = GetCell(cell);
                    lapNumbers.Add(cell);
                }
                for (int lap = 0; lap < race.Config.Drivers[driver].LapTimes.Count; ++lap)
                {
                    CellData cell;
                    cell = new CellData(race.Config.Drivers[driver].LapTimes[lap]);
                    cell = GetCell(cell);
                    lapCells.Add(cell);

                    // The rank counts down from the driver count once for every other driver who
                    // has this lap with a smaller value, so the smallest value gets the highest
                    // number. Example: three drivers with 5.0, 5.5 and 6.0 get 3, 2 and 1.
                    int pos = race.Config.Drivers.Count;
                    for (int other = 0; other < race.Config.Drivers.Count; ++other)
                    {
                        if (other != driver && race.Config.Drivers[other].LapTimes.Count > lap)
                        {
                            if (race.Config.Drivers[driver].LapTimes[lap] > race.Config.Drivers[other].LapTimes[lap])
                            {
                                --pos;
                            }
                        }
                    }

                    cell = new CellData(pos);
                    cell = GetCell(cell);
                    lapNumbers.Add(cell);
					
                }

                // LapTimes row first, rank row second. CreateChart takes the first row of each
                // pair as X values and the row after it as series values.
                AddCells(cells, true, false, lapCells);
                AddCells(cells, true, false, lapNumbers);
            }
			
			// The key is set only when the grid has rows. The first AddCells call above always
			// adds one.
			if (cells.Count > 0)
			{
				chartData[type] = data;
			}
        }

        /// <summary>
        /// Lane count taken from the first heat, so at least one heat must exist.
        /// </summary>
        private static int GetNumLanes(Race race)
        {
            return race.Config.Heats[0].Drivers.Length;
        }

        /// <summary>
        /// Uses the track's colour string for lanes it defines and the default palette otherwise.
        /// FromHtml accepts colour names such as "Tomato" as well as "#RRGGBB" values.
        /// </summary>
        private static System.Drawing.Color GetLaneColor(TrackModel track, int lane)
        {
            if (track.Lanes.Length > lane)
            {
                return System.Drawing.ColorTranslator.FromHtml(track.Lanes[lane].Color);
            }
            return System.Drawing.ColorTranslator.FromHtml(DefaultLaneColors[lane % DefaultLaneColors.Count]);
        }

        /// <summary>
        /// Same lookup as GetLaneColor, against the font colour list.
        /// </summary>
        private static System.Drawing.Color GetLaneFontColor(TrackModel track, int lane)
        {
            if (track.Lanes.Length > lane)
            {
                return System.Drawing.ColorTranslator.FromHtml(track.Lanes[lane].FontColor);
            }
            return System.Drawing.ColorTranslator.FromHtml(DefaultLaneFontColors[lane % DefaultLaneFontColors.Count]);
        }

        /// <summary>
        /// Writes lap time chart data for every heat, whichever heat the sheet is for, as one block
        /// per heat. Each block is a row of lap counts per lane, followed by a lap-number row and a
        /// lap-time row per lane. A block is 2 × lanes + 1 rows tall, the stride CreateChart uses
        /// with the heat index. The key check means it is built once per export.
        /// </summary>
        private static void GetHeatLapTimesCells(List<List<CellData>> cells, String type, int srcRow, ExcelWorksheet sheet, Race race, Dictionary<String, ChartData> chartData)
        {
            type = "Graph" + type;

            if (chartData.ContainsKey(type))
            {
                return;
            }

            ChartData data = new ChartData();
            data.dataSheet_ = sheet;
            data.startRow_ = srcRow;
            // The series count comes from the first heat, so CreateChart's row arithmetic holds
            // only if every heat has that many lanes.
            data.numSeries_ = GetNumLanes(race);

            for (int heat = 0; heat < race.Config.Heats.Count; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                List<CellData> maxLapNumbers = new List<CellData>();
                for (int driver = 0; driver < model.Drivers.Length; ++driver)
                {
                    CellData cell;
                    if (model.Drivers[driver].LapTimes.Count == 0)
                    {
                        cell = new CellData(1);
                    }
                    else
                    {
                        cell = new CellData(model.Drivers[driver].LapTimes.Count);
                    }
                    cell = GetCell(cell);
                    maxLapNumbers.Add(cell);
                }
                AddCells(cells, true, false, maxLapNumbers);

                for (int driver = 0; driver < model.Drivers.Length; ++driver)
                {
                    List<CellData> lapCells = new List<CellData>();
                    List<CellData> lapNumbers = new List<CellData>();
                    // A lane without laps gets a single point at lap 1 with time 0, matching its
                    // count of 1.
                    if (model.Drivers[driver].LapTimes.Count == 0)
                    {
                        CellData cell = new CellData(0);
                        cell = GetCell(cell);
                        lapCells.Add(cell);
                        cell = new CellData(1);
                        cell = GetCell(cell);
                        lapNumbers.Add(cell);
                    }
                    for (int lap = 0; lap < model.Drivers[driver].LapTimes.Count; ++lap)
                    {
                        CellData cell;
                        cell = new CellData(model.Drivers[driver].LapTimes[lap]);
                        cell = GetCell(cell);
                        lapCells.Add(cell);

                        cell = new CellData(lap + 1);
                        cell = GetCell(cell);
                        lapNumbers.Add(cell);
                    }

                    // Lap numbers come before lap times, so CreateChart uses lap numbers as X
                    // values and lap times as series values.
                    AddCells(cells, true, false, lapNumbers);
                    AddCells(cells, true, false, lapCells);
                }
            }
			
			if (cells.Count > 0)
			{
				chartData[type] = data;
			}
        }

        /// <summary>
        /// Lead change chart data for every heat, in the same block shape as the lap time data: a
        /// count row, then per lane a row of AbsLapTimes and a row of inverted positions. Positions
        /// are subtracted from the lane count so the leader plots highest. Example: with 4 lanes,
        /// HeatPositions 0 becomes 4 and 3 becomes 1.
        /// </summary>
        private static void GetHeatLeadChangesCells(List<List<CellData>> cells, String type, int srcRow, ExcelWorksheet sheet, Race race, Dictionary<String, ChartData> chartData)
        {
            type = "Graph" + type;

            if (chartData.ContainsKey(type))
            {
                return;
            }

            ChartData data = new ChartData();
            data.dataSheet_ = sheet;
            data.startRow_ = srcRow;
            data.numSeries_ = GetNumLanes(race);

            for (int heat = 0; heat < race.Config.Heats.Count; ++heat)
            {
                HeatModel model = race.Config.Heats[heat];
                List<CellData> maxLapNumbers = new List<CellData>();
                for (int driver = 0; driver < model.Drivers.Length; ++driver)
                {
                    CellData cell;
                    if (model.Drivers[driver].AbsLapTimes.Count == 0)
                    {
                        cell = new CellData(1);
                    }
                    else
                    {
                        cell = new CellData(model.Drivers[driver].AbsLapTimes.Count);
                    }
                    cell = GetCell(cell);
                    maxLapNumbers.Add(cell);
                }
                AddCells(cells, true, false, maxLapNumbers);

                for (int driver = 0; driver < model.Drivers.Length; ++driver)
                {
                    List<CellData> lapCells = new List<CellData>();
                    List<CellData> lapNumbers = new List<CellData>();
                    if (model.Drivers[driver].AbsLapTimes.Count == 0)
                    {
                        CellData cell = new CellData(0);
                        cell = GetCell(cell);
                        lapCells.Add(cell);
                        // A lane with no laps gets one point at time 0, with the lane count minus
                        // the lane index as its value, so lane 0 of 4 plots at 4 and lane 3 at 1.
                        int position = model.Drivers.Length - driver;
                        cell = new CellData(position);
                        lapNumbers.Add(cell);
                    }
                    else
                    {
                        for (int lap = 0; lap < model.Drivers[driver].AbsLapTimes.Count; ++lap)
                        {
                            CellData cell = new CellData(model.Drivers[driver].AbsLapTimes[lap]);
                            cell = GetCell(cell);
                            lapCells.Add(cell);
                        }

                        // The position row follows HeatPositions' own length, which can differ
                        // from AbsLapTimes. CreateChart cuts both rows at the count taken from
                        // AbsLapTimes.
                        for (int lap = 0; lap < model.Drivers[driver].HeatPositions.Count; ++lap)
                        {
                            int position = model.Drivers[driver].HeatPositions[lap];
                            position = model.Drivers.Length - position;
                            CellData cell = new CellData(position);
                            cell = GetCell(cell);
                            lapNumbers.Add(cell);
                        }
                    }

                    AddCells(cells, true, false, lapCells);
                    AddCells(cells, true, false, lapNumbers);
                }
            }
			
			if (cells.Count > 0)
			{
				chartData[type] = data;
			}
        }

        /// <summary>
        /// Lists one season field per season standing position, chosen by index: 0 name, 1
        /// nickname, 2 total points rounded, 3 races counted, 4 one-based position, 5 dropped
        /// points rounded. Without a season, a single "--" is written. Other index values write
        /// nothing.
        /// </summary>
        private static void GetSeasonOverallCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                           Race race, int index)
        {
            Season season = race.GetSeason;
            if (season == null)
            {
                CellData cell = new CellData("--");
                AddCell(cells, columnsFirst, flat, cell);
                return;
            }

            for (int driverPos = 0; driverPos < season.NumDrivers; ++driverPos)
            {
                DriverModel model;
                double totalPoints;
                double droppedPoints;
                int numRaces;
                season.GetInfoByPosition(driverPos, out model, out totalPoints, out droppedPoints, out numRaces);
                if (index == 0)
                {
                    CellData cell = new CellData(model.Name);
                    AddCell(cells, columnsFirst, flat, cell);
                }
                else if (index == 1)
                {
                    CellData cell = new CellData(model.Nickname);
                    AddCell(cells, columnsFirst, flat, cell);
                }
                else if (index == 2)
                {
                    CellData cell = new CellData(totalPoints);
                    AddCell(cells, columnsFirst, flat, GetCell(cell));
                }
                else if (index == 3)
                {
                    CellData cell = new CellData(numRaces);
                    AddCell(cells, columnsFirst, flat, cell);
                }
                else if (index == 4)
                {
                    CellData cell = new CellData(driverPos+1);
                    AddCell(cells, columnsFirst, flat, cell);
                }
                else if (index == 5)
                {
                    CellData cell = new CellData(droppedPoints);
                    AddCell(cells, columnsFirst, flat, GetCell(cell));
                }
            }
        }

        /// <summary>
        /// Writes one season points cell per standings position, or "--" for each position when the
        /// race has no season. eventRaceIndex is passed on to Season.GetRaceScore: -1 for
        /// SeasonRacePoints and the race's EventIndex for SeasonSubRacePoints.
        /// </summary>
        private static void GetRaceSeasonPointsCells(List<List<CellData>> cells, bool columnsFirst, bool flat, 
                                                     Race race, List<RaceParticpant> finalStandings, int eventRaceIndex)
        {
            for (int driverPos = 0; driverPos < finalStandings.Count; ++driverPos)
            {
                Season season = race.GetSeason;
                if (season != null)
                {
                    // Season drivers are refreshed from this race before every lookup, with false
                    // as the last argument; SeasonAllRacePoints passes true instead.
                    season.UpdateCurrentDrivers(race, race.Config.Drivers, race.EventIndex, false);
                    double points;
                    DriverModel dm;
                    // The first argument is the loop position, not a driver id.
                    season.GetRaceScore(driverPos, race.EventModel.Date, eventRaceIndex, out dm, out points);
                    CellData cell = new CellData(points);
                    cell = GetCell(cell);
                    AddCell(cells, columnsFirst, flat, cell);
                }
                else
                {
                    CellData cell = new CellData("--");
                    AddCell(cells, columnsFirst, flat, cell);
                }
            }
        }

        /// <summary>
        /// One value per standings participant, read by reflection from the participant's runtime
        /// type, then decorated and rounded to three places.
        /// </summary>
        private static void GetRaceParticipantCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                    Race race,
                                                    List<RaceParticpant> finalStandings, String property, ValueDecorator decorator)
        {
            // This list is horizontal, as the race participants are the columns

            foreach (RaceParticpant model in finalStandings)
            {
                Type measureType = model.GetType();
                System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                CellData cell = new CellData(measureProperty.GetValue(model, null));
                if (decorator != null)
                {
                    cell.cellValue_ = decorator.Decorate(race, cell.cellValue_);
                }
                cell = GetCell(cell);
                AddCell(cells, columnsFirst, flat, cell);
            }
        }

        /// <summary>
        /// Sums one heat-driver property for each driver across every heat and lane, then writes
        /// the totals in standings order. Slot i belongs to standings position i. Drivers with id 0
        /// or not in the standings are skipped. Example: PenaltyLaps of 1 in one heat and 2 in
        /// another give 3. Non-numeric values keep the last heat's value.
        /// </summary>
        private static void GetDHDAccumulatedValueCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                        Race race,
                                                        List<RaceParticpant> finalStandings, String property, ValueDecorator decorator)
        {
            Dictionary<long, int> nameTable = new Dictionary<long, int>();
            List<CellData> namedList = new List<CellData>();
            for (int i = 0; i < finalStandings.Count; ++i)
            {
                nameTable.Add(finalStandings[i].Driver.DriverId, i);
                namedList.Add(null);
            }
            foreach (HeatModel heat in race.Config.Heats)
            {
                for (int i = 0; i < heat.Drivers.Length; ++i)
                {
                    DriverModel model = heat.Drivers[i].Driver.Driver;

                    int driver;
                    if (model.DriverId != 0 && nameTable.TryGetValue(model.DriverId, out driver))
                    {
                        System.Type measureType = heat.Drivers[i].GetType();
                        System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                        CellData cell = new CellData(measureProperty.GetValue(heat.Drivers[i], null));

                        if (namedList[driver] != null)
                        {
                            if (IsNumeric(cell))
                            {
                                if (IsDecimal(cell))
                                {
                                    double prev = (double)namedList[driver].cellValue_;
                                    double current = (double)cell.cellValue_;
                                    namedList[driver].cellValue_ = prev + current;
                                }
                                else
                                {
                                    int prev = (int)namedList[driver].cellValue_;
                                    int current = (int)cell.cellValue_;
                                    namedList[driver].cellValue_ = prev + current;
                                }
                            }
                            else
                            {
                                namedList[driver] = cell;
                            }
                        }
                        else
                        {
                            namedList[driver] = cell;
                        }
                    }
                }
            }

            // The decorator step reads each slot's value, so every standings driver must have
            // appeared in at least one heat.
            for (int i = 0; i < namedList.Count; ++i)
            {
                CellData cell = namedList[i];
                if (decorator != null)
                {
                    cell.cellValue_ = decorator.Decorate(race, cell.cellValue_);
                }
                cell = GetCell(cell);
                AddCell(cells, columnsFirst, flat, cell);
            }
        }

        /// <summary>
        /// For each standings participant, the car property read by reflection, or "--" when the
        /// participant has no car.
        /// </summary>
        private static void GetCarCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                        List<RaceParticpant> finalStandings, String property)
        {
            // This list is horizontal, as the race participants are the columns

            foreach (RaceParticpant model in finalStandings)
            {
                CellData cell;
                if (model.Car != null)
                {
                    Type measureType = model.Car.GetType();
                    System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                    cell = new CellData(measureProperty.GetValue(model.Car, null));
                    cell = GetCell(cell);
                }
                else
                {
                    cell = new CellData("--");
                }
                AddCell(cells, columnsFirst, flat, cell);
            }
        }

        /// <summary>
        /// Writes one record holder value per lane, in the lane order of the first heat, through
        /// GetHeatCells with heat index 0 so the cells get lane colours. The holder list is indexed
        /// by lane. Each value is filed under the id of the driver in that lane of the first heat
        /// only so that GetHeatCells can find it again. Without holders, "--" is written for each
        /// lane.
        /// </summary>
        private static void GetOverallRecordHolderLaneHeatCells(List<List<CellData>> cells, bool columnsFirst, bool flat,
                                                                TrackModel track, Race race,
                                                                List<RaceParticpant> finalStandings,
                                                                List<RaceOveralRecordHolder> holders, String property, ValueDecorator decorator)
        {
            // This list is horizontal, as the lanes are columns

            if (holders == null)
            {
                HeatModel model = race.Config.Heats[0];
                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                {
                    CellData cell = new CellData("--", GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                    // These "--" cells always run along the first row, whatever the tag's layout
                    // flags.
                    AddCell(cells, true, true, cell);
                }
                return;
            }

            Dictionary<long, List<CellData>> nameTable = new Dictionary<long, List<CellData>>();
            {
                HeatModel model = race.Config.Heats[0];
                for (int driver = 0; driver < model.Drivers.Length; ++driver)
                {
                    // Lanes beyond the end of the holder list get no table entry.
                    if (driver < holders.Count)
                    {
                        CellData cell;
                        if (holders[driver] != null)
                        {
                            Type measureType = holders[driver].GetType();
                            System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                            cell = new CellData(measureProperty.GetValue(holders[driver], null), GetLaneFontColor(track, driver), GetLaneColor(track, driver));
                        }
                        else
                        {
                            cell = new CellData("--", GetLaneFontColor(track, driver), GetLaneColor(track, driver));
                        }

                        List<CellData> namedList;
                        if (nameTable.TryGetValue(model.Drivers[driver].Driver.Driver.DriverId, out namedList))
                        {
                            if (namedList[driver] != null)
                            {
                                if (IsNumeric(cell))
                                {
                                    if (IsDecimal(cell))
                                    {
                                        double prev = (double)namedList[driver].cellValue_;
                                        double current = (double)cell.cellValue_;
                                        namedList[driver].cellValue_ = prev + current;
                                    }
                                    else
                                    {
                                        int prev = (int)namedList[driver].cellValue_;
                                        int current = (int)cell.cellValue_;
                                        namedList[driver].cellValue_ = prev + current;
                                    }
                                }
                                else
                                {
                                    namedList[driver] = cell;
                                }
                            }
                            else
                            {
                                namedList[driver] = cell;
                            }
                        }
                        else
                        {
                            namedList = new List<CellData>();
                            for (int idx = 0; idx < model.Drivers.Length; ++idx)
                            {
                                namedList.Add(null);
                            }
                            namedList[driver] = cell;
                            nameTable.Add(model.Drivers[driver].Driver.Driver.DriverId, namedList);
                        }
                    }
                }
            }

            GetHeatCells(cells, columnsFirst, flat, track, race, 0, finalStandings, nameTable, decorator, 0);
        }

        /// <summary>
        /// Writes a single value for one race-wide record holder, or "--" when there is none. The
        /// cell always goes on the first row.
        /// </summary>
        private static void GetOverallRecordHolderCells(List<List<CellData>> cells, Race race,
                                                        RaceOveralRecordHolder holder, String property, ValueDecorator decorator)
        {
            if (holder != null)
            {
                Type measureType = holder.GetType();
                System.Reflection.PropertyInfo measureProperty = measureType.GetProperty(property);
                CellData cell = new CellData(measureProperty.GetValue(holder, null));
                if (decorator != null)
                {
                    cell.cellValue_ = decorator.Decorate(race, cell.cellValue_);
                }
                cell = GetCell(cell);
                AddCell(cells, true, true, cell);
            }
            else
            {
                CellData cell = new CellData("--");
                AddCell(cells, true, true, cell);
            }
        }

        /// <summary>
        /// Expands one template cell into a grid of values. The text is split at '$', '#' and '*'.
        /// A '$' anywhere switches to vertical layout (columnsFirst false), and a '*' selects flat;
        /// otherwise lists run across rows. Each piece is matched, in a fixed order, against the
        /// mapping tables and the named tags, and all results pile into one grid. If nothing is
        /// produced, the cell's own value is returned as a single cell, so plain text passes
        /// through unchanged.
        /// </summary>
        private static List<List<CellData>> GetTemplateCells(ExcelRange cell, int srcColumn, int srcRow, ExcelWorksheet newSheet, 
                                                             TrackModel track, Race race, List<ChartInstance> charts, Dictionary<String, ChartData> chartData,
                                                             List<RaceParticpant> finalStandings, List<double> finalScores, int heatIdx)
        {
            List<List<CellData>> cells = new List<List<CellData>>();
            string tag = cell.Value as string;
            if (tag != null)
            {
                char[] splitChars = { '$', '#', '*' };
                string[] tags = tag.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
                // Example: "#Name" has one piece and a leading marker, so it is a tag. "Lane
                // #LaneNumber" splits into "Lane " and "LaneNumber", two pieces, so it is a tag as
                // well. "Total" alone is not a tag.
                if (tags.Length > 0 && (tags.Length > 1 || tag[0] == '$' || tag[0] == '#' || tag[0] == '*'))
                {
                    bool columnsFirst = true;
					bool flat = false;
					if (tag.Contains("$"))
					{
						columnsFirst = false;
					}
                    if (tag.Contains("*"))
                    {
                        flat = true;
                    }
                    // Set only when the first piece matches nothing and more pieces follow.
                    // Numbering tags later in the cell then use it as a prefix, so "Lane
                    // #LaneNumber" yields "Lane 1", "Lane 2" and so on.
                    String localTitle = null;
                    for (int i = 0; i < tags.Length; ++i)
                    {
                        String property;
                        // Tables are tried in this order and the first match wins, so reordering
                        // branches changes which helper handles a key that appears in more than
                        // one table.
                        if (RaceParticipantMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            RaceParticipantModifyiers_.TryGetValue(tags[i], out decorator);
                            GetRaceParticipantCells(cells, columnsFirst, flat, race, finalStandings, property, decorator);
                        }
                        else if (DriverModelMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            DriverModelModifyiers_.TryGetValue(tags[i], out decorator);
                            GetDriverModelCells(cells, columnsFirst, flat, race, finalStandings, property, decorator);
                        }
                        else if (DHDAccumulationMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            DHDAccumulationModifyiers_.TryGetValue(tags[i], out decorator);
                            GetDHDAccumulatedValueCells(cells, columnsFirst, flat, race, finalStandings, property, decorator);
                        }
                        else if (DHDMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            DHDModifyiers_.TryGetValue(tags[i], out decorator);
                            GetDriverHeatDataHeatCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx, property, decorator, false);
                        }
                        else if (DHDSegmentMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            DHDSegmentModifyiers_.TryGetValue(tags[i], out decorator);
                            GetDriverHeatDataHeatCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx, property, decorator, true);
                        }
                        else if (DriverModelHeatMappings_.TryGetValue(tags[i], out property))
                        {
                            GetDriverModelHeatCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx, property, false);
                        }
                        else if (DriverModelHeatSegmentMappings_.TryGetValue(tags[i], out property))
                        {
                            GetDriverModelHeatCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx, property, true);
                        }
                        else if (RecordLaneLapMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            RecordLaneLapModifyiers_.TryGetValue(tags[i], out decorator);
                            GetOverallRecordHolderLaneHeatCells(cells, columnsFirst, flat, track, race, finalStandings, race.RecordLaneLaps, property, decorator);
                        }
                        else if (RecordLapTimeMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            RecordLapTimeModifyiers_.TryGetValue(tags[i], out decorator);
                            GetOverallRecordHolderCells(cells, race, race.RecordLap, property, decorator);
                        }
                        else if (RecordScoreMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            RecordScoreModifyiers_.TryGetValue(tags[i], out decorator);
                            GetOverallRecordHolderCells(cells, race, race.RecordScore, property, decorator);
                        }
                        else if (BestLapTimeMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            BestLapTimeModifyiers_.TryGetValue(tags[i], out decorator);
                            GetOverallRecordHolderCells(cells, race, race.BestLap, property, decorator);
                        }
                        else if (BestLaneLapMappings_.TryGetValue(tags[i], out property))
                        {
                            ValueDecorator decorator = null;
                            BestLaneLapModifyiers_.TryGetValue(tags[i], out decorator);
                            GetOverallRecordHolderLaneHeatCells(cells, columnsFirst, flat, track, race, finalStandings, race.BestLaneLaps, property, decorator);
                        }
                        else if (CarMappings_.TryGetValue(tags[i], out property))
                        {
                            GetCarCells(cells, columnsFirst, flat, finalStandings, property);
                        }
                        else if (tags[i].CompareTo("SeasonRacePoints") == 0)
                        {
                            // SeasonRacePoints passes -1, where SeasonSubRacePoints passes the
                            // race's event index.
                            GetRaceSeasonPointsCells(cells, columnsFirst, flat, race, finalStandings, -1);
                        }
                        else if (tags[i].CompareTo("SeasonSubRacePoints") == 0)
                        {
                            GetRaceSeasonPointsCells(cells, columnsFirst, flat, race, finalStandings, race.EventIndex);
                        }
                        else if (tags[i].CompareTo("SeasonName") == 0)
                        {
                            GetSeasonOverallCells(cells, columnsFirst, flat, race, 0);
                        }
                        else if (tags[i].CompareTo("SeasonNickname") == 0)
                        {
                            GetSeasonOverallCells(cells, columnsFirst, flat, race, 1);
                        }
                        else if (tags[i].CompareTo("SeasonPoints") == 0)
                        {
                            GetSeasonOverallCells(cells, columnsFirst, flat, race, 2);
                        }
                        else if (tags[i].CompareTo("SeasonNumRaces") == 0)
                        {
                            GetSeasonOverallCells(cells, columnsFirst, flat, race, 3);
                        }
                        else if (tags[i].CompareTo("SeasonPosition") == 0)
                        {
                            GetSeasonOverallCells(cells, columnsFirst, flat, race, 4);
                        }
                        else if (tags[i].CompareTo("SeasonDroppedPoints") == 0)
                        {
                            GetSeasonOverallCells(cells, columnsFirst, flat, race, 5);
                        }
                        else if (tags[i].CompareTo("SeasonRaceNumber") == 0)
                        {
                            Season season = race.GetSeason;
                            if (season == null)
                            {
                                CellData numCell = new CellData("--");
                                AddCell(cells, columnsFirst, flat, numCell);
                            }
                            else
                            {
                                // One cell per season race number, prefixed by the title piece
                                // when there is one.
                                for (int race_pos = 0; race_pos < season.NumRaces; ++race_pos)
                                {
                                    CellData numCell;
                                    if (localTitle != null)
                                    {
                                        numCell = new CellData(localTitle + (race_pos + 1).ToString());
                                    }
                                    else
                                    {
                                        numCell = new CellData(race_pos + 1);
                                    }
                                    AddCell(cells, columnsFirst, flat, numCell);
                                }
                            }
                        }
                        else if (tags[i].CompareTo("SeasonAllRacePoints") == 0)
                        {
                            Season season = race.GetSeason;
                            if (season == null)
                            {
                                CellData numCell = new CellData("--");
                                AddCell(cells, columnsFirst, flat, numCell);
                            }
                            else
                            {
                                // Driver ids are collected in season position order, and the
                                // points lists are kept parallel to them by index.
                                List<long> driverIds = new List<long>();
                                List<List<double>> drivers = new List<List<double>>();
                                // Season drivers are refreshed from this race, with true as the
                                // last argument, before positions are read.
                                season.UpdateCurrentDrivers(race, race.Config.Drivers, race.EventIndex, true);
                                for (int driverPos = 0; driverPos < season.NumDrivers; ++driverPos)
                                {
                                    DriverModel model;
                                    double totalPoints;
                                    double droppedPoints;
                                    int numRaces;
                                    season.GetInfoByPosition(driverPos, out model, out totalPoints, out droppedPoints, out numRaces);
                                    driverIds.Add(model.DriverId);
                                    drivers.Add(new List<double>());
                                }

                                for (int racePos = 0; racePos < season.NumRaces; ++racePos)
                                {
                                    for (int driverIdx = 0; driverIdx < driverIds.Count; ++driverIdx)
                                    {
                                        double points;
                                        // Only races the season reports a score for are recorded.
                                        // Gaps before them are filled with 0.0 so the list index
                                        // equals the race index, and points for the same race
                                        // index add up.
                                        if (season.GetRaceScore(driverIds[driverIdx], racePos, out points))
                                        {
                                            while (drivers[driverIdx].Count <= racePos)
                                            {
                                                drivers[driverIdx].Add(0.0);
                                            }
                                            drivers[driverIdx][racePos] += points;
                                        }
                                    }
                                }

                                // One list per driver with a value for every season race, 0 where
                                // none was recorded, rounded to three places. Each list is one
                                // AddCells call, so by default each driver becomes a row.
                                for (int driver = 0; driver < drivers.Count; ++driver)
                                {
                                    List<CellData> driverCells = new List<CellData>();
                                    for (int i2 = 0; i2 < season.NumRaces; ++i2)
                                    {
                                        if ( i2 >= drivers[driver].Count)
                                        {
                                            CellData noRace = new CellData(0);
                                            driverCells.Add(noRace);
                                        }
                                        else
                                        {
                                            CellData raceCell = new CellData(Math.Round(drivers[driver][i2], 3));
                                            driverCells.Add(raceCell);
                                        }
                                    }
                                    AddCells(cells, columnsFirst, flat, driverCells);
                                }
                            }
                        }
                        else if (tags[i].CompareTo("TrackName") == 0)
                        {
                            // The value always goes into row 0. A new row is added, but it is row
                            // 0 only when the grid was empty.
                            CellData nameCell = new CellData(race.Config.Track.Name);
                            cells.Add(new List<CellData>());
                            cells[0].Add(nameCell);
                        }
                        else if (tags[i].CompareTo("RaceName") == 0)
                        {
                            CellData nameCell = new CellData(race.Config.RaceName);
                            cells.Add(new List<CellData>());
                            cells[0].Add(nameCell);
                        }
                        else if (tags[i].CompareTo("RaceDate") == 0)
                        {
                            cells.Add(new List<CellData>());
                            CellData nameCell = new CellData(race.EventModel.Date);
                            cells[0].Add(nameCell);
                        }
                        else if (tags[i].CompareTo("LaneNumber") == 0)
                        {
                            // One cell per lane of the first heat, in lane colours, with the title
                            // prefix when there is one.
                            for (int lane = 0; lane < GetNumLanes(race); ++lane)
                            {
                                CellData numCell;
                                if (localTitle != null)
                                {
                                    numCell = new CellData(localTitle + (lane + 1).ToString(), GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                                }
                                else
                                {
                                    numCell = new CellData(lane + 1, GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                                }
                                AddCell(cells, columnsFirst, flat, numCell);
                            }
                        }
                        else if (tags[i].CompareTo("Heat") == 0)
                        {
                            // One-based heat number of the sheet being written. On whole-race
                            // sheets heatIdx is -1, so this shows 0.
                            CellData numCell;
                            if (localTitle != null)
                            {
                                numCell = new CellData(localTitle + (heatIdx+1).ToString());
                            }
                            else
                            {
                                numCell = new CellData(heatIdx+1);
                            }
                            AddCell(cells, columnsFirst, flat, numCell);
                        }
                        else if (tags[i].CompareTo("HeatNumber") == 0)
                        {
                            // Numbers every heat, whichever sheet is being written.
                            for (int heat = 0; heat < race.Config.Heats.Count; ++heat)
                            {
                                CellData numCell;
                                if (localTitle != null)
                                {
                                    numCell = new CellData(localTitle + (heat + 1).ToString());
                                }
                                else
                                {
                                    numCell = new CellData(heat + 1);
                                }
                                AddCell(cells, columnsFirst, flat, numCell);
                            }
                        }
                        else if (tags[i].CompareTo("HeatNames") == 0)
                        {
                            GetHeatLaneDriverModelCells(cells, columnsFirst, flat, track, race, "Name");                            
                        }
                        else if (tags[i].CompareTo("HeatNicknames") == 0)
                        {
                            GetHeatLaneDriverModelCells(cells, columnsFirst, flat, track, race, "Nickname");
                        }
                        else if (tags[i].CompareTo("Position") == 0)
                        {
                            // Positions follow finalStandings, including drivers appended after
                            // the ranked ones.
                            for (int driver = 0; driver < finalStandings.Count; ++driver)
                            {
                                CellData numCell = new CellData(driver+1);
                                AddCell(cells, columnsFirst, flat, numCell);
                            }
                        }
                        else if (tags[i].CompareTo("Score") == 0)
                        {
                            // finalScores runs parallel to finalStandings, so appended unranked
                            // drivers show -100000.
                            for (int driver = 0; driver < finalScores.Count; ++driver)
                            {
                                CellData numCell = new CellData(Math.Round(finalScores[driver], 3));
                                AddCell(cells, columnsFirst, flat, numCell);
                            }
                        }
                        else if (tags[i].CompareTo("Car") == 0)
                        {
                            foreach (RaceParticpant model in finalStandings)
                            {
                                CellData numCell;
                                // Car name and number joined by a space, or "--" without a car.
                                if (model.Car != null)
                                {
                                    numCell = new CellData(model.Car.Name + " " + model.Car.Number);
                                }
                                else
                                {
                                    numCell = new CellData("--");
                                }

                                AddCell(cells, columnsFirst, flat, numCell);
                            }
                        }
                        else if (tags[i].CompareTo("LaneScore") == 0)
                        {
                            // Sums FinalValue per standings driver and lane over every heat,
                            // skipping id 0 and drivers not in the standings. It then writes one
                            // list per driver across the lanes of the first heat, with 0 for lanes
                            // never raced. Example: a driver scoring 3 and 4 in lane 2 across two
                            // heats shows 7 in that lane's cell.
                            Dictionary<long, int> nameTable = new Dictionary<long, int>();
                            List<List<double>> namedList = new List<List<double>>(); 
                            for (int driver = 0; driver < finalStandings.Count; ++driver)
                            {
                                nameTable.Add(finalStandings[driver].Driver.DriverId, driver);
                                namedList.Add(new List<double>());
                            }
                            foreach (HeatModel heat in race.Config.Heats)
                            {
                                for (int lane = 0; lane < heat.Drivers.Length; ++lane)
                                {
                                    DriverModel model = heat.Drivers[lane].Driver.Driver;

                                    int driver;
                                    if (model.DriverId != 0 && nameTable.TryGetValue(model.DriverId, out driver))
                                    {
                                        // Lists grow on demand with 0.0 up to the current lane, so
                                        // they can be indexed by lane.
                                        while (namedList[driver].Count <= lane)
                                        {
                                            namedList[driver].Add(0.0);
                                        }
                                        namedList[driver][lane] += heat.Drivers[lane].FinalValue;
                                    }
                                }
                            }

                            for (int driver = 0; driver < namedList.Count; ++driver)
                            {
                                List<CellData> numCells = new List<CellData>();
                                for (int lane = 0; lane < GetNumLanes(race); ++lane)
                                {
                                    if (lane >= namedList[driver].Count)
                                    {
                                        numCells.Add(new CellData(0, GetLaneFontColor(track, lane), GetLaneColor(track, lane)));
                                    }
                                    else
                                    {
                                        numCells.Add(new CellData(Math.Round(namedList[driver][lane],3), GetLaneFontColor(track, lane), GetLaneColor(track, lane)));
                                    }
                                }
                                AddCells(cells, columnsFirst, flat, numCells);
                            }
                        }
                        else if (tags[i].CompareTo("LaneTotalTimes") == 0)
                        {
                            // Same per-lane sums, using TotalLapTime. Lanes without a positive
                            // total show "--", and these cells carry no lane colours.
                            Dictionary<long, int> nameTable = new Dictionary<long, int>();
                            List<List<double>> namedList = new List<List<double>>();
                            for (int driver = 0; driver < finalStandings.Count; ++driver)
                            {
                                nameTable.Add(finalStandings[driver].Driver.DriverId, driver);
                                namedList.Add(new List<double>());
                            }
                            foreach (HeatModel heat in race.Config.Heats)
                            {
                                for (int lane = 0; lane < heat.Drivers.Length; ++lane)
                                {
                                    DriverModel model = heat.Drivers[lane].Driver.Driver;

                                    int driver;
                                    if (model.DriverId != 0 && nameTable.TryGetValue(model.DriverId, out driver))
                                    {
                                        while (namedList[driver].Count <= lane)
                                        {
                                            namedList[driver].Add(0.0);
                                        }
                                        namedList[driver][lane] += heat.Drivers[lane].TotalLapTime;
                                    }
                                }
                            }

                            for (int driver = 0; driver < namedList.Count; ++driver)
                            {
                                List<CellData> numCells = new List<CellData>();
                                for (int lane = 0; lane < GetNumLanes(race); ++lane)
                                {
                                    if (lane >= namedList[driver].Count || namedList[driver][lane] <= 0.0)
                                    {
                                        numCells.Add(new CellData("--"));
                                    }
                                    else
                                    {
                                        numCells.Add(new CellData(Math.Round(namedList[driver][lane], 3)));
                                    }
                                }
                                AddCells(cells, columnsFirst, flat, numCells);
                            }
                        }
                        else if (tags[i].CompareTo("LaneBest") == 0)
                        {
                            // Keeps each driver's smallest positive BestHeatLapTime per lane, with
                            // 0.0 meaning no time seen yet. Example: 4.2 and then 4.1 keeps 4.1,
                            // and a later 0.0 leaves it unchanged. Lanes that end at zero or below
                            // show "--".
                            Dictionary<long, int> nameTable = new Dictionary<long, int>();
                            List<List<double>> namedList = new List<List<double>>();
                            for (int driver = 0; driver < finalStandings.Count; ++driver)
                            {
                                nameTable.Add(finalStandings[driver].Driver.DriverId, driver);
                                namedList.Add(new List<double>());
                            }
                            foreach (HeatModel heat in race.Config.Heats)
                            {
                                for (int lane = 0; lane < heat.Drivers.Length; ++lane)
                                {
                                    DriverModel model = heat.Drivers[lane].Driver.Driver;

                                    int driver;
                                    if (model.DriverId != 0 && nameTable.TryGetValue(model.DriverId, out driver))
                                    {
                                        while (namedList[driver].Count <= lane)
                                        {
                                            namedList[driver].Add(0.0);
                                        }

                                        if (namedList[driver][lane] == 0.0
                                            || (namedList[driver][lane] > heat.Drivers[lane].BestHeatLapTime
                                                && heat.Drivers[lane].BestHeatLapTime > 0.0))
                                        {
                                            namedList[driver][lane] = heat.Drivers[lane].BestHeatLapTime;
                                        }
                                    }
                                }
                            }

                            for (int driver = 0; driver < namedList.Count; ++driver)
                            {
                                List<CellData> numCells = new List<CellData>();
                                for (int lane = 0; lane < GetNumLanes(race); ++lane)
                                {
                                    if (lane >= namedList[driver].Count || namedList[driver][lane] <= 0.0)
                                    {
                                        numCells.Add(new CellData("--", GetLaneFontColor(track, lane), GetLaneColor(track, lane)));
                                    }
                                    else
                                    {
                                        numCells.Add(new CellData(Math.Round(namedList[driver][lane], 3), GetLaneFontColor(track, lane), GetLaneColor(track, lane)));
                                    }
                                }
                                AddCells(cells, columnsFirst, flat, numCells);
                            }
                        }
                        else if (tags[i].CompareTo("HeatLapName") == 0)
                        {
                            // Figure out our heat range
                            int heatStart = 0;
                            // The same inclusive heat range rule as the helper methods.
                            int heatEnd = race.Config.Heats.Count - 1;
                            if (heatIdx >= 0)
                            {
                                heatStart = heatIdx;
                                heatEnd = heatIdx;
                            }

                            Dictionary<long, List<List<CellData>>> nameTable = new Dictionary<long, List<List<CellData>>>();
                            for (int heat = heatStart; heat <= heatEnd; ++heat)
                            {
                                HeatModel model = race.Config.Heats[heat];
                                for (int lane = 0; lane < model.Drivers.Length; ++lane)
                                {
                                    RaceDriverModel heatDriver = model.Drivers[lane];

                                    List<List<CellData>> namedList;
                                    if (!nameTable.TryGetValue(heatDriver.Driver.Driver.DriverId, out namedList))
                                    {
                                        namedList = new List<List<CellData>>();
                                        for (int idx = 0; idx < model.Drivers.Length; ++idx)
                                        {
                                            namedList.Add(null);
                                        }
                                        nameTable.Add(heatDriver.Driver.Driver.DriverId, namedList);
                                    }

                                    if (namedList[lane] == null)
                                    {
                                        namedList[lane] = new List<CellData>();
                                    }

                                    // The driver's name repeated once per recorded lap, so it
                                    // lines up with lap time lists built from the same heats.
                                    for (int lap = 0; lap < heatDriver.RawNumLaps; ++lap)
                                    {
                                        CellData nameCell = new CellData(heatDriver.Driver.Driver.Name, GetLaneFontColor(track, lane), GetLaneColor(track, lane));
                                        namedList[lane].Add(nameCell);
                                    }
                                }
                            }
                            GetListHeatCells(cells, columnsFirst, flat, race, heatIdx, finalStandings, nameTable, null, 0);
                        }
                        else if (tags[i].CompareTo("HeatRaceLapNumber") == 0)
                        {
                            // Race-wide lap numbers only on whole-race sheets. On heat sheets this
                            // tag adds nothing, and unless another piece adds cells, the tag's own
                            // text is copied.
                            if (heatIdx < 0)
                            {
                                GetHeatLapNumberCells(cells, columnsFirst, flat, track, race,finalStandings, -1, false);
                            }
                        }
                        else if (tags[i].CompareTo("HeatLapNumber") == 0)
                        {
                            // On a heat sheet, numbers run from 1 up to the highest NumLaps among
                            // the heat's lanes; the -1000 start means an empty heat gives no
                            // numbers. Whole-race sheets get numbering that restarts per heat
                            // through GetHeatLapNumberCells.
                            if (heatIdx >= 0)
                            {
                                HeatModel model = race.Config.Heats[heatIdx];
                                double max = -1000.0;
                                for (int driver = 0; driver < model.Drivers.Length; ++driver)
                                {
                                    if (model.Drivers[driver].NumLaps > max)
                                    {
                                        max = model.Drivers[driver].NumLaps;
                                    }
                                }

                                for (int lap = 1; lap <= max; ++lap)
                                {
                                    CellData lapCell = new CellData(lap);
                                    AddCell(cells, columnsFirst, flat, lapCell);
                                }
                            }
                            else
                            {
                                GetHeatLapNumberCells(cells, columnsFirst, flat, track, race, finalStandings, -1, true);
                            }
                        }
                        else if (tags[i].CompareTo("HeatLapLane") == 0)
                        {
                            GetHeatLapLaneNumberCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx);
                        }
                        else if (tags[i].CompareTo("HeatLaneNumber") == 0)
                        {
                            GetHeatLaneNumberCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx);
                        }
                        else if (tags[i].CompareTo("HeatLapTimes") == 0)
                        {
                            GetHeatLapTimeCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx, "LapTimes", false);
                            // A null placeholder makes the writer clear the tag cell. Without it,
                            // the fallback at the end would copy the tag text into the output.
                            if (cells.Count == 0)
                            {
                                AddCell(cells, true, true, null);
                            }
                        }
                        else if (tags[i].CompareTo("HeatSegmentLapTimes") == 0)
                        {
                            GetHeatLapTimeCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx, "LapTimes", true);
                            if (cells.Count == 0)
                            {
                                AddCell(cells, true, true, null);
                            }
                        }
                        else if (tags[i].CompareTo("HeatDriftLaps") == 0)
                        {
                            GetHeatLapTimeCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx, "DriftLaps", false);
                            if (cells.Count == 0)
                            {
                                AddCell(cells, true, true, null);
                            }
                        }
                        else if (tags[i].CompareTo("HeatSegmentLabels") == 0)
                        {
                            GetHeatSegmentLabelCells(cells, columnsFirst, flat, track, race, finalStandings, heatIdx);
                            if (cells.Count == 0)
                            {
                                AddCell(cells, true, true, null);
                            }
                        }
                        else if (tags[i].CompareTo("GraphHeatLeadChangesData") == 0)
                        {
                            // Queues a heat chart anchored at this tag's destination cell,
                            // converted to zero-based drawing coordinates. A null placeholder
                            // clears the tag cell. This needs a heat sheet, because heatIdx
                            // indexes the heat list.
                            ChartInstance heatChart = new ChartInstance();
                            heatChart.dstSheet_ = newSheet;
                            heatChart.column_ = srcColumn - 1;
                            heatChart.row_ = srcRow - 1;
                            heatChart.context_ = heatIdx;
							heatChart.type_ = tags[i];
                            heatChart.title_ = "Lead Changes";
                            heatChart.seriesLabels_ = new List<String>();
                            HeatModel model = race.Config.Heats[heatIdx];
                            for (int i2 = 0; i2 < model.Drivers.Length; ++i2)
                            {
                                heatChart.seriesLabels_.Add(model.Drivers[i2].Driver.Driver.Name);
                            }
                            charts.Add(heatChart);

                            CellData chartCell = new CellData(null);
                            AddCell(cells, true, true, chartCell);
                        }
                        else if (tags[i].CompareTo("HeatLeadChangesData") == 0)
                        {
                            // Writes the data block only the first time this tag is seen in the
                            // export. Later occurrences add nothing and receive the null
                            // placeholder.
                            GetHeatLeadChangesCells(cells, tags[i], srcRow, newSheet, race, chartData);
                            if (cells.Count == 0)
                            {
                                AddCell(cells, true, true, null);
                            }
                        }
                        else if (tags[i].CompareTo("GraphHeatLapTimesData") == 0)
                        {
                            // Same queuing as the lead change chart. Series labels are heat lanes,
                            // matching the per-lane pairs in the lap time data block.
                            ChartInstance heatChart = new ChartInstance();
                            heatChart.dstSheet_ = newSheet;
                            heatChart.column_ = srcColumn - 1;
                            heatChart.row_ = srcRow - 1;
                            heatChart.context_ = heatIdx;
							heatChart.type_ = tags[i];
                            heatChart.title_ = "Lap Times";
                            heatChart.seriesLabels_ = new List<String>();
                            HeatModel model = race.Config.Heats[heatIdx];
                            for (int i2 = 0; i2 < model.Drivers.Length; ++i2)
                            {
                                heatChart.seriesLabels_.Add(model.Drivers[i2].Driver.Driver.Name);
                            }
                            charts.Add(heatChart);

                            CellData chartCell = new CellData(null);
                            AddCell(cells, true, true, chartCell);
                        }
                        else if (tags[i].CompareTo("HeatLapTimesData") == 0)
                        {
                            GetHeatLapTimesCells(cells, tags[i], srcRow, newSheet, race, chartData);
                            if (cells.Count == 0)
                            {
                                AddCell(cells, true, true, null);
                            }
                        }
                        else if (tags[i].CompareTo("GraphOverallLapTimesData") == 0)
                        {
                            // The overall chart uses context 0, so CreateChart reads the single
                            // overall block. There is one series label per configured driver, in
                            // the same order as the data rows.
                            ChartInstance overallChart = new ChartInstance();
                            overallChart.dstSheet_ = newSheet;
                            overallChart.column_ = srcColumn - 1;
                            overallChart.row_ = srcRow - 1;
                            overallChart.context_ = 0;
							overallChart.type_ = tags[i];
                            overallChart.title_ = "Race Leader";
                            overallChart.seriesLabels_ = new List<String>();
                            for (int i2 = 0; i2 < race.Config.Drivers.Count; ++i2)
                            {
                                overallChart.seriesLabels_.Add(race.Config.Drivers[i2].Driver.Name);
                            }
                            charts.Add(overallChart);

                            CellData chartCell = new CellData(null);
                            AddCell(cells, true, true, chartCell);
                        }
                        else if (tags[i].CompareTo("OverallLapTimesData") == 0)
                        {
                            // Built once per export, like the heat chart data.
                            GetOverallLapTimesCells(cells, tags[i], srcRow, newSheet, race, chartData);
                            if (cells.Count == 0)
                            {
                                AddCell(cells, true, true, null);
                            }
                        }
                        else if ( (i == 0) && (tags.Length > 1) )
                        {
                            localTitle = tags[0];
                        }
                    }
                }
            }
            // Fallback for plain cells and unmatched tags: the template value is returned as it
            // was.
            if (cells.Count == 0)
            {
                CellData cell2 = new CellData(cell.Value);
                AddCell(cells, true, true, cell2);
            }
            return cells;
        }

        /// <summary>
        /// Copies a template sheet into newSheet cell by cell, expanding tags into grids. offset[c]
        /// counts rows pushed down in template column c by earlier multi-row grids, and colOffset
        /// counts columns pushed right in the current row by earlier wide grids. Three control tags
        /// write nothing themselves: "*RowBreak" raises every column's offset to the largest,
        /// "*AutoFit_min_max" sets autofit bounds, and "*Width_n" fixes a column width. Both width
        /// settings are applied after all cells are written.
        /// </summary>
        private static void CopySheetTemplate(Window window, ExcelWorksheet sheet, ExcelWorksheet newSheet,
                                              TrackModel track, Race race, List<ChartInstance> charts, Dictionary<String, ChartData> chartData,
                                              List<RaceParticpant> finalStandings, List<double> finalScores, int heatIdx)
        {
            // Dimension is null for a sheet with no cells, and such a sheet is skipped.
            if (sheet.Dimension == null)
            {
                return;
            }

            int minWidth = 0;
            int maxWidth = 0;
            List<WidthData> widthData = new List<WidthData>();

            // Copy every row
            if (sheet.Dimension.Start.Row <= sheet.Dimension.End.Row)
            {
                // Indexed by the one-based template column number, hence the extra slot.
                int[] offset = new int[sheet.Dimension.End.Column + 1];

                for (int srcRow = sheet.Dimension.Start.Row; srcRow <= sheet.Dimension.End.Row; ++srcRow)
                {
                    // The horizontal shift starts again at zero for each template row.
                    int colOffset = 0;
                    // Copy every column in the row
                    for (int srcColumn = sheet.Dimension.Start.Column; srcColumn <= sheet.Dimension.End.Column; ++srcColumn)
                    {
                        int row = srcRow;
                        int column = srcColumn;
                        string tag = sheet.Cells[row, column].Value as string;
                        if (tag != null)
                        {
                            // Example: if column A has grown by 4 rows and column B by 0, after
                            // *RowBreak both offsets are 4, so later rows start below the tallest
                            // block.
                            if (tag.CompareTo("*RowBreak") == 0)
                            {
                                int max = 0;
                                for (int i3 = 0; i3 < offset.Length; ++i3)
                                {
                                    if (offset[i3] > max)
                                    {
                                        max = offset[i3];
                                    }
                                }

                                for (int i3 = 0; i3 < offset.Length; ++i3)
                                {
                                    offset[i3] = max;
                                }
                            }
                            else if (tag.StartsWith("*AutoFit_"))
                            {
                                // Example: "*AutoFit_10_40" gives a minimum of 10 and a maximum of
                                // 40. A malformed tag is logged, and any value parsed before the
                                // failure stays set.
                                try
                                {
                                    String[] splits = tag.Split('_');
                                    minWidth = Convert.ToInt32(splits[1]);
                                    maxWidth = Convert.ToInt32(splits[2]);
                                }
                                catch(Exception)
                                {
                                    Logger.GetInstance().LogMsg(5, "XLS", "Exception caught");
                                }
                            }
                            else if (tag.StartsWith("*Width_"))
                            {
                                try
                                {
                                    String[] splits = tag.Split('_');
                                    // The width is stored against the template column number.
                                    int size = Convert.ToInt32(splits[1]);
                                    widthData.Add(new WidthData(column, size));
                                }
                                catch (Exception)
                                {
                                    Logger.GetInstance().LogMsg(5, "XLS", "Exception caught");
                                }
                            }
                            else
                            {
                                ExcelRange sourceCell = sheet.Cells[row, column];
                                // The grid's top-left cell goes at the template position, shifted
                                // by this row's colOffset and this column's offset. Chart tags
                                // also use these shifted coordinates to place charts and record
                                // data rows.
                                List<List<CellData>> cells = GetTemplateCells(sourceCell, column + colOffset, row + offset[srcColumn], newSheet,
                                                                             track, race, charts, chartData,
                                                                             finalStandings, finalScores, heatIdx);
                                int lrColumn = 0;
                                for (int src_row = 0; src_row < cells.Count; ++src_row)
                                {
                                    int lcColumn = 0;
                                    // Each grid row after the first pushes this template column
                                    // down one more row, both for the rest of this grid and for
                                    // later template rows in the same column.
                                    if (src_row != 0)
                                    {
                                        ++offset[srcColumn];
                                    }
                                    for (int src_col = 0; src_col < cells[src_row].Count; ++src_col)
                                    {
                                        if (src_col != 0)
                                        {
                                            ++lcColumn;
                                        }
                                        // Copying the template cell first carries its formatting
                                        // to every cell of the grid; the value is then
                                        // overwritten.
                                        sheet.Cells[row, column].Copy(newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn]);
                                        if (cells[src_row][src_col] != null)
                                        {
                                            newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Value = cells[src_row][src_col].cellValue_;
                                            string rgbStr = sheet.Cells[row, column].Style.Fill.BackgroundColor.Rgb;
                                            // Lane colours and thin light grey borders are applied
                                            // only when the template cell has no background colour
                                            // of its own, so template styling takes precedence.
                                            if (rgbStr == null)
                                            {
                                                if (cells[src_row][src_col].fontColor_ != Color.Empty)
                                                {
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Font.Color.SetColor(cells[src_row][src_col].fontColor_);
                                                }
                                                if (cells[src_row][src_col].backroundColor_ != Color.Empty)
                                                {
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Fill.BackgroundColor.SetColor(cells[src_row][src_col].backroundColor_);

                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Border.Top.Color.SetColor(Color.LightGray);
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Border.Bottom.Color.SetColor(Color.LightGray);
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Border.Left.Color.SetColor(Color.LightGray);
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                                                    newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Style.Border.Right.Color.SetColor(Color.LightGray);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A null entry clears the copied tag text, leaving
                                            // only the template formatting.
                                            newSheet.Cells[row + offset[srcColumn], column + colOffset + lcColumn].Value = null;
                                        }
                                        // Every written column takes the template column's width,
                                        // so a wide grid repeats the tag column's width across its
                                        // span.
                                        newSheet.Column(column + colOffset + lcColumn).Width = sheet.Column(column).Width;

                                    }

                                    // lcColumn is the last column index used in this grid row, and
                                    // the widest row sets how far later cells in this template row
                                    // move right. Example: a three-column grid moves them two
                                    // columns right, because the tag cell itself is one of the
                                    // three.
                                    if (lrColumn < lcColumn)
                                    {
                                        lrColumn = lcColumn;
                                    }
                                }
                                colOffset += lrColumn;
                            }
                        }
                        else if (sheet.Cells[row, column].Value != null)
                        {
                            // Copy this cell
                            sheet.Cells[row, column].Copy(newSheet.Cells[row + offset[srcColumn], column + colOffset]);
                        }
                    }
                }
            }

            // Both bounds start at 0, so autofit runs only when an *AutoFit tag set a positive
            // maximum.
            if (minWidth >= 0 && maxWidth > 0)
            {
                newSheet.Cells.AutoFitColumns(minWidth, maxWidth);
            }

            // Fixed widths are applied last, so they override autofit for their columns.
            foreach (WidthData width in widthData)
            {
                newSheet.Column(width.column_).Width = (double)width.width_;
            }
        }

        /// <summary>
        /// Builds parallel lists of participants and scores. First come the ranked drivers the
        /// standings return for positions 0 up to the driver count minus 1, then every configured
        /// driver not among them, each with score -100000.0. Example: with five configured drivers
        /// and four ranked, the four come first in order, followed by the fifth.
        /// </summary>
        private static void GetRaceInfo(Race race, out List<RaceParticpant> finalStandings, out List<double> finalScores)
        {
            finalStandings = new List<RaceParticpant>();
            finalScores = new List<double>();

            Dictionary<long, int> nameTable = new Dictionary<long, int>();
            for (int i = 0; i < race.Config.Drivers.Count; ++i)
            {
                int idx;
                double score;
                RaceParticpant participant = race.Standings.GetFinalStandingsDriver(i, race.Config.ScoringMethod, race.Config.OverallAccumulate, race.Config.GroupMinAdvancing, race.Config.StepUp, out idx, out score);
                // A position with no participant is skipped, so the two lists stay dense and equal
                // in length.
                if (participant != null)
                {
                    finalStandings.Add(participant);
                    finalScores.Add(score);
                    nameTable.Add(participant.Driver.DriverId, i);
                }
            }

            // Add in any missing drivers
            foreach (RaceParticpant driver in race.Config.Drivers)
            {
                int index;
                if (!nameTable.TryGetValue(driver.Driver.DriverId, out index))
                {
                    finalStandings.Add(driver);
                    finalScores.Add(-100000.0);
                    nameTable.Add(driver.Driver.DriverId, -1);
                }
            }
        }

        /// <summary>
        /// Draws a line chart with markers, named from type and context, 640 by 480 pixels at the
        /// tag's cell, with one series per lane or driver. The block for context c starts at
        /// startRow + c × (2 × numSeries + 1): a count row, then a pair of rows per series.
        /// Example: 4 lanes, heat 2 and startRow 10 give a start of 28, the count row at 28, and
        /// series 0 in rows 29 and 30.
        /// </summary>
        private static void CreateChart(ChartData data, ChartInstance chart)
        {
            ExcelChart draw = chart.dstSheet_.Drawings.AddChart(chart.type_ + chart.context_.ToString(), eChartType.LineMarkers);
            draw.Title.Text = chart.title_;
            draw.SetPosition(chart.row_, 0, chart.column_, 0);
            draw.SetSize(640, 480);

            int start = data.startRow_ + ((chart.context_ * 2 * data.numSeries_) + chart.context_);

            for (int i = 0; i < data.numSeries_; ++i)
            {
                int dataRow = start + (i * 2)  + 1;
                int endColumn;
                // The count cell may hold a double or an int, and either becomes the last column
                // of the series.
                if (data.dataSheet_.Cells[start, i + 1].Value is double)
                {
                endColumn = (int)(double)data.dataSheet_.Cells[start, i + 1].Value;
                }
                else
                {
                    endColumn = (int)data.dataSheet_.Cells[start, i + 1].Value;
                }
                // Series with a count of zero or less are left out, together with their label.
                if (endColumn > 0)
                {
                    // EPPlus takes the first range as the series values and the second as the X
                    // values, so the row after dataRow supplies values and dataRow supplies the X
                    // axis, across columns 1 to endColumn.
                    ExcelChartSerie serie = draw.Series.Add(
                        data.dataSheet_.Cells[dataRow + 1, 1, dataRow + 1, endColumn],   // Lap Numbers
                        data.dataSheet_.Cells[dataRow, 1, dataRow, endColumn]);    // Lap Times

                    serie.Header = chart.seriesLabels_[i];
                }
            }
        }

        /// <summary>
        /// Ranks the race once, then copies each template sheet according to its name. "#Heat"
        /// becomes "Heat 1", "Heat 2" and so on, one per heat with that heat's index.
        /// "#SeasonRaces" gives one sheet per season race with that race's own standings. Any other
        /// sheet is copied once under its own name as a whole-race sheet. Charts are created after
        /// all sheets so every data block exists. A save error is shown in a message box rather
        /// than thrown.
        /// </summary>
        private static void CopyTemplate(Window window, ExcelPackage template, TrackModel track,
                                         Race race, ExcelPackage export)
        {
            List<RaceParticpant> finalStandings;
            List<double> finalScores;         
            GetRaceInfo(race, out finalStandings, out finalScores);
            List<ChartInstance> charts = new List<ChartInstance>();
            Dictionary<String, ChartData> chartData = new Dictionary<string, ChartData>();

            foreach (ExcelWorksheet sheet in template.Workbook.Worksheets)
            {
                ExcelWorksheet newSheet = null;
                if (sheet.Name.CompareTo("#Heat") == 0)
                {
                    for (int heat = 0; heat < race.Config.Heats.Count; ++heat)
                    {
                        newSheet = export.Workbook.Worksheets.Add("Heat " + (heat+1).ToString());
                        CopySheetTemplate(window, sheet, newSheet, track, race, charts, chartData, finalStandings, finalScores, heat);
                    }
                }
                else if (sheet.Name.CompareTo("#SeasonRaces") == 0)
                {
                    Season season = race.GetSeason;
                    if (season != null)
                    {
                        // Sheet names number race dates and letter races within a date: two races
                        // on one date followed by a new date give "Race 1a", "Race 1b", "Race 2a".
                        // suffix starts one before 'a', so the first increment gives 'a'.
                        int prefix = 0;
                        int suffix = 'a' - 1;
                        string lastDate = "";
                        foreach (Race subRace in season.Races)
                        {
                            if (subRace.EventModel.Date.CompareTo(lastDate) != 0)
                            {
                                ++prefix;
                                suffix = 'a' - 1;
                                lastDate = subRace.EventModel.Date;
                            }
                            ++suffix;
                            // Each season race sets up its own season and refreshes its drivers
                            // before its standings are computed, so season tags on its sheet read
                            // that race's state.
                            subRace.CreateSeason(false);
                            if (subRace.GetSeason != null)
                            {
                                subRace.GetSeason.UpdateCurrentDrivers(subRace, subRace.Config.Drivers, subRace.EventIndex, true);
                            }
                            List<RaceParticpant> finalSubStandings;
                            List<double> finalSubScores;
                            GetRaceInfo(subRace, out finalSubStandings, out finalSubScores);
                            newSheet = export.Workbook.Worksheets.Add("Race " + prefix.ToString() + ((char)(suffix)).ToString());
                            // The outer race's track supplies the lane colours for every season
                            // race sheet.
                            CopySheetTemplate(window, sheet, newSheet, track, subRace, charts, chartData, finalSubStandings, finalSubScores, -1);
                        }
                        
                    }
                }
                else
                {
                    newSheet = export.Workbook.Worksheets.Add(sheet.Name);
                    CopySheetTemplate(window, sheet, newSheet, track, race, charts, chartData, finalStandings, finalScores, -1);
                }
            }

            foreach (ChartInstance chart in charts)
            {
                ChartData data;
                // Charts whose data tag never appeared in the template have no entry and are
                // skipped.
                if (chartData.TryGetValue(chart.type_, out data))
                {
                    CreateChart(data, chart);
                }
            }

            try
            {
                export.Save();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Save Failed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Resolves the template, replaces any existing output file and fills the output through
        /// CopyTemplate. templatePath is used as given when that file exists; otherwise it is
        /// joined to startDir with a backslash. A missing template, or an IOException while
        /// deleting the old output, is reported in a message box and nothing is written.
        /// </summary>
        public static void ExportSingleRaceStats(Window window, String startDir, String templatePath, TrackModel track, Race race, String filename)
        {
            FileInfo existingFile;
            if (File.Exists(templatePath))
            {
                existingFile = new FileInfo(templatePath);
            }
            else
            {
                String dirPath = startDir + "\\" + templatePath;
                if (!File.Exists(dirPath))
                {
                    System.Windows.Forms.MessageBox.Show("Unable to find template file '" + dirPath + "'", "Save Failed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                existingFile = new FileInfo(dirPath);
            }
            ExcelPackage template = new ExcelPackage(existingFile);

            FileInfo newFile = new FileInfo(filename);
            if (newFile.Exists)
            {
                try
                {
                    // ExcelPackage opens an existing file as a workbook, so the old output is
                    // deleted and a fresh FileInfo is taken to make the export start from an empty
                    // package.
                    newFile.Delete();
                    newFile = new FileInfo(filename);
                }
                catch (IOException ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message, "Save Failed (could not create new output file)", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }
            ExcelPackage export = new ExcelPackage(newFile);

            CopyTemplate(window, template, track, race, export);
        }
    }
}

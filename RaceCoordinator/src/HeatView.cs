/*
 * Builds the DataSet the heat lists display. Every GetModel variant makes the same empty Heats
 * table through CreateHeatSet and adds one row per heat through AddHeat. Each row carries its own
 * nested DataSet with a Lanes table, one row per driver. The variant taking race settings first
 * builds the heats through ManageHeat.GetHeats, loads the track by id and then goes through the
 * list variant.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RaceCoordinator
{
    /// <summary>
    /// Turns heats into the DataSet the heat list boxes bind to: one row per heat (HeatNumber,
    /// Group, StepNumber, Enabled, BackgroundColor) whose HeatData holds one row per lane.
    /// </summary>
    public class HeatView
    {
        /// <summary>
        /// Used only by the race-settings GetModel, for GetHeats and GetTrack.
        /// </summary>
        private Database db_;

        public HeatView(Database db)
        {
            db_ = db;
        }

        public DataSet GetModel(TrackModel track, List<HeatModel> heats, bool showImages)
        {
            DataSet ds = CreateHeatSet();
            // A null heat list gives an empty Heats table, not a null DataSet.
            if (heats != null)
            {
                for (int i = 0; i < heats.Count; i++)
                {
                    // The displayed heat number is the list position plus one, not
                    // HeatModel.Number. firstLane is 0, so driver index i is lane i.
                    AddHeat(ds, track, heats[i], i + 1, heats[i].Drivers, 0, showImages);
                }
            }
            return ds;
        }

        /// <summary>
        /// A heat list with one heat holding the one driver on its lane.
        /// </summary>
        public DataSet GetModel(TrackModel track, DriverHeatData driver, int lane, int heatNumber, int group)
        {
            DataSet ds = CreateHeatSet();
            // The single driver is placed at firstLane = lane, so for lane 2 the row shows Lane 3
            // with track.Lanes[2]'s colours. The group is passed unchanged, and AddHeat adds 1 to
            // it.
            HeatModel heat = new HeatModel(group, driver.StepNumber, new DriverHeatData[] { driver });
            AddHeat(ds, track, heat, heatNumber, heat.Drivers, lane, false);
            return ds;
        }

        /// <summary>
        /// The heats a race setup would build on the track, as ManageHeat.GetHeats makes them.
        /// </summary>
        public DataSet GetModel(string startDir, long trackId, string practicePrefix, string practiceLap,
            int rotationType, int repeatHeatCount, bool allowGhostCars, int scoringMethod, bool accumulate, bool stepUp, int stepUpCount,
            List<string> customHeatFiles, List<int> customSequence, List<RaceParticpant> drivers, Standings_v2 standings, bool showImages,
            bool groupUse, int groupMaxGroups, bool groupBalanceSeeds, bool groupEmptyLanes, bool groupForceMultiple, bool groupRotateHeats,
            bool reverseHeats, bool quickRace)
        {
            // The group outputs GetHeats returns are not used here.
            List<int> groups;
            int groupExtras, groupMax;
            List<HeatModel> heats = ManageHeat.GetHeats(db_, startDir, trackId, practicePrefix, practiceLap, rotationType, repeatHeatCount,
                allowGhostCars, scoringMethod, accumulate, stepUp, stepUpCount, customHeatFiles, customSequence, drivers, standings,
                groupUse, groupMaxGroups, groupBalanceSeeds, groupEmptyLanes, groupForceMultiple, groupRotateHeats,
                out groups, out groupExtras, out groupMax, reverseHeats, quickRace);
            // The track is loaded by id to get the lane colours.
            return GetModel(TrackModel.GetTrack(db_, startDir, trackId), heats, showImages);
        }

        private static DataSet CreateHeatSet()
        {
            DataSet ds = new DataSet();
            DataTable table = ds.Tables.Add("Heats");
            table.Columns.Add("HeatNumber", typeof(int));
            table.Columns.Add("Group", typeof(int));
            table.Columns.Add("StepNumber", typeof(int));
            table.Columns.Add("Enabled", typeof(bool));
            table.Columns.Add("BackgroundColor", typeof(string));
            // The HeatData cell holds a whole DataSet, the per-lane table for that heat.
            table.Columns.Add("HeatData", typeof(DataSet));
            return ds;
        }

        private static void AddHeat(DataSet ds, TrackModel track, HeatModel heat, int heatNumber, HeatDrivers drivers, int firstLane, bool showImages)
        {
            DataSet heatData = new DataSet();
            DataTable lanes = heatData.Tables.Add("Lanes");
            lanes.Columns.Add("Lane", typeof(int));
            lanes.Columns.Add("Name", typeof(string));
            lanes.Columns.Add("Nickname", typeof(string));
            lanes.Columns.Add("DriverId", typeof(long));
            lanes.Columns.Add("Color", typeof(string));
            lanes.Columns.Add("FontColor", typeof(string));
            lanes.Columns.Add("ImageUri", typeof(string));
            for (int i = 0; i < drivers.Length; i++)
            {
                int lane = firstLane + i;
                DriverModel driver = drivers[i].Driver.Driver;
                DataRow row = lanes.NewRow();
                // Lane numbers are stored 1-based.
                row["Lane"] = lane + 1;
                row["Name"] = driver.Name;
                row["Nickname"] = driver.Nickname;
                row["DriverId"] = driver.DriverId;
                // With no track, or a lane past the track's lane list, Color and FontColor stay
                // DBNull.
                if (track != null && lane < track.Lanes.Length)
                {
                    row["Color"] = track.Lanes[lane].Color;
                    row["FontColor"] = track.Lanes[lane].FontColor;
                }
                if (showImages)
                {
                    // ImageUri stays DBNull when images are off.
                    row["ImageUri"] = driver.ImageUri;
                }
                lanes.Rows.Add(row);
            }

            DataRow heatRow = ds.Tables[0].NewRow();
            heatRow["HeatNumber"] = heatNumber;
            // Groups are stored 1-based: group 0 is shown as 1.
            heatRow["Group"] = heat.Group + 1;
            heatRow["StepNumber"] = heat.StepNumber;
            // Every row is enabled with a transparent background; nothing in this code changes
            // either value.
            heatRow["Enabled"] = true;
            heatRow["BackgroundColor"] = "Transparent";
            heatRow["HeatData"] = heatData;
            ds.Tables[0].Rows.Add(heatRow);
        }
    }
}

/*
 * Observable list of lanes that converts to and from the hashtable rows used for storage.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System;
using System.Collections.ObjectModel;

namespace RaceCoordinator
{
    [global::System.Serializable]
    public class LaneModels : ObservableCollection<LaneModel>
    {
        public int Length { get { return Count; } }

        public static implicit operator LaneModels(LaneModel[] lanes)
        {
            LaneModels models = new LaneModels();
            foreach (LaneModel lane in lanes)
            {
                models.Add(lane);
            }
            return models;
        }

        public static implicit operator LaneModel[](LaneModels lanes)
        {
            return new List<LaneModel>(lanes).ToArray();
        }

        /// <summary>
        /// Builds one LaneModel per row, keeping the row order.
        /// </summary>
        public static LaneModels GetLanes(List<Hashtable> laneRows)
        {
            LaneModels lanes = new LaneModels();
            foreach (Hashtable lane in laneRows)
            {
                lanes.Add(LaneModel.InitLane(lane));
            }

            return lanes;
        }

        /// <summary>
        /// Converts each lane back to a row in collection order; ExpertTrackSetup keeps the result
        /// as its lane snapshot.
        /// </summary>
        public List<Hashtable> ToHashTable()
        {
            List<Hashtable> laneRows = new List<Hashtable>();
            foreach(LaneModel laneModel in this)
            {
                laneRows.Add(laneModel.ToHashtable());
            }
            return laneRows;
        }
    }
}

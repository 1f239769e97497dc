/*
 * Converts between lists of stored row tables and an observable collection of segment models,
 * building one model per row in list order and exporting each model's row as a clone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
 
namespace RaceCoordinator
{
    [Serializable]
    public class SegmentModels : ObservableCollection<SegmentModel>
    {
        public static SegmentModels GetSegments(List<Hashtable> segmentRows)
        {
            SegmentModels models = new SegmentModels();

            foreach (Hashtable row in segmentRows)
            {
                models.Add(SegmentModel.InitSegment(row));
            }

            return models;
        }

        public List<Hashtable> ToHashTable()
        {
            List<Hashtable> rows = new List<Hashtable>();

            foreach (SegmentModel segmentModel in this)
            {
                // Each row is a separate clone, so editing the returned list leaves these segments
                // unchanged.
                rows.Add(segmentModel.ToHashtable());
            }
            return rows;
        }
    }
}

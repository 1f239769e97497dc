/*
 * Wraps one stored row table as a segment whose label and length read and write straight into that
 * row, raising a change notice on each write.
 */
using System;
using System.Collections;
 
namespace RaceCoordinator
{
    [Serializable]
    public class SegmentModel : ModelBase
    {
        public static readonly string LABEL = "label";
        public static readonly string LENGTH = "length";
        private static Hashtable defaults_ = new Hashtable() {
            { LABEL, "xxx"},
            { LENGTH, 7.541666666666667}};

        private Hashtable config_ = null;

        private SegmentModel() { }

        public static SegmentModel InitSegment(Hashtable row)
        {
            SegmentModel model = new SegmentModel();
            // The row is kept by reference, so setter writes also change the caller's table.
            model.config_ = row;

            // Returns null, not a model, when the row is null.
            return ((model.config_ != null) ? model : null);
        }

        /// <summary>
        /// Returns the shared static table itself rather than a copy.
        /// </summary>
        public static Hashtable Default { get { return defaults_; } }

        public override Hashtable ToHashtable()
        {
            // Hashtable.Clone is shallow: a new table holding the same keys and values.
            return config_.Clone() as Hashtable;
        }

        public String Label
        {
            get { return Database.RowKeyToString(config_, LABEL); }
            set
            {
                config_[LABEL] = value;
                // The notice fires after the row is updated, so listeners read the new value.
                NotifyPropertyChanged("Label");
            }
        }

        public double Length
        {
            get { return Database.RowKeyToDouble(config_, LENGTH); }
            set
            {
                config_[LENGTH] = value;
                NotifyPropertyChanged("Length");
            }
        }

    }
}

/*
 * Builds, edits, checks and saves the list of heats that say which driver races in which lane of a
 * track. The static generators can also be called from elsewhere. GetHeats reads the lane count,
 * can split drivers into groups, and then hands off to the practice, single-lane, solo,
 * round-robin or custom-file builder. Those builders order heats by group (ResortGroupHeats) and
 * then by throttle (AdjustHeatsByThrottleID). In the window, heatModel_ holds the heats; every
 * edit changes it and then rebuilds HeatListBox's bound data set from it. dirty_ records unsaved
 * edits, which are checked when the window closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
	public partial class ManageHeat : Window
	{
		/// <summary>
		/// Static, so every window and every static generator sees the same value. It picks the
		/// analog packing branch in SingleLaneByLaneCount, and it is the only route to true
		/// any-lane solo heats in GetHeats. It starts false, and only SetupAnalog and SetupDigital
		/// write it.
		/// </summary>
		private static bool analog_ = false;
		/// <summary>
		/// Rotation type codes that GetHeats switches on. CUSTOM_ has no case of its own, so it and
		/// any unknown value go to the default branch, which loads heats from files.
		/// </summary>
		public const int PRACTICE_ = 0;
		public const int ROUND_ROBIN_ = 1;
		public const int STEP_UP_ = 2;
		public const int CUSTOM_ = 3;
		public const int SINGLE_LANE_ = 4;
		public const int SOLO_ = 5;
		public const int SOLO_ANY_LANE_ = 6;
		public const int ROUND_ROBIN_EURO = 7;
		public const int ROUND_ROBIN_CUSTOM = 8;
		public const int ROUND_ROBIN_FRIENDLY = 9;
        public const int GHOST_CAR_RECORDING = 10;
        /// <summary>
        /// Set by each editing handler and cleared after construction, saving and loading.
        /// HandleWindowClosing asks for confirmation only while it is set.
        /// </summary>
        private bool dirty_;
        private Database db_;
        private string startDir_;
        private WindowPlacementManager placementManager_;
		private TrackModel track_;
		private long trackId_;
		/// <summary>
		/// The working heat list. Row i of HeatListBox's data set is used directly as heatModel_[i]
		/// by the add, remove and remove-heat handlers, so the view must be rebuilt after every
		/// change to this list.
		/// </summary>
		private List<HeatModel> heatModel_;
		/// <summary>
		/// Placeholder seeded drivers rebuilt by SetupDrivers. Custom heat files and ConvertToJSON
		/// refer to drivers by their position in this list.
		/// </summary>
		private List<RaceParticpant> drivers_;
		/// <summary>
		/// A custom layout loaded by LoadCB. While it is non-null, changing the driver count
		/// re-maps this layout instead of keeping the current heats. CreateRaceHeats resets it to
		/// null.
		/// </summary>
		private List<CustomHeatConfigModel> heatConfig_;
		/// <summary>
		/// The lane list box of whichever heat last had a lane selected. HeatLaneSelectionChangedCB
		/// keeps at most one heat's lane selected at a time.
		/// </summary>
		private ListBox heatLaneSelected_;

		/// <summary>
		/// Path of the last file written by SaveAsCB.
		/// </summary>
		private string customFileName_ = null;

		/// <summary>
		/// Generation options passed to CreateRaceHeats by the regenerate buttons. In this class
		/// they are set only in the constructor.
		/// </summary>
		private int repeatHeatsCount_;
		private bool addGhostCars_;
		private int scoringMethod_;
		private bool accumulate_;
		private bool groupUse_;
		private int groupAdvance_;
		private bool groupBalance_;
		private bool groupEmptyLanes_;
		private bool groupForceMultiple_;
		private bool groupRotateHeats_;

        public ManageHeat(Database db, string startDir, long trackId, WindowPlacementManager placementManager)
		{
			// InitializeComponent has to run first because the lines below use the named controls.
			this.InitializeComponent();

			this.BackgroundImage.Visibility = System.Windows.Visibility.Collapsed;

			this.db_ = db;
			this.startDir_ = startDir;
            this.placementManager_ = placementManager;

			this.trackId_ = trackId;

			// Loaded once. Its Lanes array sets the lane count for new heats, for validation and
			// for loading custom files.
			this.track_ = TrackModel.GetTrack(db_, startDir_, trackId);

			this.Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);

            this.DriverCount.Text = "20";
			this.GroupNumber.Text = "1";
			repeatHeatsCount_ = 1;
			addGhostCars_ = false;
			scoringMethod_ = 0;
			accumulate_ = true;
			groupUse_ = false;
			groupAdvance_ = 0;
			groupBalance_ = false;
			groupEmptyLanes_ = true;
			groupForceMultiple_ = false;
			groupRotateHeats_ = true;

            // The initial layout is a plain round robin (rotation type 1) with no step-up, no
            // grouping and no reversal.
            CreateRaceHeats(null, null, 1, repeatHeatsCount_, addGhostCars_, scoringMethod_, accumulate_, false, 0, groupUse_, groupAdvance_, groupBalance_, groupEmptyLanes_, groupForceMultiple_, groupRotateHeats_, false);

            SetupDigital();
            // Cleared last, so the window opens counted as unsaved-free even though the steps
            // above generated heats.
            dirty_ = false;
		}

		/// <summary>
		/// Because of the Conditional attribute, calls to this method remain only when WITH_ANALOG
		/// is defined.
		/// </summary>
		[System.Diagnostics.Conditional("WITH_ANALOG")]
		private static void SetupAnalog()
		{
			analog_ = true;
		}

		/// <summary>
		/// Calls remain only when WITH_DIGITAL is defined. Without that symbol, analog_ keeps
		/// whatever value it last had.
		/// </summary>
		[System.Diagnostics.Conditional("WITH_DIGITAL")]
		private static void SetupDigital()
		{
			analog_ = false;
		}

        /// <summary>
        /// Turns the DriverCount text into that many placeholder drivers named "#n Seed", with ids
        /// 1..n. It also binds RightListBox to the available drivers for that list. Returns the
        /// count it used.
        /// </summary>
        private int SetupDrivers()
        {
            int numDrivers = 1;
            try
            {
                // If parsing fails, a warning is shown and the default of 1 stays. A parsed value
                // of zero or below gives an empty driver list and no warning.
                numDrivers = Convert.ToInt32(DriverCount.Text, 10);
            }
            catch { System.Windows.Forms.MessageBox.Show("Number of drivers is not a valid integer greater than 0", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); }

            drivers_ = new List<RaceParticpant>();
            for (int i = 0; i < numDrivers; i++)
            {
                // Example: with "3", this builds "#1 Seed", "#2 Seed" and "#3 Seed" with ids 1, 2
                // and 3. Ids start at 1, so they never clash with the id 0 used by Empty
                // placeholders.
                drivers_.Add(new RaceParticpant(new DriverModel(startDir_, i + 1, "#" + (i + 1).ToString() + " Seed"), null, i + 1));
            }

            DriverModelView driverModelView = new DriverModelView(db_, drivers_);
            DriverView driverView = new DriverView(driverModelView.AvailableDrivers);
            this.RightListBox.DataContext = driverView.GetModel();

            return numDrivers;
        }

        /// <summary>
        /// Regenerates drivers_ and heatModel_ from scratch and drops any loaded custom layout. No
        /// custom files or standings are passed, so a custom rotation type gets nothing to load.
        /// </summary>
        private void CreateRaceHeats(string practicePrefix, string practiceLap, int rotationType, int repeatHeatsCount, bool addGhostCars, int scoringMethod, bool accumulate, bool stepUp, int numStepUp, bool groupUse, int groupAdvancingDrivers, bool groupBalanceSeeds, bool groupEmptyLanes, bool groupForceMultiple, bool groupRotateHeats, bool reverseHeats)
        {
            SetupDrivers();
            heatConfig_ = null;

            List<int> groups;
            int dummy0, dummy1;
            // The group assignment and group counts come back through out parameters and are not
            // used here. The window only shows the resulting heats.
            heatModel_ = GetHeats(db_, startDir_, trackId_, practicePrefix, practiceLap, rotationType, repeatHeatsCount, addGhostCars, scoringMethod, accumulate, stepUp, numStepUp, null, null, drivers_, null, groupUse, groupAdvancingDrivers, groupBalanceSeeds, groupEmptyLanes, groupForceMultiple, groupRotateHeats, out groups, out dummy0, out dummy1, reverseHeats, false);
            HeatView heatView = new HeatView(db_);
            this.HeatListBox.DataContext = heatView.GetModel(track_, heatModel_, false);
        }

        private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            // Answering No sets Cancel, which keeps the window open. Answering Yes, or having no
            // unsaved edits, lets it close.
            if (dirty_)
            {
                string s = "Heats have been changed. Close without saving?";

                System.Windows.MessageBoxResult confirmClose = System.Windows.MessageBox.Show(s, "Warning", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                if (confirmClose == System.Windows.MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                }
            }
        }

		/// <summary>
		/// Puts the driver selected in RightListBox into the selected lane of whichever heat that
		/// lane belongs to. The heat keeps its step number.
		/// </summary>
		private void AddButton_Click(object sender, RoutedEventArgs e)
		{
			int selectedDriver = this.RightListBox.SelectedIndex;
			if (selectedDriver < 0)
			{
				System.Windows.Forms.MessageBox.Show("Cannot add driver.  You must select a driver and a lane in a heat", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return;
			}

			int selectedLane = -1;
			if (heatLaneSelected_ != null)
			{
				selectedLane = heatLaneSelected_.SelectedIndex;
			}
			if (selectedLane < 0)
			{
				System.Windows.Forms.MessageBox.Show("Cannot add driver.  You must select a driver and a lane in a heat", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return;
			}

			// See what heat the selected lane belongs to.
			DataRowView drv = (DataRowView)heatLaneSelected_.DataContext;
			// Each heat row has its own HeatData data set. The selected lane list box's row view
			// points at one of them, which identifies the heat.
			DataSet laneDataSet = (DataSet)drv.Row["HeatData"];
			DataRow laneRow = laneDataSet.Tables[0].Rows[selectedLane];
			DataSet heatListSet = (DataSet)this.HeatListBox.DataContext;
			for (int heatIndex = 0; heatIndex < heatListSet.Tables[0].Rows.Count; heatIndex++)
			{
				DataRow heatRow = heatListSet.Tables[0].Rows[heatIndex];
				DataSet heatDataSet = (DataSet)heatRow["HeatData"];
				// A reference comparison of DataSet objects: the heat is the row whose HeatData is
				// the very same data set object.
				if (heatDataSet == laneDataSet)
				{
					// heatIndex is both the row position and the heatModel_ index. The chosen
					// driver replaces whatever sat in that lane, and the old lane list boxes go
					// away when the view is rebuilt below.
					heatModel_[heatIndex].Drivers[selectedLane] = new DriverHeatData(drivers_[selectedDriver], heatModel_[heatIndex].StepNumber);

					HeatView heatView = new HeatView(db_);
					this.HeatListBox.DataContext = heatView.GetModel(track_, heatModel_, false);
					break;
				}
			}
			// Set even if no heat row matched.
			dirty_ = true;
		}

		/// <summary>
		/// Replaces the selected lane's occupant with an Empty placeholder (id 0), using the same
		/// heat lookup as AddButton_Click.
		/// </summary>
		private void RemoveButton_Click(object sender, RoutedEventArgs e)
		{
			int selectedLane = -1;
			if (heatLaneSelected_ != null)
			{
				selectedLane = heatLaneSelected_.SelectedIndex;
			}
			if (selectedLane < 0)
			{
				System.Windows.Forms.MessageBox.Show("Cannot remove driver.  You must select a lane in a heat", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return;
			}

            // See what heat the selected lane belongs to.
		    DataRowView drv = (DataRowView)heatLaneSelected_.DataContext;
		    DataSet laneDataSet = (DataSet) drv.Row["HeatData"];
		    DataRow laneRow = laneDataSet.Tables[0].Rows[selectedLane];
			DataSet heatListSet = (DataSet)this.HeatListBox.DataContext;
			// There is no break here. The loop keeps scanning heatListSet, which still refers to
			// the data set captured before the rebind, so at most one row matches.
			for (int heatIndex = 0; heatIndex < heatListSet.Tables[0].Rows.Count; heatIndex++)
			{
				DataRow heatRow = heatListSet.Tables[0].Rows[heatIndex];
				DataSet heatDataSet = (DataSet)heatRow["HeatData"];
				if (heatDataSet == laneDataSet)
				{
					heatModel_[heatIndex].Drivers[selectedLane] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir_, 0, "Empty"), null, -1), heatModel_[heatIndex].StepNumber);

					HeatView heatView = new HeatView(db_);
					this.HeatListBox.DataContext = heatView.GetModel(track_, heatModel_, false);
				}
			}
			dirty_ = true;
		}

		private void AddHeatButton_Click(object sender, RoutedEventArgs e)
		{
            // The group is typed 1-based and stored 0-based. Both unparsable text and values below
            // 1 are rejected, and no heat is added.
            Int32 group = 0;
            try
            {
                group = Convert.ToInt32(GroupNumber.Text, 10) - 1;
            }
            catch { System.Windows.Forms.MessageBox.Show("Invalid group number. Group must be greater than or equal to 1", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            if (group < 0)
            {
                System.Windows.Forms.MessageBox.Show("Invalid group number. Group must be greater than or equal to 1", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            int numLanes = track_.Lanes.Length;
            DriverHeatData[] driverData = new DriverHeatData[numLanes];
            for (int lane = 0; lane < numLanes; lane++)
            {
                // The new heat gets an Empty placeholder in every track lane. The lanes use step
                // -1 while the heat itself uses step 0, and the heat goes to the end of the list.
                driverData[lane] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir_, 0, "Empty"), null, -1), -1);
            }

            HeatModel newHeat = new HeatModel(group, 0, driverData);

            heatModel_.Add(newHeat);

            HeatView heatView = new HeatView(db_);
			this.HeatListBox.DataContext = heatView.GetModel(track_, heatModel_, false);
			dirty_ = true;
		}

		private void RemoveHeatButton_Click(object sender, RoutedEventArgs e)
		{
            // At least one heat must remain. ConvertToJSON reads the lane count from the first
            // heat.
            if (heatModel_.Count <= 1)
            {
                System.Windows.Forms.MessageBox.Show("Cannot remove heat.  You must have at least one heat", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

			// The list box index is used directly as the heatModel_ index.
			int selectedHeat = this.HeatListBox.SelectedIndex;
			if (selectedHeat >= 0)
			{
				heatModel_.RemoveAt(selectedHeat);

				HeatView heatView = new HeatView(db_);
				this.HeatListBox.DataContext = heatView.GetModel(track_, heatModel_, false);
				dirty_ = true;
			}
			else System.Windows.Forms.MessageBox.Show("Cannot remove heat.  Did you select one?", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
		}

		/// <summary>
		/// Each heat shows its lanes in its own list box. This handler keeps the lane selection to
		/// a single heat. Example: if A was selected and the user picks in B, clearing A raises A's
		/// own SelectionChanged. That inner call sees A as both sender and current, changes nothing
		/// and stores A. Back in the outer call, B is stored.
		/// </summary>
		private void HeatLaneSelectionChangedCB(object sender, SelectionChangedEventArgs e)
		{
			ListBox currentListBox = (ListBox)sender;

			if (heatLaneSelected_ != null)
			{
				if (currentListBox != heatLaneSelected_)
				{
					heatLaneSelected_.SelectedIndex = -1;
				}
			}
			heatLaneSelected_ = currentListBox;
		}

		/// <summary>
		/// Returns an empty list when the track is not found. A numLanes of 0 means use the track's
		/// own lane count; GetHeats passes 1 for ghost-car recording, which builds a single-lane
		/// heat.
		/// </summary>
		public static List<HeatModel> Practice(Database db, string startDir, string bestLaneLapPrefix, string lap, long trackId, long numLanes)
		{
			List<HeatModel> heats = new List<HeatModel>();
			DataSet trackDataSet;
			if (!db.GetTrack(trackId, out trackDataSet))
			{
				return heats;
			}

			if (numLanes == 0)
			{
				numLanes = Database.RowKeyToLong(trackDataSet.Tables[0].Rows[0], "NumLanes");
			}

			SetupDigitalPractice(heats, bestLaneLapPrefix, lap, startDir, numLanes);

			return heats;
		}

		/// <summary>
		/// One practice heat with a lane driver on every lane, calling out each lane's best lap
		/// (prefix + lane number + .wav) and every lap.
		/// </summary>
		public static void SetupDigitalPractice(List<HeatModel> heats, string bestLaneLapPrefix, string lap, string startDir, long numLanes)
		{
			// The lane number is 1-based in the driver name, the sound file and the third
			// participant argument. The single heat uses group 0 and step 0 and is appended to the
			// caller's list.
			DriverHeatData[] driverData = new DriverHeatData[numLanes];
			for (int lane = 0; lane < numLanes; lane++)
			{
				string bestLapSound = bestLaneLapPrefix + (lane + 1) + ".wav";
				DriverModel driver = new DriverModel(startDir, 0, "Lane " + (lane + 1), bestLapSound, bestLapSound, lap);
				driverData[lane] = new DriverHeatData(new RaceParticpant(driver, null, lane + 1), 0);
			}
			heats.Add(new HeatModel(0, 0, driverData));
		}

		/// <summary>
		/// Builds heats group by group. Group numbers are read from 0 upward until one has no
		/// drivers, so groups must be numbered with no gaps. Each group is built repeatHeatCount
		/// times, either as step-up ladders or as drivers packed into heats.
		/// </summary>
		public static List<HeatModel> SingleLaneByLaneCount(Database db, string startDir, int numLanes,
			List<RaceParticpant> drivers, List<int> groups, Standings_v2 standings, int repeatHeatCount, int scoringMethod, bool accumulate, bool stepUp, int numToStepUp, bool groupRotateHeats, bool reverseHeats, bool quickRace)
		{
			List<HeatModel> heats = new List<HeatModel>();

			int groupNum = 0;
			bool done = false;
			// The loop ends only when an empty group is found inside the repeat loop, so
			// repeatHeatCount must be at least 1.
			while (!done)
			{
				for (int i = 0; i < repeatHeatCount; i++)
				{
					List<RaceParticpant> driverData = GetDriverGroupList(drivers, groups, groupNum);
					if (driverData.Count == 0)
					{
						done = true;
						break;
					}

					if (stepUp)
					{
						int stepNum = 0;
						long numDrivers = driverData.Count;

						int numUp;
						// numUp is how many lanes step-up placeholders take in each non-final
						// heat. It is clamped to the range 1..numLanes-1 (when there is more than
						// one lane). Example: 4 lanes with numToStepUp 7 gives 3, and with
						// numToStepUp 0 gives 1.
						if (numToStepUp >= numLanes)
						{
							numUp = numLanes - 1;
						}
						else
						{
							numUp = numToStepUp;
						}
						if ((numUp <= 0) && (numLanes > 1))
						{
							numUp = 1;
						}

						int position = 0;
						// Example with 10 drivers, 4 lanes and numUp 1: step 0 takes positions 0-2
						// plus one Step Up; step 1 takes 3-5 plus one Step Up; step 2 has 4 left,
						// which fits, so it takes 6-9 as the last heat.
						while (numDrivers > 0)
						{
							// need to determine how many drivers will race this step
							System.Collections.Generic.List<RaceParticpant> raceDrivers;
							bool dummy0;
							int driversInHeat;

							// groupEmptyLanes is passed as true, so a step can hold at most
							// numLanes drivers. The callee gets position by value, so it is
							// advanced here.
							raceDrivers = GetStepUpSubRaceDrivers(startDir, scoringMethod, accumulate, groupNum, driverData, numDrivers, numLanes, numUp, true, standings, position, out dummy0, out driversInHeat);
							position += driversInHeat;
							numDrivers -= driversInHeat;

							DriverHeatData[] driverHeatData = new DriverHeatData[raceDrivers.Count];
							// Each step is inserted at the front, so the final heat (highest step)
							// comes first in the list. The array is filled after insertion, which
							// works because the heat holds a reference to this same array.
							heats.Insert(0, new HeatModel(groupNum, stepNum, driverHeatData));

							for (int d = 0; d < raceDrivers.Count; d++)
							{
								driverHeatData[d] = new DriverHeatData(raceDrivers[d], stepNum);
							}

							stepNum++;
						}
					}
					else
					{
						SetupDigital();

						if (analog_)
						{
							// Analog packing: consecutive drivers fill heats of numLanes, and only
							// the last heat is left partly Empty. Example: 10 drivers on 4 lanes
							// gives heats of 4, 4 and 2.
							int driver = numLanes;
							DriverHeatData[] tmpData = null;
							for (int driverIndex = 0; driverIndex < driverData.Count; driverIndex++)
							{
								if (driver == numLanes)
								{
									tmpData = new DriverHeatData[numLanes];
									for (int j = 0; j < tmpData.Length; j++)
									{
										tmpData[j] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir, 0, "Empty"), null, -1), 0);
									}
									if (reverseHeats)
									{
										heats.Insert(0, new HeatModel(groupNum, 0, tmpData));
									}
									else
									{
										heats.Add(new HeatModel(groupNum, 0, tmpData));
									}
									driver = 0;
								}
								tmpData[driver] = new DriverHeatData(driverData[driverIndex], 0);
								driver++;
							}
						}
						else
						{
							// Digital packing spreads drivers evenly. Example: 10 drivers on 4
							// lanes gives numHeats 3 and numDriversPerHeat 4. That is 12 seats for
							// 10 drivers, so extraDrivers is 2, meaning 2 heats must race one
							// driver short.
							int numHeats = (int)Math.Ceiling((double)driverData.Count / numLanes);
							int numDriversPerHeat = (int)Math.Ceiling((double)driverData.Count / numHeats);
							int extraDrivers = (numHeats * numDriversPerHeat) % driverData.Count;
							// Heats are counted from this point so that earlier groups and repeats
							// do not affect the short-heat test. Insert and Add both change the
							// count by one.
							int heatsBefore = heats.Count;

							int driver = numDriversPerHeat;
							DriverHeatData[] tmpData = null;
							for (int driverIndex = 0; driverIndex < driverData.Count; driverIndex++)
							{
								// A new heat starts when the current one is full, or when more
								// than numHeats - extraDrivers heats already exist and the current
								// heat has one seat left. For the 10-driver example, that gives
								// heats of 4, 3 and 3.
								if ((driver == numDriversPerHeat) || ((heats.Count - heatsBefore > numHeats - extraDrivers) && (driver == numDriversPerHeat - 1)))
								{
									tmpData = new DriverHeatData[numLanes];
									for (int j = 0; j < numLanes; j++)
									{
										tmpData[j] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir, 0, "Empty"), null, -1), 0);
									}
									if (reverseHeats)
									{
										heats.Insert(0, new HeatModel(groupNum, 0, tmpData));
									}
									else
									{
										heats.Add(new HeatModel(groupNum, 0, tmpData));
									}
									driver = 0;
								}
								tmpData[driver] = new DriverHeatData(driverData[driverIndex], 0);
								driver++;
							}
						}			// analog
					}
				}
				groupNum++;
			}

			if (groupRotateHeats)
			{
				// Regrouping runs after all groups are built. The throttle-lane adjustment then
				// runs on the final order.
				heats = ResortGroupHeats(heats);
			}
			AdjustHeatsByThrottleID(heats, quickRace);
			return heats;
		}

		/// <summary>
		/// Returns an empty list when the track is not found. Otherwise it uses the track's lane
		/// count.
		/// </summary>
		public static List<HeatModel> SingleLane(Database db, string startDir, long trackId,
			List<RaceParticpant> driverData, List<int> groups, Standings_v2 standings, int repeatHeatCount, int scoringMethod, bool accumulate, 
			bool stepUp, int numToStepUp, bool groupRotateHeats, bool reverseHeats, bool quickRace)
		{
			DataSet trackDataSet;
			if (!db.GetTrack(trackId, out trackDataSet))
			{
				return new List<HeatModel>();
			}
			int numLanes = (int)Database.RowKeyToLong(trackDataSet.Tables[0].Rows[0], "NumLanes");

			return SingleLaneByLaneCount(db, startDir, numLanes, driverData, groups, standings, repeatHeatCount, scoringMethod, accumulate, stepUp, numToStepUp, groupRotateHeats, reverseHeats, quickRace);
		}

		/// <summary>
		/// Every driver gets a heat of their own, repeated repeatHeatCount times per group. As in
		/// SingleLaneByLaneCount, groups are read from 0 until one is empty, so repeatHeatCount
		/// must be at least 1.
		/// </summary>
		public static List<HeatModel> SoloByLaneCount(Database db, string startDir, int numLanes,
			List<RaceParticpant> driverData, List<int> groups, bool anyLane, int repeatHeatCount, bool groupRotateHeats, bool reverseHeats, bool quickRace)
		{
			List<HeatModel> heats = new List<HeatModel>();
			int groupNum = 0;
			bool done = false;
			while (!done)
			{
				for (int i = 0; i < repeatHeatCount; i++)
				{
					List<RaceParticpant> drivers = GetDriverGroupList(driverData, groups, groupNum);
					if (drivers.Count == 0)
					{
						done = true;
						break;
					}

					// Drivers are walked last to first. With Add, the last driver races first;
					// with reverseHeats, each heat is inserted at the front, so the first driver
					// races first.
					for (int driver = drivers.Count - 1; driver >= 0; driver--)
					{
						DriverHeatData[] tmpData = new DriverHeatData[numLanes];
						for (int j = 0; j < numLanes; j++)
						{
							// With anyLane, the same participant fills every lane of the heat.
							// Otherwise the driver takes lane 1 and the other lanes get Empty
							// placeholders.
							if (anyLane || (j == 0))
							{
								tmpData[j] = new DriverHeatData(drivers[driver], 0);
							}
							else
							{
								tmpData[j] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir, 0, "Empty"), null, -1), 0);
							}
						}
						if (reverseHeats)
						{
							heats.Insert(0, new HeatModel(groupNum, 0, tmpData));
						}
						else
						{
							heats.Add(new HeatModel(groupNum, 0, tmpData));
						}
					}
				}
				groupNum++;
			}
			if (groupRotateHeats)
			{
				heats = ResortGroupHeats(heats);
			}

			AdjustHeatsByThrottleID(heats, quickRace);
			return heats;
		}

		public static List<HeatModel> Solo(Database db, string startDir, long trackId, List<RaceParticpant> driverData, List<int> groups, bool anyLane, int repeatHeatCount, bool groupRotateHeats, bool reverseHeats, bool quickRace)
		{
			DataSet trackDataSet;
			if (!db.GetTrack(trackId, out trackDataSet))
			{
				return new List<HeatModel>();
			}
			int numLanes = (int)Database.RowKeyToLong(trackDataSet.Tables[0].Rows[0], "NumLanes");

			return SoloByLaneCount(db, startDir, numLanes, driverData, groups, anyLane, repeatHeatCount, groupRotateHeats, reverseHeats, quickRace);
		}

		/// <summary>
		/// With no groups, group 0 is the whole driver list (the same list object) and every other
		/// group is empty, which ends the callers' group loops. With groups, groups[i] is the group
		/// of driverData[i], so it needs at least as many entries.
		/// </summary>
		private static List<RaceParticpant> GetDriverGroupList(List<RaceParticpant> driverData, List<int> groups, int groupNum)
		{
			List<RaceParticpant> drivers = new List<RaceParticpant>();

			if (groups == null)
			{
				if (groupNum == 0)
				{
					drivers = driverData;
				}
			}
			else
			{
				for (int driver = 0; driver < driverData.Count; driver++)
				{
					if (groups[driver] == groupNum)
					{
						drivers.Add(driverData[driver]);
					}
				}
			}

			return drivers;
		}

		private static List<RaceParticpant> GetStepUpSubRaceDrivers(string startDir, int scoringMethod, bool accumulate, int groupNum,
			List<RaceParticpant> drivers, long numDrivers, int numLanes, int emptyLanes, bool groupEmptyLanes, Standings_v2 standings, int position, out bool lastHeat, out int driversInHeat)
		{
			// need to determine how many drivers will race this step
			int maxDriversPerRace = numLanes;
			if (!groupEmptyLanes)
			{
				maxDriversPerRace = numLanes + 1;
			}
			if ((numDrivers <= numLanes) || (numDrivers <= maxDriversPerRace))
			{
				driversInHeat = (int)numDrivers;
				lastHeat = true;
			}
			else
			{
				driversInHeat = numLanes - emptyLanes;
				lastHeat = false;
			}
			List<RaceParticpant> raceDrivers = new List<RaceParticpant>();
			for (int i = 0; i < driversInHeat; i++)
			{
				raceDrivers.Add(drivers[position]);
				position++;
			}

			// Spare lanes are filled up to numLanes. The last heat gets Empty placeholders (id 0).
			// Earlier heats get Step Up placeholders numbered -1, -2, and so on. Example: 4 lanes
			// with 2 drivers gives ids -1 and -2. These match the ids LoadCustomHeats builds from
			// file entries -2 and -3.
			for (long i = driversInHeat; i < numLanes; i++)
			{
				if (lastHeat)
				{
					raceDrivers.Add(new RaceParticpant(new DriverModel(startDir, 0, "Empty"), null, -1));
				}
				else
				{
					raceDrivers.Add(new RaceParticpant(new DriverModel(startDir, -(int)(1 + i - driversInHeat), "Step Up"), null, -1));
				}
			}
			return raceDrivers;
		}

		/// <summary>
		/// Produces max(drivers, sequence length) heats. In rotation r, driver d uses entry (r + d)
		/// mod that count. That entry is a 1-based lane, while 0 or less, a lane past numLanes or a
		/// position past the sequence end means the driver sits out. Example: 5 drivers with
		/// sequence 1..4 gives 5 heats, and each driver sits out once.
		/// </summary>
		private static List<HeatModel> GetRoundRobinHeats(string startDir, List<RaceParticpant> drivers, int numLanes, List<int> rotationSequence, int groupNum, int stepNum, bool friendly)
		{
			List<HeatModel> newHeats = new List<HeatModel>();
			int maxIndex;

			if (drivers.Count > rotationSequence.Count)
			{
				maxIndex = drivers.Count;
			}
			else
			{
				maxIndex = rotationSequence.Count;
			}

			for (int rotationIndex = 0; rotationIndex < maxIndex; rotationIndex++)
			{
				DriverHeatData[] tmpHeatData = new DriverHeatData[numLanes];
				for (long j = 0; j < numLanes; j++)
				{
					tmpHeatData[j] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir, 0, "Empty"), null, -1), stepNum);
				}
				for (int driverIndex = 0; driverIndex < drivers.Count; driverIndex++)
				{
					int sequenceIndex = (rotationIndex + driverIndex) % maxIndex;

					if (sequenceIndex < rotationSequence.Count)
					{
						int lane = rotationSequence[sequenceIndex];
						if (lane > 0)
						{
							lane--;

							if (lane < numLanes)
							{
								int driver = driverIndex;
								if (friendly)
								{
									// In friendly mode, drivers from index numLanes onward are
									// taken from the end of the list instead. Example: 6 drivers
									// on 4 lanes swaps the seats of drivers 4 and 5, because 6 -
									// (4 - 4) - 1 = 5 and 6 - (5 - 4) - 1 = 4.
									if (driver >= numLanes)
									{
										driver = drivers.Count - (driver - numLanes) - 1;
									}
								}
								tmpHeatData[lane] = new DriverHeatData(drivers[driver], stepNum);
							}
						}
					}
				}
				newHeats.Add(new HeatModel(groupNum, stepNum, tmpHeatData));
			}
			return newHeats;
		}

		/// <summary>
		/// Calls remain only when WITH_DIGITAL is defined. With quickRace, each driver moves to
		/// lane Seed-1. Otherwise drivers keep their lane from the previous heat where possible,
		/// and the rest move to lane LastId.
		/// </summary>
		[System.Diagnostics.Conditional("WITH_DIGITAL")]
		static void AdjustHeatsByThrottleID(List<HeatModel> heatList, bool quickRace)
		{
			if (quickRace)
			{
				// shortcut method where we just make the throttle ID match the lane index
				foreach (var heat in heatList)
				{
					bool swapMade;
					do
					{
						swapMade = false;
						for (int laneIndex = 0; laneIndex < heat.Drivers.Length; laneIndex++)
						{
							// Seeds of 0 or below are left where they are. A seed above the lane
							// count would index past the array. Example: [seed 2, seed 1] swaps to
							// [seed 1, seed 2], and the next pass makes no swap, so the loop ends.
							int throttleID = heat.Drivers[laneIndex].Driver.Seed - 1;
							if ((throttleID >= 0) && (throttleID != laneIndex))
							{
								DriverHeatData temp = heat.Drivers[throttleID];
								heat.Drivers[throttleID] = heat.Drivers[laneIndex];
								heat.Drivers[laneIndex] = temp;
								swapMade = true;
							}
						}
					}
					while (swapMade);
				}
			}
			else
			{
				HeatModel previousHeatModel = null;
				foreach (var heat in heatList)
				{
					// keep track of which lanes we've already taken
					bool[] matchedLane = new bool[heat.Drivers.Length];

					// if the driver's the same, don't switch lanes
					if (previousHeatModel != null)
					{
						// After each swap, the same lane is checked again, because a different
						// driver has just moved into it. Only positive DriverIds are matched, so
						// Empty and Step Up placeholders are never anchored. Each lane filled this
						// way is marked taken.
						for (int laneIndex = 0; laneIndex < heat.Drivers.Length; laneIndex++)
						{
							bool matched = false;
							while (!matched)
							{
								matched = true;
								for (int prevLaneIndex = 0; prevLaneIndex < previousHeatModel.Drivers.Length; prevLaneIndex++)
								{
									if ((laneIndex != prevLaneIndex) && (heat.Drivers[laneIndex].Driver.Driver.DriverId > 0) && (heat.Drivers[laneIndex].Driver.Driver.DriverId == previousHeatModel.Drivers[prevLaneIndex].Driver.Driver.DriverId))
									{
										DriverHeatData temp = heat.Drivers[prevLaneIndex];
										heat.Drivers[prevLaneIndex] = heat.Drivers[laneIndex];
										heat.Drivers[laneIndex] = temp;
										matchedLane[prevLaneIndex] = true;
										matched = false;
										break;
									}
								}
							}
						}
					}

					// swap around lanes to make the throttle ID match the lane index
					bool swapMade;
					do
					{
						swapMade = false;
						for (int laneIndex = 0; laneIndex < heat.Drivers.Length; laneIndex++)
						{
							// A driver moves to lane LastId only when neither their current lane
							// nor that target lane is marked and LastId is in range. The scan
							// restarts after each move and stops after a pass with no move.
							if ((!matchedLane[laneIndex]) && (heat.Drivers[laneIndex].Driver.LastId < matchedLane.Length) && (!matchedLane[heat.Drivers[laneIndex].Driver.LastId]))
							{
								matchedLane[heat.Drivers[laneIndex].Driver.LastId] = true;
								swapMade = true;
								DriverHeatData temp = heat.Drivers[heat.Drivers[laneIndex].Driver.LastId];
								heat.Drivers[heat.Drivers[laneIndex].Driver.LastId] = heat.Drivers[laneIndex];
								heat.Drivers[laneIndex] = temp;
								break;
							}
						}
					}
					while (swapMade);
					// The next heat is compared with this heat's order after its own rearranging.
					previousHeatModel = heat;
				}
			}
		}

		/// <summary>
		/// Reorders heats so that neighbouring groups alternate. Each heat goes right after the
		/// earliest heat of group ±1 found while scanning back from the end, stopping at the first
		/// heat of its own group. If that spot is the end of the list, the heat is appended.
		/// Example: groups [0,0,1,1] become [0,1,0,1].
		/// </summary>
		static private List<HeatModel> ResortGroupHeats(List<HeatModel> heats)
		{
			List<HeatModel> newHeats = heats;

			newHeats = new List<HeatModel>();
			foreach (HeatModel heat in heats)
			{
				long groupNum = heat.Group;

				// find the place to put the heat in the new list
				int index = -1;
				for (int i = newHeats.Count - 1; i >= 0; i--)
				{
					if ((newHeats[i].Group == groupNum + 1) || (newHeats[i].Group == groupNum - 1))
					{
						index = i;
					}
					else if (newHeats[i].Group == groupNum)
					{
						break;
					}
				}

				if ((index >= 0) && (index < newHeats.Count - 1))
				{
					newHeats.Insert(index + 1, heat);
				}
				else
				{
					newHeats.Add(heat);
				}
			}
			return newHeats;
		}

		/// <summary>
		/// Works like SingleLaneByLaneCount, but seats each group with GetRoundRobinHeats. Groups
		/// are read from 0 until one is empty, so repeatHeatCount must be at least 1.
		/// </summary>
		public static List<HeatModel> RoundRobinByLaneCount(Database db, string startDir, int numLanes,
			List<RaceParticpant> drivers, List<int> rotationSequence, List<int> groups, int repeatHeatCount, int scoringMethod, bool accumulate, bool groupEmptyLanes, Standings_v2 standings, bool stepUp, int numToStepUp, bool groupRotateHeats, bool friendly, bool reverseHeats, bool quickRace)
		{
			List<HeatModel> heats = new List<HeatModel>();
			int groupNum = 0;
			bool done = false;
			while (!done)
			{
				for (int i = 0; i < repeatHeatCount; i++)
				{
					List<RaceParticpant> driverData = GetDriverGroupList(drivers, groups, groupNum);
					if (driverData.Count == 0)
					{
						done = true;
						break;
					}

					long numDrivers = driverData.Count;

					if (stepUp)
					{
						int stepNum = 0;
						int numUp;
						if (numToStepUp >= numLanes)
						{
							numUp = numLanes - 1;
						}
						else
						{
							numUp = numToStepUp;
						}
						// Same clamp as in SingleLaneByLaneCount: step-up lanes per heat stay
						// within 1..numLanes-1 when there is more than one lane.
						if ((numUp <= 0) && (numLanes > 1))
						{
							numUp = 1;
						}

						int position = 0;
						while (numDrivers > 0)
						{
							// need to determine how many drivers will race this step
							bool lastHeat;
							int driversInHeat;

							List<RaceParticpant> raceDrivers = GetStepUpSubRaceDrivers(startDir, scoringMethod, accumulate, groupNum, driverData, numDrivers, numLanes, numUp, groupEmptyLanes, standings, position, out lastHeat, out driversInHeat);
							List<HeatModel> newHeats = GetRoundRobinHeats(startDir, raceDrivers, numLanes, rotationSequence, groupNum, stepNum, friendly);

							// Walking backwards while inserting at the front keeps each step's
							// rotation heats in their own order, with later steps placed ahead of
							// earlier ones. Example: 6 drivers on 4 lanes with numUp 1 puts step
							// 1's four heats (3 drivers plus Empty) before step 0's four heats (3
							// drivers plus Step Up).
							for (int heatIndex = newHeats.Count - 1; heatIndex >= 0; heatIndex--)
							{
								heats.Insert(0, new HeatModel(groupNum, stepNum, newHeats[heatIndex].Drivers));
							}
							stepNum++;

							position += driversInHeat;
							numDrivers -= driversInHeat;
						}
					}
					else
					{
						List<HeatModel> newHeats = GetRoundRobinHeats(startDir, driverData, numLanes, rotationSequence, groupNum, 0, friendly);
						foreach (HeatModel heat in newHeats)
						{
							// Inserting each heat at the front reverses this group's rotation
							// order.
							if (reverseHeats)
							{
								heats.Insert(0, heat);
							}
							else
							{
								heats.Add(heat);
							}
						}
					}
				}
				groupNum++;
			}

			if (groupRotateHeats)
			{
				heats = ResortGroupHeats(heats);
			}
			AdjustHeatsByThrottleID(heats, quickRace);
			return heats;
		}

		/// <summary>
		/// Returns an empty list when the track is not found. Otherwise it passes the track's lane
		/// count on.
		/// </summary>
		private static List<HeatModel> RoundRobin(Database db, string startDir, long trackId,
			List<RaceParticpant> driverData, List<int> rotationSequence, List<int> groups, int repeatHeatCount, int scoringMethod, bool accumulate, bool groupEmptyLanes, Standings_v2 standings, 
			bool stepUp, int stepUpCount, bool groupRotateHeats, bool friendly, bool reverseHeats, bool quickRace)
		{
			DataSet trackDataSet;
			if (!db.GetTrack(trackId, out trackDataSet))
			{
				return new List<HeatModel>();
			}
			int numLanes = (int)Database.RowKeyToLong(trackDataSet.Tables[0].Rows[0], "NumLanes");

			return RoundRobinByLaneCount(db, startDir, numLanes, driverData, rotationSequence, groups, repeatHeatCount, scoringMethod, accumulate, groupEmptyLanes, standings, stepUp, stepUpCount, groupRotateHeats, friendly, reverseHeats, quickRace);
		}

		/// <summary>
		/// Starts from enough groups to seat everyone once, ceil(drivers/lanes), and caps that at
		/// groupMaxGroups. When groupEmptyLanes is false, it lowers the count until every group can
		/// fill all lanes. groupMax returns the size of the largest group, and extraDrivers returns
		/// how many groups get one more driver than the rest.
		/// </summary>
		public static List<int> GetGroups(List<RaceParticpant> drivers, int numLanes, int groupMaxGroups, bool groupBalanceSeeds, bool groupEmptyLanes, bool groupForceMultiple, out int extraDrivers, out int groupMax)
		{
			List<int> groups = new List<int>();
			int numGroups = (int)Math.Ceiling((double)drivers.Count / (double)numLanes);
			if (numGroups <= 0)
			{
				numGroups = 1;
			}
			if (numGroups > groupMaxGroups)
			{
				numGroups = groupMaxGroups;
			}
			if (numGroups > 1)
			{
				if (!groupEmptyLanes)
				{
					// Integer division. Example: 10 drivers on 4 lanes goes from 3 groups (10/3 =
					// 3, which is less than 4) to 2 groups (10/2 = 5).
					while (drivers.Count / numGroups < numLanes)
					{
						numGroups--;
					}
				}
			}
			if (groupForceMultiple)
			{
				// Lowers the count until it divides groupMaxGroups evenly. Example: a maximum of 4
				// with 3 groups drops to 2.
				while (groupMaxGroups % numGroups != 0)
				{
					numGroups--;
				}
			}

			if (numGroups == 0)
			{
				numGroups = 1;
			}

			extraDrivers = drivers.Count % numGroups;
			groupMax = (int)Math.Ceiling((double)drivers.Count / (double)numGroups);
			// Balanced mode deals drivers out in turn. Example: 10 drivers in 3 groups deals 0,1,2
			// three times, and then the one extra driver goes to group 0.
			if (groupBalanceSeeds)
			{
				int curGroup = 0;
				for (int i = 0; i < drivers.Count - extraDrivers; i++)
				{
					groups.Add(curGroup);
					curGroup++;
					if (curGroup % numGroups == 0)
					{
						curGroup = 0;
					}
				}
				curGroup = 0;
				for (int i = 0; i < extraDrivers; i++)
				{
					groups.Add(curGroup);
					curGroup++;
				}
			}
			else
			{
				// Contiguous mode puts drivers into consecutive runs. The first extraDrivers
				// groups take one driver more. Example: 10 drivers in 3 groups gives
				// [0,0,0,0,1,1,1,2,2,2].
				int existingDriversPerGroup = drivers.Count / numGroups;
				int group = 0;
				int existingDriversInGroupIndex = 0;
				for (int i = 0; i < drivers.Count; i++)
				{
					groups.Add(group);
					existingDriversInGroupIndex++;
					if (existingDriversInGroupIndex >= existingDriversPerGroup)
					{
						if ((group >= extraDrivers) || (existingDriversInGroupIndex > existingDriversPerGroup))
						{
							existingDriversInGroupIndex = 0;
							group++;
						}
					}
				}
			}
			return groups;
		}

		/// <summary>
		/// Lanes 1..numLanes in order, so every driver moves up one lane per heat.
		/// </summary>
		public static List<int> GetRoundRobinRotationSequence(int numLanes)
		{
			List<int> sequence = new List<int>();

			for (int i = 0; i < numLanes; i++)
			{
				sequence.Add(i + 1);
			}

			return sequence;
		}

		/// <summary>
		/// Odd lanes in ascending order, then even lanes in descending order. Example: 4 lanes
		/// gives [1,3,4,2] and 5 lanes gives [1,3,5,4,2].
		/// </summary>
		public static List<int> GetEuroRoundRobinRotationSequence(int numLanes)
		{
			List<int> sequence = new List<int>();

			// odds -> lanes
			for (int i = 0; i < numLanes; i += 2)
			{
				sequence.Add(i + 1);
			}

			// twos -> lanes
			int twos = numLanes;
			if (numLanes % 2 != 0)
			{
				twos = numLanes - 1;
			}
			for (int i = numLanes; i > 1; i -= 2)
			{
				sequence.Add(twos);
				twos -= 2;
			}
			return sequence;
		}

		public static List<HeatModel> GetHeats(Database db, string startDir, long trackId, string practicePrefix, string practiceLap,
			int rotationType, int repeatHeatCount, bool allowGhostCars, int scoringMethod, bool accumulate, bool stepUp, int stepUpCount,
			List<string> customHeatFiles, List<int> customSequence,
			List<RaceParticpant> driverData, Standings_v2 standings,
			bool groupUse, int groupMaxGroups, bool groupBalanceSeeds, bool groupEmptyLanes, bool groupForceMultiple, bool groupRotateHeats,
			out List<int> groups, out int groupExtras, out int groupMax, bool reverseHeats, bool quickRace)
		{
			DataSet trackInfo;
			// If the track cannot be read, grouping assumes 4 lanes. The builders that re-read the
			// track then return an empty list.
			int trackLanes = 4;
			if (db.GetTrack(trackId, out trackInfo))
			{
				trackLanes = (int)Database.RowKeyToLong(trackInfo.Tables[0].Rows[0], "NumLanes");
			}

			if (groupUse)
			{
				// Groups are computed once here, with the track's lane count, and are also
				// returned to the caller.
				groups = GetGroups(driverData, trackLanes, groupMaxGroups, groupBalanceSeeds, groupEmptyLanes, groupForceMultiple, out groupExtras, out groupMax);
			}
			else
			{
				groups = null;
				groupExtras = 0;
				groupMax = 0;
			}

			SetupDigital();

			switch (rotationType)
			{
				case PRACTICE_:
					return Practice(db, startDir, practicePrefix, practiceLap, trackId, 0);

				case GHOST_CAR_RECORDING:
					return Practice(db, startDir, practicePrefix, practiceLap, trackId, 1);

				case STEP_UP_:
					// Step-up mode is always single-lane with one step-up lane, whatever stepUp
					// and stepUpCount say.
					return SingleLane(db, startDir, trackId, driverData, groups, standings, repeatHeatCount, scoringMethod, accumulate, true, 1, groupRotateHeats, reverseHeats, quickRace);

				case ROUND_ROBIN_:
					{
						List<int> sequence = GetRoundRobinRotationSequence(trackLanes);
						return RoundRobin(db, startDir, trackId, driverData, sequence, groups, repeatHeatCount, scoringMethod, accumulate, groupEmptyLanes, standings, stepUp, stepUpCount, groupRotateHeats, false, reverseHeats, quickRace);
					}

				case ROUND_ROBIN_FRIENDLY:
					{
						List<int> sequence = GetRoundRobinRotationSequence(trackLanes);
						return RoundRobin(db, startDir, trackId, driverData, sequence, groups, repeatHeatCount, scoringMethod, accumulate, groupEmptyLanes, standings, stepUp, stepUpCount, groupRotateHeats, true, reverseHeats, quickRace);
					}

				case ROUND_ROBIN_EURO:
					List<int> euroSequence = GetEuroRoundRobinRotationSequence(trackLanes);
					return RoundRobin(db, startDir, trackId, driverData, euroSequence, groups, repeatHeatCount, scoringMethod, accumulate, groupEmptyLanes, standings, stepUp, stepUpCount, groupRotateHeats, false, reverseHeats, quickRace);

				case ROUND_ROBIN_CUSTOM:
					return RoundRobin(db, startDir, trackId, driverData, customSequence, groups, repeatHeatCount, scoringMethod, accumulate, groupEmptyLanes, standings, stepUp, stepUpCount, groupRotateHeats, false, reverseHeats, quickRace);

				case SINGLE_LANE_:
					return SingleLane(db, startDir, trackId, driverData, groups, standings, repeatHeatCount, scoringMethod, accumulate, stepUp, stepUpCount, groupRotateHeats, reverseHeats, quickRace);

				case SOLO_:
					return Solo(db, startDir, trackId, driverData, groups, false, repeatHeatCount, groupRotateHeats, reverseHeats, quickRace);

				case SOLO_ANY_LANE_:
					if (analog_)
					{
						return Solo(db, startDir, trackId, driverData, groups, true, repeatHeatCount, groupRotateHeats, reverseHeats, quickRace);
					}
					else
					{
						// this becomes SINGLE_LANE_ mode if digital
						return SingleLane(db, startDir, trackId, driverData, groups, standings, repeatHeatCount, scoringMethod, accumulate, stepUp, stepUpCount, groupRotateHeats, reverseHeats, quickRace);
					}

				// Loads heats from files. customHeatFiles must not be null, because
				// LoadCustomHeats enumerates it directly.
				default:
					int numDrivers;
					return LoadCustomHeats(db, startDir, customHeatFiles, driverData.Count, driverData, allowGhostCars, trackLanes, repeatHeatCount, out numDrivers, reverseHeats);
			}
		}

		/// <summary>
		/// Checks heatModel_ against drivers_. It reports drivers who race a lane more than once,
		/// never race a lane, race in two groups or hold two lanes in one heat. It also reports
		/// heats with no known drivers. Placeholders (id 0 or below) are skipped. Each heat must
		/// have at least as many entries as the track has lanes.
		/// </summary>
		private void ValidateButton_Click(object sender, RoutedEventArgs e)
		{
			// laneInfo[driver][lane] lists the 1-based heat numbers in which that driver used that
			// lane.
			List<int>[][] laneInfo = new List<int>[drivers_.Count][];
			List<int> driverGroups = new List<int>();
			List<string> errors = new List<string>();

			for (int i = 0; i < drivers_.Count; i++)
			{
				driverGroups.Add(-1);
				laneInfo[i] = new List<int>[track_.Lanes.Length];
				for (int j = 0; j < track_.Lanes.Length; j++)
				{
					laneInfo[i][j] = new List<int>();
				}
			}

			for (int i = 0; i < heatModel_.Count; i++)
			{
				HeatModel heat = heatModel_[i];
				bool emptyHeat = true;
				for (int j = 0; j < track_.Lanes.Length; j++)
				{
					if (heat.Drivers[j].Driver.Driver.DriverId > 0)
					{
						int driverIndex = DriverToIndex(drivers_, heat.Drivers[j].Driver);
						if (driverIndex >= 0)
						{
							laneInfo[driverIndex][j].Add(i + 1);
							if (laneInfo[driverIndex][j].Count > 1)
							{
								// The message names the first two heats in that lane.
								errors.Add("Driver " + (driverIndex + 1) + " is in lane " + (j + 1) + " in heat " + laneInfo[driverIndex][j][0] +
									" and in heat " + laneInfo[driverIndex][j][1]);
							}
							if (driverGroups[driverIndex] != -1)
							{
								// A driver's group is fixed by the first heat they appear in. Any
								// later heat in a different group is reported.
								if (driverGroups[driverIndex] != heat.Group)
								{
									errors.Add("Driver " + (driverIndex + 1) + " is in group " + (driverGroups[driverIndex] + 1) + " and in group " + (heat.Group + 1));
								}
							}
							else
							{
								driverGroups[driverIndex] = heat.Group;
							}
							emptyHeat = false;
						}
					}
				}
				if (emptyHeat)
				{
					errors.Add("Heat " + (i + 1) + " has no drivers");
				}
			}

			for (int i = 0; i < drivers_.Count; i++)
			{
				for (int j = 0; j < track_.Lanes.Length; j++)
				{
					if (laneInfo[i][j].Count == 0)
					{
						errors.Add("Driver " + (i + 1) + " does not race in lane " + (j + 1));
					}
				}
			}
			for (int driverIndex = 0; driverIndex < drivers_.Count; driverIndex++)
			{
				for (int lane = 0; lane < track_.Lanes.Length; lane++)
				{
					for (int lane2 = lane + 1; lane2 < track_.Lanes.Length; lane2++)
					{
						// A heat number that appears under two lanes of the same driver means that
						// driver is in two lanes at once. The break only ends the innermost loop.
						for (int i = 0; i < laneInfo[driverIndex][lane].Count; i++)
						{
							for (int j = 0; j < laneInfo[driverIndex][lane2].Count; j++)
							{
								if (laneInfo[driverIndex][lane][i] == laneInfo[driverIndex][lane2][j])
								{
									errors.Add("Driver " + (driverIndex + 1) + " is driving in multiple lanes in heat " + laneInfo[driverIndex][lane][i]);
									break;
								}
							}
						}
					}
				}
			}

			if (errors.Count > 0)
			{
				ManageHeatErrors managerErrors = new ManageHeatErrors(errors);
                // The error window is registered with the placement manager before it is shown.
                placementManager_.AddWindow(managerErrors, "SYSSETUP_ManageHeatErrors", true);
                managerErrors.Show();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("No problems were found", "Validation Success", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
		}

		/// <summary>
		/// Reads one custom heat file and returns its heats as raw lane indices: 0 or more for a
		/// driver, -1 for empty, -2 or less for step-up. Returns null, with a message, on any
		/// failure. numDrivers gets the file's NumDrivers when the lane counts differ, and 0 on
		/// other failures.
		/// </summary>
		public static List<CustomHeatConfigModel> LoadSingleFile(string startDir, string file, int trackLanes, out int numDrivers)
		{
			string currentDir = System.IO.Directory.GetCurrentDirectory();
			// The current directory is changed so that relative file names resolve against
			// startDir. Every return path below puts the previous directory back.
			System.IO.Directory.SetCurrentDirectory(startDir);
			try
			{
				string contents;
                try
                {
                    contents = System.IO.File.ReadAllText(file);
                }
                catch
                {
                    // If the first read fails, the file is read from the install directory
                    // instead. If that also fails, the outer catch reports it.
                    string currentDirectory = App.GetInstallDirectory() + "\\" + file;
                    contents = System.IO.File.ReadAllText(currentDirectory);
                }
                Hashtable jsonTable = HCJSON.parseJSONString(contents) as Hashtable;
                List<CustomHeatConfigModel> heatConfig = new List<CustomHeatConfigModel>();
                // The parser gives numbers as double, so every numeric field is cast through
                // double.
                numDrivers = (int)(double)jsonTable["NumDrivers"];
                int numLanes = (int)(double)jsonTable["NumLanes"];
                if (numLanes != trackLanes)
                {
                    System.Windows.Forms.MessageBox.Show("Unable to load custom heat file '" + file + "'.  The track allows for " + trackLanes + " drivers but the file is setup for " + numLanes, "Load Failure", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    System.IO.Directory.SetCurrentDirectory(currentDir);
                    return null;
                }
                List<object> heats = jsonTable["Heats"] as List<object>;
                int numStepUp = 0;
                // The first pass counts heats that contain at least one step-up entry (-2 or
                // below). That count becomes the step number of the first such bare-array heat.
                for (int i = 0; i < heats.Count; i++)
                {
                    List<object> stepUpDrivers;
                    if (heats[i] is Hashtable)
                    {
                        Hashtable heatTable = (Hashtable)heats[i];
                        stepUpDrivers = (List<object>)heatTable["Drivers"];
                    }
                    else
                    {
                        stepUpDrivers = (List<object>)heats[i];
                    }
                    for (int j = 0; j < stepUpDrivers.Count; j++)
                    {
                        int driverIndex = (int)(double)stepUpDrivers[j];
                        if (driverIndex <= -2)
                        {
                            numStepUp++;
                            break;
                        }
                    }
                }
                for (int i = 0; i < heats.Count; i++)
                {
                    int group;
                    int stepNum;
                    List<object> driverList;
                    if (heats[i] is Hashtable)
                    {
                        Hashtable heatTable = (Hashtable)heats[i];
                        group = (int)(double)heatTable["Group"];
                        try
                        {
                            // A missing StepNumber makes the Hashtable return null, the cast
                            // fails, and the step defaults to 0.
                            stepNum = (int)(double)heatTable["StepNumber"];
                        }
                        catch
                        {
                            stepNum = 0;
                        }
                        driverList = (List<object>)heatTable["Drivers"];
                    }
                    else
                    {
                        driverList = (List<object>)heats[i];
                        group = 0;
                        // Bare arrays get group 0, and their step counts down. Example: with two
                        // step-up heats followed by a plain heat, the steps are 2, 1, 0, because
                        // the counter drops after each heat that contains a step-up entry.
                        stepNum = numStepUp;
                    }
                    int[] drivers = new int[driverList.Count];
                    // Every heat must list exactly one entry per lane. The message uses the
                    // 0-based heat index.
                    if (driverList.Count != numLanes)
                    {
                        System.Windows.Forms.MessageBox.Show("Unable to load custom heat file '" + file + "'.  Heat " + i + " does not have " + numLanes + " driver assignments.", "Load Failure", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        System.IO.Directory.SetCurrentDirectory(currentDir);
                        numDrivers = 0;
                        return null;
                    }

                    bool stepUp = true;
                    for (int j = 0; j < driverList.Count; j++)
                    {
                        int driver = (int)(double)driverList[j];
                        drivers[j] = driver;

                        if ((stepUp) && (driver <= -2))
                        {
                            numStepUp--;
                            stepUp = false;
                        }
                    }

                    heatConfig.Add(new CustomHeatConfigModel(group, stepNum, drivers));
                }
				System.IO.Directory.SetCurrentDirectory(currentDir);
				return heatConfig;
			}
            catch
            {
                System.Windows.Forms.MessageBox.Show("Unable to load custom heat file '" + file + "'", "Load Failure", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
            System.IO.Directory.SetCurrentDirectory(currentDir);
            numDrivers = 0;
			return null;
		}

		/// <summary>
		/// Loads every file and keeps the one whose NumDrivers best fits targetDrivers. It may add
		/// ghost-car drivers to the caller's list to fill the heats. It then turns the indices into
		/// heats, repeatHeatCount times over. Returns null when no file loads.
		/// </summary>
		public static List<HeatModel> LoadCustomHeats(Database db, string startDir, List<string> files, int targetDrivers, List<RaceParticpant> drivers, bool allowGhostCars, int trackLanes, int repeatHeatCount, out int numDrivers, bool reverseHeats)
		{
			List<CustomHeatConfigModel> allHeats = null;
			numDrivers = 0;
			foreach (string file in files)
			{
				int driversInFile;
				List<CustomHeatConfigModel> curHeats = LoadSingleFile(startDir, file, trackLanes, out driversInFile);
				if (curHeats != null)
				{
					bool changeToThisFile = false;
					// The first file that loads is taken, and an exact match is always taken. When
					// both counts are below the target, or both above, the closer one wins. A
					// count above the target replaces one below it. Example: with target 10 and
					// files of 8, 12 and 9 drivers, 8 is taken, then 12, and 9 is rejected.
					if ((allHeats == null) || (driversInFile == targetDrivers))
					{
						changeToThisFile = true;
					}
					else if ((numDrivers < targetDrivers) && (driversInFile < targetDrivers))
					{
						if ((targetDrivers - driversInFile) < (targetDrivers - numDrivers))
						{
							changeToThisFile = true;
						}
					}
					else if ((numDrivers > targetDrivers) && (driversInFile > targetDrivers))
					{
						if ((driversInFile - targetDrivers) < (numDrivers - targetDrivers))
						{
							changeToThisFile = true;
						}
					}
					else if ((numDrivers < targetDrivers) && (driversInFile > targetDrivers))
					{
						changeToThisFile = true;
					}

					if (changeToThisFile)
					{
						allHeats = curHeats;
						numDrivers = driversInFile;
					}

					if (numDrivers == targetDrivers)
					{
						break;
					}
				}
			}

			if ((drivers.Count < numDrivers) & (allowGhostCars))
			{
                DriverModelView driverModelView = null;
                if (allowGhostCars)
				{
					// The drivers already racing are marked used, so they cannot be picked again
					// as ghost cars.
					driverModelView = new DriverModelView(db);

					foreach (RaceParticpant curDriver in drivers)
					{
						driverModelView.UseDriver(curDriver.Driver.DriverId, null);
					}
				    if (allowGhostCars)
				    {
				        // Each pass takes the first available driver with a non-negative id whose
				        // ghost-car type is not NONE. It appends that driver to the caller's
				        // drivers list and marks them used. It stops when the file's count is
				        // reached or no candidate is left.
				        while (drivers.Count < numDrivers)
				        {
				            bool done = true;
				            DataSet availableDrivers = driverModelView.AvailableDrivers;
				            for (int i = 0; i < availableDrivers.Tables[0].Rows.Count; i++)
				            {
				                int curDriverId = (int) Database.RowKeyToLong(availableDrivers.Tables[0].Rows[i], "DriverId");
				                if (curDriverId >= 0)
				                {
				                    DriverModel driverModel = new DriverModel(db, startDir, curDriverId, "GhostCar Error");
				                    if (driverModel.GhostCarType != GhostCarTypes.NONE)
				                    {
				                        driverModelView.UseDriverByIndex(i, -1);
				                        RaceParticpant model = new RaceParticpant(driverModel, null, drivers.Count + 1);
				                        drivers.Add(model);
				                        done = false;
				                        break;
				                    }
				                }
				            }
				            if (done)
				            {
				                break;
				            }
				        }
				    }
				}
            }

            if (allHeats != null)
			{
				List<HeatModel> heats = new List<HeatModel>();
				for (int repeat = 0; repeat < repeatHeatCount; repeat++)
				{
					foreach (CustomHeatConfigModel curHeat in allHeats)
					{
						DriverHeatData[] driverData = new DriverHeatData[curHeat.Drivers.Length];
						for (int j = 0; j < curHeat.Drivers.Length; j++)
						{
							// An index past the end of the driver list becomes an Empty lane
							// instead of failing.
							if (curHeat.Drivers[j] >= 0)
							{
								if (curHeat.Drivers[j] < drivers.Count)
								{
									driverData[j] = new DriverHeatData(drivers[curHeat.Drivers[j]], curHeat.StepNumber);
								}
								else
								{
									driverData[j] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir, 0, "Empty"), null, -1), curHeat.StepNumber);
								}
							}
							else if (curHeat.Drivers[j] == -1)
							{
								driverData[j] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir, 0, "Empty"), null, -1), curHeat.StepNumber);
							}
							else
							{
								// A step-up entry e becomes a Step Up placeholder with id e + 1.
								// Example: -2 becomes -1 and -3 becomes -2, the same ids
								// GetStepUpSubRaceDrivers uses.
								driverData[j] = new DriverHeatData(new RaceParticpant(new DriverModel(startDir, curHeat.Drivers[j] + 1, "Step Up"), null, -1), curHeat.StepNumber);
							}
						}

						HeatModel newHeat = new HeatModel(curHeat.Group, curHeat.StepNumber, driverData);
						// Inserting each heat at the front reverses the whole list, repeats
						// included.
						if (reverseHeats)
						{
							heats.Insert(0,newHeat);
						}
						else
						{
							heats.Add(newHeat);
						}
					}
				}
				return heats;
			}
			return null;
		}

		private void LoadCB(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
			dlg.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
			dlg.FilterIndex = 1;
			dlg.Title = "Load Custom Heat Config";
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				int numDrivers;
				// The lane count must match the track, or LoadSingleFile refuses the file.
				heatConfig_ = LoadSingleFile(startDir_, dlg.FileName, track_.Lanes.Length, out numDrivers);
				if (heatConfig_ != null)
				{
					// The loaded indices are mapped onto the current placeholder drivers. If the
					// mapping returns null, the current heats stay. heatConfig_ stays set either
					// way.
					List<HeatModel> heatModel = HeatModel.GetModel(db_, startDir_, track_.Lanes.Length, drivers_, heatConfig_, false);
					if (heatModel != null)
					{
						heatModel_ = heatModel;
						HeatView heatView = new HeatView(db_);
						this.HeatListBox.DataContext = heatView.GetModel(track_, heatModel, false);
						DriverCount.Text = numDrivers.ToString();
					}
					// Cleared last, after DriverCount has been updated, so the loaded layout
					// counts as saved.
					dirty_ = false;
				}
			}
		}

		/// <summary>
		/// Finds a participant by DriverId and returns the first match, or -1. Empty placeholders
		/// (id 0) never match the seeded ids 1..n, so they give -1.
		/// </summary>
		private int DriverToIndex(List<RaceParticpant> drivers, RaceParticpant driver)
		{
			for (int i = 0; i < drivers.Count; i++)
			{
                if (drivers[i].Driver.DriverId == driver.Driver.DriverId)
				{
					return i;
				}
			}
			return -1;
		}

        /// <summary>
        /// Writes the layout in the shape LoadSingleFile reads: NumDrivers, NumLanes (taken from
        /// the first heat) and one object per heat with Group and Drivers. Example: two drivers and
        /// one heat in group 0 holding driver id 2 and an Empty lane gives
        /// {'NumDrivers':2,'NumLanes':2,'Heats':[{'Group':0,'Drivers':[1,-1]}]}.
        /// </summary>
        private string ConvertToJSON(List<RaceParticpant> drivers, List<HeatModel> heatModel)
        {
            string json = "{'NumDrivers':" + drivers.Count + ",'NumLanes':" + heatModel[0].Drivers.Length + ",'Heats':[";
            for (int i = 0; i < heatModel.Count; i++)
            {
                if( i != 0)
                {
                    json += ",";
                }
                // StepNumber is not written, so when the file is read back, these object heats get
                // step 0.
                json += "{'Group':" + heatModel[i].Group + ",";
                json += "'Drivers':[";
                for (int j = 0; j < heatModel[i].Drivers.Length; j++)
                {
                    if (j != 0)
                    {
                        json += ",";
                    }
                    json += DriverToIndex(drivers, heatModel[i].Drivers[j].Driver);
                }
                json += "]}";
            }
            json += "]}";
            return json;
        }

		private void SaveAsCB(object sender, RoutedEventArgs e)
		{
			Stream myStream;
			System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
			dlg.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
			dlg.FilterIndex = 1;
			dlg.RestoreDirectory = true;

			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				if ((myStream = dlg.OpenFile()) != null)
				{
					// The writer is closed before the stream so that buffered text is flushed into
					// it. The file name and the clean state are recorded only after the write.
					StreamWriter sw = new StreamWriter(myStream);
					string contents = ConvertToJSON(drivers_, heatModel_);
					sw.Write(contents);
					sw.Close();
					myStream.Close();
					customFileName_ = dlg.FileName;
					dirty_ = false;
				}
				else System.Windows.Forms.MessageBox.Show("Cannot open file for writing", "Save Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
			}
		}

		private void DriverCount_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Rebuilds the placeholder drivers for the new count. Without a loaded layout, the
			// existing heats are only redrawn; their lanes still hold the earlier participants,
			// which validation and saving match to the new list by DriverId.
			SetupDrivers();

			// heat config is loaded, so driver count is used as max to load
			if (heatConfig_ != null)
			{
				List<HeatModel> heatModel = HeatModel.GetModel(db_, startDir_, track_.Lanes.Length, drivers_, heatConfig_, false);
				if (heatModel != null)
				{
					heatModel_ = heatModel;
				}
			}

            // heatModel_ is null only before the first generation finishes in the constructor.
            if (heatModel_ != null)
			{
				HeatView heatView = new HeatView(db_);
				this.HeatListBox.DataContext = heatView.GetModel(track_, heatModel_, false);
			}
			dirty_ = true;
		}

		private void RoundRobinButton_Click(object sender, RoutedEventArgs e)
		{
            // Regenerates with the stored options and discards any loaded custom layout. The
            // result counts as unsaved.
            CreateRaceHeats(null, null, ROUND_ROBIN_, repeatHeatsCount_, addGhostCars_, scoringMethod_, accumulate_, false, 0, groupUse_, groupAdvance_, groupBalance_, groupEmptyLanes_, groupForceMultiple_, groupRotateHeats_, false);
            dirty_ = true;
		}

		private void EuroRoundRobinButton_Click(object sender, RoutedEventArgs e)
		{
            // Same as the plain round robin, but with the odd-then-even lane sequence from
            // GetEuroRoundRobinRotationSequence.
            CreateRaceHeats(null, null, ROUND_ROBIN_EURO, repeatHeatsCount_, addGhostCars_, scoringMethod_, accumulate_, false, 0, groupUse_, groupAdvance_, groupBalance_, groupEmptyLanes_, groupForceMultiple_, groupRotateHeats_, false);
            dirty_ = true;
		}
	}
}

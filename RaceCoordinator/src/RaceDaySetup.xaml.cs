/*
 * Drives the race-day setup window. The user picks a single race or a multi-race event and an
 * optional season, then fills the racing-driver list by dragging drivers and cars between list
 * boxes; those choices are written back to LastRaceSetup.Default so they come back on the next
 * start. Starting runs HandleStartRace, then RunEvent and RunRaceEvent for events, then StartRace
 * for each race, which builds heats, loads a race-day XAML window sized to the field, opens track
 * or demo protocols, may resume an autosave and shows the race window modally before tearing down
 * and returning standings. The management menu handlers open modal dialogs and then rebuild the
 * lists through SetupAll, or through InitCarList followed by InitDriverLists; that order matters
 * because restoring drivers claims cars from the freshly built car view. The static GetGuided
 * methods each return one page of questions for a guided dialog, and GIDRaceManagement stacks them
 * into the full race questionnaire.
 */
#define WITH_DIGITAL

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;

using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;

using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

using System.Collections;

using System.ServiceModel;
using System.Net.Sockets;

using System.Runtime.CompilerServices;

using System.Windows.Media.Effects;

namespace RaceCoordinator
{
	/// <summary>
	/// Interaction logic for RaceDaySetup.xaml
	/// </summary>
    public partial class RaceDaySetup : System.Windows.Window
    {
        /// <summary>
        /// Dispatcher of the thread that constructs the window, captured first in the constructor
        /// and then handed to the web server, the TCP server, the demo protocol and the track
        /// interfaces.
        /// </summary>
        protected System.Windows.Threading.Dispatcher dispatcher_;

        /// <summary>
        /// Start-race command; the constructor binds Ctrl+R and Alt+R to it and routes it to
        /// OkButton_Click, so the keys act like the start button.
        /// </summary>
        protected RoutedCommand startShortcut_ = new RoutedCommand();
        /// <summary>
        /// Quick-race command bound to Ctrl+Q and Alt+Q and routed to QuickButton_Click, which sets
        /// quickRace_ before starting.
        /// </summary>
        protected RoutedCommand quickShortcut_ = new RoutedCommand();

        /// <summary>
        /// Each management dialog and the race window is registered here under a key before it is
        /// shown; ResetWindowsCB asks it to reset the stored placements.
        /// </summary>
        protected WindowPlacementManager placementManager_;
        protected OpenWindowManager openWindowManager_;
        /// <summary>
        /// Directory the program started from; it is the base for race-day XAML lookup, the tips
        /// file, file and audio validators and the model constructors, and it is briefly made the
        /// current directory while XAML variants are probed.
        /// </summary>
        protected String startDir_;

        /// <summary>
        /// May be null; the constructor then skips settings and all list setup, leaving the data
        /// sets and model views unset.
        /// </summary>
        protected Database db_;
        /// <summary>
        /// Event rows as last read by InitRaceList; in event mode the race/event combo index is
        /// used directly as a row index into this set.
        /// </summary>
        protected DataSet availableEventSet_;
        /// <summary>
        /// Race rows as last read by InitRaceList; in single-race mode the combo index is the row
        /// index, and InitCarList, HandleStartRace and the selection handler all read the row at
        /// that index.
        /// </summary>
        protected DataSet availableRacesSet_;
        /// <summary>
        /// Season rows; the season combo starts with a localized "None" entry, so combo index N
        /// maps to row N-1 here.
        /// </summary>
        protected DataSet availableSeasonsSet_;
        /// <summary>
        /// Rebuilt by each InitDriverLists call; its CurrentDrivers rows and CurrentCars entries
        /// are read as parallel lists indexed by position in the racing list.
        /// </summary>
        protected DriverModelView driverModelView_;
        /// <summary>
        /// Rebuilt by each InitCarList call from the selected race's filter and rotation type,
        /// which drops earlier car claims until InitDriverLists re-applies the saved ones.
        /// </summary>
        protected CarModelView carModelView_;

        /// <summary>
        /// Manager of the race currently being shown; a new one is created for each StartRace call.
        /// </summary>
        protected RaceDayManager manager_;

        /// <summary>
        /// Race-day window loaded by GetGenericWindow; it is set together with elements_ and
        /// xamlName_, and all three are cleared when loading fails.
        /// </summary>
        protected System.Windows.Window window_;

        /// <summary>
        /// Element lookup for the loaded race-day window; StartRace treats a null value as a failed
        /// load and abandons the race.
        /// </summary>
        protected IElementFinder elements_;

        /// <summary>
        /// Drag visual placed on containerGrid's adorner layer when a drag starts and moved by
        /// DragOverHandler while the pointer moves.
        /// </summary>
        protected AdornerDragDrop adorner;

        /// <summary>
        /// List box where the last drag began; the drop handlers compare it with DriverSource,
        /// Destination and CarSource to decide what a drop means.
        /// </summary>
        protected ListBox dragSource;
        /// <summary>
        /// Path of the race-day XAML chosen by GetGenericWindow; it also serves as the placement
        /// key for the race window.
        /// </summary>
        protected String xamlName_;

        /// <summary>
        /// Largest count of non-ghost drivers in any heat of the race being started, computed by
        /// FindMaxDriversDigital and used to choose the race-day XAML variant.
        /// </summary>
        protected int maxDrivers_;
        /// <summary>
        /// Set by the quick and normal start handlers just before HandleStartRace; it changes how
        /// drivers are chosen, blocks events and practice races, and is passed on to heat
        /// generation and the new Race.
        /// </summary>
        protected bool quickRace_;

        /// <summary>
        /// Created at the end of the constructor, told about the running race by StartRace,
        /// disposed when the window closes and initialized again after the preferences dialog.
        /// </summary>
        internal WEBServer webserver_;
        /// <summary>
        /// Handed to each new Race, opened again after the preferences dialog and closed when the
        /// window closes.
        /// </summary>
        protected TCPServer tcpServer_;

        /// <summary>
        /// True only when the WithDigital call is compiled in; the track wizard leaves out its
        /// lanes page when it is true.
        /// </summary>
        protected bool withDigital_;

        /// <summary>
        /// Settings object obtained from the database; it stays null when no database was given,
        /// and the servers then receive null.
        /// </summary>
        protected Settings settings_;
        
        /// <summary>
        /// Stores the shared managers, localizes every label, menu item and tooltip, binds the
        /// keyboard shortcuts and, when a database is given, restores the last race type and fills
        /// all lists; the web and TCP servers are created last in both cases.
        /// </summary>
        public RaceDaySetup(
            String startDirectory,
            WindowPlacementManager placementManager,
            OpenWindowManager openWindowManager,
            Database db
            )
        {
            // Captured before anything else so every later server and protocol object gets the
            // dispatcher of the thread that built the window.
            dispatcher_ = Dispatcher.CurrentDispatcher;

            placementManager_ = placementManager;
            openWindowManager_ = openWindowManager;
            startDir_ = startDirectory;
            // Closing this window shuts the whole application down through HandleWindowClosed.
            Closed += HandleWindowClosed;

            // Read now but applied later by SetupAll, since the demo checkbox only exists once
            // InitializeComponent has run.
            int demoMode = LastRaceSetup.Default.DemoMode;

            // Cleared first and then set by WithDigital; because WithDigital is Conditional on
            // WITH_DIGITAL, the call is removed from the build when that symbol is undefined and
            // the flag stays false.
            withDigital_ = false;
            WithDigital();

            // Creates the named controls declared in XAML; each control access below depends on
            // this call having run.
            InitializeComponent();

            // The text keys follow the control names, with a TT suffix for tooltips.
            Title = Localization.Get("RDS_Title");

            RDS_CarsAvailable.Content = Localization.Get("RDS_CarsAvailable");
            RDS_DriversAvailable.Content = Localization.Get("RDS_DriversAvailable");
            RDS_Options.Content = Localization.Get("RDS_Options");
            RDS_DriversRacing.Content = Localization.Get("RDS_DriversRacing");
            RDS_RaceSelection.Content = Localization.Get("RDS_RaceSelection");
            RDS_SeasonSelection.Content = Localization.Get("RDS_SeasonSelection");
            RDS_RaceTypeGroup.Content = Localization.Get("RDS_RaceTypeGroup");
            RDS_SingleRaceType.Content = Localization.Get("RDS_SingleRaceType");
            RDS_EventType.Content = Localization.Get("RDS_EventType");

            Localization.Set(RDS_AddAllButton, "RDS_AddAllButton");
            Localization.Set(RDS_RandomizeButton, "RDS_RandomizeButton");
            Localization.Set(RDS_ResetButton, "RDS_ResetButton");
            Localization.Set(RDS_CarRemoveAllButton, "RDS_CarRemoveAllButton");
            Localization.Set(RDS_StartButton, "RDS_StartButton");
            Localization.Set(RDS_QuickStartButton, "RDS_QuickStartButton");
            Localization.Set(RDS_RaceDemoMode, "RDS_RaceDemoMode");

            RDS_File.Header = Localization.Get("RDS_File");
            RDS_Load.Header = Localization.Get("RDS_Load");
            RDS_ProgramData.Header = Localization.Get("RDS_ProgramData");
            RDS_InstallDir.Header = Localization.Get("RDS_InstallDir");
            RDS_File.ToolTip = Localization.Get("RDS_FileTT");
            RDS_Load.ToolTip = Localization.Get("RDS_LoadTT");
            RDS_ProgramData.ToolTip = Localization.Get("RDS_ProgramDataTT");
            RDS_InstallDir.ToolTip = Localization.Get("RDS_InstallDirTT");

            RDS_CarSetup.Header = Localization.Get("RDS_CarSetup");
            RDS_ExpertCarSetup.Header = Localization.Get("RDS_ExpertCarSetup");
            RDS_CarSetup.ToolTip = Localization.Get("RDS_CarSetupTT");
            RDS_ExpertCarSetup.ToolTip = Localization.Get("RDS_ExpertCarSetupTT");

            RDS_DriverSetup.Header = Localization.Get("RDS_DriverSetup");
            RDS_ExpertDriverSetup.Header = Localization.Get("RDS_ExpertDriverSetup");
            RDS_DriverSetup.ToolTip = Localization.Get("RDS_DriverSetupTT");
            RDS_ExpertDriverSetup.ToolTip = Localization.Get("RDS_ExpertDriverSetupTT");

            RDS_TrackSetup.Header = Localization.Get("RDS_TrackSetup");
            RDS_TrackWizard.Header = Localization.Get("RDS_TrackWizard");
            RDS_ExpertTrackSetup.Header = Localization.Get("RDS_ExpertTrackSetup");
            RDS_TrackSetup.ToolTip = Localization.Get("RDS_TrackSetupTT");
            RDS_TrackWizard.ToolTip = Localization.Get("RDS_TrackWizardTT");
            RDS_ExpertTrackSetup.ToolTip = Localization.Get("RDS_ExpertTrackSetupTT");

            RDS_RaceSetup.Header = Localization.Get("RDS_RaceSetup");
            RDS_DriverGuide.Header = Localization.Get("RDS_DriverGuide");
            RDS_BasicRaceGuide.Header = Localization.Get("RDS_BasicRaceGuide");
            RDS_IntermediateRaceGuide.Header = Localization.Get("RDS_IntermediateRaceGuide");
            // Reads the RDS_AdvancedRaceGuide key, not a key named after this control.
            RDS_ExpertRaceGuide.Header = Localization.Get("RDS_AdvancedRaceGuide");
            RDS_ExpertRaceSetup.Header = Localization.Get("RDS_ExpertRaceSetup");
            RDS_RaceSetup.ToolTip = Localization.Get("RDS_RaceSetupTT");
            RDS_ExpertRaceSetup.ToolTip = Localization.Get("RDS_ExpertRaceSetupTT");

            RDS_EventSetup.Header = Localization.Get("RDS_EventSetup");
            RDS_EventWizard.Header = Localization.Get("RDS_EventWizard");
            RDS_ExpertEventSetup.Header = Localization.Get("RDS_ExpertEventSetup");
            RDS_EventSetup.ToolTip = Localization.Get("RDS_EventSetupTT");
            RDS_EventWizard.ToolTip = Localization.Get("RDS_EventWizardTT");
            RDS_ExpertEventSetup.ToolTip = Localization.Get("RDS_ExpertEventSetupTT");

            RDS_SeasonSetup.Header = Localization.Get("RDS_SeasonSetup");
            RDS_SeasonWizard.Header = Localization.Get("RDS_SeasonWizard");
            RDS_ExpertSeasonSetup.Header = Localization.Get("RDS_ExpertSeasonSetup");
            RDS_SeasonSetup.ToolTip = Localization.Get("RDS_SeasonSetupTT");
            RDS_SeasonWizard.ToolTip = Localization.Get("RDS_SeasonWizardTT");
            RDS_ExpertSeasonSetup.ToolTip = Localization.Get("RDS_ExpertSeasonSetupTT");

            RDS_MenuOptions.Header = Localization.Get("RDS_MenuOptions");
            RDS_OptionsStats.Header = Localization.Get("RDS_OptionsStats");
            RDS_OptionsReset.Header = Localization.Get("RDS_OptionsReset");
            RDS_OptionsTips.Header = Localization.Get("RDS_OptionsTips");
            RDS_MenuOptions.ToolTip = Localization.Get("RDS_MenuOptionsTT");
            RDS_OptionsStats.ToolTip = Localization.Get("RDS_OptionsStatsTT");
            RDS_OptionsReset.ToolTip = Localization.Get("RDS_OptionsResetTT");
            RDS_OptionsTips.ToolTip = Localization.Get("RDS_OptionsTipsTT");

            RDS_About.Header = Localization.Get("RDS_About");

            // Localization loads the logo into the RDS_LogoImage control by key.
            Localization.GetImage("RDS_LogoImage", RDS_LogoImage);

            // Two gestures per command, so either Ctrl or Alt with the letter triggers it.
            startShortcut_.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Control));
            startShortcut_.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Alt));
            // OkButton_Click also serves as the command's executed handler;
            // ExecutedRoutedEventArgs derives from RoutedEventArgs, so the same method fits both
            // the button and the command binding.
            CommandBinding b = new CommandBinding(startShortcut_, OkButton_Click);
            CommandBindings.Add(b);

            quickShortcut_.InputGestures.Add(new KeyGesture(Key.Q, ModifierKeys.Control));
            quickShortcut_.InputGestures.Add(new KeyGesture(Key.Q, ModifierKeys.Alt));
            b = new CommandBinding(quickShortcut_, QuickButton_Click);
            CommandBindings.Add(b);

            // The background image element starts collapsed.
            BackgroundImage.Visibility = Visibility.Collapsed;

            db_ = db;
            // Without a database none of the lists, settings or race-type selection are set up;
            // only the two servers below are created.
            if(db_ != null)
            {
                settings_ = Settings.GetInstance(db_);

                // A stored race type of 0 selects single-race mode and any other value selects
                // event mode; InitRaceList reads this radio state to decide which list fills the
                // combo.
                int raceType = LastRaceSetup.Default.RaceType;
                if (raceType == 0)
                {
                    RDS_SingleRaceType.IsChecked = true;
                }
                else
                {
                    RDS_EventType.IsChecked = true;
                }

                // Fills demo mode, then the race/event, season, car and driver lists, in the order
                // their dependencies need.
                SetupAll(demoMode, true);

                // Hides and disables the track wizard menu entry once the lists are ready.
                SetupTrackWizard();
            }

            // Created whether or not a database was given, so settings_ may be null at this point.
            webserver_ = new WEBServer(dispatcher_, settings_);
            tcpServer_ = new TCPServer(dispatcher_, settings_);
        }

        /// <summary>
        /// Rebuilds the setup screen from the database and saved state. InitCarList must follow
        /// InitRaceList because it reads the selected race row to choose its car filter, and
        /// InitDriverLists must follow InitCarList because restoring saved drivers claims cars from
        /// the new car view.
        /// </summary>
        private void SetupAll(int demoMode, bool doRaceList)
        {
            InitInterfaceControls(demoMode);

            // Passing false keeps the current race/event list and its selection as they are.
            if (doRaceList)
            {
                InitRaceList();
            }
            InitSeasonList();
            InitCarList();
            InitDriverLists();

        }
        /// <summary>
        /// Can only tick the demo checkbox: a demo mode of zero leaves the checkbox in whatever
        /// state it already has.
        /// </summary>
        private void InitInterfaceControls(int demoMode)
        {
            if (demoMode != 0)
            {
                RDS_RaceDemoMode.IsChecked = true;
            }
        }
        /// <summary>
        /// Persists the demo checkbox as 1 when ticked and 0 otherwise; IsChecked.Value requires
        /// the checkbox not to be in its null, indeterminate state.
        /// </summary>
        private void SaveInterface(object sender, RoutedEventArgs e)
        {
            int demoMode = 0;

            if (RDS_RaceDemoMode.IsChecked.Value)
            {
                demoMode = 1;
            }

            LastRaceSetup.Default.DemoMode = demoMode;
            LastRaceSetup.Default.Save();
        }
        /// <summary>
        /// Fills the season combo with a leading "None" item and one entry per season row, then
        /// selects the saved SeasonId. Example: a saved id of 7 found in row 2 selects combo index
        /// 3, while an id of 0 or one no longer in the database selects "None".
        /// </summary>
        private void InitSeasonList()
        {
            long id = LastRaceSetup.Default.SeasonId;

            // Cleared first so that repeated SetupAll calls do not duplicate the entries.
            SeasonComboBox.Items.Clear();
            SeasonComboBox.Items.Add(Localization.Get("RDS_None"));
            if(db_.GetSeasons(out availableSeasonsSet_))
            {
                for(int dex = 0; dex < availableSeasonsSet_.Tables[0].Rows.Count; dex++)
                {
                    String nm = Database.RowKeyToString(availableSeasonsSet_.Tables[0].Rows[dex], "Name");
                    SeasonComboBox.Items.Add(nm);
                }
            }

            bool found = false;
            for (int dex = 0; dex < availableSeasonsSet_.Tables[0].Rows.Count; dex++)
            {
                DataRow row = availableSeasonsSet_.Tables[0].Rows[dex];

                // Unboxing to long only succeeds when the SeasonId column holds Int64 values; any
                // other boxed numeric type throws InvalidCastException.
                long value = (long)row["SeasonId"];
                if (id == value)
                {
                    found = true;
                    // Offset by one because combo index 0 is the "None" entry.
                    SeasonComboBox.SelectedIndex = dex + 1;
                    break;
                }
            }
            if(!found)
            {
                SeasonComboBox.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Loads both races and events, fills the shared RaceEventComboBox with whichever set the
        /// race-type radio selects, and reselects the saved RaceId or EventId, falling back to
        /// index 0. The combo index equals the row index in the matching data set, which
        /// InitCarList, HandleStartRace, RunEvent and the selection handlers rely on.
        /// </summary>
        private void InitRaceList()
        {
            // Both sets are reloaded on each call, so a later switch of race type indexes fresh
            // rows.
            db_.GetRaces(out availableRacesSet_);
            db_.GetEvents(out availableEventSet_);

            // Skips the combo while either control field is still null, as named fields are before
            // InitializeComponent creates them.
            if (RDS_SingleRaceType != null && RaceEventComboBox != null)
            {
                RaceEventComboBox.Items.Clear();

                if (RDS_SingleRaceType.IsChecked.Value)
                {
                    // Saved race id; 0 is treated as nothing saved and skips the search.
                    long id = LastRaceSetup.Default.RaceId;
                    // Races are queried again here, and the display names come from this second
                    // result.
                    if (db_.GetRaces(out availableRacesSet_))
                    {
                        for (int dex = 0; dex < availableRacesSet_.Tables[0].Rows.Count; dex++)
                        {
                            String nm = Database.RowKeyToString(availableRacesSet_.Tables[0].Rows[dex], "Name");
                            RaceEventComboBox.Items.Add(nm);
                        }
                    }

                    bool found = false;
                    // Example: a saved RaceId of 12 found in row 4 selects index 4; a saved id of
                    // 0, or one no longer present, leaves found false so index 0 is selected.
                    if (id != 0)
                    {
                        for (int dex = 0; dex < availableRacesSet_.Tables[0].Rows.Count; dex++)
                        {
                            DataRow row = availableRacesSet_.Tables[0].Rows[dex];

                            long value = (long)row["RaceId"];
                            if (id == value)
                            {
                                // No offset here: unlike the season combo, the race list has no
                                // "None" entry.
                                RaceEventComboBox.SelectedIndex = dex;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        RaceEventComboBox.SelectedIndex = 0;
                    }
                }
                else
                {
                    // Event-mode branch: uses the event rows loaded at the top and the saved
                    // EventId.
                    long id = LastRaceSetup.Default.EventId;

                    for (int dex = 0; dex < availableEventSet_.Tables[0].Rows.Count; dex++)
                    {
                        String nm = Database.RowKeyToString(availableEventSet_.Tables[0].Rows[dex], "Name");
                        int numRaces = (int)Database.RowKeyToLong(availableEventSet_.Tables[0].Rows[dex], "NumRaces");
                        // Each entry shows the event name followed by its race count, so a
                        // three-race event named Cup reads "Cup x3".
                        RaceEventComboBox.Items.Add(nm + " x" + numRaces);
                    }

                    bool found = false;
                    if (id != 0)
                    {
                        for (int dex = 0; dex < availableEventSet_.Tables[0].Rows.Count; dex++)
                        {
                            DataRow row = availableEventSet_.Tables[0].Rows[dex];

                            long value = (long)row["EventId"];
                            if (id == value)
                            {
                                // The combo index matches the event row because entries were added
                                // in row order.
                                RaceEventComboBox.SelectedIndex = dex;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        RaceEventComboBox.SelectedIndex = 0;
                    }
                }
            }
        }
        /// <summary>
        /// Builds a new CarModelView from the race selected in single-race mode, using that race's
        /// Filter and RotationType; in event mode, or with no valid selection, it uses the
        /// "Unlimited" filter and rotation type 0. The new view is bound to CarSource and replaces
        /// the old one, so car claims must be re-applied by InitDriverLists afterwards.
        /// </summary>
        private void InitCarList()
        {
            DataRow row = null;
            if (RDS_SingleRaceType.IsChecked.Value)
            {
                // The bounds check keeps a -1 or stale selection from indexing past the race rows.
                if (RaceEventComboBox.SelectedIndex >= 0 && RaceEventComboBox.SelectedIndex < availableRacesSet_.Tables[0].Rows.Count)
                {
                    row = availableRacesSet_.Tables[0].Rows[RaceEventComboBox.SelectedIndex];
                }
            }

            string filter;
            int rotationType = 0;
            if (row != null)
            {
                filter = Database.RowKeyToString(row, "Filter");
                rotationType = (int)Database.RowKeyToLong(row, "RotationType");
            }
            else
            {
                // Fallback filter for event mode and for no usable race selection.
                filter = "Unlimited";
            }
            carModelView_ = new CarModelView(db_, rotationType, filter);
            CarSource.DataContext = carModelView_.AvailableCars;
        }
        /// <summary>
        /// Creates a fresh DriverModelView, binds the available and racing lists, then replays the
        /// LastDrivers JSON so the racing list and its car assignments survive restarts and
        /// refreshes. It expects carModelView_ to have just been rebuilt, since each saved entry
        /// claims its car from it.
        /// </summary>
        private void InitDriverLists()
        {
            driverModelView_ = new DriverModelView(db_);
            DriverSource.DataContext = driverModelView_.AvailableDrivers;
            Destination.DataContext = driverModelView_.CurrentDrivers;

            String lastDrivers = LastRaceSetup.Default.LastDrivers;
            // The saved text is parsed into a list of Hashtable entries; the cast throws if the
            // parse yields something other than a List<object>, and a null result simply skips
            // restoration.
            Object drivers = HCJSON.parseJSONString(lastDrivers);
            List<object> arr = (List<object>)drivers;
            if (arr != null)
            {
                foreach(Hashtable entry in arr)
                {
                    // JSON numbers come back boxed as Double, so they are unboxed as double and
                    // then narrowed, DriverId to int and CarId to long.
                    int driverId = (int)(Double)entry["DriverId"];
                    // Entries saved without a CarId use 0.
                    long carId = 0;
                    if(entry.ContainsKey("CarId"))
                    {
                        carId = (long)(Double)entry["CarId"];
                    }
                    // The car is claimed before the driver is added so the driver entry carries
                    // the car row that UseCar returns.
                    DataRow row = carModelView_.UseCar(carId);
                    driverModelView_.UseDriver(driverId, row);
                }
            }
        }
        /// <summary>
        /// Builds a quick-race field without the user's list: it walks the driver table from
        /// GetDrivers(true, ...) in order and takes drivers whose name starts with "Car Id" and
        /// whose DriverId is positive, numbering them from position 1 with no car. Example: with
        /// maxDrivers 4 and six matching drivers, the fourth addition makes pos 5, which exceeds 4,
        /// so four are returned; with maxDrivers 0 the first match is still returned because the
        /// limit is checked only after adding.
        /// </summary>
        private List<RaceParticpant> GetQuickSetupDrivers(int maxDrivers)
        {
            List<RaceParticpant> ret = new List<RaceParticpant>();

            DataSet driverSet;
            int pos = 1;

            db_.GetDrivers(true, out driverSet);
            foreach (DataRow row in driverSet.Tables[0].Rows)
            {
                string name = Database.RowKeyToString(row, "Name");
                // String.StartsWith with a single string argument compares case-sensitively using
                // the current culture.
                if (name.StartsWith("Car Id"))
                {
                    long driverId = Database.RowKeyToLong(row, "DriverId");
                    if (driverId > 0)   // Player driver
                    {
                        DriverModel driver = new DriverModel(db_, startDir_, driverId, "DriverError");
                        CarModel car = null;

                        ret.Add(new RaceParticpant(driver, car, pos));
                        pos++;
                        if (pos > maxDrivers)
                        {
                            return ret;
                        }
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Turns the racing list into participants in display order: row i of CurrentDrivers is
        /// paired with CurrentCars[i], and positions count from 1. A null car entry gives a
        /// participant without a car; CurrentCars must hold at least as many entries as there are
        /// driver rows.
        /// </summary>
        private List<RaceParticpant> GetDrivers()
        {
            DataSet driverSet = driverModelView_.CurrentDrivers;
            List<DataRow> carRow = driverModelView_.CurrentCars;
            List<RaceParticpant> ret = new List<RaceParticpant>();
            int dex = 0;
            foreach(DataRow row in driverSet.Tables[0].Rows)
            {
                DriverModel driver = new DriverModel(db_, startDir_, Database.RowKeyToLong(row, "DriverId"), "DriverError");
                CarModel car = null;
                if (carRow[dex] != null)
                {
                    car = new CarModel(db_, Database.RowKeyToLong(carRow[dex], "CarId"));
                }
                // Incremented before the participant is built, so the first driver gets position
                // 1.
                dex++;

                ret.Add(new RaceParticpant(driver, car, dex));
            }
            return ret;
        }

        /// <summary>
        /// Picks and loads the race-day XAML for numDrivers. It keeps the configured name up to and
        /// including its first underscore, asks the config for the variant at each count from 24
        /// down to 1, and takes an exact match if one exists, otherwise the smallest existing count
        /// above numDrivers; if neither exists the configured name is used. Example: with files for
        /// 4, 8 and 12 and numDrivers 6, the loop keeps 12, then 8, and stops at 4, so the 8
        /// variant is loaded.
        /// </summary>
        private void GetGenericWindow(RaceConfig config, int numDrivers)
        {
            GenericWindow gw = new GenericWindow();

            String xaml = config.RaceDayXAML;

            String winFile = xaml;
            String startDir = Directory.GetCurrentDirectory();
            // The current directory is switched to startDir_ so relative names from
            // GetRaceDayXamlFile resolve against it, and it is restored before the window is
            // loaded.
            Directory.SetCurrentDirectory(startDir_);

            string okSearch = xaml;

            // Example: a configured name ABC_x.xaml gives the search prefix ABC_; a name with no
            // underscore is searched as it stands.
            int pos = okSearch.IndexOf('_');
            if(pos >= 0)
            {
                okSearch = okSearch.Substring(0, pos + 1);
            }

            for (int count = 24; count > 0; count--)
            {
                // The variant name also depends on config.CnL.IsEnabled, config.UseFuel and
                // config.TireWear.IsEnabled.
                string file = config.GetRaceDayXamlFile(okSearch, count, config.CnL.IsEnabled, config.UseFuel, config.TireWear.IsEnabled);
                // Each candidate is checked both relative to the current directory and under
                // startDir_ joined with "//".
                string withDir = startDir_ + "//" + file;
                if (File.Exists(file) || File.Exists(withDir))
                {
                    // An exact match for the driver count ends the search at once.
                    if (count == numDrivers)
                    {
                        winFile = file;
                        break;
                    }
                    else if (count < numDrivers)
                    {
                        // A smaller existing variant stops the search without being chosen,
                        // leaving the last larger one found.
                        break;
                    }
                    // An existing variant larger than needed is remembered; each smaller one found
                    // as the count descends replaces it.
                    winFile = file;
                }
            }
            Directory.SetCurrentDirectory(startDir);

            // On failure all three window fields are cleared, so StartRace sees a null elements_
            // and abandons the race.
            if (!gw.Load(startDir_, winFile))
            {
                elements_ = null;
                xamlName_ = null;
                window_ = null;
                return;
            }

            // The GenericWindow object itself becomes the element finder for the window it loaded.
            window_ = gw.Win;
            elements_ = gw;
            xamlName_ = winFile;
        }

        /// <summary>
        /// Sets maxDrivers_ for window selection. A practice race uses the track's lane count and
        /// ghost-car recording uses 1; otherwise it takes the largest count of drivers with a
        /// non-zero DriverId across config.Heats. Example: heats counting 3, 4 and 2 give 4. Calls
        /// are compiled only where WITH_DIGITAL is defined.
        /// </summary>
        [System.Diagnostics.Conditional("WITH_DIGITAL")]
        private void FindMaxDriversDigital(RaceConfig config, TrackModel track)
        {
            if (config.RotationType == ManageHeat.PRACTICE_)
            {
                maxDrivers_ = track.Lanes.Length;
                return;
            }

            if (config.RotationType == ManageHeat.GHOST_CAR_RECORDING)
            {
                maxDrivers_ = 1;
                return;
            }

            List<HeatModel> heats = new List<HeatModel>();

            foreach (HeatModel heat in config.Heats)
            {
                int curNum = 0;
                foreach (DriverHeatData data in heat.Drivers)
                {
                    // A DriverId of exactly 0 is excluded; positive and negative ids both count.
                    if (data.Driver.Driver.DriverId > 0  || data.Driver.Driver.DriverId < 0) // Don't count ghosts
                    {
                        ++curNum;
                    }
                }

                // The first heat resets the running value, so a count left over from an earlier
                // race cannot win; if config.Heats is empty, maxDrivers_ keeps its previous value.
                if (heat == config.Heats[0] || curNum > maxDrivers_)
                {
                    maxDrivers_ = curNum;
                }
            }
        }

        /// <summary>
        /// Sets maxDrivers_ to the track's lane count; calls are compiled only where WITH_ANALOG is
        /// defined, and this source defines only WITH_DIGITAL.
        /// </summary>
        [System.Diagnostics.Conditional("WITH_ANALOG")]
        private void FindMaxDriversAnalog(TrackModel track)
        {
            maxDrivers_ = track.Lanes.Length;
        }

        /// <summary>
        /// Runs one race from start to finish and returns its standings, or null when it could not
        /// start or was abandoned. The order is: read the race row and track, generate heats, call
        /// config.Init, size and load the race-day window, hide the setup window, open protocols,
        /// resolve an autosave or forced load, build the Race and RaceDayManager, then block in
        /// ShowDialog until the race window closes. After Hide, each return disposes the protocols
        /// and shows the setup window again.
        /// </summary>
        private Standings_v2 StartRace(RaceEventModel model, long raceId, List<RaceParticpant> driverList, RaceConfig config, bool autoLoad, string forcedLoad)
        {
            DataSet raceSet;

            if (!db_.GetRace(raceId, out raceSet))
            {
                return null;
            }

            // The track id comes from the first row of the race query.
            long trackId = Database.RowKeyToLong(raceSet.Tables[0].Rows[0], "TrackId");
            TrackModel track = TrackModel.GetTrack(db_, startDir_, trackId);
            // The same Standings_v2 instance goes to GetHeats and, when no save is loaded, to the
            // new Race.
            Standings_v2 standings = new Standings_v2();

            List<int> groupTeams;
            int rotationType;
            int groupUseGroups;
            // Besides the heats, heat generation reports the teams, the effective rotation type
            // and the group setting, all of which config.Init receives.
            List<HeatModel> heats = ManageHeat.GetHeats(db_,
                                                      startDir_,
                                                      trackId,
                                                      config.AudioPracticeBestLapPrefix,
                                                      config.AudioPracticeLap,
                                                      config.RotationType,
                                                      config.RepeatHeatsCount,
                                                      config.AddGhostCars,
                                                      config.ScoringMethod,
                                                      config.OverallAccumulate,
                                                      config.StepUp,
                                                      config.StepUpCount,
                                                      config.CustomHeatFiles,
                                                      config.CustomSequence,
                                                      driverList,
                                                      standings,
                                                      config.GroupUse,
                                                      config.GroupMaxGroups,
                                                      config.GroupBalanceSeeds,
                                                      config.GroupEmptyLanes,
                                                      config.GroupForceMultiple,
                                                      config.GroupRotateHeats,
                                                      out groupTeams,
                                                      out rotationType,
                                                      out groupUseGroups,
                                                      config.ReverseHeats,
                                                      quickRace_
                                                      );
            // A null heat list and an empty one both abort before anything is shown.
            if (heats == null || heats.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot start race.  Is the race configured properly?", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return null;
            }

            if (!config.Init(driverList, groupTeams, rotationType, groupUseGroups, heats))
            {
                System.Windows.Forms.MessageBox.Show("Cannot start race.  Is the race configured properly?", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return null;
            }

            // Runs after config.Init has been given the generated heats; its result decides which
            // race-day window is loaded next.
            FindMaxDriversDigital(config, track);

            GetGenericWindow(config, maxDrivers_);

            // A failed window load returns before the setup window is hidden or any protocol is
            // opened.
            if(elements_ == null)
            {
                xamlName_ = null;
                return null;
            }

            // Hidden for the length of the race; each later return shows it again.
            Hide();

            config.AssignTeams();

            // Ghost-car recording runs the interfaces in pace mode.
            bool isPace = false;

            if(config.RotationType == ManageHeat.GHOST_CAR_RECORDING)
            {
                isPace = true;
            }

            List<ICommunicationProtocol> protocols;

            // Demo mode replaces the track hardware with one DemoProtocol sized to the configured
            // track's lanes and skips the ghost-car checks.
            if (RDS_RaceDemoMode.IsChecked.Value)
            {
                protocols = new List<ICommunicationProtocol>();

                protocols.Add(new DemoProtocol(dispatcher_, config.Track.Lanes.Length));
            }
            else
            {
                // Ghost support is requested when the race adds ghost cars or any driver has a
                // non-zero GhostCarType.
                bool hasGhost = config.AddGhostCars;
                foreach (RaceParticpant p in config.Drivers)
                {
                    if(p.Driver.GhostCarType != 0)
                    {
                        hasGhost = true;

                        // Recorded ghosts are checked by reading and parsing their file; a failure
                        // only shows a message naming the driver and file, and the race still
                        // starts.
                        if (PaceCarData.IsRecordedGhost(p.Driver.GhostCarType))
                        {
                            try
                            {
                                string json = File.ReadAllText(p.Driver.GhostCarFile);
                                RecordedPaceCar rpc = RecordedPaceCar.FromJSON(json, 0, p.Driver.GhostCarType);

                                if (rpc == null)
                                {
                                    System.Windows.Forms.MessageBox.Show("Cannot parse pace json data for " + p.Driver.Name + " [" + p.Driver.GhostCarFile + "]", "Pace Car Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                                }
                            }
                            catch
                            {
                                System.Windows.Forms.MessageBox.Show("Cannot open pace car file for " + p.Driver.Name + " [" + p.Driver.GhostCarFile + "]", "Pace Car Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                            }
                        }
                    }
                }

                // Interfaces are created for the lane count of the track read from the race row,
                // with the ghost, pace and pit-anywhere flags.
                protocols = config.Track.GetInterfaces(dispatcher_, window_, track.Lanes.Length, hasGhost, isPace, config.PitAnywhere);
            }
            // Every protocol is opened before the race object exists; each exit from here on
            // disposes them.
            protocols.ForEach(p => p.Open());

            long seasonId = 0;
            // Combo index 0 is "None" and leaves seasonId 0; otherwise the season row is the combo
            // index minus one.
            if (SeasonComboBox.SelectedIndex > 0)
            {
                seasonId = Database.RowKeyToLong(availableSeasonsSet_.Tables[0].Rows[SeasonComboBox.SelectedIndex - 1], "SeasonId");
            }

            Race race = null;

            // Detaches the previous race from the web server before any load is attempted.
            webserver_.SetCurrentRace(null);

            // With autoLoad the autosave for this model is tried first. When model.Id is non-zero
            // a loaded race is kept without a prompt here; RunEvent asks about event autosaves
            // before the event starts. For model.Id 0 the user decides below.
            if (autoLoad)
            {
                string autoFile = Race.GetAutoSavePath(model);
                race = Race.StartLoad(autoFile, db_, startDir_, protocols, window_, placementManager_);
                if (race != null && model.Id == 0)
                {
                    string message = "An auto save file has been detected for this race.  Would you like to resume this race?  Saying no may cause the backup to be overwritten or deleted";
                    MessageBoxResult ans = MessageBox.Show(message, "Resume", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (ans == MessageBoxResult.No)
                    {
                        // Declining stops the loaded race, which then falls through to the forced
                        // load or a fresh race.
                        race.Stop();
                        race = null;
                    }
                    else
                    {
                        // Accepting clears forcedLoad so the resumed autosave is not replaced by a
                        // file load below.
                        forcedLoad = null;
                    }
                }
            }

            // A forced load comes from LoadCB through RunRaceEvent; if it fails, the opened
            // protocols are disposed and the setup window is shown again.
            if (forcedLoad != null)
            {
                race = Race.StartLoad(forcedLoad, db_, startDir_, protocols, window_, placementManager_);
                if (race == null)
                {
                    System.Windows.Forms.MessageBox.Show("Cannot load race.  Please report this issue?", "Save Version Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    protocols.ForEach(p => p.Dispose());
                    Show();
                    return null;
                }
                // The loaded race records in SaveName the file it came from.
                race.SaveName = forcedLoad;
            }
            if (race == null)
            {
                // A fresh Race receives the season, the shared standings, the open protocols and
                // the quick-race flag.
                race = new Race(window_, placementManager_, tcpServer_, model, seasonId, config, standings, protocols, startDir_, db_, quickRace_);
            }

            // From here on the web server reports this race.
            webserver_.SetCurrentRace(race);
            
            manager_ = new RaceDayManager(window_,
                elements_,
                placementManager_,
                openWindowManager_,
                db_,
                race,
                config,
                startDir_,
                xamlName_
                );

            // Recording a ghost car needs a race-day window that supports recording; without it
            // the race is abandoned before the window opens.
            if (config.RotationType == ManageHeat.GHOST_CAR_RECORDING)
            {
                if (!manager_.CanRecord)
                {
                    System.Windows.Forms.MessageBox.Show("Your RaceDay XAML file does not support pace car recording", "Pace Cars Setup Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    protocols.ForEach(p => p.Dispose());
                    Show();
                    return null;
                }
            }
            else
            {
                // Logged at level 5 under the RDS tag for every race that is not a recording.
                Logger.GetInstance().LogMsg(5, "RDS", "Not enabling recording");
            }
            // The race window's placement is stored under its XAML path.
            placementManager_.AddWindow(window_, xamlName_, true);

            // Blocks until the race window closes; everything after this is teardown.
            window_.ShowDialog();

            // The log is flushed before the race is stopped and the protocols disposed.
            Logger.GetInstance().Flush();
            race.Stop();
            protocols.ForEach(p => p.Dispose());

            Show();

            // The standings come from the race object, which may be a loaded race rather than a
            // fresh one.
            return race.Standings;
        }

        /// <summary>
        /// Runs the races of an event in order starting at model.CurRace, so a model restored from
        /// a save resumes at its current race. The first race uses the given drivers and each later
        /// race takes its field from the previous race's final standings. loadFile and the resume
        /// permission apply only to the first race, and the car and driver lists are rebuilt at the
        /// end.
        /// </summary>
        private void RunRaceEvent(string loadFile, RaceEventModel model, List<RaceParticpant> drivers)
        {
            Standings_v2 lastS = null;
            RaceConfig config = null;
            bool canResume = true;
            for (int count = model.CurRace; count < model.NumRaces; count++)
            {
                // Written back before the race starts, so anything reading the model during this
                // race sees the current race index.
                model.CurRace = count;
                long id = model.IDs[count];

                // Per-race field size; 0 means every driver, and a value above the available count
                // is capped. Example: NumDrivers 8 with 6 drivers runs 6.
                int numDrivers = model.NumDrivers[count];

                if (numDrivers == 0)
                {
                    numDrivers = drivers.Count;
                }
                if(numDrivers > drivers.Count)
                {
                    numDrivers = drivers.Count;
                }

                // After a finished race the next field is the top numDrivers of lastS's final
                // standings, ranked with the previous race's scoring settings because config still
                // holds that race. Example: 10 finishers with NumDrivers 6 give the top six at
                // positions 1 to 6.
                if(lastS != null)
                {
                    List<RaceParticpant> nextDrivers = new List<RaceParticpant>();

                    for (int dex = 0; dex < numDrivers; dex++)
                    {
                        int lapsCompleted;
                        double lapsDownAvg;
                        RaceParticpant p = lastS.GetFinalStandingsDriver(dex, config.ScoringMethod, config.OverallAccumulate, config.GroupMinAdvancing, config.StepUp, out lapsCompleted, out lapsDownAvg);
                        // Null standings entries are skipped, so the next field can be smaller
                        // than numDrivers.
                        if (p != null)
                        {
                            // Each advancing driver is reloaded from the database, keeps the car
                            // recorded in the standings and keeps its LastId.
                            DriverModel driver = new DriverModel(db_, startDir_, p.Driver.DriverId, "Event Driver Error");
                            RaceParticpant newPart = new RaceParticpant(driver, p.Car, dex + 1);
                            newPart.LastId = p.LastId;
                            nextDrivers.Add(newPart);
                        }
                    }
                    drivers = nextDrivers;
                }
                else if(drivers.Count > numDrivers)
                {
                    // Before any standings exist, including after a race that returned null, extra
                    // drivers are cut from the end of the list; this changes the caller's list in
                    // place. Example: 10 drivers with numDrivers 8 drop the last two.
                    drivers.RemoveRange(numDrivers, drivers.Count - numDrivers);
                }

                // The race config is reloaded for each race id of the event.
                config = new RaceConfig(db_, startDir_, id);

                // When a load file is given and its race config comes back with Id 0, the event
                // ends after an error message.
                if (config.Id == 0 && loadFile != null)
                {
                    string text = "An error occured trying to load the race, unable to continue";
                    MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Show();
                    break;
                }

                // canResume and loadFile are cleared after the first call, so later races neither
                // resume an autosave nor load a file.
                lastS = StartRace(model, id, drivers, config, canResume, loadFile);
                canResume = false;
                loadFile = null;

                if (lastS == null)   // If race was cancelled...
                {
                    // A one-race event ends silently on failure; longer events ask whether to
                    // carry on with the next race.
                    if (model.NumRaces == 1)
                    {
                        break;
                    }

                    string text = "An error occured trying to start the current race, do you want to continue this event?";
                    MessageBoxResult ans = MessageBox.Show(text, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                    if (ans == MessageBoxResult.No)
                    {
                        Show();
                        break;
                    }
                    
                    // Carrying on leaves lastS null, so the next race reuses the current drivers
                    // list instead of standings.
                    continue;
                }

                // An unfinished race that is not the last asks whether to go on, and declining
                // deletes the event's autosave and stops; an unfinished last race simply ends the
                // loop.
                if (!lastS.RaceOver)
                {
                    if (count < model.NumRaces - 1)
                    {
                        string text = "Race was terminated before completion.  Do you want to continue this event?";
                        MessageBoxResult ans = MessageBox.Show(text, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                        if (ans == MessageBoxResult.No)
                        {
                            string file = Race.GetAutoSavePath(model);
                            File.Delete(file);
                            break;
                        }
                    }
                }
            }
            
            // Reached after every way out of the loop, since all of them are breaks.
            InitCarList();
            InitDriverLists();
        }

        /// <summary>
        /// Starts the event selected in the event combo: builds its RaceEventModel from the
        /// database, takes the racing list as the field, offers to resume an autosave, then hands
        /// off to RunRaceEvent with no load file.
        /// </summary>
        private void RunEvent(int index)
        {
            // A -1 index means nothing is selected in the combo.
            if(index < 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot start race/event.  Please select a race or event profile.", "Setup Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            // The combo index is used directly as the event row index.
            DataRow row = availableEventSet_.Tables[0].Rows[index];
            long eventId = Database.RowKeyToLong(row, "EventId");
            RaceEventModel model = RaceEventModel.CreateRaceEventModel(db_, eventId);
            if(model == null)
            {
                System.Windows.Forms.MessageBox.Show("Failed to create event model.  Is the database corrupt?", "System Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            List<RaceParticpant> drivers = GetDrivers();
            if (drivers.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot start event.  Please add at least one driver.", "Setup Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            // See if recovery file exists
            string autoFile = Race.GetAutoSavePath(model);
            // Loaded without a database, protocols or window, only to check whether an autosave
            // exists and read it.
            Race race = Race.StartLoad(autoFile, null, startDir_, null, null, null);
            // A resume is offered here only for models with a non-zero Id; StartRace prompts for
            // the Id 0 case.
            if (race != null && model.Id != 0)
            {
                string message = "An auto save file has been detected for this event.  Would you like to resume this event?  Saying no will cause the backup to be deleted";
                MessageBoxResult ans = MessageBox.Show(message, "Resume", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ans == MessageBoxResult.No)
                {
                    // Declining deletes the autosave file, which StartRace would otherwise try to
                    // load for the first race.
                    File.Delete(autoFile);
                }
                else
                {
                    // Accepting restores the saved event model, including its current race, and
                    // the saved field.
                    model = race.EventModel;
                    drivers = race.Config.Drivers;
                }
            }

            RunRaceEvent(null, model, drivers);
        }

        /// <summary>
        /// Shared by the normal and quick start paths. Event mode goes to RunEvent unless this is a
        /// quick start; single-race mode resolves the selected race id, saves it, rejects a quick
        /// practice race, picks quick or listed drivers, runs StartRace with autosave resume
        /// allowed, and rebuilds the lists.
        /// </summary>
        private void HandleStartRace()
        {
            if(!RDS_SingleRaceType.IsChecked.Value)
            {
                if(quickRace_)
                {
                    System.Windows.Forms.MessageBox.Show("Cannot start event as a quick race.  Please change the race profile or use 'Start Race'.", "Setup Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return;
                }
                int index = 0;
                index = RaceEventComboBox.SelectedIndex;

                RunEvent(index);
                return;
            }

            // Any failure reading the selected row, such as a -1 index, is swallowed and leaves
            // raceId 0, which is then reported as no race selected.
            long raceId = 0;
            DataRow row = null;
            try
            {
                row = availableRacesSet_.Tables[0].Rows[RaceEventComboBox.SelectedIndex];
                raceId = Database.RowKeyToLong(row, "RaceId");
            }
            catch
            {
            }
            if (raceId == 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot start race.  Please select a race profile.", "Setup Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            // Saved before starting so the same race is preselected next time.
            LastRaceSetup.Default.RaceId = raceId;
            LastRaceSetup.Default.Save();

            RaceConfig c = new RaceConfig(db_, startDir_, raceId);
            // Practice races cannot be started through the quick path.
            if (c.RotationType == ManageHeat.PRACTICE_ && quickRace_)
            {
                System.Windows.Forms.MessageBox.Show("Cannot start a Practace race as a quick race.  Please change the race profile or use 'Start Race'.", "Setup Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            List<RaceParticpant> drivers;
            // Quick races read the race's track again for its lane count, which caps the number of
            // quick drivers.
            if (quickRace_)
            {
                DataSet raceSet;
                if (!db_.GetRace(raceId, out raceSet))
                {
                    System.Windows.Forms.MessageBox.Show("Unable to start quick race", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return;
                }

                long trackId = Database.RowKeyToLong(raceSet.Tables[0].Rows[0], "TrackId");
                TrackModel track = TrackModel.GetTrack(db_, startDir_, trackId);
                drivers = GetQuickSetupDrivers(track.Lanes.Length);
            }
            else
            {
                drivers = GetDrivers();
            }

            if (drivers.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot start race.  Please add at least one driver.", "Setup Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            // The single race is wrapped in a RaceEventModel built from its id, the form StartRace
            // and Race.GetAutoSavePath take.
            RaceEventModel m = RaceEventModel.CreateRaceEventModel(raceId);
            // The returned standings are not used here; the lists are rebuilt afterwards either
            // way.
            StartRace(m, raceId, drivers, c, true, null);
            InitCarList();
            InitDriverLists();
        }

        /// <summary>
        /// Sets quickRace_ before HandleStartRace because later steps, down to heat generation and
        /// the Race constructor, read it.
        /// </summary>
        private void QuickButton_Click(object sender, RoutedEventArgs e)
        {
            quickRace_ = true;
            HandleStartRace();
        }
        /// <summary>
        /// Clears quickRace_ so an earlier quick start does not carry over; this is also the target
        /// of the Ctrl+R and Alt+R command.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            quickRace_ = false;
            HandleStartRace();
        }
        /// <summary>
        /// Moves available drivers into the racing list one at a time by always taking index 0
        /// until UseDriverByIndex returns false; -1 is the same no-target index DropHandler passes
        /// when nothing is under the pointer. The list is saved once at the end.
        /// </summary>
        private void AddAllButton_Click(object sender, RoutedEventArgs e)
        {
            do
            {
            } while (driverModelView_.UseDriverByIndex(0, -1));
            LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);
        }
        /// <summary>
        /// Shuffles the racing list, rebinds Destination to CurrentDrivers so it shows the new
        /// order, and saves that order.
        /// </summary>
        private void RandomizeButton_Click(object sender, RoutedEventArgs e)
        {
            driverModelView_.RandomizeCurrent();
            Destination.DataContext = driverModelView_.CurrentDrivers;

            LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);
        }

        /// <summary>
        /// Repeats while UnuseDriverByIndex(0) returns true, calling RemoveCar(0) after each
        /// removal, then saves the list and rebuilds both views.
        /// </summary>
        private void RemoveAllButton_Click(object sender, RoutedEventArgs e)
        {
            while (driverModelView_.UnuseDriverByIndex(0))
            {
                RemoveCar(0);
            }
            LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);
            InitCarList();
            InitDriverLists();
        }
        /// <summary>
        /// Clears the car of each racing driver by index; the driver rows stay, so the row count
        /// does not change during the loop, and RemoveCar saves the list after each car it frees.
        /// </summary>
        private void CarRemoveAllButton_Click(object sender, RoutedEventArgs e)
        {
            DataSet ds = driverModelView_.CurrentDrivers;
            for(int dex = 0; dex < ds.Tables[0].Rows.Count; dex++)
            {
                RemoveCar(dex);
            }
            InitCarList();
            InitDriverLists();
        }
        /// <summary>
        /// Clears the car of the selected racing driver; RemoveCar ignores a -1 selection.
        /// </summary>
        private void CarRemoveButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveCar(Destination.SelectedIndex);
            InitCarList();
            InitDriverLists();
        }
        /// <summary>
        /// Opens season management at the selected season's row; "None" and the first season both
        /// pass 0, and combo index 3 passes row 2. SetupAll then rebuilds all lists from the
        /// database.
        /// </summary>
        private void SeasonManagementCB(object sender, RoutedEventArgs e)
        {
            int dex = 0;

            if(SeasonComboBox.SelectedIndex > 0)
            {
                dex = SeasonComboBox.SelectedIndex - 1;
            }

            ManageSeason win = new ManageSeason(db_, startDir_, dex);
            placementManager_.AddWindow(win, "SYSSETUP_ManageSeason", true);
            win.ShowDialog();

            int demoMode = LastRaceSetup.Default.DemoMode;
            SetupAll(demoMode, true);
        }
        /// <summary>
        /// In event mode the event combo index is passed; in single-race mode 0 is passed.
        /// </summary>
        private void EventManagementCB(object sender, RoutedEventArgs e)
        {
            int dex = 0;

            if (!RDS_SingleRaceType.IsChecked.Value)
            {
                dex = RaceEventComboBox.SelectedIndex;
            }

            ManageEvent win = new ManageEvent(db_, startDir_, dex);
            placementManager_.AddWindow(win, "SYSSETUP_ManageEvent", true);
            win.ShowDialog();

            int demoMode = LastRaceSetup.Default.DemoMode;
            SetupAll(demoMode, true);
        }
        /// <summary>
        /// Race management gets the current racing list, plus the selected race index in
        /// single-race mode or 0 otherwise.
        /// </summary>
        private void RaceManagementCB(object sender, RoutedEventArgs e)
        {
            int dex = 0;

            if (RDS_SingleRaceType.IsChecked.Value)
            {
                dex = RaceEventComboBox.SelectedIndex;
            }
            ManageRace win = new ManageRace(db_, startDir_, placementManager_, GetDrivers(), dex);
            placementManager_.AddWindow(win, "SYSSETUP_ManageRace", true);
            win.ShowDialog();

            int demoMode = LastRaceSetup.Default.DemoMode;
            SetupAll(demoMode, true);
        }
        /// <summary>
        /// After the dialog closes only the car and driver lists are rebuilt, not the race or
        /// season lists.
        /// </summary>
        private void DriverManagementCB(object sender, RoutedEventArgs e)
        {
            ManageDriver win = new ManageDriver(db_, startDir_, true);
            placementManager_.AddWindow(win, "SYSSETUP_ManageDriver", true);
            win.ShowDialog();
            InitCarList();
            InitDriverLists();
        }
        /// <summary>
        /// As with driver management, only the car and driver lists are rebuilt after the dialog.
        /// </summary>
        private void CarManagementCB(object sender, RoutedEventArgs e)
        {
            ManageCar win = new ManageCar(db_, startDir_, true);
            placementManager_.AddWindow(win, "SYSSETUP_ManageCar", true);
            win.ShowDialog();
            InitCarList();
            InitDriverLists();
        }
        /// <summary>
        /// Shows the track management window modally after registering it with the placement
        /// manager.
        /// </summary>
        private void CreateManageTrackWindow()
        {
            ManageTrack win = new ManageTrack(db_, startDir_, placementManager_, true);
            placementManager_.AddWindow(win, "SYSSETUP_MeldetroManageTrack", true);
            win.ShowDialog();
        }

        private void TrackManagementCB(object sender, RoutedEventArgs e)
        {
            CreateManageTrackWindow();
        }

        private void StateManagementCB(object sender, RoutedEventArgs e)
        {
            ManageStats win = new ManageStats(db_, startDir_, placementManager_);
            placementManager_.AddWindow(win, "SYSSETUP_ManageStats", true);
            win.ShowDialog();
        }
        /// <summary>
        /// Stored window placements are reset only after an explicit Yes.
        /// </summary>
        private void ResetWindowsCB(object sender, RoutedEventArgs e)
        {
            string text = "Are you sure you want to reset all windows back to their default states?";

            MessageBoxResult ans = MessageBox.Show(text, "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ans == MessageBoxResult.Yes)
            {
                placementManager_.Reset();
            }

        }
        /// <summary>
        /// Closes the TCP server and disposes the web server before shutting the application down.
        /// </summary>
        private void HandleWindowClosed(object sender, EventArgs cArgs)
        {
            tcpServer_.Close();
            webserver_.Dispose();

            Application.Current.Shutdown();
        }
        /// <summary>
        /// Close raises Closed, which runs HandleWindowClosed and shuts the application down.
        /// </summary>
        private void QuitCB(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MeldetroAbout about = new MeldetroAbout();
            about.ShowDialog();
        }

        /// <summary>
        /// Conditional on WITH_DIGITAL: when that symbol is undefined the compiler removes every
        /// call to this method and withDigital_ stays false.
        /// </summary>
        [System.Diagnostics.Conditional("WITH_DIGITAL")]
        private void WithDigital()
        {
            withDigital_ = true;
        }

        /// <summary>
        /// Builds the guided new-driver dialog as five pages in order: name, audio, images,
        /// ghost-car settings and a final create page, all bound to one new DriverModel. Afterwards
        /// SetupAll reloads every list so the new driver can appear.
        /// </summary>
        private void GIDDriverManagementCB(object sender, RoutedEventArgs e)
        {
            bool needAsking = false;
            bool needAsking2 = true;

            // needsAsking is built from true, somewhatNeeds from needAsking (false) and neverNeeds
            // from needAsking2 (true).
            GIDNeedsAsking needsAsking = new GIDNeedsAsking(true);
            GIDNeedsAsking somewhatNeeds = new GIDNeedsAsking(needAsking);
            GIDNeedsAsking neverNeeds = new GIDNeedsAsking(needAsking2);

            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props2 = new GIDDialogProperties(true, false, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);
            GIDDialogProperties props5 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props6 = new GIDDialogProperties(true, true, 4);
            GIDDialogProperties props7 = new GIDDialogProperties(true, false, 0);
            GIDDialogProperties props8 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props9 = new GIDDialogProperties(false, true, 6);

            // Validators rooted at startDir_, one for plain files and one for audio files.
            GIDFileValidator fileVal = new GIDFileValidator(startDir_);
            GIDAudioValidator dAudioVal = new GIDAudioValidator(startDir_);

            // One model collects every answer, and GIDCreate on the last page works on it.
            DriverModel driver = new DriverModel(db_);

            List<GIDQuestionaire> q = new List<GIDQuestionaire>();

            List<GIDIQuestion> l0 = new List<GIDIQuestion>();
            // The first page holds only the driver's name.
            l0.Add(new GIDDriverName(db_, driver));
            GIDQuestionaire d0 = new GIDQuestionaire(l0);
            q.Add(d0);

            List<GIDIQuestion> l = new List<GIDIQuestion>();

            // The audio page opens with a yes/no header question followed by GIDTextBrowse
            // entries, each bound to a named DriverModel property.
            l.Add(new GIDYesNo(db_, props7, props8, "GID_DAudioConfigHeader", "GID_DAudioConfigLess", needsAsking));
            // Each GIDTextBrowse names the driver property it edits, a default path, a validator
            // and the wave file filter and title keys.
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "BestLapSoundURI", props1, "GID_DPersonalBestHeader", "GID_DPersonalBestLess", "GID_DPersonalBestLabel", new GIDTextDefault("data\\audio\\driveby.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "BestHeatLapSoundURI", props1, "GID_DPersonalHeatBestHeader", "GID_DPersonalHeatBestLess", "GID_DPersonalHeatBestLabel", new GIDTextDefault("data\\audio\\chimes.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));
            // Asked under somewhatNeeds instead of needsAsking.
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "LapSoundURI", props1, "GID_DLapHeader", "GID_DLapLess", "GID_DLapLabel", new GIDTextDefault("data\\audio\\beep.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, somewhatNeeds, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "NewRaceLeaderSoundURI", props1, "GID_DRaceLeaderHeader", "GID_DRaceLeaderLess", "GID_DRaceLeaderLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_newraceleader.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "NewHeatLeaderSoundURI", props1, "GID_DHeatLeaderHeader", "GID_DHeatLeaderLess", "GID_DHeatLeaderLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_newheatleader.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));

            // Audio record settings use their own question type built on the same driver.
            l.Add(new GIDDriverAudioRecords(db_, driver));

            l.Add(new GIDYesNo(db_, props9, props5, "GID_DAudioRecordsDefaultsHeader", "GID_DAudioRecordsDefaultsLess", needsAsking));
            // The record-lap entry is the only audio entry on this page passed null instead of a
            // GIDMoreAudioFactory.
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "NewRecordLapSoundURI", props1, "GID_DRecordLapHeader", "GID_DRecordLapLess", "GID_DRecordLapLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_recordlap.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, null));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "NewRecordLaneLapSoundURI", props1, "GID_DRecordLaneLapHeader", "GID_DRecordLaneLapLess", "GID_DRecordLaneLapLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_recordlanelap.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, somewhatNeeds, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "NewBestLapSoundURI", props1, "GID_DBestLapHeader", "GID_DBestLapLess", "GID_DBestLapLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_bestlap.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "NewBestLaneLapSoundURI", props1, "GID_DBestLaneLapHeader", "GID_DBestLaneLapLess", "GID_DBestLaneLapLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_bestlanelap.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, somewhatNeeds, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "NewBestHeatLapSoundURI", props1, "GID_DBestHeatLapHeader", "GID_DBestHeatLapLess", "GID_DBestHeatLapLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_bestheatlap.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));

            l.Add(new GIDYesNo(db_, props4, props5, "GID_DAudioDefaultMiscHeader", "GID_DAudioDefaultMiscLess", needsAsking));
            // Its default is the text "Min Lap Time %i" rather than a file path.
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "MinLapTimeSoundURI", props1, "GID_DMinLapTimeHeader", "GID_DMinLapTimeLess", "GID_DMinLapTimeLabel", new GIDTextDefault("Min Lap Time %i"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "FalseStartSoundURI", props1, "GID_DFalseStartHeader", "GID_DFalseStartLess", "GID_DFalseStartLabel", new GIDTextDefault("data\\audio\\penalty.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "BreakoutTimeSoundURI", props1, "GID_DBreakoutTimeHeader", "GID_DBreakoutTimeLess", "GID_DBreakoutTimeLabel", new GIDTextDefault("data\\audio\\penalty.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "FuelPitInSoundURI", props1, "GID_DPitInHeader", "GID_DPitInLess", "GID_DPitInLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_pitin.wav"), dAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));
            // Its default ends in "w_fuel_" with no extension and it is given a null validator,
            // unlike the other audio entries on this page.
            l.Add(new GIDTextBrowse(db_, startDir_, driver, "FuelWarningSoundURI", props1, "GID_DFuelLevelHeader", "GID_DFuelLevelLess", "GID_DFuelLevelLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_fuel_"), null, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()));

            GIDQuestionaire d1 = new GIDQuestionaire(l);
            q.Add(d1);

            List<GIDIQuestion> l1 = new List<GIDIQuestion>();

            // The images page starts with the avatar, then a yes/no header and the state images,
            // each with a default under data\images.
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "ImageURI", props1, "GID_DImageAvatarHeader", "GID_DImageAvatarLess", "GID_DImageAvatarLabel", "data\\images\\avatars\\P_4.jpg", "GID_ImageFilter", "GID_ImageTitle", false, true));

            // Asked under neverNeeds, which holds true.
            l1.Add(new GIDYesNo(db_, props4, props5, "GID_DImageDefaultHeader", "GID_DImageDefaultLess", neverNeeds));
            // The state-image questions take needAsking2 (true) as a plain bool rather than a
            // GIDNeedsAsking object.
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "RacingStateImageURI", props1, "GID_DImageRacingStateHeader", "GID_DImageRacingStateLess", "GID_DImageRacingStateLabel", "data\\images\\ui\\greenflag.png", "GID_ImageFilter", "GID_ImageTitle", false, needAsking2));
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "PauseStateImageURI", props1, "GID_DImagePauseStateHeader", "GID_DImagePauseStateLess", "GID_DImagePauseStateLabel", "data\\images\\ui\\yellowflag.png", "GID_ImageFilter", "GID_ImageTitle", false, needAsking2));
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "LastLapStateImageURI", props1, "GID_DImageLastLapStateHeader", "GID_DImageLastLapStateLess", "GID_DImageLastLapStateLabel", "data\\images\\ui\\whiteflag.png", "GID_ImageFilter", "GID_ImageTitle", false, needAsking2));
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "PitStateImageURI", props1, "GID_DImageInPitsStateHeader", "GID_DImageInPitsStateLess", "GID_DImageInPitsStateLabel", "data\\images\\ui\\pit.png", "GID_ImageFilter", "GID_ImageTitle", false, needAsking2));
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "DeslotStateImageURI", props1, "GID_DImageDeslotStateHeader", "GID_DImageDeslotStateLess", "GID_DImageDeslotStateLabel", "data\\images\\ui\\redflagonblk.png", "GID_ImageFilter", "GID_ImageTitle", false, needAsking2));
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "FinishedStateImageURI", props1, "GID_DImageHeatOverStateHeader", "GID_DImageHeatOverStateLess", "GID_DImageHeatOverStateLabel", "data\\images\\ui\\checkeredflag.png", "GID_ImageFilter", "GID_ImageTitle", false, needAsking2));
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "DQStateImageURI", props1, "GID_DImageDQStateHeader", "GID_DImageDQStateLess", "GID_DImageDQStateLabel", "data\\images\\ui\\redflagonblk.png", "GID_ImageFilter", "GID_ImageTitle", false, needAsking2));
            l1.Add(new GIDImageBrowse(db_, startDir_, driver, "OutOfOrderStateImageURI", props1, "GID_DImageOutOfOrderStateHeader", "GID_DImageOutOfOrderStateLess", "GID_DImageOutOfOrderStateLabel", "data\\images\\ui\\redflagonblk.png", "GID_ImageFilter", "GID_ImageTitle", false, needAsking2));

            GIDQuestionaire d2 = new GIDQuestionaire(l1);
            q.Add(d2);

            // Ghost-car page: default and type questions, the recorded file, throttle spinners,
            // timing, flags, start delay and pit settings.
            List<GIDIQuestion> l2 = new List<GIDIQuestion>();
            l2.Add(new GIDDriverGhostDefault(driver));
            l2.Add(new GIDDriverGhostType(driver));
            // The recorded ghost file uses the plain file validator and an empty default.
            l2.Add(new GIDTextBrowse(db_, startDir_, driver, "GhostCarFile", props1, "GID_DGhostRecordedFileHeader", "GID_DGhostRecordedFileLess", "GID_DGhostRecordedFileLabel", new GIDTextDefault(""), fileVal, "GID_GhostFilter", "GID_GhostTitle", false, false, neverNeeds, null));
            l2.Add(new GIDSpinner(driver, "GhostCarSafeThrottlePCT", null, props6, "GID_DGhostCoastSpeedHeader", "GID_DGhostCoastSpeedLess", "GID_DGhostCoastSpeedLabel", 1, 100, 1, 60, true, neverNeeds));
            l2.Add(new GIDSpinner(driver, "GhostCarThrottlePCT", null, props1, "GID_DGhostLinearSpeedHeader", "GID_DGhostLinearSpeedLess", "GID_DGhostLinearSpeedLabel", 1, 100, 1, 60, true, neverNeeds));

            l2.Add(new GIDDriverLCTiming(db_, driver));
            l2.Add(new GIDYesNo(db_, driver, "GhostCarResetLC", new GIDBoolDefault(false), props1, props1, "GID_DGhostLinearLapResetHeader", "GID_DGhostLinearLapResetLess", neverNeeds));

            l2.Add(new GIDYesNo(db_, driver, "IsGhostCarSafetyCar", new GIDBoolDefault(false), props2, props3, "GID_DGhostIsSafetyCarHeader", "GID_DGhostIsSafetyCarLess", neverNeeds));
            l2.Add(new GIDYesNo(db_, driver, "IsGhostCarReal", new GIDBoolDefault(false), props1, props3, "GID_DGhostIsRealisticHeader", "GID_DGhostIsRealisticLess", neverNeeds));

            l2.Add(new GIDDriverGhostStartDelayMinMax(driver));
            l2.Add(new GIDSpinner(driver, "GhostCarPitStopFuelLevelPCT", null, props1, "GID_DGhostPitStopFuelLevelPctHeader", "GID_DGhostPitStopFuelLevelPctLess", "GID_DGhostPitStopFuelLevelPctLabel", 0, 100, 5, 33, true, neverNeeds));
            l2.Add(new GIDSpinner(driver, "GhostCarPitApproachSpeed", null, props1, "GID_DGhostPitEntrySpeedPctHeader", "GID_DGhostPitEntrySpeedPctLess", "GID_DGhostPitEntrySpeedPctLabel", 0, 100, 5, 33, true, neverNeeds));
            l2.Add(new GIDSpinner(driver, "GhostCarPitStopDelay", null, props1, "GID_DGhostPitRowStopDelayHeader", "GID_DGhostPitRowStopDelayLess", "GID_DGhostPitRowStopDelayLabel", 0, -1, 0.5, 1, false, neverNeeds));
            l2.Add(new GIDSpinner(driver, "GhostCarPitBayStopDelay", null, props1, "GID_DGhostPitBayStopDelayHeader", "GID_DGhostPitBayStopDelayLess", "GID_DGhostPitBayStopDelayLabel", 0, -1, 0.5, 0.5, false, neverNeeds));

            GIDQuestionaire d3 = new GIDQuestionaire(l2);
            q.Add(d3);

            List<GIDIQuestion> l3 = new List<GIDIQuestion>();
            // The final page creates the driver and carries the localized keys for its failure
            // message.
            l3.Add(new GIDCreate(db_, driver, "GID_DCompleteHeader", "GID_DCompleteLess", "GID_DCompleteFailedTitle", "GID_DCompleteFailedBody"));
            GIDQuestionaire d4 = new GIDQuestionaire(l3);
            q.Add(d4);

            string winTitle = Localization.Get("GID_DTitle");

            // The dialog is built around the DriverModel it edits and the pages in order.
            GIDDialog diag = new GIDDialog(driver, winTitle, q);
            diag.ShowDialog();

            int demoMode = LastRaceSetup.Default.DemoMode;
            SetupAll(demoMode, true);
        }

        /// <summary>
        /// Runs the car setup wizard as two titled pages, an introduction and general setup with
        /// name, info and image, all editing one new CarModel; the car and driver lists are rebuilt
        /// afterwards.
        /// </summary>
        private void WIZCarManagementCB(object sender, RoutedEventArgs e)
        {
            List<List<IProceedureComponent>> pcs = new List<List<IProceedureComponent>>();
            // titles and pcs are parallel: each title is added together with its page list.
            List<string> titles = new List<string>();

            titles.Add("Introduction");
            pcs.Add(new List<IProceedureComponent>());
            // pcs[pcs.Count - 1] always addresses the page list that was just added.
            pcs[pcs.Count - 1].Add(new WIZCarIntro());

            titles.Add("General Setup");
            pcs.Add(new List<IProceedureComponent>());

            CarModel model = new CarModel(db_);
            pcs[pcs.Count - 1].Add(new WIZCarName(model));
            pcs[pcs.Count - 1].Add(new WIZCarInfo(model));
            new WIZCarType(model);
            pcs[pcs.Count - 1].Add(new WIZCarImage(startDir_, model));

            ProceedureDialog diag = new ProceedureDialog(model, "Car Setup Wizard", new WIZCarHeader(), pcs, titles, false);
            diag.ShowDialog();
            InitCarList();
            InitDriverLists();
        }

        /// <summary>
        /// Hides and disables the track wizard menu item; the constructor calls it after the lists
        /// are set up.
        /// </summary>
        private void SetupTrackWizard()
        {
            RDS_TrackWizard.Visibility = Visibility.Hidden;
            RDS_TrackWizard.IsEnabled = false;
        }

        /// <summary>
        /// Runs the track setup wizard on a new TrackModel. The lanes page is included only when
        /// withDigital_ is false, which with WITH_DIGITAL defined here means it is left out.
        /// </summary>
        private void WIZTrackManagementCB(object sender, RoutedEventArgs e)
        {
            List<List<IProceedureComponent>> pcs = new List<List<IProceedureComponent>>();
            List<string> titles = new List<string>();

            titles.Add("Introduction");
            pcs.Add(new List<IProceedureComponent>());
            pcs[pcs.Count - 1].Add(new WIZTrackIntro());

            titles.Add("General Setup");
            pcs.Add(new List<IProceedureComponent>());
            TrackModel model = new TrackModel(db_, startDir_);
            pcs[pcs.Count - 1].Add(new WIZTrackName(db_, model));
            if (!withDigital_)
            {
                pcs[pcs.Count - 1].Add(new WIZTrackLanes(model));
            }
            pcs[pcs.Count - 1].Add(new WIZTrackInterface(startDir_, placementManager_, model));
            pcs[pcs.Count - 1].Add(new WIZTrackImage(startDir_, model));
            pcs[pcs.Count - 1].Add(new WIZTrackSections(model));
            pcs[pcs.Count - 1].Add(new WIZTrackScale(model));

            ProceedureDialog diag = new ProceedureDialog(model, "Track Setup Wizard", new WIZTrackHeader(), pcs, titles, false);
            diag.ShowDialog();
        }


        /// <summary>
        /// Digital-fuel questions for a RaceConfig. needsFuel holds true only for intermediate or
        /// expert dialogs with digital set, and the usage, weight-limit and image questions receive
        /// the same condition as a plain bool.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedDigitalFuel(Database db, RaceConfig model, string startDir, bool intermediate, bool expert, bool digital)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsFuel = new GIDNeedsAsking(((intermediate == true) || expert == true) && digital);
            // zeroDefault holds 100 and supplies the PitThrottlePCT default.
            GIDIntDefault zeroDefault = new GIDIntDefault(100);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, model, "FuelDigitalUse", new GIDBoolDefault(false), props1, props4, "GID_RFuelUseHeader", "GID_RFuelUseLess", needsFuel),
                new GIDSpinner(model, "FuelDigitalCapacity", null, props1, "GID_RFuelCapacityHeader", "GID_RFuelCapacityLess", "GID_RFuelCapacityLabel", 1.0, 0.0, 1.0, 20.0, false, needsFuel),
                new GIDSpinner(model, "FuelDigitalStartLevel", null, props1, "GID_RFuelStartLevelHeader", "GID_RFuelStartLevelLess", "GID_RFuelStartLevelLabel", 0.0, 0.0, 1.0, 20.0, false, needsFuel),
                new GIDRaceFuelDigitalUsage(db, model, (((intermediate == true) || expert == true) && digital)),

                new GIDSpinner(model, "FuelDigitalPitStartDelayMin", null, props1, "GID_RFuelPitDelayHeader", "GID_RFuelPitDelayLess", "GID_RFuelPitDelayLabel", 0.5, 0.0, 0.5, 1.0, false, needsFuel),
                new GIDRacePitDelayMax(model, false, props1, 0.0, 0.5, needsFuel),
                new GIDSpinner(model, "FuelDigitalRefuelRate", null, props1, "GID_RFuelRefuelRateHeader", "GID_RFuelRefuelRateLess", "GID_RFuelRefuelRateLabel", 0.5, 0.0, 0.5, 4.0, false, needsFuel),
                new GIDYesNo(db, model, "FuelDigitalReset", new GIDBoolDefault(false), props1, props3, "GID_RFuelResetHeader", "GID_RFuelResetLess", needsFuel),
                new GIDIntSpinner(db, model, "PitThrottlePCT", null, props1, "GID_RPitThrottlePCTHeader", "GID_RPitThrottlePCTLess", "GID_RPitThrottlePCTLabel", 1, 100, 1, zeroDefault, needsFuel),

                new GIDRaceFuelWeightLimits(db, model, (((intermediate == true) || expert == true) && digital)),
                new GIDYesNo(db, model, "FuelDigitalEndHeat", new GIDBoolDefault(false), props1, props3, "GID_RFuelEndHeatHeader", "GID_RFuelEndHeatLess", needsFuel),
                new GIDImageBrowse(db, startDir, model, "FuelIndicatorPrefixURI", props1, "GID_RFuelLevelImageHeader", "GID_RFuelLevelImageLess", "GID_RFuelLevelImageLabel", "data\\images\\ui\\fuel_", "GID_PngImageFilter", "GID_PngImageTitle", true, ((intermediate == true) || expert == true) && digital)
            };

            return l0;
        }
        /// <summary>
        /// Analog-fuel questions, asked for intermediate or expert dialogs with analog set. The
        /// fuel image question is appended only with doImages and asks through
        /// GIDRaceFuelNeedsAsking, which also receives the model.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedAnalogFuel(Database db, RaceConfig model, string startDir, bool intermediate, bool expert, bool analog, bool doImages)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsFuel = new GIDNeedsAsking(((intermediate == true) || expert == true) && analog);
            GIDRaceFuelNeedsAsking rfNeedsAsking = new GIDRaceFuelNeedsAsking(model, ((intermediate == true) || expert == true) && analog);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, model, "FuelAnalogUse", new GIDBoolDefault(false), props1, props4, "GID_RFuelUseHeader", "GID_RFuelUseLess", needsFuel, new GIDMoreTextFactory("GID_RFuelUseMoreWinTitle", "GID_RFuelUseMoreHeader", "GID_RFuelUseMore")),
                new GIDRaceFuelAnalogUsage(db, model, (((intermediate == true) || expert == true) && analog)),
                new GIDSpinner(model, "FuelAnalogStartLevel", null, props1, "GID_RFuelStartLevelHeader", "GID_RFuelStartLevelLess", "GID_RFuelStartLevelLabel", 0.0, 0.0, 1.0, 20.0, false, needsFuel),
                new GIDSpinner(model, "FuelAnalogRefuelRate", null, props1, "GID_RFuelRefuelRateHeader", "GID_RFuelRefuelRateLess", "GID_RFuelRefuelRateLabel", 0.5, 0.0, 0.5, 4.0, false, needsFuel),
                new GIDSpinner(model, "FuelAnalogPitStartDelayMin", null, props1, "GID_RFuelPitDelayHeader", "GID_RFuelPitDelayLess", "GID_RFuelPitDelayLabel", 0.5, 0.0, 0.5, 1.0, false, needsFuel),
                new GIDRacePitDelayMax(model, true, props1, 0.0, 0.5, needsFuel),
                new GIDYesNo(db, model, "FuelAnalogReset", new GIDBoolDefault(false), props1, props3, "GID_RFuelResetHeader", "GID_RFuelResetLess", needsFuel),
                new GIDYesNo(db, model, "FuelAnalogEndHeat", new GIDBoolDefault(false), props1, props3, "GID_RFuelEndHeatHeader", "GID_RFuelEndHeatLess", needsFuel)
            };

            if (doImages)
            {
                l0.Add(new GIDImageBrowsePrefix(db, startDir, model, "FuelIndicatorPrefixURI", props1, "GID_RFuelLevelImageHeader", "GID_RFuelLevelImageLess", "GID_RFuelLevelImageLabel", "data\\images\\ui\\fuel_", "GID_PngImageFilter", "GID_PngImageTitle", rfNeedsAsking));
            }

            return l0;
        }
        /// <summary>
        /// Group questions; asking depends only on expert.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedGroups(Database db_, RaceConfig model, bool intermediate, bool expert)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(expert);
            // oneDefault supplies 1 to both group spinners.
            GIDIntDefault oneDefault = new GIDIntDefault(1);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db_, model, "GroupUse", new GIDBoolDefault(false), props1, props4, "GID_RGroupUseHeader", "GID_RGroupUseLess", needsAsking, new GIDMoreTextFactory("GID_RGroupsMoreWinTitle", "GID_RGroupsMoreHeader", "GID_RGroupsMore")),
                new GIDIntSpinner(db_, model, "GroupMaxGroups", null, props1, "GID_RGroupMaxGroupsHeader", "GID_RGroupMaxGroupsLess", "GID_RGroupMaxGroupsLabel", 2, 0, 2, oneDefault, needsAsking),
                new GIDIntSpinner(db_, model, "GroupMinAdvancing", null, props1, "GID_RGroupMinAdvanceHeader", "GID_RGroupMinAdvanceLess", "GID_RGroupMinAdvanceLabel", 0, 0, 1, oneDefault, needsAsking, new GIDMoreTextFactory("GID_RGroupMinAdvanceMoreWinTitle", "GID_RGroupMinAdvanceMoreHeader", "GID_RGroupMinAdvanceMore")),
                new GIDYesNo(db_, model, "GroupBalanceSeeds", new GIDBoolDefault(true), props1, props3, "GID_RGroupBalanceHeader", "GID_RGroupBalanceLess", needsAsking, new GIDMoreTextFactory("GID_RGroupBalanceMoreWinTitle", "GID_RGroupBalanceMoreHeader", "GID_RGroupBalanceMore")),
                new GIDYesNo(db_, model, "GroupEmptyLanes", new GIDBoolDefault(true), props1, props3, "GID_RGroupAllowEmptyLanesHeader", "GID_RGroupAllowEmptyLanesLess", needsAsking, new GIDMoreTextFactory("GID_RGroupAllowEmptyLanesMoreWinTitle", "GID_RGroupAllowEmptyLanesMoreHeader", "GID_RGroupAllowEmptyLanesMore")),
                new GIDYesNo(db_, model, "GroupForceMultiple", new GIDBoolDefault(false), props1, props3, "GID_RGroupForceMultipleHeader", "GID_RGroupForceMultipleLess", needsAsking, new GIDMoreTextFactory("GID_RGroupForceMultipleMoreWinTitle", "GID_RGroupForceMultipleMoreHeader", "GID_RGroupForceMultipleMore")),
                new GIDYesNo(db_, model, "GroupRotateHeats", new GIDBoolDefault(true), props1, props3, "GID_RGroupRotateHeatsHeader", "GID_RGroupRotateHeatsLess", needsAsking, null)
            };

            return l0;
        }
        /// <summary>
        /// Season-points questions, asked for intermediate or expert; the lane-lap bonus also needs
        /// analog. Both score lists are text checked by GIDRaceScoreListValidator, defaulting to a
        /// descending list and to "[]".
        /// </summary>
        static public List<GIDIQuestion> GetGuidedSeason(Database db, RaceConfig model, bool intermediate, bool expert, bool analog)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDIntDefault zeroDefault = new GIDIntDefault(0);

            GIDNeedsAsking intNeedsAsking = new GIDNeedsAsking(intermediate || expert);
            GIDNeedsAsking intAndAnalogNeedsAsking = new GIDNeedsAsking((intermediate || expert) && analog);
            GIDRaceScoreListValidator rsValidator = new GIDRaceScoreListValidator(model);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDRaceUseSeasonPoints(db, model, props1, props4, "GID_RSeasonUseHeader", "GID_RSeasonUseLess", intNeedsAsking),
                new GIDText(db, model, "SeasonScoreListStr", rsValidator, props1, null, "GID_RSPointsRaceScoreListHeader", "GID_RSPointsRaceScoreListLess", "GID_RSPointsRaceScoreListLabel", "[20, 18, 16, 15, 14, 13, 12, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]", intNeedsAsking),
                new GIDIntSpinner(db, model, "SeasonLapCarryOverPCT", null, props1, "GID_RSPointsCarryOverPctHeader", "GID_RSPointsCarryOverPctLess", "GID_RSPointsCarryOverPctLabel", 0, 100, 1, zeroDefault, intNeedsAsking, null),
                new GIDText(db, model, "SeasonHeatScoreListStr", rsValidator, props1, null, "GID_RSPointsHeatScoreListHeader", "GID_RSPointsHeatScoreListLess", "GID_RSPointsHeatScoreListLabel", "[]", intNeedsAsking),
                new GIDIntSpinner(db, model, "SeasonScoreLapBonus", null, props1, "GID_RSPointsBonusFastestLapHeader", "GID_RSPointsBonusFastestLapLess", "GID_RSPointsBonusFastestLapLabel", 0, 0, 1, zeroDefault, intNeedsAsking, null),
                new GIDIntSpinner(db, model, "SeasonScoreHeatLapBonus", null, props1, "GID_RSPointsBonusHeatFastestLapHeader", "GID_RSPointsBonusHeatFastestLapLess", "GID_RSPointsBonusHeatFastestLapLabel", 0, 0, 1, zeroDefault, intNeedsAsking, null),
                new GIDIntSpinner(db, model, "SeasonScoreLaneLapBonus", null, props1, "GID_RSPointsBonusFastestLaneLapHeader", "GID_RSPointsBonusFastestLaneLapLess", "GID_RSPointsBonusFastestLaneLapLabel", 0, 0, 1, zeroDefault, intAndAnalogNeedsAsking, null),

                new GIDYesNo(db, model, "SeasonOneBonusPer", new GIDBoolDefault(false), props1, props3, "GID_RSPointsOneLaneBonusPerHeader", "GID_RSPointsOneLaneBonusPerLess", intNeedsAsking),
            };

            return l0;
        }

        /// <summary>
        /// Race audio questions for intermediate or expert dialogs; the first yes/no is a header
        /// with no model property. The start prefix gets no validator, while the yellow-flag,
        /// heat-over and race-over files use the audio validator.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedAudio(Database db, RaceConfig model, string startDir, bool intermediate, bool expert)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(intermediate || expert);
            GIDAudioValidator rAudioVal = new GIDAudioValidator(startDir);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, props4, props1, "GID_RAudioDefaultsHeader", "GID_RAudioDefaultsLess", needsAsking),
                new GIDTextBrowse(db, startDir, model, "AudioStartPrefix", props1, "GID_RAudioStartPrefixHeader", "GID_RAudioStartPrefixLess", "GID_RAudioStartPrefixLabel", new GIDTextDefault("data\\audio\\english\\woman\\woman_"), null, "GID_WavFilter", "GID_WavTitle", true, true, needsAsking, new GIDMoreAudioFactory()),
                new GIDTextBrowse(db, startDir, model, "YellowFlagAudioPath", props1, "GID_RAudioYellowFlagHeader", "GID_RAudioYellowFlagLess", "GID_RAudioYellowFlagLabel", new GIDTextDefault("data\\audio\\english\\woman\\yellowflag_w.wav"), rAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()),
                new GIDTextBrowse(db, startDir, model, "HeatOverAudioPath", props1, "GID_RAudioHeatOverHeader", "GID_RAudioHeatOverLess", "GID_RAudioHeatOverLabel", new GIDTextDefault("data\\audio\\english\\woman\\heatover_w.wav"), rAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()),
                new GIDTextBrowse(db, startDir, model, "RaceOverAudioPath", props1, "GID_RAudioRaceOverHeader", "GID_RAudioRaceOverLess", "GID_RAudioRaceOverLabel", new GIDTextDefault("data\\audio\\english\\woman\\raceover_w.wav"), rAudioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsAsking, new GIDMoreAudioFactory()),
                new GIDRaceAudioCallouts(db, startDir, model, "GID_RAudioCalloutsHeader", "GID_RAudioCalloutsLess", false, false, intermediate || expert)
            };

            return l0;
        }
        /// <summary>
        /// CnL questions bound to model.CnL rather than to the RaceConfig itself. DQOverallScorPct
        /// is under notNeedsAsking (false), DQHeatScorPct under a model-aware asker, and the rest
        /// under intermediate or expert.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedCnL(Database db, RaceConfig model, bool intermediate, bool expert)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDIntDefault zeroDefault = new GIDIntDefault(0);
            GIDIntDefault threeDefault = new GIDIntDefault(3);
            // zeroThreeDefault holds 100 and is the default of the three DQ percentage spinners.
            GIDIntDefault zeroThreeDefault = new GIDIntDefault(100);

            GIDNeedsAsking notNeedsAsking = new GIDNeedsAsking(false);
            GIDNeedsAsking needsAsking = new GIDNeedsAsking(intermediate || expert);
            GIDRaceCnLHeatScorePctNeedsAsking heatScorePctNeedsAsking = new GIDRaceCnLHeatScorePctNeedsAsking(model, intermediate || expert);

            CrashNLearnConfig cnl = model.CnL;

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, cnl, "IsEnabled", new GIDBoolDefault(false), props1, props4, "GID_RCnLHeader", "GID_RCnLLess", needsAsking, new GIDMoreTextFactory("GID_RCnlMoreWinTitle", "GID_RCnlMoreHeader", "GID_RCnlMore")),
                new GIDSpinner(cnl, "DeslotTime", null, props1, "GID_RCnLDeslotTimeHeader", "GID_RCnLDeslotTimeLess", "GID_RCnLDeslotTimeLabel", 0.0, 0.0, 0.5, 0.0, false, needsAsking),
                new GIDIntSpinner(db, cnl, "MaxDeslots", null, props1, "GID_RCnLMaxDeslotsHeader", "GID_RCnLMaxDeslotsLess", "GID_RCnLMaxDeslotsLabel", 0, 0, 1, threeDefault, needsAsking, new GIDMoreTextFactory("GID_RCnLMaxDeslotsMoreWinTitle", "GID_RCnLMaxDeslotsMoreHeader", "GID_RCnLMaxDeslotsMore")),
                new GIDYesNo(db, cnl, "IsMultipleDeslots", new GIDBoolDefault(true), props1, props3, "GID_RCnLMultipleDeslotsHeader", "GID_RCnLMultipleDeslotsLess", needsAsking),
                new GIDYesNo(db, cnl, "IsYellowOnDeslot", new GIDBoolDefault(false), props1, props3, "GID_RCnLYellowOnDeslotHeader", "GID_RCnLYellowOnDeslotLess", needsAsking),
                new GIDYesNo(db, cnl, "IsHeatResetCrashes", new GIDBoolDefault(true), props1, props3, "GID_RCnLHeatResetCrashHeader", "GID_RCnLHeatResetCrashLess", needsAsking),
                new GIDYesNo(db, cnl, "IsHeatResetDQ", new GIDBoolDefault(true), props1, props3, "GID_RCnLHeatResetDQHeader", "GID_RCnLHeatResetDQLess", needsAsking),
                new GIDIntSpinner(db, cnl, "LapPenalty", null, props1, "GID_RCnLLapPenaltyHeader", "GID_RCnLLapPenaltyLess", "GID_RCnLLapPenaltyLabel", 0, 0, 1, zeroDefault, needsAsking, null),
                new GIDSpinner(cnl, "TimePenalty", null, props1, "GID_RCnLTimePenaltyHeader", "GID_RCnLTimePenaltyLess", "GID_RCnLTimePenaltyLabel", 0.0, 0.0, 0.5, 0.0, false, needsAsking, new GIDMoreTextFactory("GID_RCnlTimePenaltyWinTitle", "GID_RCnlTimePenaltyMoreHeader", "GID_RCnlTimePenaltyMore")),
                new GIDIntSpinner(db, cnl, "DQHeatScorPct", null, props1, "GID_RCnLDQHeatScorePCTHeader", "GID_RCnLDQHeatScorePCTLess", "GID_RCnLDQHeatScorePCTLabel", 0, 100, 1, zeroThreeDefault, heatScorePctNeedsAsking, null),
                new GIDIntSpinner(db, cnl, "DQHeatOverallScorPct", null, props1, "GID_RCnLDQHeatOverallScorePCTHeader", "GID_RCnLDQHeatOverallScorePCTLess", "GID_RCnLDQHeatOverallScorePCTLabel", 0, 100, 1, zeroThreeDefault, needsAsking, null),
                new GIDIntSpinner(db, cnl, "DQOverallScorPct", null, props1, "GID_RCnLDQOverallScorePCTHeader", "GID_RCnLDQOverallScorePCTLess", "GID_RCnLDQOverallScorePCTLabel", 0, 100, 1, zeroThreeDefault, notNeedsAsking, null)
            };

            return l0;
        }
        /// <summary>
        /// Safety-car questions for intermediate or expert dialogs with digital set; most bind to
        /// model.SafetyCar, while the black-flag type and timed value questions bind to model.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedSafetyCar(Database db, RaceConfig model, bool intermediate, bool expert, bool digital)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(((intermediate == true) || expert == true) && digital);
            GIDIntDefault zeroDefault = new GIDIntDefault(0);
            GIDIntDefault twoDefault = new GIDIntDefault(2);
            GIDIntDefault threeDefault = new GIDIntDefault(3);


            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDRaceSafetyCarType(model.SafetyCar, props1, props4, needsAsking),
                new GIDRaceBlackFlagType(model, true, true, 3, (intermediate || expert) && digital),
                new GIDRaceTimedBFValue(model, true, true, (intermediate || expert) && digital),
                new GIDIntSpinner(db, model.SafetyCar, "BlackFlagLapTolerance", null, props1, "GID_RBlackFlagSafetyCarToleranceHeader", "GID_RBlackFlagSafetyCarToleranceLess", "GID_RBlackFlagToleranceLabel", 1, 0, 1, threeDefault, needsAsking),
                new GIDIntSpinner(db, model.SafetyCar, "SegmentTolerance", null, props1, "GID_RSafetyCarSegmentToleranceHeader", "GID_RSafetyCarSegmentToleranceLess", "GID_RSafetyCarSegmentToleranceLabel", 1, 0, 1, twoDefault, needsAsking),
                new GIDSpinner(model.SafetyCar, "ProcessionLeaderThrottlePercentage", null, props1, "GID_RSafetyCarProcessionLeaderPctHeader", "GID_RSafetyCarProcessionLeaderPctLess", "GID_RSafetyCarProcessionLeaderPctLabel", 1.0, 100.0, 5.0, 100.0, false, needsAsking),
                new GIDYesNo(db, model.SafetyCar, "RollingStart", new GIDBoolDefault(false), props1, props4, "GID_RRollingStartHeader", "GID_RRollingStartLess", needsAsking),
                new GIDYesNo(db, model.SafetyCar, "AutoStartEnabled", new GIDBoolDefault(false), props1, props4, "GID_RSafetyCarAutoStartHeader", "GID_RSafetyCarAutoStartLess", needsAsking),
                new GIDIntSpinner(db, model.SafetyCar, "AutoStartSegment", null, props1, "GID_RSafetyCarAutoStartHeader", "GID_RSafetyCarAutoSegmentLess", "GID_RSafetyCarAutoStartSegmentLabel", 0, 32, 1, zeroDefault, needsAsking),
                new GIDSpinner(model.SafetyCar, "AutoStartDelay", null, props1, "GID_RSafetyCarAutoStartDelayHeader", "GID_RSafetyCarAutoStartDelayLess", "GID_RSafetyCarAutoStartDelayLabel", 0.0, 0.0, 1.0, 0.0, false, needsAsking),
            };

            return l0;
        }
        /// <summary>
        /// Tire-wear questions bound to model.TireWear; most ask only for expert with digital,
        /// while the indicator image also asks for intermediate.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedTires(Database db, String startDir, RaceConfig model, bool intermediate, bool expert, bool digital)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(expert && digital);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, model.TireWear, "IsEnabled", new GIDBoolDefault(false), props1, props4, "GID_RTireWearUseHeader", "GID_RTireWearUseLess", needsAsking),
                new GIDSpinner(model.TireWear, "WearRate", null, props1, "GID_RTireWearRateHeader", "GID_RTireWearRateLess", "GID_RTireWearRateLabel", 0.5, 0.0, 1.0, 1.0, false, needsAsking),
                new GIDRaceTireWear(db, model, expert && digital),
                new GIDSpinner(model.TireWear, "RecoveryTime", null, props1, "GID_RTireWearRecoveryTimeHeader", "GID_RTireWearRecoveryTimeLess", "GID_RTireWearRecoveryTimeLabel", 0.5, 0.0, 1.0, 5.0, false, needsAsking),
                new GIDYesNo(db, model.TireWear, "HeatReset", new GIDBoolDefault(true), props1, props3, "GID_RTireWearResetHeader", "GID_RTireWearResetLess", needsAsking),
                new GIDImageBrowse(db, startDir, model.TireWear, "IndicatorPrefixURI", props1, "GID_RTireWearPctImageHeader", "GID_RTireWearPctImageLess", "GID_RTireWearPctImageLabel", "data\\images\\ui\\tirewear_", "GID_PngImageFilter", "GID_PngImageTitle", true, (intermediate || expert) && digital)
            };

            return l0;
        }
        /// <summary>
        /// Points questions for intermediate or expert; the lane-lap bonus and one-bonus-per also
        /// need analog. Two unbound yes/no headers separate the heat bonuses from the overall
        /// bonuses.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedPoints(Database db, RaceConfig model, bool intermediate, bool expert, bool analog)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props9 = new GIDDialogProperties(false, true, 4);
            GIDDialogProperties propsA = new GIDDialogProperties(false, true, 5);
            GIDDialogProperties propsB = new GIDDialogProperties(false, true, 13);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(intermediate || expert);
            GIDNeedsAsking needsAsking2 = new GIDNeedsAsking((intermediate || expert) && analog);
            GIDRaceScoreListValidator rsValidator = new GIDRaceScoreListValidator(model);
            GIDIntDefault zeroDefault = new GIDIntDefault(0);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, model, "OverallScore", new GIDBoolDefault(false), props1, propsB, "GID_RUsePointsHeader", "GID_RUsePointsLess", needsAsking),
                new GIDText(db, model, "OverallScoreListStr", rsValidator, props1, null, "GID_RPointsScoreListHeader", "GID_RPointsScoreListLess", "GID_RPointsScoreListLabel", "[20, 18, 16, 15, 14, 13, 12, 10]", needsAsking),
                new GIDIntSpinner(db, model, "OverallLapCarryOverPCT", null, props1, "GID_RPointsCarryOverPctHeader", "GID_RPointsCarryOverPctLess", "GID_RPointsCarryOverPctLabel", 0, 100, 1, zeroDefault, needsAsking),

                new GIDYesNo(db, props1, props9, "GID_RPointsUseHeatBonusPointsHeader", "GID_RPointsUseHeatBonusPointsLess", needsAsking),
                new GIDIntSpinner(db, model, "OverallScoreHeatLapBonus", null, props1, "GID_RPointsBonusHeatFastestLapHeader", "GID_RPointsBonusHeatFastestLapLess", "GID_RPointsBonusHeatFastestLapLabel", 0, 0, 1, zeroDefault, needsAsking),
                new GIDIntSpinner(db, model, "BonusMostHeatLed", null, props1, "GID_RPointsBonusHeatLedMostLapsHeader", "GID_RPointsBonusHeatLedMostLapsLess", "GID_RPointsBonusHeatLedMostLapsLabel", 0, 0, 1, zeroDefault, needsAsking),
                new GIDIntSpinner(db, model, "BonusLedHeatLaps", null, props1, "GID_RPointsBonusHeatLedLapsHeader", "GID_RPointsBonusHeatLedLapsLess", "GID_RPointsBonusHeatLedLapsLabel", 0, 0, 1, zeroDefault, needsAsking),

                new GIDYesNo(db, props1, propsA, "GID_RPointsUseOverallBonusPointsHeader", "GID_RPointsUseOverallBonusPointsLess", needsAsking),
                new GIDIntSpinner(db, model, "OverallScoreLapBonus", null, props1, "GID_RPointsBonusFastestLapHeader", "GID_RPointsBonusFastestLapLess", "GID_RPointsBonusFastestLapLabel", 0, 0, 1, zeroDefault, needsAsking),
                new GIDIntSpinner(db, model, "OverallScoreLaneLapBonus", null, props1, "GID_RPointsBonusFastestLaneLapHeader", "GID_RPointsBonusFastestLaneLapLess", "GID_RPointsBonusFastestLaneLapLabel", 0, 0, 1, zeroDefault, needsAsking2),
                new GIDIntSpinner(db, model, "BonusMostOverallLed", null, props1, "GID_RPointsBonusLedMostLapsHeader", "GID_RPointsBonusLedMostLapsLess", "GID_RPointsBonusLedMostLapsLabel", 0, 0, 1, zeroDefault, needsAsking),
                new GIDIntSpinner(db, model, "BonusLedOverallLaps", null, props1, "GID_RPointsBonusLedLapsHeader", "GID_RPointsBonusLedLapsLess", "GID_RPointsBonusLedLapsLabel", 0, 0, 1, zeroDefault, needsAsking),

                new GIDYesNo(db, model, "OverallOneBonusPer", new GIDBoolDefault(false), props1, props3, "GID_RPointsOneLaneBonusPerHeader", "GID_RPointsOneLaneBonusPerLess", needsAsking2)
            };

            return l0;
        }

        /// <summary>
        /// Black-flag questions for intermediate or expert with digital: the false-start flag
        /// settings, the general black-flag settings, and DQ penalties whose asking also depends on
        /// the model.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedBlackFlag(Database db, RaceConfig model, bool intermediate, bool expert, bool digital)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking((intermediate == true || expert == true) && digital);
            GIDRDQPenaltyNeedsAsking rdqNeedsAsking = new GIDRDQPenaltyNeedsAsking(model, (intermediate == true || expert == true) && digital);
            GIDRaceBlackFlagYellowFlagPctNeedsAsking flagNeedsAsking = new GIDRaceBlackFlagYellowFlagPctNeedsAsking(model, (intermediate == true || expert == true) && digital);

            GIDIntDefault threeDefault = new GIDIntDefault(3);
            // zeroDefault holds 33 and is the default for BlackFlagPitThrottlePCT.
            GIDIntDefault zeroDefault = new GIDIntDefault(33);
            GIDIntDefault fiftyDefault = new GIDIntDefault(50);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDRaceBlackFlagType(model, true, false, 3, (intermediate == true || expert == true) && digital),
                new GIDRaceTimedBFValue(model, true, false, (intermediate == true || expert == true) && digital),
                new GIDIntSpinner(db, model, "BlackFlagFalseStartLapTolerance", null, props1, "GID_RBlackFlagFalseStartToleranceHeader", "GID_RBlackFlagFalseStartToleranceLess", "GID_RBlackFlagToleranceLabel", 1, 0, 1, threeDefault, needsAsking),

                new GIDRaceBlackFlagType(model, false, false, 5, (intermediate == true || expert == true) && digital),
                new GIDRaceTimedBFValue(model, false, false, (intermediate == true || expert == true) && digital),
                new GIDIntSpinner(db, model, "BlackFlagPitThrottlePCT", null, props1, "GID_RPitThrottlePctHeader", "GID_RPitThrottlePctLess", "GID_RPitThrottlePctLabel", 0, 0, 5, zeroDefault, needsAsking),
                new GIDIntSpinner(db, model, "BlackFlagLapTolerance", null, props1, "GID_RBlackFlagToleranceHeader", "GID_RBlackFlagToleranceLess", "GID_RBlackFlagToleranceLabel", 1, 0, 1, threeDefault, needsAsking),

                new GIDIntSpinner(db, model, "BlackFlagYellowFlagThrottlePCT", null, props1, "GID_RBlackFlagYellowFlagPctHeader", "GID_RBlackFlagYellowFlagPctLess", "GID_RBlackFlagYellowFlagPctLabel", 0, 100, 5, fiftyDefault, flagNeedsAsking),
                new GIDSpinner(model, "BlackFlagDQLapPenalty", null, props1, "GID_RBlackFlagDQLapPenaltyHeader", "GID_RBlackFlagDQLapPenaltyLess", "GID_RBlackFlagDQLapPenaltyLabel", 0, 0, 1.0, 0.0, false, rdqNeedsAsking),
                new GIDSpinner(model, "BlackFlagDQTimePenalty", null, props1, "GID_RBlackFlagDQTimePenaltyHeader", "GID_RBlackFlagDQTimePenaltyLess", "GID_RBlackFlagDQTimePenaltyLabel", 0, 0, 1.0, 0.0, false, rdqNeedsAsking),
            };

            return l0;
        }

        /// <summary>
        /// Image questions grouped under three unbound yes/no headers for start flags, performance
        /// images and flags; most ask only in expert dialogs and a few need digital too, where
        /// &amp; on two bools gives the same result as &amp;&amp;. The fuel image is appended only
        /// with doFuelImages and asks for intermediate or expert without digital.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedImages(Database db, String startDir, RaceConfig model, bool intermediate, bool expert, bool digital, bool doFuelImages)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 7);
            GIDDialogProperties props9 = new GIDDialogProperties(false, true, 19);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(expert);
            GIDRaceFuelNeedsAsking fuelNeedsAsking = new GIDRaceFuelNeedsAsking(model, (intermediate == true || expert == true) && !digital);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, props9, props1, "GID_RUIDefaultImagesHeader", "GID_RUIDefaultImagesLess", needsAsking),
                new GIDImageBrowse(db, startDir, model, "RedStartFlagImage", props1, "GID_RUIRedStartFlagHeader", "GID_RUIRedStartFlagLess", "GID_RUIRedStartFlagLabel", "data\\images\\ui\\start_red_dim.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "YellowStartFlagImage", props1, "GID_RUIYellowStartFlagHeader", "GID_RUIYellowStartFlagLess", "GID_RUIYellowStartFlagLabel", "data\\images\\ui\\start_red_on.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "GreenStartFlagImage", props1, "GID_RUIGreenStartFlagHeader", "GID_RUIGreenStartFlagLess", "GID_RUIGreenStartFlagLabel", "data\\images\\ui\\start_green.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),

                new GIDYesNo(db, props3, props1, "GID_RUIDefaultPerformanceImagesHeader", "GID_RUIDefaultPerformanceImagesLess", needsAsking),
                new GIDImageBrowse(db, startDir, model, "PerfSelfUpURI", props1, "GID_RUISelfUpImageHeader", "GID_RUISelfUpImageLess", "GID_RUISelfUpImageLabel", "data\\images\\ui\\driverrecord_grn.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "PerfSelfDownURI", props1, "GID_RUISelfDownImageHeader", "GID_RUISelfDownImageLess", "GID_RUISelfDownImageLabel", "data\\images\\ui\\driverrecord_red.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "PerfHeatUpURI", props1, "GID_RUIHeatUpImageHeader", "GID_RUIHeatUpImageLess", "GID_RUIHeatUpImageLabel", "data\\images\\ui\\heatleader_grn.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "PerfHeatDownURI", props1, "GID_RUIHeatDownImageHeader", "GID_RUIHeatDownImageLess", "GID_RUIHeatDownImageLabel", "data\\images\\ui\\heatleader_red.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "PerfTrackUpURI", props1, "GID_RUIRaceUpImageHeader", "GID_RUIRaceUpImageLess", "GID_RUIRaceUpImageLabel", "data\\images\\ui\\trackrecord_grn.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "PerfTrackDownURI", props1, "GID_RUIRaceDownImageHeader", "GID_RUIRaceDownImageLess", "GID_RUIRaceDownImageLabel", "data\\images\\ui\\trackrecord_red.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),

                new GIDYesNo(db, props3, props1, "GID_RUIDefaultFlagImagesHeader", "GID_RUIDefaultFlagImagesLess", needsAsking),
                new GIDImageBrowse(db, startDir, model, "RedFlagImage", props1, "GID_RUIRedFlagImageHeader", "GID_RUIRedFlagImageLess", "GID_RUIRedFlagImageLabel", "data\\images\\ui\\redflagonblk.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "YellowFlagImage", props1, "GID_RUIYellowFlagImageHeader", "GID_RUIYellowFlagImageLess", "GID_RUIYellowFlagImageLabel", "data\\images\\ui\\yellowflag.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "GreenFlagImage", props1, "GID_RUIGreenFlagImageHeader", "GID_RUIGreenFlagImageLess", "GID_RUIGreenFlagImageLabel", "data\\images\\ui\\greenflag.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "AutoRestartFlagImage", props1, "GID_RUIAutoRestartFlagImageHeader", "GID_RUIAutoRestartFlagImageLess", "GID_RUIAutoRestartFlagImageLabel", "data\\images\\ui\\yellowgreenflag.png", "GID_ImageFilter", "GID_ImageTitle", false, expert & digital),
                new GIDImageBrowse(db, startDir, model, "WhiteFlagImage", props1, "GID_RUIWhiteFlagImageHeader", "GID_RUIWhiteFlagImageLess", "GID_RUIWhiteFlagImageLabel", "data\\images\\ui\\whiteflag.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "CheckeredFlagImage", props1, "GID_RUICheckeredFlagImageHeader", "GID_RUICheckeredFlagImageLess", "GID_RUICheckeredFlagImageLabel", "data\\images\\ui\\checkeredflag.png", "GID_ImageFilter", "GID_ImageTitle", false, expert),
                new GIDImageBrowse(db, startDir, model, "BlackFlagImage", props1, "GID_RUIBlackFlagImageHeader", "GID_RUIBlackFlagImageLess", "GID_RUIBlackFlagImageLabel", "data\\images\\ui\\redflagonblk.png", "GID_ImageFilter", "GID_ImageTitle", false, expert & digital),
                new GIDImageBrowse(db, startDir, model, "BlackFlagIndicatorPrefixURI", props1, "GID_RUIBlackFlagIndicatorImageHeader", "GID_RUIBlackFlagIndicatorImageLess", "GID_RUIBlackFlagIndicatorImageLabel", "data\\images\\ui\\blackflag_", "GID_PngImageFilter", "GID_PngImageTitle", true, expert & digital),
            };

            if (doFuelImages)
            {
                l0.Add(new GIDImageBrowsePrefix(db, startDir, model, "FuelIndicatorPrefixURI", props1, "GID_RFuelLevelImageHeader", "GID_RFuelLevelImageLess", "GID_RFuelLevelImageLabel", "data\\images\\ui\\fuel_", "GID_PngImageFilter", "GID_PngImageTitle", fuelNeedsAsking));
            }

            return l0;
        }
        /// <summary>
        /// Race-day window questions: an unbound defaults header, show-images and sort-heats flags,
        /// and the race-day XAML file whose default comes from GIDRaceXamlDefault; all are asked
        /// only in expert dialogs.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedRaceDay(Database db, String startDir, RaceConfig model, bool expert)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(expert);

            GIDRaceXamlDefault xamlDefault = new GIDRaceXamlDefault(model);
            GIDFileValidator fileVal = new GIDFileValidator(startDir);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, props4, props1, "GID_RUIDefaultsHeader", "GID_RUIDefaultsLess", needsAsking),
                new GIDYesNo(db, model, "XamlShowImages", new GIDBoolDefault(false), props1, props3, "GID_RUIShowImagesHeader", "GID_RUIShowImagesLess", needsAsking),
                new GIDYesNo(db, model, "XamlSortHeats", new GIDBoolDefault(true), props1, props3, "GID_RUISortHeatsHeader", "GID_RUISortHeatsLess", needsAsking),
                new GIDTextBrowse(db, startDir, model, "RaceDayXAML", props1, "GID_RUIRaceDayXamlHeader", "GID_RUIRaceDayXamlLess", "GID_RUIRaceDayXamlLabel", xamlDefault, fileVal, "GID_XamlFilter", "GID_XamlTitle", false, false, needsAsking, new GIDMoreTextFactory("GID_RUIRaceDayXamlMoreWinTitle", "GID_RUIRaceDayXamlMoreHeader", "GID_RUIRaceDayXamlMore"))
            };

            return l0;
        }

        /// <summary>
        /// Start and restart window files with their fixed and random delays, asked only in expert
        /// dialogs; both XAML defaults go through GIDRacePracticeDefaults with
        /// data\xaml\RaceStart.xaml.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedStartDelays(Database db, String startDir, RaceConfig model, bool intermediate, bool expert)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(expert);
            GIDIntDefault zeroDefault = new GIDIntDefault(0);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDYesNo(db, props4, props1, "GID_RUIDefaultStartHeader", "GID_RUIDefaultStartLess", needsAsking),
                new GIDTextBrowse(db, startDir, model, "RaceStartXAML", props1, "GID_RUIStartXamlHeader", "GID_RUIStartXamlLess", "GID_RUIStartXamlLabel", new GIDRacePracticeDefaults(model, "data\\xaml\\RaceStart.xaml", ""), null, "GID_XamlFilter", "GID_XamlTitle", false, false, needsAsking, null),
                new GIDIntSpinner(db, model, "StartDelay", null, props1, "GID_RUIStartDelayHeader", "GID_RUIStartDelayLess", "GID_RUIStartDelayLabel", 0, 0, 1, zeroDefault, needsAsking),
                new GIDSpinner(model, "StartRandomDelay", null, props1, "GID_RUIStartRandomizerHeader", "GID_RUIStartRandomizerLess", "GID_RUIStartRandomizerLabel", 0.0, 0.0, 0.25, 0.0, false, needsAsking),

                new GIDTextBrowse(db, startDir, model, "RestartXAML", props1, "GID_RUIRestartXamlHeader", "GID_RUIRestartXamlLess", "GID_RUIRestartXamlLabel", new GIDRacePracticeDefaults(model, "data\\xaml\\RaceStart.xaml", ""), null, "GID_XamlFilter", "GID_XamlTitle", false, false, needsAsking, null),
                new GIDIntSpinner(db, model, "RestartDelay", null, props1, "GID_RUIRestartDelayHeader", "GID_RUIRestartDelayLess", "GID_RUIRestartDelayLabel", 0, 0, 1, zeroDefault, needsAsking),
                new GIDSpinner(model, "RestartRandomDelay", null, props1, "GID_RUIRestartRandomizerHeader", "GID_RUIRestartRandomizerLess", "GID_RUIRestartRandomizerLabel", 0.0, 0.0, 0.25, 0.0, false, needsAsking)
            };

            return l0;
        }

        /// <summary>
        /// Heat auto-advance and auto-start timing with their warmup and callout questions, asked
        /// only in expert dialogs; the auto-start default comes from the model-aware
        /// GIDRaceAutoStartDefault.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedAutoAdvance(Database db, String startDir, RaceConfig model, bool expert)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(false, false, 0);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(expert);

            GIDRaceAutoStartDefault autoStartDefault = new GIDRaceAutoStartDefault(model);
            GIDIntDefault zeroDefault = new GIDIntDefault(0);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDIntSpinner(db, model, "HeatAutoAdvanceTime", null, props1, "GID_RAutoAdvanceTimeHeader", "GID_RAutoAdvanceTimeLess", "GID_RAutoAdvanceTimeLabel", 0, 0, 1, zeroDefault, needsAsking, new GIDMoreTextFactory("GID_RAutoAdvanceTimeMoreWinTitle", "GID_RAutoAdvanceTimeMoreHeader", "GID_RAutoAdvanceTimeMore")),
                new GIDRaceWarmup(db, model, true, props1, "GID_RAutoAdvanceWarmupHeader", "GID_RAutoAdvanceWarmupLess", "GID_RAutoAdvanceWarmupLabel", expert),
                new GIDIntSpinner(db, model, "HeatAutoStartTime", null, props1, "GID_RAutoStartTimeHeader", "GID_RAutoStartTimeLess", "GID_RAutoStartTimeLabel", 0, 0, 1, autoStartDefault, needsAsking, new GIDMoreTextFactory("GID_RAutoStartTimeMoreWinTitle", "GID_RAutoStartTimeMoreHeader", "GID_RAutoStartTimeMore")),
                new GIDRaceWarmup(db, model, false, props1, "GID_RAutoStartWarmupHeader", "GID_RAutoStartWarmupLess", "GID_RAutoStartWarmupLabel", expert),
                new GIDRaceAudioCallouts(db, startDir, model, "GID_RAudioAutoStartCalloutsHeader", "GID_RAudioAutoStartCalloutsLess", false, true, expert)
            };

            return l0;
        }
        /// <summary>
        /// General page: race name, which receives linked, track, the minimum lap time asked in
        /// every dialog, and the yellow-flag delay asked for expert.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedGeneral(Database db, String startDir, RaceConfig model, bool expert, bool linked)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(true, false, 0);

            GIDNeedsAsking heatNeedsAsking = new GIDNeedsAsking(true);
            GIDNeedsAsking needsAsking = new GIDNeedsAsking(expert);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>();
            l0.Add(new GIDRaceName(db, model, linked));
            l0.Add(new GIDRaceTrack(db, model, startDir));
            l0.Add(new GIDSpinner(model, "MinLapTime", null, props1, "GID_RMinLapTimeHeader", "GID_RMinLapTimeLess", "GID_RMinLapTimeLabel", 0.0, 0.0, 0.25, 2.5, false, heatNeedsAsking, new GIDMoreTextFactory("GID_MinLapTimeMoreWinTitle", "GID_MinLapTimeMoreHeader", "GID_MinLapTimeMore")));
            l0.Add(new GIDSpinner(model, "YellowFlagDelay", null, props1, "GID_RCallbuttonDelayHeader", "GID_RCallbuttonDelayLess", "GID_RCallbuttonDelayLabel", 0.0, 0.0, 1.0, 0.0, false, needsAsking, new GIDMoreTextFactory("GID_CallbuttonDelayMoreWinTitle", "GID_CallbuttonDelayMoreHeader", "GID_CallbuttonDelayMore")));

            return l0;
        }

        /// <summary>
        /// Start-condition questions. The false-start throttle asks for intermediate or expert with
        /// digital; the false-start restart and penalties ask through a model-aware asker for
        /// expert with analog, and the restart defaults to the analog flag itself.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedStartConditions(Database db, RaceConfig model, bool linked, bool intermediate, bool expert, bool analog, bool digital)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(true, false, 0);

            GIDNeedsAsking noNeedsAsking = new GIDNeedsAsking(false);
            GIDNeedsAsking expertAndDigitalNeedsAsking = new GIDNeedsAsking((intermediate || expert) && digital);
            GIDNeedsAsking needsAsking = new GIDNeedsAsking(expert);
            GIDRaceFalseStartNeedsAsking raceFalseStartNeedsAsking = new GIDRaceFalseStartNeedsAsking(model, expert && analog);

            GIDIntDefault fiveDefault = new GIDIntDefault(5);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>();

            l0.Add(new GIDYesNo(db, props4, props1, "GID_RDefaultStartSetupHeader", "GID_RDefaultStartSetupLess", needsAsking));
            l0.Add(new GIDYesNo(db, model, "HotStart", new GIDBoolDefault(true), props1, props3, "GID_RHotStartHeader", "GID_RHotStartLess", needsAsking));
            l0.Add(new GIDYesNo(db, model, "StartBehind", new GIDBoolDefault(true), props1, props3, "GID_RStartBehindHeader", "GID_RStartBehindLess", needsAsking));
            l0.Add(new GIDYesNo(db, model, "StartCurrent", new GIDBoolDefault(false), props1, props3, "GID_RStartCurrentHeader", "GID_RStartCurrentLess", needsAsking));
            l0.Add(new GIDIntSpinner(db, model, "FalseStartThrottlePCT", null, props1, "GID_RFalseStartThrottlePctHeader", "GID_RFalseStartThrottlePctLess", "GID_RFalseStartThrottlePctLabel", 0, 0, 1, fiveDefault, expertAndDigitalNeedsAsking));
            l0.Add(new GIDYesNo(db, model, "FalseStartRestart", new GIDBoolDefault(analog), props1, props3, "GID_RFalseStartRestartHeader", "GID_RFalseStartRestartLess", raceFalseStartNeedsAsking));
            l0.Add(new GIDSpinner(model, "FalseStartTimePenalty", null, props1, "GID_RFalseStartTimePenaltyHeader", "GID_RFalseStartTimePenaltyLess", "GID_RFalseStartTimePenaltyLabel", 0.0, 0.0, 0.25, 0.0, false, raceFalseStartNeedsAsking));
            l0.Add(new GIDSpinner(model, "FalseStartPenalty", null, props1, "GID_RFalseStartLapPenaltyHeader", "GID_RFalseStartLapPenaltyLess", "GID_RFalseStartLapPenaltyLabel", 0.0, 0.0, 0.25, 0.0, false, raceFalseStartNeedsAsking));
            l0.Add(new GIDYesNo(db, model, "AddGhostCars", new GIDBoolDefault(false), props1, props3, "GID_RAddGhostsHeader", "GID_RAddGhostsLess", needsAsking));

            return l0;
        }

        /// <summary>
        /// Scoring questions in order: lap or time basis, practice audio, callouts, heat scoring,
        /// breakout, drift, step-up, accumulate, dropped and repeated heats, the points questions
        /// unless linked, and the overall tiebreaker last.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedScoring(Database db, String startDir, RaceConfig model, bool linked, bool intermediate, bool expert, bool analog)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(true, false, 0);
            GIDDialogProperties props5 = new GIDDialogProperties(true, true, 4);
            GIDDialogProperties props8 = new GIDDialogProperties(false, true, 2);

            GIDNeedsAsking needsPracticeAsking = new GIDRacePracticeNeedsAsking(model, (intermediate == true || expert == true));
            GIDNeedsAsking needsAsking = new GIDNeedsAsking((intermediate == true || expert == true));
            GIDNeedsAsking needsAsking2 = new GIDNeedsAsking(expert == true);
            GIDNeedsAsking needsAsking3 = new GIDNeedsAsking((expert == true) && analog);

            GIDAudioValidator audioVal = new GIDAudioValidator(startDir);
            GIDRaceStepUpCountValidator rsuValidator = new GIDRaceStepUpCountValidator(model);
            GIDRaceAccumulateDefault raDefault = new GIDRaceAccumulateDefault(model);

            GIDIntDefault zeroDefault = new GIDIntDefault(0);
            GIDIntDefault oneDefault = new GIDIntDefault(1);

            List<GIDIQuestion> l0 = new List<GIDIQuestion>();
            l0.Add(new GIDRaceLapBased(db, model, props1, props8, "GID_RLapBasedHeader", "GID_RLapBasedLess", true));
            l0.Add(new GIDRaceLapBasedValue(db, model));
            l0.Add(new GIDRaceTimeBasedValue(db, model));
            l0.Add(new GIDTextBrowse(db, startDir, model, "AudioPracticeBestLapPrefix", props1, "GID_RPracticeAudioHeader", "GID_RPracticeAudioLess", "GID_RPracticeAudioLabel", new GIDTextDefault("data\\audio\\english\\woman\\w_practice_"), new GIDAudioPrefixValidator(startDir, 0, 1), "GID_WavFilter", "GID_WavTitle", true, true, needsPracticeAsking, new GIDMoreAudioFactory()));
            l0.Add(new GIDTextBrowse(db, startDir, model, "AudioPracticeLap", props1, "GID_RPracticeLapAudioHeader", "GID_RPracticeLapAudioLess", "GID_RPracticeLapAudioLabel", new GIDTextDefault("data\\audio\\beep.wav"), audioVal, "GID_WavFilter", "GID_WavTitle", true, false, needsPracticeAsking, new GIDMoreAudioFactory()));
            l0.Add(new GIDRaceAudioCallouts(db, startDir, model, "GID_RAudioCalloutsHeader", "GID_RAudioCalloutsLess", true, false, (intermediate || expert)));
            l0.Add(new GIDRaceHeatScoring(db, model, true, (intermediate || expert)));
            l0.Add(new GIDRaceHeatScoring(db, model, false, (intermediate || expert)));
            l0.Add(new GIDRaceHeatAllowFinish(db, model, (intermediate || expert)));
            l0.Add(new GIDRBreakoutTimeSpinner(model, "BreakoutTime", null, props8, "GID_RBreakoutTimeHeader", "GID_RBreakoutTimeLess", "GID_RBreakoutTimeLabel", 0.0, 0.0, 0.25, 0.0, false, needsAsking2, new GIDMoreTextFactory("GID_BreakoutTimeMoreWinTitle", "GID_BreakoutTimeMoreHeader", "GID_BreakoutTimeMore")));
            l0.Add(new GIDIntSpinner(db, model, "BreakoutPartialLaps", null, props1, "GID_RBreakoutPartialLapsHeader", "GID_RBreakoutPartialLapsLess", "GID_RBreakoutPartialLapsLabel", 0, 100, 1, zeroDefault, needsAsking2, new GIDMoreTextFactory("GID_BreakoutPartialLapsMoreWinTitle", "GID_BreakoutPartialLapsMoreHeader", "GID_BreakoutPartialLapsMore")));
            l0.Add(new GIDRaceTiebreaker(model, "GID_RHeatTiebreakerHeader", "GID_RHeatTiebreakerLess", "GID_RHeatTiebreakerLabel", null, false, expert));
            l0.Add(new GIDSpinner(model, "DriftTime", null, props1, "GID_RDriftTimeHeader", "GID_RDriftTimeLess", "GID_RDriftTimeLabel", 0, 0, 0.25, 1.0, false, needsAsking2, new GIDMoreTextFactory("GID_DriftTimeMoreWinTitle", "GID_DriftTimeMoreHeader", "GID_DriftTimeMore")));
            l0.Add(new GIDYesNo(db, model, "AdjustDriftLap", new GIDBoolDefault(false), true, props1, props3, "GID_RAdustDriftHeader", "GID_RAdustDriftLess", needsAsking2, new GIDMoreTextFactory("GID_AdjustDriftLapsMoreWinTitle", "GID_AdjustDriftLapsMoreHeader", "GID_AdjustDriftLapsMore")));

            l0.Add(new GIDYesNo(db, model, "StepUp", new GIDBoolDefault(false), props1, props8, "GID_RStepUpHeader", "GID_RStepUpLess", needsAsking, new GIDMoreTextFactory("GID_RStepUpMoreWinTitle", "GID_RStepUpMoreHeader", "GID_RStepUpMore")));
            // The step-up count receives the track's lane count minus one, so model.Track must be
            // set before this list is built; a four-lane track gives 3.
            l0.Add(new GIDIntSpinner(db, model, "StepUpCount", rsuValidator, props5, "GID_RStepUpCountHeader", "GID_RStepUpCountLess", "GID_RStepUpCountLabel", 1, model.Track.Lanes.Length - 1, 1, oneDefault, needsAsking, null));
            l0.Add(new GIDYesNo(db, model, "OverallAccumulate", raDefault, props1, props8, "GID_RAccumulateHeader", "GID_RAccumulateLess", needsAsking2, null));

            l0.Add(new GIDIntSpinner(db, model, "DropHeats", null, props1, "GID_RDropNHeader", "GID_RDropNLess", "GID_RDropNLabel", 0, 0, 1, zeroDefault, needsAsking3, null));
            l0.Add(new GIDIntSpinner(db, model, "RepeatHeatsCount", null, props1, "GID_RRepeatCountHeader", "GID_RRepeatCountLess", "GID_RRepeatCountLabel", 1, 0, 1, oneDefault, needsAsking3, null));

            // Linked races skip the points questions.
            if (linked == false)
            {
                l0.AddRange(GetGuidedPoints(db, model, intermediate, expert, analog));
            }

            l0.Add(new GIDRaceTiebreaker(model, "GID_ROverallTiebreakerHeader", "GID_ROverallTiebreakerLess", "GID_ROverallTiebreakerLabel", "GID_ROverallTiebreakerHint", true, expert));   

            return l0;
        }

        /// <summary>
        /// Heat rotation questions: round robin, other rotations, custom heat files, a custom
        /// sequence and reverse heats; the repeat count is appended only when includeRepeat is true
        /// and asks through the caller's repeatNeedsAsking.
        /// </summary>
        static public List<GIDIQuestion> GetGuidedHeatRotations(Database db, String startDir, RaceConfig model, WindowPlacementManager placementManager, bool includeRepeat, GIDNeedsAsking repeatNeedsAsking, bool intermediate, bool expert)
        {
            GIDDialogProperties props1 = new GIDDialogProperties(true, true, 1);
            GIDDialogProperties props3 = new GIDDialogProperties(false, true, 1);
            GIDDialogProperties props4 = new GIDDialogProperties(true, false, 0);
            GIDDialogProperties props8 = new GIDDialogProperties(false, true, 2);

            GIDRaceHeatCustomRRValidator hcrrValidator = new GIDRaceHeatCustomRRValidator(model);
            GIDNeedsAsking needsAsking = new GIDNeedsAsking(true);
            GIDNeedsAsking needsAsking2 = new GIDNeedsAsking(intermediate || expert);
            GIDRaceReverseNeedsAsking rvNeedsAsking = new GIDRaceReverseNeedsAsking(model, expert);

            GIDIntDefault oneDefault = new GIDIntDefault(1);
            GIDRotationMoreDialogFactory hcrrMoreFactory = new GIDRotationMoreDialogFactory(db, startDir, model, "GID_RHeatCustomRRMoreWinTitle");

            List<GIDIQuestion> l0 = new List<GIDIQuestion>
            {
                new GIDRaceHeatRoundRobin(db, startDir, model, intermediate || expert),
                new GIDRaceHeatOther(db, startDir, model),

                new GIDYesNo(db, props1, props8, "GID_RHeatUseCustomFilesHeader", "GID_RHeatUseCustomFilesLess", needsAsking2, new GIDMoreTextFactory("GID_RHeatUseCustomFilesMoreWinTitle", "GID_RHeatUseCustomFilesMoreHeader", "GID_RHeatUseCustomFilesMore")),
                new GIDRaceHeatCustomFiles(db, model, startDir, placementManager),
                new GIDText(db, model, "CustomSequenceStr", hcrrValidator, props1, hcrrMoreFactory, "GID_RHeatCustomRRHeader", "GID_RHeatCustomRRLess", "GID_RHeatCustomRRLabel", "[]", needsAsking),
                new GIDYesNo(db, model, "ReverseHeats", new GIDBoolDefault(false), false, props1, props3, "GID_RHeatReverseHeader", "GID_RHeatReverseLess", rvNeedsAsking, new GIDMoreTextFactory("GID_RHeatReverseMoreWinTitle", "GID_RHeatReverseMoreTitle", "GID_RHeatReverseMore"))
            };

            if (includeRepeat)
            {
                l0.Add(new GIDIntSpinner(db, model, "RepeatHeatsCount", null, props1, "GID_RRepeatCountHeader", "GID_RRepeatCountLess", "GID_RRepeatCountLabel", 1, 0, 1, oneDefault, repeatNeedsAsking, null));
            }

            return l0;
        }

        /// <summary>
        /// Assembles the guided race dialog from the GetGuided builders, one page each in a fixed
        /// order, around one new RaceConfig, and reloads every list afterwards. The intro page and
        /// window title follow the level: intermediate false gives basic, expert true gives expert,
        /// otherwise intermediate.
        /// </summary>
        private void GIDRaceManagement(bool intermediate, bool expert)
        {
            // Held false, so each builder given it as its analog flag leaves its analog-only
            // questions unasked.
            bool forceShowAnalogQuestions = false;
            // Some builders receive startDir_ with a trailing backslash and others receive it
            // without.
            string dirPlusSlash = startDir_ + "\\";
            RaceConfig model = new RaceConfig(db_, dirPlusSlash);

            GIDNeedsAsking needsAsking = new GIDNeedsAsking(true);
            GIDNeedsAsking fsNeedsAsking = new GIDNeedsAsking(expert && forceShowAnalogQuestions);
            
            List<GIDQuestionaire> q = new List<GIDQuestionaire>();

            List<GIDIQuestion> l0 = new List<GIDIQuestion>();

            // The intro tests intermediate first while the title below tests expert first; the
            // three callbacks pass (false, false), (true, false) and (true, true), for which both
            // orders agree.
            if(!intermediate)
            {
                // Race title
                // Race explanation
                l0.Add(new GIDComment("GID_RBasicTitle", "GID_RBasicIntro", "GID_BasicMoreWinTitle", "GID_BasicMoreHeader", "GID_BasicMore", needsAsking));
            }
            else if(expert)
            {
                // Race title
                // Race explanation
                l0.Add(new GIDComment("GID_RExpertTitle", "GID_RExpertIntro", "GID_BasicMoreWinTitle", "GID_BasicMoreHeader", "GID_BasicMore", needsAsking));
            }
            else
            {
                // Race title
                // Race explanation
                l0.Add(new GIDComment("GID_RIntermediateTitle", "GID_RIntermediateIntro", "GID_BasicMoreWinTitle", "GID_BasicMoreHeader", "GID_BasicMore", needsAsking));
            }

            GIDQuestionaire d0 = new GIDQuestionaire(l0);
            q.Add(d0);

            l0 = GetGuidedGeneral(db_, startDir_, model, expert, false);

            GIDQuestionaire d1 = new GIDQuestionaire(l0);
            q.Add(d1);

            // The repeat count is left off this page; the scoring page carries its own repeat
            // question.
            l0 = GetGuidedHeatRotations(db_, dirPlusSlash, model, placementManager_, false, fsNeedsAsking, intermediate, expert);

            GIDQuestionaire d1a = new GIDQuestionaire(l0);
            q.Add(d1a);

            l0 = GetGuidedScoring(db_, startDir_, model, false, intermediate, expert, forceShowAnalogQuestions);

            GIDQuestionaire d2 = new GIDQuestionaire(l0);
            q.Add(d2);

            // Start conditions, black flag and safety car share one page, with digital fixed to
            // true.
            l0 = GetGuidedStartConditions(db_, model, false, intermediate, expert, forceShowAnalogQuestions, true);
            l0.AddRange(RaceCoordinator.RaceDaySetup.GetGuidedBlackFlag(db_, model, intermediate, expert, true));
            l0.AddRange(RaceCoordinator.RaceDaySetup.GetGuidedSafetyCar(db_, model, intermediate, expert, true));

            GIDQuestionaire d3 = new GIDQuestionaire(l0);
            q.Add(d3);

            l0 = RaceCoordinator.RaceDaySetup.GetGuidedAnalogFuel(db_, model, dirPlusSlash, intermediate, expert, forceShowAnalogQuestions, true);

            GIDQuestionaire d3a = new GIDQuestionaire(l0);
            q.Add(d3a);

            l0 = RaceCoordinator.RaceDaySetup.GetGuidedDigitalFuel(db_, model, dirPlusSlash, intermediate, expert, true);

            GIDQuestionaire d3b = new GIDQuestionaire(l0);
            q.Add(d3b);

            l0 = RaceCoordinator.RaceDaySetup.GetGuidedTires(db_, dirPlusSlash, model, intermediate, expert, true);

            GIDQuestionaire d3c = new GIDQuestionaire(l0);
            q.Add(d3c);

            CrashNLearnConfig cnl = model.CnL;
            l0 = RaceCoordinator.RaceDaySetup.GetGuidedCnL(db_, model, intermediate, expert);

            GIDQuestionaire d4 = new GIDQuestionaire(l0);
            q.Add(d4);

            l0 = RaceCoordinator.RaceDaySetup.GetGuidedAutoAdvance(db_, startDir_, model, expert);

            GIDQuestionaire d5 = new GIDQuestionaire(l0);
            q.Add(d5);

            l0 = RaceCoordinator.RaceDaySetup.GetGuidedAudio(db_, model, dirPlusSlash, intermediate, expert);

            GIDQuestionaire d6 = new GIDQuestionaire(l0);
            q.Add(d6);

            // The race-day window, images without fuel images, and start delays share one page.
            l0 = new List<GIDIQuestion>();
            l0.AddRange(RaceCoordinator.RaceDaySetup.GetGuidedRaceDay(db_, startDir_, model, expert));
            l0.AddRange(RaceCoordinator.RaceDaySetup.GetGuidedImages(db_, startDir_, model, intermediate, expert, true, false));
            l0.AddRange(GetGuidedStartDelays(db_, startDir_, model, intermediate, expert));

            GIDQuestionaire d7 = new GIDQuestionaire(l0);
            q.Add(d7);

            l0 = RaceCoordinator.RaceDaySetup.GetGuidedSeason(db_, model, intermediate, expert, forceShowAnalogQuestions);

            GIDQuestionaire d8 = new GIDQuestionaire(l0);
            q.Add(d8);

            l0 = RaceCoordinator.RaceDaySetup.GetGuidedGroups(db_, model, intermediate, expert);

            GIDQuestionaire dgr = new GIDQuestionaire(l0);
            q.Add(dgr);

            l0 = new List<GIDIQuestion>();
            // The last page creates the race from the model.
            l0.Add(new GIDCreate(db_, model, "GID_RCompleteHeader", "GID_RCompleteLess", "GID_RCompleteFailedTitle", "GID_RCompleteFailedBody"));
            GIDQuestionaire d9 = new GIDQuestionaire(l0);
            q.Add(d9);

            string winTitle = "GID_RBasicTitle";

            if (expert)
            {
                winTitle = "GID_RExpertTitle";
            }
            else if (intermediate)
            {
                winTitle = "GID_RIntermediateTitle";
            }

            // The chosen key is localized for the window title.
            winTitle = Localization.Get(winTitle);

            GIDDialog diag = new GIDDialog(model, winTitle, q);
            diag.ShowDialog();

            int demoMode = LastRaceSetup.Default.DemoMode;
            // Reloads all lists so a newly created race can appear in the race list.
            SetupAll(demoMode, true);
        }

        /// <summary>
        /// Basic level: neither intermediate nor expert.
        /// </summary>
        private void GIDBasicRaceManagementCB(object sender, RoutedEventArgs e)
        {
            GIDRaceManagement(false, false);
        }

        /// <summary>
        /// Intermediate level without expert.
        /// </summary>
        private void GIDIntermediateRaceManagementCB(object sender, RoutedEventArgs e)
        {
            GIDRaceManagement(true, false);
        }

        /// <summary>
        /// Expert level, which also passes intermediate as true.
        /// </summary>
        private void GIDExpertRaceManagementCB(object sender, RoutedEventArgs e)
        {
            GIDRaceManagement(true, true);
        }

        private void WIZSeasonManagementCB(object sender, RoutedEventArgs e)
        {

        }
       /// <summary>
       /// Event setup wizard with an introduction and a general page for name, auto-advance and
       /// races, all editing one new EventModel; SetupAll reloads the lists afterwards.
       /// </summary>
       private void WIZEventManagementCB(object sender, RoutedEventArgs e)
        {
            List<List<IProceedureComponent>> pcs = new List<List<IProceedureComponent>>();
            List<string> titles = new List<string>();
            EventModel model = new EventModel(db_);

            titles.Add("Introduction");
            pcs.Add(new List<IProceedureComponent>());
            pcs[pcs.Count - 1].Add(new WIZEventIntro());

            titles.Add("General Setup");
            pcs.Add(new List<IProceedureComponent>());
            
            pcs[pcs.Count - 1].Add(new WIZEventName(db_, model));
            pcs[pcs.Count - 1].Add(new WIZEventAutoAdvance(model));
            pcs[pcs.Count - 1].Add(new WIZEventAddRace(db_, model));


            ProceedureDialog diag = new ProceedureDialog(model, "Event Setup Wizard", new WIZEventHeader(), pcs, titles, false);
            diag.ShowDialog();

            int demoMode = LastRaceSetup.Default.DemoMode;
            SetupAll(demoMode, true);
        }
        /// <summary>
        /// Creates the audio player once the window has loaded, bound to this window.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AudioPlayer.Create(this);
        }
        /// <summary>
        /// Double-clicking the racing list removes the selected driver. The car is freed first
        /// because RemoveCar finds it by the driver's index, which would point elsewhere once the
        /// driver is gone; the list is then saved and both views rebuilt.
        /// </summary>
        private void MouseDoubleClickAutoRemoveHandler(object sender, MouseButtonEventArgs e)
        {
            ListBox lb = (ListBox)sender;

            int dex = lb.SelectedIndex;

            RemoveCar(dex);
            driverModelView_.UnuseDriverByIndex(dex);
            LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);

            InitCarList();
            InitDriverLists();
        }

        /// <summary>
        /// Double-clicking the available list adds the selected driver with no target position and
        /// saves the list; the views are not rebuilt here.
        /// </summary>
        private void MouseDoubleClickAutoAddHandler(object sender, MouseButtonEventArgs e)
        {
            ListBox lb = (ListBox)sender;
            int dex = lb.SelectedIndex;
            driverModelView_.UseDriverByIndex(dex, -1);
            LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);
        }
        /// <summary>
        /// Starts a drag from any of the three lists after checking the item may move: racing-list
        /// rows with a negative DriverId and cars the car view reports disabled stay put. It
        /// records dragSource, swaps any earlier drag visual for one built from the item's
        /// container, and runs DoDragDrop, which returns when the drag ends.
        /// </summary>
        private void MouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            ListBox source = (sender as ListBox);
            dragSource = source;
            UIElement element;
            Object data = GetObjectDataFromPoint(source, e.GetPosition(source), out element);
            bool okToDrag = true;   // Default when OK is to drag

            // Protect the ghost car
            if (source == Destination)
            {
                for (int count = 0; count < source.Items.Count; count++)
                {
                    if (data == source.Items[count])
                    {
                        // DriverId is unboxed as long before narrowing, so the column must hold
                        // Int64.
                        if ((int)(long)driverModelView_.CurrentDrivers.Tables[0].Rows[count]["DriverId"] >= 0)
                        {
                            break;  // OK to drag
                        }
                        else
                        {
                            okToDrag = false;
                            break;
                        }
                    }
                }
            }
            else if (source == CarSource)
            {
                for (int count = 0; count < source.Items.Count; count++)
                {
                    if (data == source.Items[count])
                    {
                        // Cars reported as disabled by the car view cannot be dragged.
                        if(carModelView_.IsEnabled(count))
                        {
                            break;  // OK to drag
                        }
                        else
                        {
                            okToDrag = false;
                            break;
                        }
                    }
                }
            }

            // Nothing starts when the pointer is not over an item, since data is null then.
            if (okToDrag && data != null)
            {
                RemoveAdorner();

                adorner = new AdornerDragDrop(containerGrid, element);
                
                AdornerLayer.GetAdornerLayer(containerGrid).Add(adorner);

                DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// A drop onto a source list. A drag from the racing list goes to DropHandler, where the
        /// target differs from Destination, so the driver and its car are removed; any other drag
        /// just clears the visual and rebuilds the lists.
        /// </summary>
        private void SourceDrop(object sender, DragEventArgs e)
        {
            if (dragSource == Destination)
            {
                DropHandler(sender, e);

            }
            else
            {
                RemoveAdorner();

                InitCarList(); 
                InitDriverLists();
            }
            e.Handled = true;

        }
        /// <summary>
        /// Keeps the drag visual under the pointer, in containerGrid coordinates.
        /// </summary>
        private void DragOverHandler(object sender, DragEventArgs e)
        {
            if (adorner != null)
            {
                adorner.UpdatePosition(e.GetPosition(containerGrid));
            }
        }

        /// <summary>
        /// Frees the car of the racing driver at driverIndex back to the car view, clears that
        /// assignment and saves the list. Returns false for a negative index or a driver without a
        /// car.
        /// </summary>
        private bool RemoveCar(int driverIndex)
        {
            if (driverIndex >= 0)
            {
                DataRow carRow = driverModelView_.CarRow(driverIndex);
                if (carRow != null)
                {
                    carModelView_.UnuseCarByRow(carRow);
                    driverModelView_.UpdateCarByIndex(driverIndex, null);
                    LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Completes a drop. destinationIndex is the item under the pointer in the target list, or
        /// -1, and the dragged DataRowView is found in dragSource by reference. The source list
        /// decides the action: available drivers are inserted at destinationIndex, racing drivers
        /// are removed when dropped elsewhere or swapped within the list, and cars replace the car
        /// of the driver they land on. Both views are rebuilt afterwards.
        /// </summary>
        private void DropHandler(object sender, DragEventArgs e)
        {
            ListBox target = sender as ListBox;

            UIElement element;

            int destinationIndex = -1;
            if(target != null)
            {
                Object dest = GetObjectDataFromPoint(target, e.GetPosition(target), out element);

                for (int count = 0; count < target.Items.Count; count++)
                {
                    if (dest == target.Items[count])
                    {
                        destinationIndex = count;
                        break;
                    }
                }
            }

            Object source = e.Data.GetData(typeof(DataRowView));
            for (int count = 0; count < dragSource.Items.Count; count++)
            {
                if (dragSource.Items[count] == source)
                {
                    if(dragSource == DriverSource)
                    {
                        driverModelView_.UseDriverByIndex(count, destinationIndex);

                        LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);
                        break;
                    }
                    else if (dragSource == Destination)
                    {
                        if (target != Destination)
                        {
                            RemoveCar(count);
                            driverModelView_.UnuseDriverByIndex(count);
                            LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);
                            break;
                        }
                        
                        if(destinationIndex == -1)
                        {
                            // Dropping on empty space in the racing list swaps with the last
                            // driver.
                            destinationIndex = Destination.Items.Count - 1;
                        }
                        driverModelView_.Swap(count, destinationIndex);
                        LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);

                        break;
                    }
                    else
                    {
                        // A car must land on a valid racing driver; otherwise the drop is ignored.
                        if(!driverModelView_.IsValidDriver(destinationIndex))
                        {
                            break;
                        }
                        // The driver's current car is freed before the new one is claimed.
                        // Example: dropping car row 2 on driver 1 frees driver 1's old car, claims
                        // car 2 and assigns it to driver 1.
                        RemoveCar(destinationIndex);

                        DataRow row = carModelView_.UseCarByIndex(count);
                        driverModelView_.UpdateCarByIndex(destinationIndex, row);

                        LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);

                        break;
                    }
                }
            }
            RemoveAdorner();
            e.Handled = true;

            // Both views are rebuilt from the saved driver list after every drop.
            InitCarList();
            InitDriverLists();
        }

        /// <summary>
        /// Maps a point in a list box to its data item by hit-testing, then climbing the visual
        /// tree until ItemContainerGenerator recognizes an item container; dataContainer receives
        /// that container for the drag visual. Returns null when the climb reaches the list box
        /// itself or runs out of parents.
        /// </summary>
        private static Object GetObjectDataFromPoint(ListBox source, Point point, out UIElement dataContainer)
        {
            dataContainer = null;
            UIElement element = source.InputHitTest(point) as UIElement;
            if (element != null)
            {
                // DependencyProperty.UnsetValue is what ItemFromContainer returns for an element
                // that is not an item container, so it marks not-found for the loop.
                object data = DependencyProperty.UnsetValue;
                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(element);
                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }
                    if(element == source)
                    {
                        return null;
                    }
                    if(element == null)
                    {
                        return null;
                    }
                }

                if (data != DependencyProperty.UnsetValue)
                {
                    dataContainer = element;
                    return data;
                }
            }
            return null;
        }
        private void RemoveAdorner()
        {
            if (adorner != null)
            {
                AdornerLayer.GetAdornerLayer(containerGrid).Remove(adorner);

            }
        }

        /// <summary>
        /// Shows preferences against settings_, then applies the chosen log level and flush rate,
        /// saves the settings and calls webserver_.Init and tcpServer_.Open with that same settings
        /// object.
        /// </summary>
        private void PreferencesClickCB(object sender, RoutedEventArgs e)
        {
            Preferences win = new Preferences(settings_);
            placementManager_.AddWindow(win, "SYSSETUP_RDSPREFERENCES", false);
            win.ShowDialog();

            int debugLevel = win.DebugLevel;
            Logger.GetInstance().SetLogLevel(debugLevel);

            int debugCacheLevel = win.DebugCacheLevel;
            Logger.GetInstance().SetFlushRate(debugCacheLevel);

            settings_.Save();
            webserver_.Init();
            tcpServer_.Open();
        }
        /// <summary>
        /// Opens the tips window from RDSTips.txt in the start directory without blocking.
        /// </summary>
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            Window w = new TipOfTheDay(startDir_ + "\\RDSTips.txt", true);

            placementManager_.AddWindow(w, "SYSSETUP_RDSTOD", false);
            w.Show();
        }


        /// <summary>
        /// After the window first renders, shows the tips window when RDSShowTip is non-zero.
        /// </summary>
        private void ContentRenderedCB(object sender, EventArgs e)
        {
            if (LastRaceSetup.Default.RDSShowTip != 0)
            {
                Window w = new TipOfTheDay(startDir_ + "\\RDSTips.txt", true);

                placementManager_.AddWindow(w, "SYSSETUP_RDSTOD", false);
                w.Show();
            }
        }
        /// <summary>
        /// UseShellExecute hands the folder path to the shell, which opens it, rather than starting
        /// it as an executable.
        /// </summary>
        private void ProgramDataCB(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.GetDataFolder()) { UseShellExecute = true });
        }
        private void InstallDirCB(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(startDir_) { UseShellExecute = true });
        }

        /// <summary>
        /// Saves a zip of the whole data folder to a file the user picks, flushing the log first so
        /// buffered entries are written; failures are shown in a message box instead of being
        /// thrown.
        /// </summary>
        static public void DebugToZip()
        {
            DateTime d = DateTime.Now;
            // The sortable "s" format gives yyyy-MM-ddTHH:mm:ss, and the colons become dots
            // because Windows file names cannot contain colons.
            string date = d.ToString("s");
            date = date.Replace(':', '.');
            String suggestion = "RCDebug_" + date + ".zip";
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.FileName = suggestion;
            dlg.RestoreDirectory = true;
            dlg.CheckFileExists = false;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                RaceCoordinator.Logger.GetInstance().Flush();
                String fileName = dlg.FileName;
                try
                {
                    using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                    {
                        zip.AddDirectory(App.GetDataFolder());

                        zip.Save(fileName);
                    }
                }
                catch (Exception e)
                {
                    string error = "Unable to save debug zip: " + e.ToString();
                    System.Windows.Forms.MessageBox.Show(error, "Save Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
            }
        }

        private void DebugZipCB(object sender, RoutedEventArgs e)
        {
            DebugToZip();
        }

        /// <summary>
        /// Lets the user pick a saved race or event JSON under the stats folder, checks that it
        /// loads, then runs it through RunRaceEvent with the file as loadFile so the first race
        /// loads from it.
        /// </summary>
        private void LoadCB(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "json files (*.json)|*.json|All files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.InitialDirectory = App.GetDataFolder() + "\\stats";
            dlg.RestoreDirectory = true;
            dlg.Title = "Load Race/Event";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Loaded without a database, protocols or window, only to read its event model and
                // drivers.
                Race race = Race.StartLoad(dlg.FileName, null, startDir_, null, null, null);
                if (race == null)
                {
                    string error = "Unable to load saved race: " + dlg.FileName;
                    System.Windows.Forms.MessageBox.Show(error, "Load Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return;
                }

                RunRaceEvent(dlg.FileName, race.EventModel, race.Config.Drivers);
            }
        }

        private void SeasonListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Saves the selected race or event id and zeroes the other, so only the active mode's id
        /// is kept; a -1 selection is ignored.
        /// </summary>
        private void RaceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RaceEventComboBox.SelectedIndex >= 0)
            {
                if (RDS_SingleRaceType.IsChecked.Value)
                {
                    DataRow row = availableRacesSet_.Tables[0].Rows[RaceEventComboBox.SelectedIndex];
                    LastRaceSetup.Default.RaceId = (long)row["RaceId"];
                    LastRaceSetup.Default.EventId = 0;
                    LastRaceSetup.Default.Save();
                }
                else
                {
                    int index = RaceEventComboBox.SelectedIndex;

                    DataRow row = availableEventSet_.Tables[0].Rows[index];
                    LastRaceSetup.Default.EventId = (long)row["EventId"];
                    LastRaceSetup.Default.RaceId = 0;
                    LastRaceSetup.Default.Save();
                }
            }
        }
        /// <summary>
        /// Saves the selected season id, or 0 for "None".
        /// </summary>
        private void SeasonComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SeasonComboBox.SelectedIndex >= 0)
            {
                long seasonId = 0;
                if(SeasonComboBox.SelectedIndex > 0)
                {
                    DataRow row = availableSeasonsSet_.Tables[0].Rows[SeasonComboBox.SelectedIndex - 1];
                    seasonId = (long)row["SeasonId"];
                }
                LastRaceSetup.Default.SeasonId = seasonId;
                LastRaceSetup.Default.Save();
            }
        }

        /// <summary>
        /// Saves the race type, clears the combo selection and rebuilds everything so the combo
        /// lists the other kind. Because choosing an entry zeroes the other mode's saved id,
        /// switching to events after picking a race selects the first event.
        /// </summary>
        private void RaceTypeChanged(object sender, RoutedEventArgs args)
        {
            if(RDS_SingleRaceType.IsChecked.Value)
            {
                LastRaceSetup.Default.RaceType = 0;
            }
            else
            {
                LastRaceSetup.Default.RaceType = 1;
            }
            LastRaceSetup.Default.Save();

            RaceEventComboBox.SelectedIndex = -1;
            int demoMode = LastRaceSetup.Default.DemoMode;
            SetupAll(demoMode, true);
        }
    }
}

/*
 * Holds one track's settings (name, scale, lanes, timing traps and the list of timing-hardware
 * interfaces) and moves them between three forms: a Hashtable row with lane, trap and interface
 * lists, DataSet/DataRow records read through Database, and JSON text for the interfaces column.
 * GetTrack loads a track from its track and lane rows. It parses the interface JSON through
 * GetInterfaceConfigs into one typed config list per hardware kind and passes everything to the
 * full constructor. GetInterfaceString turns those lists back into the JSON that
 * GetInterfaceConfigsImpl reads, with the numeric interface codes as the link between them, and
 * Create stores a new track with it. GetInterfaces turns the typed lists into protocol objects, so
 * the lists must be filled first, as GetTrack or the setters do.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Threading;
using System.Windows;

namespace RaceCoordinator
{
    /// <summary>
    /// Setters that call NotifyPropertyChanged raise change events; the plain setters (TrackScale,
    /// ImageURI, NumTicks, LaneData and the config lists) change their field silently.
    /// </summary>
    public class TrackModel : ModelBase, IWIZModel
    {
        /// <summary>
        /// Numeric codes stored in the "Interface" field of each interface's JSON entry;
        /// GetInterfaceString tags every entry with one and GetInterfaceConfigsImpl switches on it,
        /// so changing a value would stop stored tracks from reading back into the same lists.
        /// </summary>
        public const int TrakmateInterface = 0;
        public const int ParallelInterface = 1;
        public const int WebCamInterface = 2;
        public const int DemuxInterface = 3;
        public const int GamePortInterface = 4;
        public const int SSDInterface = 5;
        public const int DSXXInterface = 6;
        public const int PhidgetInterface = 7;
        public const int ScorpiusInterface = 8;
        public const int SlotmasterInterface = 9;
        public const int TitusInterface = 10;
        public const int ArduinoInterface = 11;
        public const int CarreraInterface = 12;

        // Keys of a track row of the track database
        public static readonly string NAME = "name";
        /// <summary>
        /// ToHashtable writes and the Hashtable constructor reads these same keys, so a row made by
        /// one can be read by the other.
        /// </summary>
        public static readonly string SCALE = "scale";
        public static readonly string LANES = "lanes";
        public static readonly string TRAPS = "traps";
        public static readonly string INTERFACES = "interfaces";

        /// <summary>
        /// Set only by the (Database, string) constructor; Create writes through it.
        /// </summary>
        private Database db_;
        /// <summary>
        /// Holds a "Lanes" table with Color, FontColor and Length columns, built by the two
        /// constructors that take startDir; Create hands it to AddTrack as the lane rows of a new
        /// track, and the Hashtable constructor leaves it null.
        /// </summary>
        private DataSet laneData_;
        private long id_;           // ID is not valid unless the track was read from disk
        /// <summary>
        /// Passed on to most protocol constructors in GetInterfaces.
        /// </summary>
        private string startDir_;
        private string name_;
        private string imageURI_;
        private int numTicks_;
        /// <summary>
        /// One list per hardware kind, null until the full constructor or a property setter assigns
        /// it; GetInterfaces iterates all twelve, so every one must be assigned before it is
        /// called.
        /// </summary>
        private List<TrakmateConfig> trakmateConfigs_;
        private List<ParallelPortConfig_v2> lptConfigs_;
        private List<WebCamConfig> webCamConfigs_;
        private List<GamePortPortConfig> gamePortConfigs_;
        private List<SSDConfig> ssdConfigs_;
        private List<DSxxxConfig> dsxxxConfigs_;
        private List<PhidgetConfig> phidgetConfigs_;
        private List<ScorpiusConfig> scorpiusConfigs_;
        private List<SlotmasterConfig> slotmasterConfigs_;
        private List<TitusConfig> titusConfigs_;
        private List<ArduinoConfig> arduinoConfigs_;
        private List<CarreraConfig> carreraConfigs_;
        private LaneModels lanes_;
        private double trackScale_;
        /// <summary>
        /// Initialized here so constructors that don't read a row still have empty collections; the
        /// Hashtable constructor replaces them with non-null values too.
        /// </summary>
        private SegmentModels traps_ = new SegmentModels();
        /// <summary>
        /// Raw interface Hashtables used by the row form (AddInterface, ToHashtable);
        /// GetInterfaces, GetInterfaceString and Create read only the typed lists, not this one.
        /// </summary>
        private ArrayList interfaces_ = new ArrayList();

        public TrackModel() { }
        /** Constructor for a track row of the track database (lanes and traps as row lists) */
        public TrackModel(Hashtable row)
        {
            // Only the row fields are filled here: db_, startDir_, laneData_ and the twelve config
            // lists stay null, so Create and GetInterfaces rely on data only the other
            // constructors provide.
            id_ = Database.RowKeyToLong(row, Database.ID_KEY);
            name_ = Database.RowKeyToString(row, NAME);
            trackScale_ = Database.RowKeyToDouble(row, SCALE);
            // An absent or wrongly typed lanes or traps entry becomes an empty list before
            // GetLanes or GetSegments sees it, rather than null.
            lanes_ = LaneModels.GetLanes(row[LANES] as List<Hashtable> ?? new List<Hashtable>());
            traps_ = SegmentModels.GetSegments(row[TRAPS] as List<Hashtable> ?? new List<Hashtable>());
            // The ArrayList found in the row is kept by reference, so later AddInterface calls
            // also change the caller's row.
            interfaces_ = row[INTERFACES] as ArrayList ?? new ArrayList();
        }
        /** Constructor for an empty track */
        public TrackModel(Database db, string startDir)
        {
            db_ = db;
            startDir_ = startDir;

            // Builds the empty lane table that callers fill before Create hands it to the
            // database.
            laneData_ = new DataSet();
            DataTable laneTable = new DataTable("Lanes");
            laneTable.Columns.Add("Color", typeof(string));
            laneTable.Columns.Add("FontColor", typeof(string));  // 13 Mar 15
            laneTable.Columns.Add("Length", typeof(double));
            laneData_.Tables.Add(laneTable);
        }
        /** Constructor for a track from the database */
        public TrackModel(long id, string startDir, string name, string imageURI, LaneModel[] lanes, double trackScale, int numTicks, 
            List<TrakmateConfig> trakmateConfigs, List<ParallelPortConfig_v2> lptConfigs,
            List<WebCamConfig> webCamConfigs, List<GamePortPortConfig> gamePortConfigs,
            List<SSDConfig> ssdConfigs, List<DSxxxConfig> dsxxxConfigs,
            List<PhidgetConfig> phidgetConfigs, List<ScorpiusConfig> scorpiusConfigs,
            List<SlotmasterConfig> slotmasterConfigs, List<TitusConfig> titusConfigs,
            List<ArduinoConfig> arduinoConfigs, List<CarreraConfig> carreraConfigs
            )
        {
            // The given lists are stored as they are, not copied, so the caller and this model
            // share them; db_ is not set here, and Create uses db_.
            id_ = id;
            startDir_ = startDir;
            laneData_ = new DataSet();
            DataTable laneTable = new DataTable("Lanes");
            laneTable.Columns.Add("Color", typeof(string));
            laneTable.Columns.Add("FontColor", typeof(string));
            laneTable.Columns.Add("Length", typeof(double));
            
            laneData_.Tables.Add(laneTable);
            name_ = name;
            imageURI_ = imageURI;
            lanes_ = lanes;
            trackScale_ = trackScale;
            numTicks_ = numTicks;
            trakmateConfigs_ = trakmateConfigs;
            lptConfigs_ = lptConfigs;
            webCamConfigs_ = webCamConfigs;
            gamePortConfigs_ = gamePortConfigs;
            ssdConfigs_ = ssdConfigs;
            dsxxxConfigs_ = dsxxxConfigs;
            phidgetConfigs_ = phidgetConfigs;
            scorpiusConfigs_ = scorpiusConfigs;
            slotmasterConfigs_ = slotmasterConfigs;
            titusConfigs_ = titusConfigs;
            arduinoConfigs_ = arduinoConfigs;
            carreraConfigs_ = carreraConfigs;
        }

        public LaneModels Lanes
        {
            get { return lanes_; }
            set { lanes_ = value; }
        }

        /** The lanes as the rows the track database stores */
        public List<Hashtable> DatabaseLanes
        {
            // Getter converts lanes_ with ToHashTable; setter rebuilds lanes_ from the rows and
            // raises "Lanes", the same name AddLane and RemoveLane raise.
            get { return lanes_.ToHashTable(); }
            set { lanes_ = LaneModels.GetLanes(value); NotifyPropertyChanged("Lanes"); }
        }

        public SegmentModels Traps
        {
            get { return traps_; }
        }

        public ArrayList Interfaces
        {
            get { return interfaces_; }
        }

        public double Scale
        {
            // Scale and TrackScale share trackScale_; only this setter raises a change
            // notification.
            get { return trackScale_; }
            set { trackScale_ = value; NotifyPropertyChanged("Scale"); }
        }

        public int TrackId
        {
            // Narrows the 64-bit id_ to int; Id returns the full value.
            get { return (int)id_; }
        }

        public void AddLane(Hashtable lane)
        {
            // The row is shallow-cloned before InitLane, so changes made to the table InitLane
            // gets stay out of the caller's Hashtable; nested objects are still shared.
            lanes_.Add(LaneModel.InitLane((Hashtable)lane.Clone()));
            NotifyPropertyChanged("Lanes");
        }

        public void RemoveLane(int index)
        {
            lanes_.RemoveAt(index);
            NotifyPropertyChanged("Lanes");
        }

        public void AddTrap(Hashtable trap)
        {
            // Unlike AddLane, the trap Hashtable goes to InitSegment without a copy.
            traps_.Add(SegmentModel.InitSegment(trap));
            NotifyPropertyChanged("Traps");
        }

        public void RemoveTrap(int index)
        {
            traps_.RemoveAt(index);
            NotifyPropertyChanged("Traps");
        }

        public void AddInterface(Hashtable config)
        {
            // The config is only appended to interfaces_, not parsed into the typed lists, so
            // GetInterfaces and GetInterfaceString do not see it.
            interfaces_.Add(config);
            NotifyPropertyChanged("Interfaces");
        }

        public override Hashtable ToHashtable()
        {
            // Lanes go through DatabaseLanes and traps through ToHashTable, so both come out as
            // row lists the Hashtable constructor can read back; interfaces_ is stored by
            // reference.
            Hashtable row = new Hashtable();
            row[NAME] = name_;
            row[SCALE] = trackScale_;
            row[LANES] = DatabaseLanes;
            row[TRAPS] = traps_.ToHashTable();
            row[INTERFACES] = interfaces_;
            return row;
        }

        public DataSet LaneData
        {
            // Create uses whatever DataSet is current, so a replacement set needs the lane table
            // layout built by the constructors.
            get { return laneData_; }
            set { laneData_ = value; }
        }

        public double TrackScale
        {
            get { return trackScale_; }
            set { trackScale_ = value; }
        }

        public int NumTicks
        {
            get { return numTicks_; }
            set { numTicks_ = value; }
        }

        public string Name
        {
            get { return name_; }
            set { name_ = value; NotifyPropertyChanged("Name"); }
        }

        public string ImageURI
        {
            get { return imageURI_; }
            set { imageURI_ = value; }
        }

        public long Id
        {
            get { return id_; }
        }

        /// <summary>
        /// Setters here replace the whole list without notification; GetInterfaces and
        /// GetInterfaceString read whatever list is current when they run.
        /// </summary>
        public List<TrakmateConfig> Trakmate
        {
            get { return trakmateConfigs_; }
            set { trakmateConfigs_ = value; }
        }

        public List<ParallelPortConfig_v2> ParallelPort
        {
            get { return lptConfigs_; }
            set { lptConfigs_ = value; }
        }
        public List<WebCamConfig> WebCam
        {
            get { return webCamConfigs_; }
            set { webCamConfigs_ = value; }
        }
        public List<GamePortPortConfig> GamePort
        {
            get { return gamePortConfigs_; }
            set { gamePortConfigs_ = value; }
        }
        public List<SSDConfig> SSD
        {
            get { return ssdConfigs_; }
            set { ssdConfigs_ = value; }
        }
        public List<DSxxxConfig> DSxxx
        {
            get { return dsxxxConfigs_; }
            set { dsxxxConfigs_ = value; }
        }
        public List<PhidgetConfig> Phidget
        {
            get { return phidgetConfigs_; }
            set { phidgetConfigs_ = value; }
        }
        public List<ScorpiusConfig> Scorpius
        {
            get { return scorpiusConfigs_; }
            set { scorpiusConfigs_ = value; }
        }
        public List<SlotmasterConfig> Slotmaster
        {
            get { return slotmasterConfigs_; }
            set { slotmasterConfigs_ = value; }
        }
        public List<TitusConfig> Titus
        {
            get { return titusConfigs_; }
            set { titusConfigs_ = value; }
        }
        public List<ArduinoConfig> Arduino
        {
            get { return arduinoConfigs_; }
            set { arduinoConfigs_ = value; }
        }

        public List<CarreraConfig> Carrera
        {
            get { return carreraConfigs_; }
            set { carreraConfigs_ = value; }
        }

        public List<ICommunicationProtocol> GetInterfaces(Dispatcher dispatcher, Window window, 
            int maxLanes, bool allowGhosts, bool recording, bool pitAnywhere)
        {
            // One protocol is built per config entry, grouped by hardware kind in the fixed order
            // below; empty lists add nothing, so a track with no configs gives an empty result.
            List<ICommunicationProtocol> interfaces = new List<ICommunicationProtocol>();

            foreach (ParallelPortConfig_v2 config in lptConfigs_)
            {
                // The connection also gets the ParallelInterface code along with the config.
                ParallelConnection connection = new ParallelConnection(config, ParallelInterface);
                interfaces.Add(new ParallelProtocol(startDir_, dispatcher, config, connection));
            }
            foreach (TrakmateConfig config in trakmateConfigs_)
            {
                // Each Trakmate entry gets its own SerialConnection on its configured port;
                // InvertRelay counts as true when non-zero, IRSensors only when exactly 1, and the
                // lane count comes from Lanes.Length rather than from the config.
                IConnection connection = new SerialConnection(config.COMPort);
                interfaces.Add(new TrakmateProtocol(startDir_, dispatcher, config.InvertRelay != 0, config.IRSensors == 1,
                                                    config.Debounce, Lanes.Length, connection));
            }
            foreach (WebCamConfig config in webCamConfigs_)
            {
                // Web cams reuse TrakmateProtocol over the single shared IPCConnection.Instance
                // with fixed arguments and nothing read from config, so two web cam entries give
                // two protocols over the same connection.
                IConnection connection = IPCConnection.Instance;
                interfaces.Add(new TrakmateProtocol(startDir_, dispatcher, true, true, 1, -1, connection));
            }

            foreach (GamePortPortConfig  config in gamePortConfigs_)
            {
                // Only the game port protocol is given the window.
                interfaces.Add(new GamePortProtocol(dispatcher, config, window, startDir_));
            }

            foreach (DSxxxConfig config in dsxxxConfigs_)
            {
                interfaces.Add(new DSxxxProtocol(dispatcher, config));
            }
            foreach (PhidgetConfig config in phidgetConfigs_)
            {
                interfaces.Add(new PhidgetProtocol(startDir_, dispatcher, config));
            }
            foreach (SSDConfig config in ssdConfigs_)
            {
                interfaces.Add(new SSDProtocol(dispatcher, config));
            }

            foreach (ScorpiusConfig config in scorpiusConfigs_)
            {
                // Scorpius and Carrera receive the race options maxLanes, allowGhosts and
                // recording; only Scorpius also gets pitAnywhere.
                interfaces.Add(new ScorpiusProtocol(dispatcher, config, maxLanes, allowGhosts, recording, pitAnywhere));
            }

            foreach (CarreraConfig config in carreraConfigs_)
            {
                interfaces.Add(new CarreraProtocol(dispatcher, config, maxLanes, allowGhosts, recording));
            }

            foreach (SlotmasterConfig config in slotmasterConfigs_)
            {
                interfaces.Add(new SlotmasterProtocol(dispatcher, startDir_, config));
            }
            foreach (TitusConfig config in titusConfigs_)
            {
                interfaces.Add(new TitusProtocol(startDir_, dispatcher, config));
            }
            foreach (ArduinoConfig config in arduinoConfigs_)
            {
                // Arduino gets the lane models themselves plus allowGhosts and recording, but not
                // maxLanes.
                interfaces.Add(new ArduinoProtocol(dispatcher, config, Lanes, allowGhosts, recording));
            }
            return interfaces;
        }

        public static void GetInterfaceConfigs_v1(DataRow trackRow, out List<ParallelPortConfig_v1> parallels, out List<TrakmateConfig> trakmates,
            out List<WebCamConfig> webCams, out List<GamePortPortConfig> gamePorts)
        {
            // Reads the older layout: the "Interfaces" column holds a JSON array, each element a
            // table with "Name" and a numeric "Interface" code. Only codes 0, 1, 2 and 4 are
            // handled, parallel entries become ParallelPortConfig_v1, and any other code is
            // skipped.
            string str = Database.RowKeyToString(trackRow, "Interfaces");
            List<object> jsonList = HCJSON.parseJSONString(str) as List<object>;
            parallels = new List<ParallelPortConfig_v1>();
            trakmates = new List<TrakmateConfig>();
            webCams   = new List<WebCamConfig>();
            gamePorts = new List<GamePortPortConfig>();

            foreach (Hashtable hash in jsonList)
            {
                string name = (string)hash["Name"];
                // The value is unboxed as double before narrowing, so a code not stored as a
                // double throws InvalidCastException; for example 4.0 becomes 4 and selects
                // GamePortInterface.
                int interfaceType = (int)(double)hash["Interface"];
                switch (interfaceType)
                {
                    case TrakmateInterface:
                        TrakmateConfig tconfig = TrakmateConfig.FromJSON(hash);
                        // The Trakmate lane count comes from the row's "NumLanes" column, not from
                        // the JSON entry.
                        tconfig.NumLanes = (int)Database.RowKeyToLong(trackRow, "NumLanes");
                        trakmates.Add(tconfig);
                        break;
                    case ParallelInterface:
                        parallels.Add(ParallelPortConfig_v1.FromJSON(hash));
                        break;
                    case WebCamInterface:
                        // Web cam entries carry no settings, so a default config is added for
                        // each.
                        webCams.Add(new WebCamConfig());
                        break;
                    case GamePortInterface:
                        gamePorts.Add(GamePortPortConfig.FromJSON(hash));
                        break;
                }
            }
        }

        /* Janky interface - only numLanes is used to supply number of lanes in trakmate */
        public static void GetInterfaceConfigsImpl(List<object> jsonList, int numLanes,
            out List<ParallelPortConfig_v2> parallels, out List<TrakmateConfig> trakmates,
            out List<WebCamConfig> webCams, out List<GamePortPortConfig> gamePorts,
            out List<SSDConfig> ssds, out List<DSxxxConfig> dsxxxs, out List<PhidgetConfig> phidgets,
            out List<ScorpiusConfig> scorpiuss, out List<SlotmasterConfig> slotmasters,
            out List<TitusConfig> tituss, 
            out List<ArduinoConfig> arduinos, 
            out List<CarreraConfig> carreras
            )
        {
            // Every list is created before the loop, so callers that get a normal return always
            // hold non-null lists, empty when no entry matches; entries whose code has no case
            // below add nothing.
            parallels = new List<ParallelPortConfig_v2>();
            trakmates = new List<TrakmateConfig>();
            webCams = new List<WebCamConfig>();
            gamePorts = new List<GamePortPortConfig>();
            ssds = new List<SSDConfig>();
            dsxxxs = new List<DSxxxConfig>();
            phidgets = new List<PhidgetConfig>();
            scorpiuss = new List<ScorpiusConfig>();
            slotmasters = new List<SlotmasterConfig>();
            tituss = new List<TitusConfig>();
            arduinos = new List<ArduinoConfig>();
            carreras = new List<CarreraConfig>();

            foreach (Hashtable jsonHash in jsonList)
            {
                string name = (string)jsonHash["Name"];
                // Example: an entry whose "Interface" parses as 8.0 casts to 8, matches
                // ScorpiusInterface and is appended to scorpiuss; entries keep their JSON order
                // within each list.
                int interfaceType = (int)(double)jsonHash["Interface"];
                switch (interfaceType)
                {
                    case TrakmateInterface:
                        TrakmateConfig tconfig = TrakmateConfig.FromJSON(jsonHash);
                        tconfig.NumLanes = numLanes;
                        trakmates.Add(tconfig);
                        break;
                    case ParallelInterface:
                        parallels.Add(ParallelPortConfig_v2.FromJSON(jsonHash));
                        break;
                    case WebCamInterface:
                        webCams.Add(new WebCamConfig());
                        break;
                    case GamePortInterface:
                        gamePorts.Add(GamePortPortConfig.FromJSON(jsonHash));
                        break;
                    case SSDInterface:
                        ssds.Add(SSDConfig.FromJSON(jsonHash));
                        break;
                    case DSXXInterface:
                        dsxxxs.Add(DSxxxConfig.FromJSON(jsonHash));
                        break;
                    case PhidgetInterface:
                        phidgets.Add(PhidgetConfig.FromJSON(jsonHash));
                        break;
                    case ScorpiusInterface:
                        scorpiuss.Add(ScorpiusConfig.FromJSON(jsonHash));
                        break;
                    case SlotmasterInterface:
                        slotmasters.Add(SlotmasterConfig.FromJSON(jsonHash));
                        break;
                    case TitusInterface:
                        tituss.Add(TitusConfig.FromJSON(jsonHash));
                        break;
                    case ArduinoInterface:
                        arduinos.Add(ArduinoConfig.FromJSON(jsonHash));
                        break;
                    case CarreraInterface:
                        carreras.Add(CarreraConfig.FromJSON(jsonHash));
                        break;
                }
            }
        }

        public static void GetInterfaceConfigs(DataRow trackRow, out List<ParallelPortConfig_v2> parallels, out List<TrakmateConfig> trakmates,
                out List<WebCamConfig> webCams, out List<GamePortPortConfig> gamePorts, 
            out List<SSDConfig> ssds, out List<DSxxxConfig> dsxxxs, out List<PhidgetConfig> phidgets,
            out List<ScorpiusConfig> scorpiuss, out List<SlotmasterConfig> slotmasters,
            out List<TitusConfig> tituss, 
            out List<ArduinoConfig> arduinos, 
            out List<CarreraConfig> carreras
            )
        {
            // Same row reading as the v1 method, but the parsed list and the row's NumLanes go to
            // GetInterfaceConfigsImpl, so the full twelve-way switch lives in one place.
            string str = Database.RowKeyToString(trackRow, "Interfaces");
            List<object> jsonList = HCJSON.parseJSONString(str) as List<object>;
            int numLanes = (int)Database.RowKeyToLong(trackRow, "NumLanes");
            GetInterfaceConfigsImpl(jsonList, numLanes,
                out parallels, out trakmates, out webCams, out gamePorts, out ssds, out dsxxxs, out phidgets,
                out scorpiuss, out slotmasters, out tituss, out arduinos,  out carreras);
        }

        /** Static factory method to get a track given an ID */
        public static TrackModel GetTrack(Database db, string startDir, long trackId)
        {
            // Returns null in three cases: the database reports no track, it reports no lanes, or
            // any step throws; only the last is logged.
            try
            {
                DataSet trackSet;

                if (db.GetTrack(trackId, out trackSet))
                {
                    DataTable trackTable = trackSet.Tables["Tracks"];
                    // Only the first row of the "Tracks" table is read.
                    DataRow trackRow = trackTable.Rows[0];
                    DataSet laneSet;

                    if (db.GetLanes(trackId, out laneSet))
                    {
                        int i = 0;
                        DataTable laneTable = laneSet.Tables[0];
                        // Indexing the first row throws when the lane table is empty, which ends
                        // in the catch below and a null result.
                        DataRow row = laneTable.Rows[0]; // for table columns
                        LaneModel[] lanes = new LaneModel[laneTable.Rows.Count];

                        foreach (DataRow laneRow in laneTable.Rows)
                        {
                            // FontColor falls back to "Black" when the value is null or empty, and
                            // also when reading or casting it throws, for example for a missing
                            // column or a DBNull value, since the empty catch keeps the default.
                            string fontColor = "Black";
                            try
                            {
                                fontColor = (string)laneRow["FontColor"];
                                if (fontColor == null || fontColor.Length == 0)
                                {
                                    fontColor = "Black";
                                }

                            }
                            catch (Exception )
                            {
                            }

                            // Color and Length have no fallback, so a DBNull or non-double Length
                            // throws and the whole load returns null.
                            lanes[i] = new LaneModel((string)laneRow["color"], fontColor, (double)laneRow["Length"]);
                            i++;
                        }

                        double trackScale = Database.RowKeyToDouble(trackRow, "Scale");
                        string name = Database.RowKeyToString(trackRow, "Name");
                        string imageURI = Database.RowKeyToString(trackRow, "ImageURI");
                        int numTicks = (int)Database.RowKeyToLong(trackRow, "NumTicks");

                        List<ParallelPortConfig_v2> parallels;
                        List<TrakmateConfig> trakmates;
                        List<WebCamConfig> webCams;
                        List<GamePortPortConfig> gamePorts;
                        List<SSDConfig> ssds;
                        List<DSxxxConfig> dsxxxs;
                        List<PhidgetConfig> phidgets;
                        List<ScorpiusConfig> scorpiuss;
                        List<SlotmasterConfig> slotmasters;
                        List<TitusConfig> tituss;
                        List<ArduinoConfig> arduinos;
                        List<CarreraConfig> carreras;
                        // The row's interface JSON is parsed into the twelve lists; an error there
                        // also reaches the catch and gives null.
                        GetInterfaceConfigs(trackRow, out parallels, out trakmates, out webCams, out gamePorts,
                            out ssds, out dsxxxs, out phidgets, out scorpiuss, out slotmasters, out tituss, out arduinos, out carreras);

                        // The constructor takes trakmates before parallels, the reverse of the out
                        // order of GetInterfaceConfigs, so those two arguments are swapped here to
                        // match.
                        return new TrackModel(trackId, startDir, name, imageURI, lanes, trackScale, numTicks, trakmates, parallels,
                            webCams, gamePorts, ssds, dsxxxs, phidgets, scorpiuss, slotmasters, tituss, arduinos, carreras);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogMsg(Logger.ERROR, "TrackModel", "Failed to load track " + trackId + ": " + ex.Message);
                return null;
            }

            return null;
        }
        public string GetInterfaceString()
        {
            // Serializes this model's own typed lists through the static overload.
            return GetInterfaceString(lptConfigs_, trakmateConfigs_, webCamConfigs_, gamePortConfigs_, ssdConfigs_, dsxxxConfigs_, phidgetConfigs_, scorpiusConfigs_,
                slotmasterConfigs_, titusConfigs_, arduinoConfigs_, carreraConfigs_);
        }
        public static string GetInterfaceString(List<ParallelPortConfig_v2> parallels, List<TrakmateConfig> trakmates,
            List<WebCamConfig> webCams, List<GamePortPortConfig> gamePorts,
            List<SSDConfig> ssds, List<DSxxxConfig> dsxxxs, List<PhidgetConfig> phidgets,
            List<ScorpiusConfig> scorpiuss, List<SlotmasterConfig> slotmasters,
            List<TitusConfig> tituss, List<ArduinoConfig> arduinos, List<CarreraConfig> carreras)
        {
            // The array is built by string concatenation; first is cleared after each entry so a
            // comma goes before every entry except the first. Example: one Trakmate and one web
            // cam give "[" + Trakmate JSON + "," + the web cam literal + "]", and all lists null
            // or empty give "[]".
            string jsonString = "[";
            bool first = true;


            // Null lists are skipped. Groups are written in the fixed order below, starting with
            // Trakmate, and each list keeps its own order, which GetInterfaceConfigsImpl restores
            // per kind when reading.
            if (trakmates != null)
            {
                foreach (TrakmateConfig config in trakmates)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    // Each config is serialized with its own code so the reader can dispatch on
                    // "Interface".
                    jsonString += config.ToJSON(TrakmateInterface);
                    first = false;
                }
            }

            if (parallels != null)
            {
                foreach (ParallelPortConfig_v2 config in parallels)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(ParallelInterface);
                    first = false;
                }
            }

            if (webCams != null)
            {
                foreach (WebCamConfig config in webCams)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    // Web cams are written as a fixed literal carrying code 2, matching
                    // WebCamInterface; the reader keeps only the code and creates a default
                    // WebCamConfig, so nothing else needs saving.
                    jsonString += "{\"Name\":\"WebCam\", \"Interface\":2}";
                    first = false;
                }
            }

            if (gamePorts != null)
            {
                foreach (GamePortPortConfig config in gamePorts)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(GamePortInterface);
                    first = false;
                }
            }

            if (ssds != null)
            {
                foreach (SSDConfig config in ssds)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(SSDInterface);
                    first = false;
                }
            }

            if (dsxxxs != null)
            {
                foreach (DSxxxConfig config in dsxxxs)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(DSXXInterface);
                    first = false;
                }
            }

            if (phidgets != null)
            {
                foreach (PhidgetConfig config in phidgets)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(PhidgetInterface);
                    first = false;
                }
            }


            if (scorpiuss != null)
            {
                foreach (ScorpiusConfig config in scorpiuss)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(ScorpiusInterface);
                    first = false;
                }
            }

            if (slotmasters != null)
            {
                foreach (SlotmasterConfig config in slotmasters)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(SlotmasterInterface);
                    first = false;
                }
            }

            if (tituss != null)
            {
                foreach (TitusConfig config in tituss)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(TitusInterface);
                    first = false;
                }
            }
            if (arduinos != null)
            {
                foreach (ArduinoConfig config in arduinos)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(ArduinoInterface);
                    first = false;
                }
            }

            if (carreras != null)
            {
                foreach (CarreraConfig config in carreras)
                {
                    if (!first)
                    {
                        jsonString += ",";
                    }
                    jsonString += config.ToJSON(CarreraInterface);
                    first = false;
                }
            }

            jsonString += "]";
            return jsonString;
        }


        public bool Create()
        {
            // Serializes the typed config lists with GetInterfaceString, then stores name, ticks,
            // image, lane table, scale and that JSON through db_ and returns AddTrack's result;
            // id_ is not updated here, and db_ is set only by the (Database, string) constructor.
            string interfaces = this.GetInterfaceString();
            return db_.AddTrack(Name, NumTicks, ImageURI, LaneData, TrackScale, interfaces);
        }
    }
}

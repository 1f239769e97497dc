/*
 * Holds one named car SSD configuration (COM port, several integer braking and lane-change
 * settings, coast options and a list of pit lane configs) and converts it to and from JSON. The
 * constructors and Copy fill the private fields. ToJSON builds a JSON object string by
 * concatenation, with an interface number supplied by the caller. FromJSON reads a Hashtable of
 * parsed JSON that holds numbers as boxed doubles, and falls back to the first constructor's
 * defaults for the optional keys.
 */
using System.Collections.Generic;
using System.Linq;


namespace RaceCoordinator
{
    /// <summary>
    /// Config that dictates the state of the Car SSD
    /// </summary>
    public class SSDConfig
    {
        /// <summary>
        /// These defaults are the same ones FromJSON uses when DynamicBraking, UserBraking,
        /// UseScorpius, Coast or CoastPCT is absent, so a fresh config and one loaded from older
        /// JSON behave alike.
        /// </summary>
        public SSDConfig(string name)
        {
            name_ = name;
            COMPort_ = "COM1";
            cb_laneChange_ = 1;
            cb_brake_ = 0;
            cb_0Throttle_ = 1;
            ps_laneChange_ = 1;
            ps_brake_ = 1;
            dynamicBraking_ = 4;
            userBraking_ = 1;
            useScorpius_ = false;

            coast_ = true;
            coastPCT_ = 25;
 

            // Starting with an empty list rather than null lets ToJSON loop over it, which writes
            // "PitLanes":[].
            pitLanes_ = new List<SSDPitLaneConfig>();
        }

        /// <summary>
        /// The pitLanes reference is stored as given, not copied, so later changes the caller makes
        /// to that list show up here; passing null makes ToJSON throw when it reads Count.
        /// </summary>
        public SSDConfig(string name,string COMPort, int cb_laneChange,int cb_brake, int cb_0Throttle,
            int ps_laneChange, int ps_brake, int dynamicBraking,int userBraking, List<SSDPitLaneConfig> pitLanes,
            bool useScorpius, bool coast,int coastPCT )
        {
            name_ = name;
            COMPort_ = COMPort;
            cb_laneChange_ = cb_laneChange;
            cb_brake_ = cb_brake;
            cb_0Throttle_ = cb_0Throttle;
            ps_laneChange_ = ps_laneChange;
            ps_brake_ = ps_brake;
            dynamicBraking_ = dynamicBraking;
            userBraking_ = userBraking;
            pitLanes_ = pitLanes;

            useScorpius_ = useScorpius;
            coast_ = coast;
            coastPCT_ = coastPCT;
        }

        /// <summary>
        /// Copy all parameters from an existing SSDConfig
        /// </summary>
        /// <param name="copy"></param>
        public void Copy(SSDConfig copy)
        {
            name_ = copy.Name;
            COMPort_ = copy.COMPort;
            cb_laneChange_ = copy.cb_laneChange_;
            cb_brake_ = copy.cb_brake_;
            cb_0Throttle_ = copy.cb_0Throttle_;
            ps_laneChange_ = copy.ps_laneChange_;
            ps_brake_ = copy.ps_brake_;
            dynamicBraking_ = copy.dynamicBraking_;
            userBraking_ = copy.userBraking_;
            

            useScorpius_ = copy.useScorpius_;
            coast_ = copy.coast_;
            coastPCT_ = copy.coastPCT_;

            // A new list is built so that adding or removing lanes on either config does not
            // change the other; a null source list makes the List constructor throw.
            pitLanes_ = new List<SSDPitLaneConfig>(copy.pitLanes_);
        }

        #region Accessor Methods
        public string Name
        {
            get { return name_; }
            set { name_ = value; }

        }

        public string COMPort
        {
            get { return COMPort_; }
            set { COMPort_ = value; }
        }

        public int CBLaneChange
        {
            get { return cb_laneChange_; }
            set { cb_laneChange_ = value; }
        }

        public int CBBrake
        {
            get { return cb_brake_; }
            set { cb_brake_ = value; }
        }

        public int CB0Throttle
        {
            get { return cb_0Throttle_; }
            set { cb_0Throttle_ = value; }
        }

        public int PSLaneChange
        {
            get { return ps_laneChange_; }
            set { ps_laneChange_ = value; }
        }

        public int PSBrake
        {
            get { return ps_brake_; }
            set { ps_brake_ = value; }
        }

        /// <summary>
        /// The getter hands out the live list, so callers can edit the lanes in place.
        /// </summary>
        public List<SSDPitLaneConfig> PitLanes
        {
            get { return pitLanes_; }
            set { pitLanes_ = value; }
        }

        public int DynamicBraking
        {
            get { return dynamicBraking_; }
            set { dynamicBraking_ = value; }
        }

        public int UserBraking
        {
            get { return userBraking_; }
            set { userBraking_ = value; }
        }

        public bool UseScorpius
        {
            get { return useScorpius_; }
            set { useScorpius_ = value; }
        }

         public bool Coast
        {
            get{return coast_;}
            set{coast_ = value;}
        }

         public int CoastPCT
        {
            get{return coastPCT_;}
            set{coastPCT_ = value;}
        }

        #endregion


        /// <summary>
        /// Unique name
        /// </summary>
        private string name_;

        /// <summary>
        /// COM Port to write to
        /// </summary>
        private string COMPort_;

        private int cb_laneChange_;

        private int cb_brake_;

        private int cb_0Throttle_;

        private int ps_laneChange_;

        private int ps_brake_;

        /// <summary>
        /// Dynamic braking
        /// </summary>
        private int dynamicBraking_;

        /// <summary>
        /// User Braking
        /// </summary>
        private int userBraking_;

        /// <summary>
        /// Use the legacy device or Scorpius
        /// </summary>
        private bool useScorpius_;

        /// <summary>
        /// Use coast logic when 0
        /// </summary>
        private bool coast_;

        /// <summary>
        /// if we coast, what PCT cutoff
        /// </summary>
        private int coastPCT_;

        

        /// <summary>
        /// Configs for pit lanes
        /// </summary>
        private List<SSDPitLaneConfig> pitLanes_;

        /// <summary>
        /// Only backslash and double quote are escaped, and backslashes must go first, or the
        /// backslash added before each quote would be doubled again; a"b becomes a\"b. Null is
        /// returned unchanged, and string concatenation then writes it as an empty value.
        /// </summary>
        private static string EscapeJSON(string s)
        {
            return s == null ? s : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// interfaceType is not stored in the config and is written as a bare number. The booleans
        /// are written as 1 or 0 because FromJSON treats any nonzero number as true.
        /// </summary>
        public string ToJSON(int interfaceType)
        {
            string ret = "{\"Name\":\"" + EscapeJSON(name_)+ "\"" + ", \"Interface\":" + interfaceType.ToString();
            ret += ", \"COMPort\":\"" + EscapeJSON(COMPort_) + "\"";
            ret += ", \"CBlc\":" + cb_laneChange_.ToString();
            ret += ", \"CBbrake\":" + cb_brake_.ToString();
            ret += ", \"CBthrottle\":" + cb_0Throttle_.ToString();
            ret += ", \"PSlc\":" + ps_laneChange_.ToString();
            ret += ", \"PSbrake\":" + ps_brake_.ToString();
            ret += ", \"DynamicBraking\":" + dynamicBraking_.ToString();
            ret += ", \"UserBraking\":" + userBraking_.ToString();
            ret += ", \"UseScorpius\":" + (useScorpius_ ? 1 : 0).ToString();
            ret += ", \"Coast\": " + (coast_ ? 1 : 0).ToString();
            ret += ", \"CoastPCT\": " + coastPCT_.ToString();

            // Each lane serializes itself, and a comma goes before every entry except the first,
            // so two lanes give [a, b].
            ret += ", \"PitLanes\":[";

            for (int i = 0; i < pitLanes_.Count; i++)
            {
                if (i != 0)
                {
                    ret += ", ";
                }

                ret += pitLanes_[i].ToJSON();
            }

            ret += "]";

            ret += "}";
            
            return ret;
        }

        /// <summary>
        /// The required keys are cast directly. A missing numeric key unboxes null and throws, and
        /// a value that is not a double throws InvalidCastException. A missing Name or COMPort
        /// simply becomes null. Numbers are truncated toward zero, so 2.9 becomes 2.
        /// </summary>
        public static SSDConfig FromJSON(System.Collections.Hashtable table)
        {
            string name = (string)table["Name"];
            string COMPort = (string)table["COMPort"];
            int cb_lc = (int)((double)table["CBlc"]);
            int cb_brake = (int)((double)table["CBbrake"]);
            int cb_throttle = (int)((double)table["CBthrottle"]);
            int ps_lc = (int)((double)table["PSlc"]);
            int ps_brake = (int)((double)table["PSbrake"]);

            int dynamicBraking = 4;
            int userBraking = 1;
            bool useScorpius = false;

            // Both values share one try. If DynamicBraking parses but UserBraking fails, the
            // parsed dynamic braking is kept and user braking stays 1. If DynamicBraking fails,
            // neither is read.
            try
            {
                dynamicBraking = (int)((double)table["DynamicBraking"]);
                userBraking = (int)((double)table["UserBraking"]);

            }
            catch { }

            try
            {
                int result = (int)(double)table["UseScorpius"];
                useScorpius = (result != 0);
            }
            catch { }

            bool coast = true;
            int coastPCT = 25;

            // Coast and CoastPCT share one try in the same way. Coast present with CoastPCT
            // missing keeps the parsed coast flag and leaves the cutoff at 25.
            try
            {
                int result = (int)(double)table["Coast"];
                coast = (result != 0);
                coastPCT = (int)(double)table["CoastPCT"];
            }
            catch { }

            List<SSDPitLaneConfig> pitlanes = new List<SSDPitLaneConfig>();

            // A missing PitLanes key gives null here and an empty lane list. A value of another
            // type makes the cast throw.
            List<object> pits = (List<object>)table["PitLanes"];


            if (pits != null)
            {
                foreach (object obj in pits)
                {
                    System.Collections.Hashtable config = obj as System.Collections.Hashtable;

                    // Entries that are not objects are skipped silently rather than failing the
                    // whole load.
                    if (config != null)
                    {
                        pitlanes.Add(SSDPitLaneConfig.FromJSON(config));
                    }
                }
            }

           // The full constructor receives the freshly built pitlanes list, so the returned config
           // is the only holder of that list.
           SSDConfig ret = new SSDConfig(name,COMPort,cb_lc,cb_brake,cb_throttle,ps_lc,ps_brake,
                dynamicBraking,userBraking,pitlanes,useScorpius,coast,coastPCT);

            return ret;

        }
       

    }
}

/*
 * Carries out race control commands sent over the web. The request supplies a bit mask of actions
 * and a password, which is compared with the WebServerPassword setting. On a match, each set bit
 * that is allowed in the race's current state triggers the matching Race method. The reply reports
 * the sum of the bits carried out, or -1 when the password does not match.
 */
using System;
using System.Text;
using System.Net;

namespace RaceCoordinator
{
    public class WEBRaceDirector : WEBBaseQueryHandler
    {
        private Settings settings_;

        /// <summary>
        /// The command codes are distinct powers of two so several can be combined in one request
        /// mask.
        /// </summary>
        public const int PAUSE_ = 1;
        public const int RESUME_ = 2;
        public const int NEXT_HEAT_ = 4;
        public const int RESTART_HEAT_ = 8;
        public const int SKIP_HEAT_ = 16;
        public const int SKIP_RACE_ = 32;
        public const int CALLBUTTON_ = 64;

        public WEBRaceDirector(Settings settings)
        {
            settings_ = settings;
        }

        public override bool Handle(Race race, StringBuilder sb, HttpListenerRequest request)
        {
            if (race != null)
            {
                string password = settings_.GetString("WebServerPassword");

                // Only the first element of each parameter array is used.
                String[] actions = GetParamter(request, "c[]", WEBServer.QUERY_RACE_DIRECTOR, 0);
                String[] passwords = GetParamter(request, "p[]", WEBServer.QUERY_RACE_DIRECTOR, 0);

                int action = Convert.ToInt32(actions[0]);
                string passwordVal = passwords[0];

                int result = 0;
                if (passwordVal.Equals(password))
                {
                    // Bits are handled from lowest to highest, so for example a pause is processed
                    // before a resume in the same request. Each masked value is either 0 or one
                    // power of two, and only the seven defined codes match a case.
                    for(int i = 0; i < 32; i++)
                    {
                        int actionBit = action & (1 << i);
                        switch (actionBit)
                        {
                            case PAUSE_:
                                if (race.CanManualPause == false)
                                    continue;

                                Logger.GetInstance().LogMsg(5, "WEBRaceDirector", "Pause from query command");
                                result += actionBit;
                                race.Pause(0, true);
                                break;
                            case RESUME_:
                                if (race.CanManualStart == false)
                                    continue;

                                result += actionBit;
                                race.ShowStartWindow();
                                break;
                            case NEXT_HEAT_:
                                // Advancing needs a finished heat in a race that is not over.
                                if (race.IsHeatOver == false || race.IsRaceOver == true)
                                    continue;

                                result += actionBit;
                                race.NextHeat();
                                break;
                            case RESTART_HEAT_:
                                if (race.CanManualRestart == false)
                                    continue;

                                result += actionBit;
                                race.RestartHeat(true, false);
                                break;
                            case SKIP_HEAT_:
                                // Skipping a heat or the race is allowed only while paused or
                                // before the start.
                                if (race.IsPaused == false && race.NotStarted == false)
                                    continue;

                                result += actionBit;
                                race.SkipHeat();
                                break;
                            case SKIP_RACE_:
                                if (race.IsPaused == false && race.NotStarted == false)
                                    continue;

                                result += actionBit;
                                race.SkipRace();
                                break;
                            // The call button runs with no state check whenever its bit is set.
                            case CALLBUTTON_:
                                result += CALLBUTTON_;
                                race.CallbuttonCB(-1, false, race.Config.YellowFlagDelay);
                                break;
                            default:
                                break;
                        }
                    }
                }
                else
                {
                    result = -1;
                }

                sb.Append("{");
                sb.Append(WEBBaseQueryHandler.GetJSONKeyValuePair("q", WEBServer.QUERY_RACE_DIRECTOR));
                WEBBaseQueryHandler.WriteField(sb, true, null, "r", result, false);

                sb.Append("}");

                return true;
            }

            return false;
        }
    }
}

/*
 * Tests the race-day network output: TCPServer's line-per-message JSON, the track, driver and
 * heat-state messages NETDataBuilder builds, and how WEBServer checks paths, reads query bits and
 * answers API calls. Objects are built by Build, which skips the constructor and sets the named
 * private fields. FreePort gives each listener its own loopback port. The web server runs its
 * requests on the dispatcher, so Get keeps pumping that dispatcher until the answer arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    // The race-day servers and the lap messages. Settings (and the TCP server) are built without their
    // constructors and given the fields those set; the web server runs its requests on the (stand-in) dispatcher.
    public class WebTests
    {
        /// <summary>
        /// Flags for the private instance fields and methods that Build and the reflection calls
        /// reach.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Binding port 0 lets the system choose a free port; the port is read back and the probe
        /// stopped, so the test can bind it.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Arguments must come in field-name/value pairs; the fields are set in order on an object
        /// whose constructor never ran.
        /// </summary>
        private static object Build(Type type, params object[] fieldsAndValues)
        {
            object built = RuntimeHelpers.GetUninitializedObject(type);
            // No constructor ran, so finalization is suppressed; this stops any finalizer from
            // running over fields that were never set.
            GC.SuppressFinalize(built);
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
            {
                type.GetField((string)fieldsAndValues[i], Private).SetValue(built, fieldsAndValues[i + 1]);
            }
            return built;
        }

        /// <summary>
        /// A participant made from a driver with only a name, with null as the second argument and
        /// the given seed.
        /// </summary>
        private static RaceParticpant Driver(string name, int seed)
        {
            return new RaceParticpant(new DriverModel(name), null, seed);
        }

        [Fact]
        public void TcpServerPushesHeatStateAndLapsToItsClients()
        {
            int port = FreePort();
            Hashtable config = new Hashtable { { "TCPServerEnabled", true }, { "TCPServerAddress", "127.0.0.1" }, { "TCPServerPort", port } };
            Settings settings = (Settings)Build(typeof(Settings), "config_", config);
            List<Socket> clients = new List<Socket>();
            TCPServer server = (TCPServer)Build(typeof(TCPServer), "settings_", settings, "log_", Logger.GetInstance(), "clients_", clients);
            Assert.True(server.Open());

            // The listener is listening once Open returns.
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                client.ReceiveTimeout = 5000;
                // The server adds accepted sockets to the list passed in as clients_, so the test
                // waits up to 50 × 100 ms = 5 s for the connect to show up there.
                for (int i = 0; i < 50 && clients.Count == 0; ++i)
                {
                    Thread.Sleep(100);
                }
                // Two lanes, so index 1 of the heat message's "d" array is Bob.
                DriverHeatModel[] lanes = { new DriverHeatModel(Driver("Ann", 1), 0), new DriverHeatModel(Driver("Bob", 2), 0) };
                server.SendHeatChanged(2, 3, new HeatModel(0, 0, lanes));
                // 12.34567 arrives as 12.346 and the lap's 4.5678 as 4.568: times go out rounded
                // to three places.
                server.SendHeatStateChanged(Race.RaceState.Racing, 12.34567, 3);
                server.SendLap(1, 4.5678);

                // The server sends one JSON object per line, in the order the three sends were
                // made.
                StreamReader reader = new StreamReader(client.GetStream());
                JObject heat = JObject.Parse(reader.ReadLine());
                JObject state = JObject.Parse(reader.ReadLine());
                JObject lap = JObject.Parse(reader.ReadLine());
                Assert.Equal(2, (int)heat["hn"]);
                Assert.Equal(3, (int)heat["cnt"]);
                Assert.Equal("Bob", (string)heat["d"][1]["n"]);
                Assert.Equal((int)Race.RaceState.Racing, (int)state["s"]);
                Assert.Equal(12.346, (double)state["t"]);
                Assert.Equal(1, (int)lap["ln"]);
                Assert.Equal(4.568, (double)lap["lt"]);

                server.Close();
                // A read that returns 0 means the server closed the connection on Close.
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
            }
        }

        // A port already in use makes Open fail, and a client whose first send fails is dropped without the rest of the
        // connect messages (sent to its old index) throwing on the accept thread
        [Fact]
        public void TcpServerReportsAPortInUseAndDropsAClientWhoseFirstSendFails()
        {
            // This listener holds the port, so the server's Open must fail on it.
            TcpListener busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            int port = ((IPEndPoint)busy.LocalEndpoint).Port;
            Hashtable config = new Hashtable { { "TCPServerEnabled", true }, { "TCPServerAddress", "127.0.0.1" }, { "TCPServerPort", port } };
            // An already closed socket at index 0, so the first send to that client fails.
            Socket closed = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            closed.Close();
            List<Socket> clients = new List<Socket> { closed };
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            TCPServer server = (TCPServer)Build(typeof(TCPServer), "settings_", (Settings)Build(typeof(Settings), "config_", config), "log_", Logger.GetInstance(),
                                                "clients_", clients, "race_", RaceTests.NewRace(protocol));
            try
            {
                Assert.False(server.Open());
            }
            finally
            {
                // Stopped in finally so the port is released even if the assert fails.
                busy.Stop();
            }

            // Had SendConnectionData thrown, Invoke would rethrow and fail the test; the empty
            // list shows the failed client was dropped.
            typeof(TCPServer).GetMethod("SendConnectionData", Private).Invoke(server, new object[] { 0 });
            Assert.Empty(clients);
        }

        [Fact]
        public void ConnectMessagesCarryTrackAndDriversAndCountdownWhileStarting()
        {
            Hashtable lane = new Hashtable { { "color", "Blue" }, { "font_color", "White" }, { "font_alert_color", "Red" }, { "length", 11.0 } };
            TrackModel track = new TrackModel(new Hashtable { { "name", "Oval" }, { "scale", 32.0 }, { "lanes", new List<Hashtable> { lane } },
                                                              { "traps", new List<Hashtable>() }, { "interfaces", new ArrayList() } });

            JObject trackMsg = JObject.Parse(NETDataBuilder.GetTrackMessage(track));
            JObject drivers = JObject.Parse(NETDataBuilder.GetDrivers(new List<RaceParticpant> { Driver("Ann", 1), Driver("Bob", 2) }));
            JObject starting = JObject.Parse(NETDataBuilder.GetHeatStateChangedMessage(Race.RaceState.Starting, 12.5, 3));
            Assert.Equal("Oval", (string)trackMsg["n"]);
            Assert.Equal("Blue", (string)trackMsg["l"][0]["c"]);
            Assert.Equal(11.0, (double)trackMsg["l"][0]["l"]);
            Assert.Equal(2, (int)drivers["d"][1]["s"]);
            // While starting, "t" carries the countdown (3), not the time 12.5, which a Racing
            // state sends instead.
            Assert.Equal(3, (int)starting["t"]);
        }

        [Fact]
        public void WebServerServesOnlyFilesInsideItsStaticBase()
        {
            // WEBServer is looked up by name in the program's assembly, and only its base folder
            // is set.
            Type type = typeof(WEBBaseQueryHandler).Assembly.GetType("RaceCoordinator.WEBServer");
            string baseDir = Path.Combine(Path.GetTempPath(), "rclive");
            object server = Build(type, "baseDir_", baseDir);
            MethodInfo inside = type.GetMethod("IsInsideBaseDir", Private);

            Assert.True((bool)inside.Invoke(server, new object[] { Path.Combine(baseDir, "board", "index.html") }));
            Assert.False((bool)inside.Invoke(server, new object[] { Path.Combine(baseDir, "..", "secret.txt") }));
            // A sibling folder whose name merely starts with the base path ("rclivex") is rejected
            // too, so the check is more than a string prefix test.
            Assert.False((bool)inside.Invoke(server, new object[] { Path.Combine(baseDir + "x", "index.html") }));
        }

        [Fact]
        public void QueryParametersArePickedByTheirQueryBit()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task<HttpListenerContext> context = listener.GetContextAsync();
            using (HttpClient http = new HttpClient())
            {
                // q=304 is 0x100 + 0x20 + 0x10. Each parameter holds bit:value entries, separated
                // by commas, and did[] gives bit 0x20 the values 1 and 2.
                Task<HttpResponseMessage> response = http.GetAsync(prefix + "api?q=304&c[]=256:5&p[]=256:pw&did[]=32:1:2,16:9");
                // Result blocks until the client's request reaches the listener.
                HttpListenerRequest request = context.Result.Request;

                Assert.Equal(new[] { "5" }, WEBBaseQueryHandler.GetParamter(request, "c[]", 0x100, 0));
                // Index -1 returns every value for the bit, and index 1 only the second one.
                Assert.Equal(new[] { "1", "2" }, WEBBaseQueryHandler.GetParamter(request, "did[]", 0x20, -1));
                Assert.Equal(new[] { "2" }, WEBBaseQueryHandler.GetParamter(request, "did[]", 0x20, 1));
                // p[] holds no entry for bit 0x20, so the lookup returns null.
                Assert.Null(WEBBaseQueryHandler.GetParamter(request, "p[]", 0x20, 0));
                // Closing the response lets the client's GetAsync finish.
                context.Result.Response.Close();
                response.Wait();
            }
            listener.Stop();
        }

        // Sends a request and runs the dispatcher, as the UI thread does, until the answer is back
        private static HttpResponseMessage Get(HttpClient http, string url, Dispatcher dispatcher)
        {
            // The server answers on this same thread's dispatcher, so a plain blocking wait would
            // never end; the loop waits in 10 ms slices and runs queued work in between.
            Task<HttpResponseMessage> response = http.GetAsync(url);
            while (!response.Wait(10))
            {
                dispatcher.RunQueued();
            }
            return response.Result;
        }

        [Fact]
        public void WebServerAnswersApiQueriesFromTheRunningRaceAndABadQueryWith501()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            Hashtable config = new Hashtable { { "WebServerEnabled", true }, { "WebServerStaticBase", Path.GetTempPath() }, { "WebServerListener", prefix } };
            Type type = typeof(WEBBaseQueryHandler).Assembly.GetType("RaceCoordinator.WEBServer");
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            race.Start(true);
            // One lap on lane 0 at 4.0, so the answer shows 1 lap for lane 0 and 0 for lane 1.
            protocol.Lap(0, 4.0);
            using (IDisposable server = (IDisposable)Activator.CreateInstance(type, dispatcher, Build(typeof(Settings), "config_", config)))
            using (HttpClient http = new HttpClient())
            {
                type.GetMethod("SetCurrentRace").Invoke(server, new object[] { race });
                JObject answer = JObject.Parse(Get(http, prefix + "api?q=16", dispatcher).Content.ReadAsStringAsync().Result);
                Assert.Equal(race.GetDriverByLane(0).Driver.Driver.Name, (string)answer["r"][0]["d"][0]["n"]);
                Assert.Equal(1.0, (double)answer["r"][0]["d"][0]["l"]);
                Assert.Equal(0.0, (double)answer["r"][0]["d"][1]["l"]);
                // A q that is not a number is answered with 501.
                Assert.Equal(HttpStatusCode.NotImplemented, Get(http, prefix + "api?q=x", dispatcher).StatusCode);
            }
        }

        // q=192 asks for bit 0x40, which has no handler, and the race config (0x80): the answer holds the config alone
        [Fact]
        public void WebServerSkipsAQueryBitWithoutAHandlerInTheResultArray()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            Hashtable config = new Hashtable { { "WebServerEnabled", true }, { "WebServerStaticBase", Path.GetTempPath() }, { "WebServerListener", prefix } };
            Type type = typeof(WEBBaseQueryHandler).Assembly.GetType("RaceCoordinator.WEBServer");
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Race race = RaceTests.NewRace(new RaceTests.LapProtocol());
            using (IDisposable server = (IDisposable)Activator.CreateInstance(type, dispatcher, Build(typeof(Settings), "config_", config)))
            using (HttpClient http = new HttpClient())
            {
                type.GetMethod("SetCurrentRace").Invoke(server, new object[] { race });
                string body = Get(http, prefix + "api?q=192", dispatcher).Content.ReadAsStringAsync().Result;
                // The array opens straight on an object, so the 0x40 bit leaves no empty entry
                // before the config.
                Assert.StartsWith("{\"r\":[{", body);
                Assert.Equal(128, (int)Assert.Single(JObject.Parse(body)["r"])["q"]);
            }
        }

        // Lap times on a comma-decimal locale still go out as JSON numbers
        [Fact]
        public void WebJsonNumbersUseAPointOnACommaDecimalLocale()
        {
            // The current culture is saved and restored in finally, so de-DE's comma decimal does
            // not reach other tests.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("\"lt\":4.568", WEBBaseQueryHandler.GetJSONKeyValuePair("lt", Math.Round(4.5678, 3)));
                // A list of doubles goes out as a JSON array, also with points.
                Assert.Equal("\"sts\":[1.5,2.25]", WEBBaseQueryHandler.GetJSONKeyValuePair("sts", new List<double> { 1.5, 2.25 }));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}

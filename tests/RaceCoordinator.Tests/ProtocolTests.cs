using System.Collections;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    /// <summary>
    /// The track interfaces' settings as they are stored with the track. The protocols themselves
    /// take a WPF Dispatcher in every constructor, so they cannot be loaded by this test host.
    /// </summary>
    public class ProtocolTests
    {
        [Fact]
        public void CarreraSettingsAreStoredAndReadBack()
        {
            CarreraConfig config = new CarreraConfig("cu", "COM7", 1, "COM8");

            Hashtable table = (Hashtable)HCJSON.parseJSONString(config.ToJSON(TrackModel.CarreraInterface));
            CarreraConfig read = CarreraConfig.FromJSON(table);

            Assert.Equal(TrackModel.CarreraInterface, (int)(double)table["Interface"]);
            Assert.Equal("cu", read.Name);
            Assert.Equal("COM7", read.COMPort);
            Assert.Equal(1, read.CarduinoEnabled);
            Assert.Equal("COM8", read.CarduinoPort);
        }

        [Fact]
        public void CarreraSettingsWithoutCarduinoLeaveItOff()
        {
            Hashtable table = (Hashtable)HCJSON.parseJSONString("{\"Name\":\"cu\", \"Interface\":0, \"COMPort\":\"COM3\"}");
            CarreraConfig read = CarreraConfig.FromJSON(table);

            Assert.Equal("COM3", read.COMPort);
            Assert.Equal(0, read.CarduinoEnabled);
            Assert.Equal("", read.CarduinoPort);
        }
    }
}

/*
 * Checks that LogReader turns a timestamped text log into per-car lists of packets, controller
 * readings, laps, missed laps and dynamic sends, with the gaps between entries in milliseconds.
 * Each test writes lines to a temporary file through Read and parses it. It then compares the
 * getters' lists with times that T builds as offsets into the minute D names.
 */
using System;
using System.IO;
using System.Linq;
using srms_logreader;
using Xunit;

public class LogReaderTests
{
    private const string D = "01/02/2020 10:00:";
    /// <summary>
    /// The first car's counted packet lines fall at 0, 1001, 1500 and 2000 ms, and the two car 2
    /// send lines are 15 ms apart; the latency assertions turn these times into gaps.
    /// </summary>
    private static readonly string[] Log =
    {
        D + "00.000 [25] -- DEBUG1:    ***Packet data: 53 54 05 01 A5",
        D + "00.000 [7] -- Received throttle data 0 (lane 1) throttle/brake = 200, 10",
        D + "00.100 car 2] Sending dynamic throttle data: [3, 4]",
        D + "00.115 car 2] Sending dynamic throttle data: [3, 4]",
        D + "00.500 [25] -- DEBUG1: ***Packet data: 53 54 05 01 07", // not the packet marker: skipped
        D + "01.001 [25] -- DEBUG1:    ***Packet data: 53 54 05 01 05",
        D + "01.200 [9] -- Lane 0(Red) LapTime Accepted: It's a lap!!!",
        D + "01.500 [25] -- DEBUG1:    ***Packet data: 53 54 05 01 6F",
        D + "02.000 [25] -- DEBUG1:    ***Packet data: 53 54 05 01 85",
        D + "02.000 [25] -- DEBUG1:    ***Packet data: 53 54 05 03 02",
        D + "03.000 SRMS Proto -- WARN: MISSED LAP detected by lb ids 1",
    };

    private static DateTime T(int ms) { return new DateTime(2020, 1, 2, 10, 0, 0).AddMilliseconds(ms); }

    private static LogReader Read(params string[] lines)
    {
        // A new file name on each call keeps runs apart, and the file is deleted before Read
        // returns, so the reader must already hold everything it parsed.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        File.WriteAllLines(file, lines);
        LogReader reader = new LogReader();
        reader.Parse(file);
        File.Delete(file);
        return reader;
    }

    [Fact]
    public void CarPacketsGiveTimesGapsAndLaneChangesPerCar()
    {
        LogReader r = Read(Log);
        Assert.Equal(new[] { 4, 0, 1 }, r.GetCarData().Select(c => c.Count));
        // These are the gaps between the first car's packet times: 0 for the first packet, then
        // 1001 - 0, 1500 - 1001 = 499 and 2000 - 1500 = 500.
        Assert.Equal(new[] { 0, 1001, 499, 500 }, r.GetTransmissionLatencyData()[0].Select(p => p.Value));
        Assert.Equal(new[] { T(0), T(2000) }, r.GetLbData()[0].Select(p => p.Key));
        Assert.Equal(new byte[] { 5, 5 }, r.GetLbData()[0].Select(p => p.Value));
        Assert.Equal(2, r.GetLbData()[2].Single().Value);
    }

    [Fact]
    public void ControllerIndexZeroIsCarOne()
    {
        var data = Read(Log).GetControllerData().Single().Single();
        Assert.Equal(T(0), data.Key);
        Assert.Equal(new[] { 200, 10 }, new int[] { data.Value.Throttle, data.Value.Brake });
    }

    [Fact]
    public void LapsAndMissedLapsGoToTheirCars()
    {
        LogReader r = Read(Log);
        Assert.Equal(T(1200), r.GetLapData().Single().Single());
        Assert.Equal(new[] { 0, 1 }, r.GetMissedLapData().Select(l => l.Count));
    }

    [Fact]
    public void DynamicSendsUseTheIdAsRead()
    {
        LogReader r = Read(Log);
        Assert.Equal(new[] { 0, 2 }, r.GetDynamicData().Select(l => l.Count));
        // The two sends at 100 and 115 ms give 0 for the first, then 15.
        Assert.Equal(new[] { 0, 15 }, r.GetDynamicSentLatencyData()[1].Select(p => p.Value));
    }

    [Fact]
    public void TimesAreReadWhateverTheMachinesCulture()
    {
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        // ar-SA defaults to a non-Gregorian calendar, so a parse that followed the current culture
        // would not give T(1200).
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ar-SA");
        try
        {
            Assert.Equal(T(1200), Read(Log).GetLapData().Single().Single());
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void MissingFileLeavesReaderEmpty()
    {
        LogReader r = new LogReader();
        // Parsing a path that does not exist must neither throw nor fill any list.
        r.Parse(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt"));
        Assert.Empty(r.GetCarData());
    }

    [Fact]
    public void UnreadableLineIsSkippedAndTheLinesAroundItAreRead()
    {
        // The middle line has its date in another layout; the packet line before it and the
        // throttle line after it must each still be read once.
        LogReader r = Read(Log[0], "2020-01-02 10:00:00 Received throttle data", Log[1]);
        Assert.Single(r.GetCarData().Single());
        Assert.Single(r.GetControllerData().Single());
    }
}

/*
 * Checks ElementUtils' time and number formats, and what IAudioCallout.CreateList falls back to
 * when a folder holds no sound files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RaceCoordinator;
using Xunit;

public class RaceDayTests
{
    [Fact]
    public void FormatTimeShowsHoursMinutesOrSecondsAndNoTime()
    {
        // 3725.4 s is 1 h 2 min 5.4 s and shows without a fraction once minutes appear; a time
        // under a minute keeps two decimals, and a negative time shows as --.
        Assert.Equal("1:02:05", ElementUtils.FormatTime(3725.4));
        Assert.Equal("2:05", ElementUtils.FormatTime(125.5));
        Assert.Equal("45.68", ElementUtils.FormatTime(45.678));
        Assert.Equal("--", ElementUtils.FormatTime(-1.0));
    }

    [Fact]
    public void FormatDecimalRoundsAndSignsOnlyWhenAsked()
    {
        Assert.Equal("1.235", ElementUtils.FormatDecimal(1.23456, ElementUtils.LAP_TIME_FORMAT, false));
        // With the sign flag set, 0.5 gets a leading + and -3 keeps its -.
        Assert.Equal("+0.50", ElementUtils.FormatDecimal(0.5, ElementUtils.RACE_SCORE_FORMAT, true));
        Assert.Equal("-3", ElementUtils.FormatDecimal(-3.0, ElementUtils.POSITION_FORMAT, true));
    }

    [Fact]
    public void CreateListWithoutWaveFilesTakesTheJsonListOrSilence()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);

        // A JSON list of words gives one playable callout for each entry.
        List<IAudioCallout> spoken = IAudioCallout.CreateList(dir, "[\"Go\",\"one\"]", false, -1);
        Assert.Equal(2, spoken.Count);
        Assert.True(spoken[0].CanPlay() && spoken[1].CanPlay());

        // No start_<n>.wav there: one silent callout per countdown second and the go.
        List<IAudioCallout> countdown = IAudioCallout.CreateList(dir, "start_", false, 3);
        Assert.Equal(4, countdown.Count);
        Assert.False(countdown.Exists(c => c.CanPlay()));
    }
}

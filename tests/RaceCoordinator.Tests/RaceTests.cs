using System.Collections.Generic;
using System.Threading;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    // The running race's own pieces that need no window (Race itself is built with the race day window)
    public class RaceTests
    {
        [Fact]
        public void RaceTimerCountsOnlyWhileRunning()
        {
            RaceTimer timer = new RaceTimer();
            timer.Start();
            Thread.Sleep(50);
            timer.Pause();
            Thread.Sleep(400);
            double time = timer.Time;
            Assert.Equal(0.0, time);
            timer.Start();
            Thread.Sleep(20);
            time = timer.Time;
            Assert.InRange(time, 0.06, 0.4);
        }

        [Fact]
        public void TireWearRecoversAfterRecoveryTimeInPits()
        {
            TireWearConfig config = new TireWearConfig();
            config.RecoveryTime = 5.0;
            TireWearManager manager = new TireWearManager(config, new List<ICommunicationProtocol>(), 4);
            RaceParticpant driver = new RaceParticpant(new DriverModel("Test"), null, 1);
            driver.TireWearPct = 40.0;
            driver.TireWearRecoveryTime = -1.0;

            manager.InPits(driver, 0, true, 0.0);
            manager.InPits(driver, 0, true, 3.0);
            Assert.Equal(40.0, driver.TireWearPct);
            manager.InPits(driver, 0, true, 3.0);
            Assert.Equal(100.0, driver.TireWearPct);
            manager.InPits(driver, 0, false, 1.0);
            Assert.Equal(-1.0, driver.TireWearRecoveryTime);
        }
    }
}

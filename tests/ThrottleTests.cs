/*
 * Checks the throttling settings held in throttle.json in the app data folder: the defaults, the
 * work-hour and off-hours limits, and how an unreadable or empty file is handled. The base fixture
 * empties that folder before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PelveTra.Tests
{
    public class ThrottleTests : StandInTest
    {
        private static readonly HashSet<DayOfWeek> AllDays = new HashSet<DayOfWeek>((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)));

        [Fact]
        public void WorkHoursThrottleAndOffHoursFollowTheirSwitch()
        {
            ThrottlingConfig.ResetThrottleConfig();
            // After a reset, 16 backups may run in parallel.
            Assert.Equal(16u, ThrottlingConfig.GetParallelBackupNum());

            ThrottlingConfig.SaveWorkHourAndDays(0, 24, AllDays);
            Assert.True(ThrottlingConfig.ShouldThrottleNow());
            Assert.Equal(20u, ThrottlingConfig.GetCurrentSpeedLimit());

            // With no work days, work hours never apply, so there is no throttling and the limit
            // is the unlimited value.
            ThrottlingConfig.SaveWorkHourAndDays(0, 24, new HashSet<DayOfWeek>());
            Assert.False(ThrottlingConfig.ShouldThrottleNow());
            Assert.Equal(ThrottlingConfig.UNLIMITSPEED_Mbps, ThrottlingConfig.GetCurrentSpeedLimit());

            // With no work day set, the limit now in force is 5, the last value passed here, and
            // throttling is on.
            ThrottlingConfig.SaveThrottlingSwitchAndSpeed(true, true, 20, 5);
            Assert.True(ThrottlingConfig.ShouldThrottleNow());
            Assert.Equal(5u, ThrottlingConfig.GetCurrentSpeedLimit());
        }

        [Fact]
        public void UnreadableFileThrottlesWithoutLimitUntilReset()
        {
            File.WriteAllText(Path.Combine(AppConfigManagement.AppDataFolder, "throttle.json"), "not json");

            // A file that is not JSON still reports throttling as on, but with no limit and the
            // default of 16 parallel backups.
            Assert.True(ThrottlingConfig.ShouldThrottleNow());
            Assert.Equal(ThrottlingConfig.UNLIMITSPEED_Mbps, ThrottlingConfig.GetCurrentSpeedLimit());
            Assert.Equal(16u, ThrottlingConfig.GetParallelBackupNum());

            // Saving over the unreadable file starts from the defaults, so the work-hour limit is
            // 20 again.
            ThrottlingConfig.SaveParallelBackupNum(4);
            Assert.Equal(4u, ThrottlingConfig.GetParallelBackupNum());
            Assert.Equal(20u, ThrottlingConfig.GetWorkHourSpeedLimit());
        }

        [Fact]
        public void EmptyFileIsReplacedByTheDefaultsOnSave()
        {
            File.WriteAllText(Path.Combine(AppConfigManagement.AppDataFolder, "throttle.json"), "");

            ThrottlingConfig.SaveParallelBackupNum(4);

            Assert.Equal(4u, ThrottlingConfig.GetParallelBackupNum());
            Assert.Equal(20u, ThrottlingConfig.GetWorkHourSpeedLimit());
        }
    }
}

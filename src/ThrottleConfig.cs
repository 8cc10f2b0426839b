/*
 * Stores backup throttling settings in throttle.json under the common application data folder and
 * decides whether, and how hard, to throttle at the current local time. Each getter and decision
 * method reads and deserializes the file anew, and falls back to a fixed default when anything
 * fails, so edits on disk take effect on the next call. The save methods read the whole file,
 * change their own fields and write it all back; ResetThrottleConfig supplies defaults when the
 * file cannot be read. Work hours are whole clock hours on the chosen weekdays, and outside them a
 * separate switch and speed apply.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace PelveTra
{
    /// <summary>
    /// Serialized by Json.NET under these field names. The int fields are flags holding 1 or 0, and
    /// speeds are in Mbps, with UNLIMITSPEED_Mbps meaning no limit. The hours are compared with
    /// DateTime.Hour.
    /// </summary>
    public class ThrottleJsonStruct
    {
        public uint parallelBackups;
        public int enableThrottling;
        public int enableThrottlingInNonWorkHour;
        public uint workHourSpeedlimit;
        public uint nonWorkHourSpeedlimit;
        public uint workHourStartAt;
        public uint workHourEndAt;
        public HashSet<DayOfWeek> workDays;
    }
    public class ThrottlingConfig
    {
        private static string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        private static string throttleConfigFilePath = Path.Combine(appDataPath, "PelveTra", "throttle.json");

        /// <summary>
        /// Sentinel speed that ShouldThrottleNow reads as no limit, and that GetCurrentSpeedLimit
        /// returns when no limit applies.
        /// </summary>
        public const uint UNLIMITSPEED_Mbps = 99999;
        public const uint UNLIMITSPEED_Bps = 1999999999;

        /// <summary>
        /// Creates the PelveTra folder if needed, overwrites the file with the defaults and returns
        /// them. The defaults are 16 parallel backups and throttling on at 20 Mbps from 9 to 17,
        /// Monday to Friday, with no limit outside those hours.
        /// </summary>
        public static ThrottleJsonStruct ResetThrottleConfig()
        {
            if (!File.Exists(throttleConfigFilePath))
            {
                //such path: C:\ProgramData\PelveTra
                string cubePath = Path.Combine(appDataPath, "PelveTra");
                // The folder is only checked when the file is missing, because an existing file
                // implies the folder exists.
                if (!Directory.Exists(cubePath))
                {
                    Directory.CreateDirectory(cubePath);
                }
            }

            ThrottleJsonStruct resetted = new ThrottleJsonStruct();
            resetted.parallelBackups = 16;
            resetted.enableThrottling = 1;
            resetted.enableThrottlingInNonWorkHour = 0;
            resetted.workHourSpeedlimit = 20;       //20Mbps
            resetted.nonWorkHourSpeedlimit = UNLIMITSPEED_Mbps;
            resetted.workHourStartAt = 9;
            resetted.workHourEndAt = 17;
            resetted.workDays = new HashSet<DayOfWeek>() { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
            File.WriteAllText(throttleConfigFilePath, JsonConvert.SerializeObject(resetted, Formatting.Indented));
            return resetted;
        }

        public static uint GetParallelBackupNum()
        {
            try
            {
                uint parallelBackupNum = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)).parallelBackups;
                // The value is unsigned, so this check only replaces zero with the default of 16.
                if (parallelBackupNum <= 0)
                {
                    parallelBackupNum = 16;
                }
                return parallelBackupNum;
            }
            catch (Exception)
            {
                // A missing or malformed file, or one that deserializes to null, also gives 16.
                return 16;
            }
        }

        public static void SaveParallelBackupNum(uint parallelBackupNum)
        {
            // Read-modify-write, so the settings not passed in are kept. An unreadable or empty
            // file is first replaced by the defaults.
            ThrottleJsonStruct throttleConfig;
            try
            {
                // An empty file or a null document deserializes to null without throwing.
                throttleConfig = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)) ?? ResetThrottleConfig();
            }
            catch (Exception)
            {
                throttleConfig = ResetThrottleConfig();
            }

            throttleConfig.parallelBackups = parallelBackupNum;
            File.WriteAllText(throttleConfigFilePath, JsonConvert.SerializeObject(throttleConfig, Formatting.Indented));
        }

        /// <summary>
        /// Overwrites both switches and both speeds together. The other settings are kept from the
        /// file, or reset to defaults if it cannot be read.
        /// </summary>
        public static void SaveThrottlingSwitchAndSpeed(bool shouldThrottling, bool shouldThrottlingInNonWork, uint workHourSpeed, uint nonWorkHourSpeed)
        {
            ThrottleJsonStruct throttleConfig;
            try
            {
                throttleConfig = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)) ?? ResetThrottleConfig();
            }
            catch (Exception)
            {
                throttleConfig = ResetThrottleConfig();
            }

            // The bool switches are stored as 1 or 0.
            if (shouldThrottling)
            {
                throttleConfig.enableThrottling = 1;
            }
            else
            {
                throttleConfig.enableThrottling = 0;
            }
            if (shouldThrottlingInNonWork)
            {
                throttleConfig.enableThrottlingInNonWorkHour = 1;
            }
            else
            {
                throttleConfig.enableThrottlingInNonWorkHour = 0;
            }
            throttleConfig.workHourSpeedlimit = workHourSpeed;
            throttleConfig.nonWorkHourSpeedlimit = nonWorkHourSpeed;
            File.WriteAllText(throttleConfigFilePath, JsonConvert.SerializeObject(throttleConfig, Formatting.Indented));
        }

        public static void SaveWorkHourAndDays(uint workHourStartAt, uint workHourEndAt, HashSet<DayOfWeek> workdays)
        {
            ThrottleJsonStruct throttleConfig;
            try
            {
                throttleConfig = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)) ?? ResetThrottleConfig();
            }
            catch (Exception)
            {
                throttleConfig = ResetThrottleConfig();
            }

            // An empty range, or one that wraps past midnight such as 22 to 6, is replaced by 9 to
            // 17. A stored work period therefore never crosses midnight.
            if (workHourEndAt <= workHourStartAt)
            {
                workHourStartAt = 9;
                workHourEndAt = 17;
            }

            throttleConfig.workHourStartAt = workHourStartAt;
            throttleConfig.workHourEndAt = workHourEndAt;
            // The set is stored as passed and replaces the old days.
            throttleConfig.workDays = workdays;
            File.WriteAllText(throttleConfigFilePath, JsonConvert.SerializeObject(throttleConfig, Formatting.Indented));
        }

        /// <summary>
        /// Returns the stored flag, or 1 when the file cannot be read, so throttling counts as on
        /// by default.
        /// </summary>
        public static int IsThrottleEnabled()
        {
            try
            {
                int enableThrottling = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)).enableThrottling;
                return enableThrottling;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Returns the stored flag, or 0 when the file cannot be read.
        /// </summary>
        public static int IsNonWorkhourThrottleEnabled()
        {
            try
            {
                int enableThrottling = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)).enableThrottlingInNonWorkHour;
                return enableThrottling;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// This getter and the ones below return their field, or on failure the same default that
        /// ResetThrottleConfig writes.
        /// </summary>
        public static uint GetWorkHourSpeedLimit()
        {
            try
            {
                uint speedLimit = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)).workHourSpeedlimit;
                return speedLimit;
            }
            catch (Exception)
            {
                return 20;
            }
        }

        public static uint GetNonWorkHourSpeedLimit()
        {
            try
            {
                uint speedLimit = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)).nonWorkHourSpeedlimit;
                return speedLimit;
            }
            catch (Exception)
            {
                return UNLIMITSPEED_Mbps;
            }
        }

        public static uint GetWorkHourStartAt()
        {
            try
            {
                uint workHourStart = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)).workHourStartAt;
                return workHourStart;
            }
            catch (Exception)
            {
                return 9;
            }
        }

        public static uint GetWorkHourEndAt()
        {
            try
            {
                uint workHourEnd = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)).workHourEndAt;
                return workHourEnd;
            }
            catch (Exception)
            {
                return 17;
            }
        }

        /// <summary>
        /// Falls back to Monday through Friday when the file cannot be read.
        /// </summary>
        public static HashSet<DayOfWeek> GetWorkDays()
        {
            try
            {
                HashSet<DayOfWeek> workDays = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath)).workDays;
                return workDays;
            }
            catch (Exception)
            {
                return new HashSet<DayOfWeek>() { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
            }
        }

        /// <summary>
        /// Decides in order: off if the master flag is 0, and on inside work hours. Outside work
        /// hours, it throttles only when the non-work switch is set and the non-work speed is not
        /// the unlimited sentinel. A failed read, or a null workDays, throws into the catch, which
        /// throttles.
        /// </summary>
        public static bool ShouldThrottleNow()
        {
            try
            {
                ThrottleJsonStruct throttleConfig = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath));

                if (throttleConfig.enableThrottling == 0)
                {
                    return false;
                }

                DateTime timeNow = DateTime.Now;
                int hourNow = timeNow.Hour;
                DayOfWeek dayOfWeek = timeNow.DayOfWeek;

                // The hour window is half-open: with 9 to 17, 16:59 counts as work time and 17:00
                // does not. A day missing from workDays is non-work time all day.
                if (throttleConfig.workDays.Contains(dayOfWeek) && hourNow >= throttleConfig.workHourStartAt && hourNow < throttleConfig.workHourEndAt)
                {
                    return true;
                }
                else if (throttleConfig.enableThrottlingInNonWorkHour == 0)
                {
                    return false;
                }
                else if (throttleConfig.nonWorkHourSpeedlimit == UNLIMITSPEED_Mbps)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Follows the same order as ShouldThrottleNow and returns the speed in Mbps for the
        /// current time. Unlike ShouldThrottleNow, a failed read here returns the unlimited value.
        /// </summary>
        public static uint GetCurrentSpeedLimit()
        {
            try
            {
                ThrottleJsonStruct throttleConfig = JsonConvert.DeserializeObject<ThrottleJsonStruct>(File.ReadAllText(throttleConfigFilePath));

                if (throttleConfig.enableThrottling == 0)
                {
                    return UNLIMITSPEED_Mbps;
                }

                DateTime timeNow = DateTime.Now;
                int hourNow = timeNow.Hour;
                DayOfWeek dayOfWeek = timeNow.DayOfWeek;

                if (throttleConfig.workDays.Contains(dayOfWeek) && hourNow >= throttleConfig.workHourStartAt && hourNow < throttleConfig.workHourEndAt)
                {
                    return throttleConfig.workHourSpeedlimit;
                }
                else if (throttleConfig.enableThrottlingInNonWorkHour == 0)
                {
                    return UNLIMITSPEED_Mbps;
                }
                // Outside work hours with the non-work switch on, the stored non-work speed
                // applies, and it may itself be the unlimited sentinel.
                return throttleConfig.nonWorkHourSpeedlimit;
            }
            catch (Exception)
            {
                return UNLIMITSPEED_Mbps;
            }
        }
    }
}

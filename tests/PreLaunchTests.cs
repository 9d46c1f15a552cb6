/*
 * Tests for PreLaunchConfig, which reads the prelaunch settings from the Prelaunch key under HKLM,
 * or under HKCU when HKLM sets Useroverride. ProcessPreLaunchStuff decides from State, and for
 * state 2 from a "time|weekday slots" Schedule, whether to prelaunch and after how many seconds;
 * -1 means no time. Executed flags are kept per resource under the user's Dazzle key and are
 * checked for setting, reading and resetting. The host switch in Dazzle.Config is turned on for
 * each test, and Dispose deletes every key written here.
 */
using System;
using Microsoft.Win32;
using PreLaunch;
using Xunit;

namespace Tests
{
    public class PreLaunchTests : RegistryTest
    {
        private const string PrelaunchKey = @"SOFTWARE\Obrotro\ICA Client\Prelaunch";
        private const string Resource = "Prelaunch_Tests";

        public PreLaunchTests()
        {
            // Dazzle.Config is static, so the host switch is turned back on for every test. The
            // one test that needs it off turns it off itself.
            Dazzle.Config.PreLaunchIsEnabled = true;
        }

        public override void Dispose()
        {
            Reg.Delete(Registry.LocalMachine, @"SOFTWARE\Obrotro\ICA Client");
            Reg.Delete(Registry.CurrentUser, @"SOFTWARE\Obrotro\ICA Client", @"SOFTWARE\Obrotro\Dazzle\" + Resource, @"SOFTWARE\Obrotro\Dazzle\Other");
            base.Dispose();
        }

        private static void Configure(RegistryKey hive, string state, string schedule = null, string userOverride = "0")
        {
            // All three values are written as strings.
            Reg.Set(hive, PrelaunchKey, "Useroverride", userOverride);
            Reg.Set(hive, PrelaunchKey, "State", state);
            if (schedule != null)
                Reg.Set(hive, PrelaunchKey, "Schedule", schedule);
        }

        private static bool Process(out double time)
        {
            return PreLaunchConfig.ProcessPreLaunchStuff(out time);
        }

        [Fact]
        public void PreLaunchIsEnabledNeedsTheHostSettingThenTheRegistry()
        {
            // The registry state alone is not enough. The Dazzle.Config switch must also be on.
            Configure(Registry.LocalMachine, "1");
            Dazzle.Config.PreLaunchIsEnabled = false;
            Assert.False(PreLaunchConfig.PreLaunchIsEnabled);

            Dazzle.Config.PreLaunchIsEnabled = true;
            Assert.True(PreLaunchConfig.PreLaunchIsEnabled);
        }

        [Fact]
        public void StateDisabledAndJustInTime()
        {
            double time;
            // With no key, and with state 0, there is no prelaunch and the time is -1. State 1
            // gives a prelaunch after 1 second.
            Assert.False(Process(out time));
            Assert.Equal(-1, time);

            Configure(Registry.LocalMachine, "0");
            Assert.False(Process(out time));
            Assert.Equal(-1, time);

            Configure(Registry.LocalMachine, "1");
            Assert.True(Process(out time));
            Assert.Equal(1, time);
        }

        [Fact]
        public void UserOverrideReadsCurrentUserValues()
        {
            // Useroverride "1" under HKLM makes HKCU decide. Its state 1 then wins over the HKLM
            // state 0.
            Configure(Registry.LocalMachine, "0", userOverride: "1");
            double time;
            Assert.False(Process(out time));

            Configure(Registry.CurrentUser, "1");
            Assert.True(Process(out time));
            Assert.Equal(1, time);
        }

        /// <summary>
        /// Builds seven colon-separated flags with Monday first. On a Wednesday, day 3 sets index
        /// 2, giving "0:0:1:0:0:0:0" when today is true. When it is false, every day except today
        /// gets a 1.
        /// </summary>
        private static string Slots(bool today)
        {
            int day = (int)DateTime.Now.DayOfWeek;
            if (day == 0)
                day = 7; // Monday first, Sunday last
            var slots = new string[7];
            for (int i = 0; i < 7; i++)
                slots[i] = (i == day - 1) == today ? "1" : "0";
            return string.Join(":", slots);
        }

        [Theory]
        [InlineData(true, "23:59:59", true)]
        [InlineData(false, "23:59:59", false)]
        [InlineData(true, "00:00:00", false)] // already past today
        public void ScheduleCountsSecondsToTodaysSlot(bool slotToday, string at, bool expected)
        {
            // The time is the number of seconds from now until the given time today. It is
            // measured before left is computed, so it can be slightly larger, and the range allows
            // up to 10 s. At 00:00:00 the time has already passed today, so no prelaunch is
            // expected.
            Configure(Registry.LocalMachine, "2", at + "|" + Slots(slotToday));

            double time;
            Assert.Equal(expected, Process(out time));
            double left = (TimeSpan.Parse(at) - DateTime.Now.TimeOfDay).TotalSeconds;
            if (expected)
                Assert.InRange(time, left, left + 10);
            else
                Assert.Equal(-1, time);
        }

        [Theory]
        [InlineData("no separator")]
        [InlineData("25:99|1:1:1:1:1:1:1")]
        [InlineData("10:00|")]
        public void MalformedScheduleGivesNoTime(string schedule)
        {
            Configure(Registry.LocalMachine, "2", schedule);

            double time;
            Assert.False(Process(out time));
            Assert.Equal(-1, time);
        }

        [Fact]
        public void ExecutedStateIsSetReadAndReset()
        {
            Configure(Registry.LocalMachine, "1");
            // The flag for Other is written straight to the registry. The tests expect it to
            // survive ResetAllPreLaunchExecutedState, while the flag set through
            // SetPreLaunchExecutedState is cleared.
            Reg.Set(Registry.CurrentUser, @"SOFTWARE\Obrotro\Dazzle\Other", "PrelaunchExecuted", "true");

            PreLaunchConfig.SetPreLaunchExecutedState(Resource);
            Assert.True(PreLaunchConfig.IsPrelaunchExecuted(Resource));

            PreLaunchConfig.ResetAllPreLaunchExecutedState();
            Assert.False(PreLaunchConfig.IsPrelaunchExecuted(Resource));
            Assert.True(PreLaunchConfig.IsPrelaunchExecuted("Other"));
        }

        [Fact]
        public void ExecutedStateNeedsPrelaunchConfiguredAndAName()
        {
            // Without prelaunch configured, setting the flag must not even create the resource's
            // key. An empty resource name is never recorded as executed.
            PreLaunchConfig.SetPreLaunchExecutedState(Resource);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Obrotro\Dazzle\" + Resource));

            Configure(Registry.LocalMachine, "1");
            PreLaunchConfig.SetPreLaunchExecutedState("");
            Assert.False(PreLaunchConfig.IsPrelaunchExecuted(""));
        }
    }
}

/*
 * Opens the app's pages by name with phone.Open, changes their controls by name with phone.Set and
 * reads the controls back through reflection on the page's private fields. The reminder is
 * scheduled on leaving the page; the tests then fetch the one Reminder and compare its BeginTime
 * with a date worked out from today. They use midnight whenever a time must already have passed
 * and 10:00 or 23:59 otherwise. The About tests depend on the trial flag, which one test switches
 * off and then restores.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Scheduler;
using PhoneHost;
using Xunit;

namespace Photo2Cloud.Tests
{
    /// <summary>The phone pages, opened from the phone as the host does; the reminder's dates follow today.</summary>
    public class PageTests
    {
        /// <summary>
        /// Reads the non-public instance field of that name from the page on screen; GetField
        /// returns null for an unknown name, so the GetValue call then throws
        /// NullReferenceException.
        /// </summary>
        private static T Control<T>(Phone phone, string name)
        {
            return (T)phone.Screen.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(phone.Screen);
        }

        /// <summary>Opens the sync reminder, switches it on with the repeat, the time and the other controls' values, leaves it.</summary>
        private static Reminder SetReminder(Phone phone, int repeat, string time, params string[] controls)
        {
            phone.Open("SyncReminder");
            phone.Set("chkEnableReminder", "true");
            phone.Set("reminderList", repeat.ToString());
            phone.Set("dtStarTime", time);
            // The extra arguments are read as name and value pairs, so they must come in even
            // numbers.
            for (int i = 0; i < controls.Length; i += 2)
                phone.Set(controls[i], controls[i + 1]);
            phone.Back();
            return Assert.Single(ScheduledActionService.GetActions<Reminder>());
        }

        /// <summary>
        /// Gives the first date on or after month that falls on day; with month on a Wednesday (3)
        /// and day Monday (1), (1 - 3 + 7) % 7 is 5, giving the sixth.
        /// </summary>
        private static DateTime FirstWeekday(DateTime month, DayOfWeek day)
        {
            return month.AddDays(((int)day - (int)month.DayOfWeek + 7) % 7);
        }

        private static DateTime ThisMonth
        {
            // Midnight on the first of the current month.
            get { return new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); }
        }

        [Fact]
        public void FirstOpenSeedsTheDefaultSettings()
        {
            using var phone = Phone.Start();
            phone.Open("SyncReminder");
            var settings = IsolatedStorageSettings.ApplicationSettings;
            Assert.StartsWith("You should launch Photo2Cloud", (string)settings["ReminderText"]);
            // The three settings are seeded as boxed ints, so they compare equal to the boxed 0, 0
            // and 1.
            Assert.Equal(new object[] { 0, 0, 1 }, new[] { settings["ReminderDayOfTheWeek"], settings["MonthlyReccurence"], settings["MonthlyDay"] });
            Assert.Equal(settings["ReminderText"], Control<TextBox>(phone, "txtContent").Text);
            Assert.False(Control<ToggleSwitch>(phone, "chkEnableReminder").IsChecked);
        }

        // Midnight has always passed today, so the reminder starts tomorrow.
        [Fact]
        public void DailyReminderIsSetWithItsTextOnLeaving()
        {
            using var phone = Phone.Start();
            Reminder r = SetReminder(phone, 0, "00:00", "txtContent", "Sync now");
            Assert.Equal(RecurrenceInterval.Daily, r.RecurrenceType);
            Assert.Equal(DateTime.Today.AddDays(1), r.BeginTime);
            Assert.Equal("Sync now", r.Content);
            Assert.Equal("Sync now", IsolatedStorageSettings.ApplicationSettings["ReminderText"]);
            Assert.Contains("The reminder was set. The next activation will be: " + r.BeginTime, phone.Messages);
        }

        // (0, 7): today's weekday at midnight has passed, so a week on.
        [Theory]
        [InlineData(3, 3)]
        [InlineData(0, 7)]
        public void WeeklyReminderTakesTheNextPickedWeekday(int weekdayAhead, int daysAhead)
        {
            using var phone = Phone.Start();
            DayOfWeek weekday = DateTime.Today.AddDays(weekdayAhead).DayOfWeek;
            // Repeat index 1 is weekly; a weekday three days on at 10:00 lies in the future, so
            // the reminder begins on that very day.
            Reminder r = SetReminder(phone, 1, weekdayAhead == 0 ? "00:00" : "10:00", "dayOfTheWeekList", ((int)weekday).ToString());
            Assert.Equal(RecurrenceInterval.Weekly, r.RecurrenceType);
            Assert.Equal(DateTime.Today.AddDays(daysAhead).AddHours(weekdayAhead == 0 ? 0 : 10), r.BeginTime);
        }

        // (0, 0, "00:00"): the first of today's weekday at midnight is always past, so next month's.
        [Theory]
        [InlineData(0, 0, "00:00")]
        [InlineData(3, 1, "23:59")]
        public void MonthlyNthWeekdayIsThisMonthsOrWhenPastNextMonths(int nth, int daysAhead, string time)
        {
            using var phone = Phone.Start();
            DayOfWeek weekday = DateTime.Today.AddDays(daysAhead).DayOfWeek;
            TimeSpan at = TimeSpan.Parse(time);
            // The (nth + 1)th given weekday of the month at the given time: nth 0 is the first and
            // nth 3 the fourth. The first falls by the 7th, so even the fourth lands by the 28th
            // and stays in the month.
            Func<DateTime, DateTime> occurrence = month => FirstWeekday(month, weekday).AddDays(7 * nth).Add(at);
            // When this month's occurrence has passed, next month's is expected instead.
            DateTime expected = occurrence(ThisMonth) < DateTime.Now ? occurrence(ThisMonth.AddMonths(1)) : occurrence(ThisMonth);
            // Repeat index 2 is monthly; reccurenceList picks which occurrence and
            // dayOfTheWeekList the weekday.
            Reminder r = SetReminder(phone, 2, time, "reccurenceList", nth.ToString(), "dayOfTheWeekList", ((int)weekday).ToString());
            Assert.Equal(RecurrenceInterval.Monthly, r.RecurrenceType);
            Assert.Equal(expected, r.BeginTime);
        }

        // Day 0 stands for today's day, at midnight, which has passed; day 31 skips the shorter months.
        [Theory]
        [InlineData(1)]
        [InlineData(28)]
        [InlineData(0)]
        [InlineData(31)]
        public void MonthlyDayIsThisMonthsOrWhenPastNextMonths(int day)
        {
            using var phone = Phone.Start();
            day = day == 0 ? DateTime.Today.Day : day;
            string time = day == DateTime.Today.Day ? "00:00" : "10:00";
            DateTime month = ThisMonth;
            // Moves on a month while the day does not exist in it or its date and time have
            // passed; day 31 asked for in a 30-day month moves to the next month.
            while (day > DateTime.DaysInMonth(month.Year, month.Month) || month.AddDays(day - 1).Add(TimeSpan.Parse(time)) < DateTime.Now)
                month = month.AddMonths(1);
            // reccurenceList index 4 switches to a fixed day of the month, taken from dayNumber.
            Reminder r = SetReminder(phone, 2, time, "reccurenceList", "4", "dayNumber", day.ToString());
            Assert.Equal(month.AddDays(day - 1).Add(TimeSpan.Parse(time)), r.BeginTime);
        }

        [Fact]
        public void SwitchingOffRemovesTheReminder()
        {
            using var phone = Phone.Start();
            SetReminder(phone, 1, "10:00");
            phone.Open("SyncReminder");
            phone.Set("chkEnableReminder", "false");
            phone.Back();
            Assert.Empty(ScheduledActionService.GetActions<Reminder>());
        }

        [Fact]
        public void ReopeningRestoresTheControls()
        {
            using var phone = Phone.Start();
            SetReminder(phone, 2, "10:30", "reccurenceList", "2", "dayOfTheWeekList", "5");
            phone.Open("SyncReminder");
            Assert.True(Control<ToggleSwitch>(phone, "chkEnableReminder").IsChecked);
            Assert.Equal(2, Control<Selector>(phone, "reminderList").SelectedIndex);
            Assert.Equal(2, Control<Selector>(phone, "reccurenceList").SelectedIndex);
            Assert.Equal(5, Control<Selector>(phone, "dayOfTheWeekList").SelectedIndex);
            // With a weekday occurrence chosen, the weekday list shows and the day-number field is
            // hidden.
            Assert.Equal(Visibility.Visible, Control<Selector>(phone, "dayOfTheWeekList").Visibility);
            Assert.Equal(Visibility.Collapsed, Control<UIElement>(phone, "dayNumber").Visibility);
            // The picker holds today's date with the saved time of day.
            Assert.Equal(DateTime.Today.Add(new TimeSpan(10, 30, 0)), Control<TimePicker>(phone, "dtStarTime").Value);
        }

        [Fact]
        public void AboutInTrialShowsDemoAndBuyAndEachButtonOpensItsTask()
        {
            using var phone = Phone.Start();
            phone.Open("About");
            Version v = typeof(Photo2Cloud.WP.App).Assembly.GetName().Version;
            // The build date follows the .NET automatic version scheme: Build counts days from the
            // base date in the code and Revision half-seconds since midnight. The Revision part
            // stays under one day, so only Build moves the printed date.
            string built = new DateTime(2000, 1, 1).AddDays(v.Build).AddSeconds(v.Revision * 2).ToString("yyyy.MM.dd");
            Assert.Equal("Version 1.0 (" + built + ")", Control<TextBlock>(phone, "txtVersion").Text);
            Assert.Equal("- demo version -", Control<TextBlock>(phone, "versionType").Text);
            Assert.Equal(Visibility.Visible, Control<UIElement>(phone, "buy").Visibility);
            // Each button records one message, in the order pressed, and nothing else is recorded,
            // so the list below must match exactly.
            foreach (string button in new[] { "btnBuy", "btnReview", "btnTweet", "btnSupport", "btnFeedback" })
                phone.Do(button);
            Assert.Equal(new[] { "Marketplace: details of 00000000-0000-0000-0000-000000000000", "Marketplace: review of this application",
                "Web browser: http://www.twitter.com/exampleaccount", "E-mail to info@support.example: Photo2Cloud Support Request",
                "Web browser: http://feedback.example/" }, phone.Messages);
        }

        [Fact]
        public void AboutOfTheFullVersionHidesDemoAndBuy()
        {
            // The trial flag is set before Phone.Start and not tied to the phone, so finally puts
            // it back to trial, even when an assertion fails, for the other tests that expect the
            // demo version.
            LicenseInformation.SetTrialForTests(false);
            try
            {
                using var phone = Phone.Start();
                phone.Open("About");
                Assert.Equal(Visibility.Collapsed, Control<UIElement>(phone, "buy").Visibility);
                Assert.Equal(Visibility.Collapsed, Control<UIElement>(phone, "versionType").Visibility);
            }
            finally
            {
                LicenseInformation.SetTrialForTests(true);
            }
        }

        [Fact]
        public void LiveTileShowsItsCount()
        {
            using var phone = Phone.Start();
            // The page's argument is shown unchanged as the photo count.
            phone.Open("LiveTile", "12");
            Assert.Equal("12", Control<TextBlock>(phone, "txtPhotoCount").Text);
        }

        [Fact]
        public void LogImageLoads()
        {
            using var phone = Phone.Start();
            phone.Open("LogImage");
            Assert.IsType<Photo2Cloud.WP.LogImage>(phone.Screen);
            // The page's layout grid was built, so its markup loaded.
            Assert.NotNull(Control<Grid>(phone, "LayoutRoot"));
        }
    }
}

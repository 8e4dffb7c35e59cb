/*
 * Lets the user switch a recurring reminder on or off, choose its interval, time, weekday or day
 * of month, and edit its message, then schedules it with ScheduledActionService. On load, saved
 * settings and any scheduled reminder are read back into the controls. Meanwhile the binding flag
 * keeps the selection handlers and ResetReminder from reacting. The reminderList and
 * reccurenceList handlers only toggle which pickers are visible, while the weekday handler also
 * saves its index. Leaving the page writes every setting to isolated storage and then calls
 * ResetReminder, which replaces any scheduled reminder with one built from the controls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Scheduler;
using System.Globalization;
using Microsoft.Phone.Tasks;
using Telerik.Windows.Controls;
using System.Collections.Generic;
using System.Device.Location;

namespace Photo2Cloud.WP
{
    public partial class SyncReminder : PhoneApplicationPage
    {
        /// <summary>
        /// True from construction until the end of the Loaded handler. While set, the selection
        /// handlers and ResetReminder return at once, so the values Loaded puts into the controls
        /// neither change visibility nor overwrite the saved weekday.
        /// </summary>
        private bool binding;
        private DateTime start;
        public SyncReminder()
        {
            binding = true;
            InitializeComponent();
            
            // The weekday picker lists the current culture's day names, indexed like DayOfWeek
            // with Sunday at 0. ResetReminder compares against these same strings, and the
            // picker's index is what gets saved as ReminderDayOfTheWeek.
            this.dayOfTheWeekList.DataContext = CultureInfo.CurrentCulture.DateTimeFormat.DayNames;
        }

        private void toggleSwitch_CheckedChanged(object sender, RoutedEventArgs e)
        {
        }

        private void ListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        

        private void TimePicker_ValueChanged(object sender, DateTimeValueChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// Rebuilds the scheduled reminder from the current controls and also sets which pickers
        /// are visible. Exceptions, such as reading a start time that has no value, reach
        /// OnNavigatedFrom, which shows them.
        /// </summary>
        private void ResetReminder()
        {
          
            if (binding)
                return;

            {
                // Every scheduled reminder of the app is removed first. Add fails when an action
                // with the same name already exists, and with the switch off this leaves no
                // reminder at all.
                IEnumerable<Reminder> reminders = ScheduledActionService.GetActions<Reminder>();
                
                foreach (Reminder r in reminders)
                {
                    ScheduledActionService.Remove(r.Name);
                }

                // IsChecked is a nullable bool, so only an explicit true schedules a reminder.
                if (chkEnableReminder.IsChecked == true)
                {
                    Reminder reminder = new Reminder("Photo2CloudReminder");
                    // Index 0 is daily, 1 weekly and 2 monthly, the same order Loaded uses when it
                    // maps RecurrenceType back to an index.
                    switch (reminderList.SelectedIndex)
                    {
                        case 0:
                            reminder.RecurrenceType = RecurrenceInterval.Daily;
                            reminder.BeginTime = dtStarTime.Value.Value;
                            // A time that has already passed today starts tomorrow.
                            if (reminder.BeginTime < DateTime.Now)
                                reminder.BeginTime = reminder.BeginTime.AddDays(1);
                            reccurenceList.Visibility = Visibility.Collapsed;
                            dayOfTheWeekList.Visibility = Visibility.Collapsed;
                            break;
                        case 1:
                            reminder.RecurrenceType = RecurrenceInterval.Weekly;
                            DateTime dt = dtStarTime.Value.Value;
                            // Moves forward at most six days until the weekday name equals the
                            // picked one. Example: start Tuesday, picked Friday, three days are
                            // added. The i = 7 assignment ends the loop on a match. Today's
                            // weekday at a time already passed moves on a week.
                            for(int i = 0; i < 7; i ++)
                                if(CultureInfo.CurrentCulture.DateTimeFormat.DayNames[(int)dt.DayOfWeek] == dayOfTheWeekList.SelectedValue)
                                    i = 7;
                                else
                                    dt = dt.AddDays(1);
                            if (dt < DateTime.Now)
                                dt = dt.AddDays(7);

                            reminder.BeginTime = dt;
                            reccurenceList.Visibility = Visibility.Collapsed;
                            dayOfTheWeekList.Visibility = Visibility.Visible;
                            break;
                        case 2:
                            DateTime date = dtStarTime.Value.Value;
                            // Index 4 means a fixed day of the month. Indices 0 to 3 pick the
                            // first to fourth occurrence of the chosen weekday in the month.
                            if(reccurenceList.SelectedIndex == 4)
                            {
                                // The first month from this one on that has the day, at a time not
                                // yet passed. December rolls to January of the next year; day 31
                                // skips the 30-day months.
                                date = new DateTime(date.Year, date.Month, 1, date.Hour, date.Minute, 0);
                                // Example: day 15 at 09:00 while it is the 20th. The 15th of this
                                // month has passed, so the loop adds a month, and the result is
                                // the 15th of next month at 09:00.
                                while ((int)dayNumber.Value > DateTime.DaysInMonth(date.Year, date.Month) || date.AddDays((int)dayNumber.Value - 1) < DateTime.Now)
                                    date = date.AddMonths(1);
                                date = date.AddDays((int)dayNumber.Value - 1);
                            }
                            else
                            {
                                // Starts from the first of the month at the picked time and steps
                                // to the first day whose name matches the chosen weekday, at most
                                // six days on.
                                date = new DateTime(date.Year, date.Month, 1, date.Hour, date.Minute, 0);
                                for (int i = 0; i < 7; i++)
                                    if (CultureInfo.CurrentCulture.DateTimeFormat.DayNames[(int)date.DayOfWeek] == dayOfTheWeekList.SelectedValue)
                                        i = 7;
                                    else
                                        date = date.AddDays(1);
                                // Adds whole weeks for the chosen occurrence. Example: the month
                                // starts on a Wednesday, Friday is picked and index 2 is chosen.
                                // The first Friday is the 3rd, and 14 more days give the 17th, the
                                // third Friday.
                                date = date.AddDays(7 * (reccurenceList.SelectedIndex));
                                if (date < DateTime.Now)
                                {
                                    // If that day has passed, the same search runs once more from
                                    // the first of the next month, with December going to January
                                    // of the next year. That result is used as it is.
                                    date = new DateTime(date.Month == 12 ? date.Year + 1 : date.Year, date.Month == 12 ? 1 : date.Month + 1, 1, date.Hour, date.Minute, 0);
                                    for (int i = 0; i < 7; i++)
                                        if (CultureInfo.CurrentCulture.DateTimeFormat.DayNames[(int)date.DayOfWeek] == dayOfTheWeekList.SelectedValue)
                                            i = 7;
                                        else
                                            date = date.AddDays(1);
                                    date = date.AddDays(7 * (reccurenceList.SelectedIndex));
                                }
                            }
                            // All monthly variants use a monthly interval counted from the date
                            // computed above.
                            reminder.RecurrenceType = RecurrenceInterval.Monthly;
                            reminder.BeginTime = date;
                            reccurenceList.Visibility = Visibility.Visible;
                            dayOfTheWeekList.Visibility = Visibility.Visible;
                            break;
                    }
                    reminder.Title = "Syncronize your albums";
                    // The message comes from settings rather than txtContent, so OnNavigatedFrom
                    // stores the edited text before calling this method. Loaded seeds the key when
                    // it is missing.
                    reminder.Content = (string)IsolatedStorageSettings.ApplicationSettings["ReminderText"];
                    // Tapping the reminder opens the main page.
                    reminder.NavigationUri = new Uri("/Views/MainPage.xaml", UriKind.Relative);
                    ScheduledActionService.Add(reminder);
                    // The confirmation is shown only once Add has scheduled the reminder.
                    MessageBox.Show("The reminder was set. The next activation will be: " + reminder.BeginTime.ToString());
                }
            }
        }

        
        /// <summary>
        /// Seeds default settings, then fills the controls from a scheduled reminder if there is
        /// one, and finally clears binding so later user changes take effect.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each missing key gets a default and is saved at once, so the later indexer reads
                // find every key. The defaults are weekday index 0, the first week option and day
                // 1.
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("ReminderText"))
                {
                    IsolatedStorageSettings.ApplicationSettings.Add("ReminderText", @"You should launch Photo2Cloud to syncronize your new photos. Unlock your phone and tap this message to launch the application!");
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("ReminderDayOfTheWeek"))
                {
                    IsolatedStorageSettings.ApplicationSettings.Add("ReminderDayOfTheWeek", 0);
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("MonthlyReccurence"))
                {
                    IsolatedStorageSettings.ApplicationSettings.Add("MonthlyReccurence", 0);
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("MonthlyDay"))
                {
                    IsolatedStorageSettings.ApplicationSettings.Add("MonthlyDay", 1);
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                IEnumerable<Reminder> reminders = ScheduledActionService.GetActions<Reminder>();
                // ResetReminder keeps at most one reminder scheduled, so the first one found is
                // read back.
                if (reminders.Count() > 0)
                {
                    chkEnableReminder.IsChecked = true;
                    Reminder reminder = reminders.ElementAt(0);
                    // The recurrence type picks the interval index. The weekday, week option and
                    // day number come from settings, where OnNavigatedFrom saved them.
                    switch (reminder.RecurrenceType)
                    {
                        case RecurrenceInterval.Daily:
                            lstReccurence.SelectedIndex = 0;
                            reminderList.SelectedIndex = 0;
                            reccurenceList.Visibility = Visibility.Collapsed;
                            dayOfTheWeekList.Visibility = Visibility.Collapsed;
                            dayNumber.Visibility = Visibility.Collapsed;
                            break;
                        case RecurrenceInterval.Weekly:
                            lstReccurence.SelectedIndex = 1;
                            reminderList.SelectedIndex = 1;
                            reccurenceList.Visibility = Visibility.Collapsed;
                            dayOfTheWeekList.Visibility = Visibility.Visible;
                            dayOfTheWeekList.SelectedIndex = (int)IsolatedStorageSettings.ApplicationSettings["ReminderDayOfTheWeek"];
                            dayNumber.Visibility = Visibility.Collapsed;
                            break;
                        case RecurrenceInterval.Monthly:
                            lstReccurence.SelectedIndex = 2;
                            reminderList.SelectedIndex = 2;
                            dayOfTheWeekList.SelectedIndex = (int)IsolatedStorageSettings.ApplicationSettings["ReminderDayOfTheWeek"];
                            reccurenceList.SelectedIndex = (int)IsolatedStorageSettings.ApplicationSettings["MonthlyReccurence"];
                            dayNumber.Value = (int)IsolatedStorageSettings.ApplicationSettings["MonthlyDay"];
                            reccurenceList.Visibility = Visibility.Visible;
                            // Option 4 means a day of the month, so the day number takes the place
                            // of the weekday picker.
                            if (reccurenceList.SelectedIndex < 4)
                            {
                                dayOfTheWeekList.Visibility = Visibility.Visible;
                                dayNumber.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                dayOfTheWeekList.Visibility = Visibility.Collapsed;
                                dayNumber.Visibility = Visibility.Visible;
                            }
                            break;
                    }
                    // Only the reminder's hour and minute are kept, on today's date. ResetReminder
                    // moves a past time forward again when the page is left.
                    dtStarTime.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, reminder.BeginTime.Hour, reminder.BeginTime.Minute, 0);
                }
                else
                {
                    dayOfTheWeekList.Visibility = Visibility.Collapsed;
                    dayNumber.Visibility = Visibility.Collapsed;
                    reccurenceList.Visibility = Visibility.Collapsed;
                    chkEnableReminder.IsChecked = false;
                    // Example: at 10:15:40 this gives 10:16:00, so the default start time is
                    // always later than now.
                    var dt = DateTime.Now.AddMinutes(1);
                    dtStarTime.Value = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
                }
                txtContent.Text = (string)IsolatedStorageSettings.ApplicationSettings["ReminderText"];
            }
            catch { } 

            // Set after the try, so the handlers become active even when loading threw. Any
            // exception above is discarded.
            binding = false;
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Saves the page state and rebuilds the reminder whenever the user leaves the page. A
        /// failure in either step is shown to the user.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Settings are written before ResetReminder runs because it reads ReminderText
                // from storage. The other three keys are what Loaded restores next time.
                IsolatedStorageSettings.ApplicationSettings["ReminderText"] = txtContent.Text;
                IsolatedStorageSettings.ApplicationSettings["ReminderDayOfTheWeek"] = dayOfTheWeekList.SelectedIndex;
                IsolatedStorageSettings.ApplicationSettings["MonthlyReccurence"] = reccurenceList.SelectedIndex;
                IsolatedStorageSettings.ApplicationSettings["MonthlyDay"] = (int)dayNumber.Value;
                IsolatedStorageSettings.ApplicationSettings.Save();
                ResetReminder();
            }
            catch (Exception ex)
            {
                MessageBox.Show("The reminder could not be set: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the pickers each interval needs, using the same indices as ResetReminder.
        /// </summary>
        private void reminderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (binding)
                return;
            switch (reminderList.SelectedIndex)
            {
                case 0:
                    dayOfTheWeekList.Visibility = Visibility.Collapsed;
                    dayNumber.Visibility = Visibility.Collapsed;
                    reccurenceList.Visibility = Visibility.Collapsed;;
                    break;
                case 1:
                    dayOfTheWeekList.Visibility = Visibility.Visible;
                    dayNumber.Visibility = Visibility.Collapsed;
                    reccurenceList.Visibility = Visibility.Collapsed;
                    break;
                case 2:
                    // Monthly shows the weekday picker whatever week option is selected.
                    // reccurenceList_SelectionChanged swaps it for the day number when option 4 is
                    // picked.
                    dayOfTheWeekList.Visibility = Visibility.Visible;
                    dayNumber.Visibility = Visibility.Collapsed;
                    reccurenceList.Visibility = Visibility.Visible;
                    break;
            }

        }

        /// <summary>
        /// Option 4 stands for a fixed day of the month, so it shows the day number instead of the
        /// weekday picker. Options 0 to 3 use a weekday.
        /// </summary>
        private void reccurenceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (binding)
                return;
            if (reccurenceList.SelectedIndex == 4)
            {
                dayOfTheWeekList.Visibility = Visibility.Collapsed;
                dayNumber.Visibility = Visibility.Visible;
            }
            else
            {
                dayOfTheWeekList.Visibility = Visibility.Visible;
                dayNumber.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Saves the weekday index as soon as it changes. A failing save is ignored, and
        /// OnNavigatedFrom stores the index again when the page is left.
        /// </summary>
        private void dayOfTheWeekList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (binding)
                return;
            try
            {
                IsolatedStorageSettings.ApplicationSettings["ReminderDayOfTheWeek"] = dayOfTheWeekList.SelectedIndex;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            catch { } 
        }

        
    }
}

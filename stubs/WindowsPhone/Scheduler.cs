// Stand-in for the phone's Microsoft.Phone.Scheduler: the app's reminders, which the phone keeps for
// the app across restarts; here they are kept in a file of the isolated store. Nothing rings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Phone.Scheduler
{
    public enum RecurrenceInterval
    {
        None,
        Daily,
        Weekly,
        Monthly
    }

    public abstract class ScheduledAction
    {
        protected ScheduledAction(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public DateTime BeginTime { get; set; }
    }

    public sealed class Reminder : ScheduledAction
    {
        public Reminder(string name)
            : base(name)
        {
        }

        public RecurrenceInterval RecurrenceType { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public Uri NavigationUri { get; set; }
    }

    public static class ScheduledActionService
    {
        private static readonly object gate = new object();

        /// <summary>
        /// Each call reads the file again and builds new objects, so changing a returned reminder
        /// changes nothing stored until it is removed and added again.
        /// </summary>
        public static IEnumerable<T> GetActions<T>() where T : ScheduledAction
        {
            lock (gate)
                return Load().OfType<T>().ToList();
        }

        /// <summary>A name already scheduled, or a begin time already past, is refused, as on the phone.</summary>
        public static void Add(ScheduledAction action)
        {
            if (action.BeginTime < DateTime.Now)
                throw new InvalidOperationException("BeginTime must be later than the current time.");
            lock (gate)
            {
                List<Reminder> reminders = Load();
                if (reminders.Any(r => r.Name == action.Name))
                    throw new InvalidOperationException("A scheduled action named " + action.Name + " already exists.");
                // Only reminders are kept: any other ScheduledAction fails this cast with
                // InvalidCastException, unlike the phone's service, which also takes alarms and
                // background tasks.
                reminders.Add((Reminder)action);
                Save(reminders);
            }
        }

        public static void Remove(string name)
        {
            lock (gate)
            {
                List<Reminder> reminders = Load();
                reminders.RemoveAll(r => r.Name == name);
                Save(reminders);
            }
        }

        private static string FilePath()
        {
            return Path.Combine(IsolatedStorageFile.RootPath, "__ScheduledActions");
        }

        private static List<Reminder> Load()
        {
            string file = FilePath();
            if (!File.Exists(file))
                return new List<Reminder>();
            return XElement.Load(file).Elements("Reminder").Select(e => new Reminder((string)e.Attribute("Name"))
            {
                BeginTime = DateTime.Parse((string)e.Attribute("BeginTime"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                RecurrenceType = (RecurrenceInterval)Enum.Parse(typeof(RecurrenceInterval), (string)e.Attribute("RecurrenceType")),
                Title = (string)e.Attribute("Title"),
                Content = (string)e.Attribute("Content"),
                NavigationUri = e.Attribute("NavigationUri") == null ? null : new Uri((string)e.Attribute("NavigationUri"), UriKind.RelativeOrAbsolute)
            }).ToList();
        }

        private static void Save(List<Reminder> reminders)
        {
            new XElement("Reminders", reminders.Select(r => new XElement("Reminder",
                new XAttribute("Name", r.Name),
                new XAttribute("BeginTime", r.BeginTime.ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("RecurrenceType", r.RecurrenceType),
                r.Title == null ? null : new XAttribute("Title", r.Title),
                r.Content == null ? null : new XAttribute("Content", r.Content),
                r.NavigationUri == null ? null : new XAttribute("NavigationUri", r.NavigationUri.OriginalString)))).Save(FilePath());
        }
    }
}

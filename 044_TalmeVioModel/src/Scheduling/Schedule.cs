using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Scheduling
{
    /// <summary>
    /// The base for all schedule kinds. It holds the recurrence rules and the shared XML fields,
    /// while subclasses add their own element name and extra XML.
    /// </summary>
    public abstract class Schedule : SerialisableObject, IGuidObject
    {
        #region Public types

        public enum ScheduleType
        {
            ReportSchedule,
            RepositoryCleanSchedule,
            RepositoryDomainUpdateSchedule
        }

        #endregion

        #region Construct etc

        /// <summary>
        /// The Guid is set here and not in Clear, so clearing a schedule keeps its identity. Clear
        /// is a virtual call from a constructor, so subclass overrides run before the subclass
        /// constructor body.
        /// </summary>
        protected Schedule()
        {
            Guid = System.Guid.NewGuid();
            Clear();
        }

        public abstract ScheduleType GetScheduleType();

        /// <summary>
        /// Return the xml element name to use for this instance
        /// </summary>
        /// <returns></returns>
        protected abstract string GetXmlElementName();

        public virtual void Clear()
        {
            // Owner, LastRunTime, MergeFiles, FolderID and AllowUserRun are not reset here.
            Name = Description = string.Empty;
            Enabled = true;
            RecurrenceType = RecurrenceType.None;
            // DateTime.MaxValue means "not set" or "never". UpdateNextRunTime disables the
            // schedule when the next run works out to this value.
            FirstRunTime = NextRunTime = DateTime.MaxValue;
            RecurEvery = 1;
            WeeklyRecurrenceDays = new List<DayOfWeek>();
            MonthlyRecurrenceMonths = new List<int>();
            MonthlyRecurrenceDays = new List<int>();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The next time that this report is scheduled to run.
        /// </summary>
        public DateTime NextRunTime { get; set; }

        /// <summary>
        /// The last time that this report was run.
        /// </summary>
        public DateTime LastRunTime { get; set; }

        #endregion

        #region Setting the scheduled time

        /// <summary>
        /// Re-enabling a disabled schedule also makes it one-off. Once it runs, UpdateNextRunTime
        /// finds no later time and disables it again. An enabled schedule keeps its recurrence.
        /// </summary>
        public void SetForImmediateRun()
        {
            if (!Enabled)
            {
                Enabled = true;
                RecurrenceType = RecurrenceType.None;
            }

            NextRunTime = DateTime.Now;
        }

        /// <summary>
        /// Work out the next scheduled time in the future that this schedule should run.
        /// </summary>
        public void UpdateNextRunTime()
        {
            // This uses local time. The calculations do not compare DateTime.Kind, so FirstRunTime
            // should be local time as well.
            NextRunTime = GetNextRunTimeAfter(DateTime.Now);

            if (NextRunTime == DateTime.MaxValue)
                Enabled = false;
        }

        #endregion

        #region Recurrence

        /// <summary>
        /// Get the next time that this schedule should run after a specified time
        /// </summary>
        /// <param name="dateTime">Time after which to search</param>
        /// <returns>The next recurrence time</returns>
        public DateTime GetNextRunTimeAfter(DateTime dateTime)
        {
            // Every path returns DateTime.MaxValue when no later run exists, including an unknown
            // RecurrenceType value cast from XML.
            switch (RecurrenceType)
            {
                case RecurrenceType.Daily:
                    return GetNextDailyRunTime(dateTime);

                case RecurrenceType.Weekly:
                    return GetNextWeeklyRunTime(dateTime);

                case RecurrenceType.Monthly:
                    return GetNextMonthlyRunTime(dateTime);

                case RecurrenceType.None:
                    return GetNextNonRepeatingRunTime(dateTime);

                default:
                    return DateTime.MaxValue;
            }
        }

        private DateTime GetNextNonRepeatingRunTime(DateTime currentTime)
        {
            // The comparison is strict. A one-off whose time equals currentTime returns MaxValue,
            // unlike the recurring cases, which use >=.
            return (FirstRunTime > currentTime) ? FirstRunTime : DateTime.MaxValue;
        }

        /// <summary>
        /// Calculate the next runtime
        /// </summary>
        /// <returns>
        ///     The next time that this schedule should run
        /// </returns>
        private DateTime GetNextDailyRunTime(DateTime currentTime)
        {
            // Guards against dividing by zero below. A non-positive interval means the schedule
            // never runs.
            if (RecurEvery <= 0)
                return DateTime.MaxValue;

            if (FirstRunTime > currentTime)
                currentTime = FirstRunTime;

            // Rounds down to the last interval boundary on or before currentTime. TimeSpan.Days
            // drops part days. Example: first run on the 1st at 09:00, every 3 days, now the 8th
            // at 10:00. That is 7 days, 7/3*3 = 6, giving the 7th at 09:00, which is earlier than
            // now, so the result is the 10th at 09:00.
            var currentRunTime = FirstRunTime.AddDays(((currentTime - FirstRunTime).Days/RecurEvery)*RecurEvery);
            return currentRunTime >= currentTime ? currentRunTime : currentRunTime.AddDays(RecurEvery);
        }

        /// <summary>
        /// Calculate the next runtime
        /// </summary>
        /// <returns>
        ///     The next time that this schedule should run
        /// </returns>
        private DateTime GetNextWeeklyRunTime(DateTime currentTime)
        {
            if (WeeklyRecurrenceDays is null || !WeeklyRecurrenceDays.Any())
                return DateTime.MaxValue;

            if (RecurEvery <= 0)
                return DateTime.MaxValue;

            if (FirstRunTime > currentTime)
                currentTime = FirstRunTime;

            if (currentTime == DateTime.MaxValue)
                return DateTime.MaxValue;

            // The interval in whole days. Example: RecurEvery 2 gives a 14-day cycle, which counts
            // from FirstRunTime, not from a calendar week.
            int recurrenceInDays = RecurEvery*7;
            // Rounds down to the start of the current cycle, using FirstRunTime's date and time of
            // day.
            var currentRunTime = FirstRunTime.AddDays(((currentTime - FirstRunTime).Days/recurrenceInDays)*recurrenceInDays);

            // Once the 7-day active window of this cycle has passed, skip ahead to the start of
            // the next cycle.
            if (currentRunTime.AddDays(6) < currentTime)
                currentRunTime = currentRunTime.AddDays(recurrenceInDays);

            // Just in case something bad happens, we'll give ourselves a limit
            for (int i = 0; i < 2; ++i)
            {
                // Looks only at the first 7 days of each cycle. With RecurEvery greater than 1,
                // the remaining weeks never run.
                for (int dayIndex = 0; dayIndex < 7; ++dayIndex)
                {
                    var runTime = currentRunTime.AddDays(dayIndex);

                    // Using >= means a run exactly at currentTime counts as the next run.
                    if (runTime >= currentTime && WeeklyRecurrenceDays.Contains(runTime.DayOfWeek))
                        return runTime;
                }

                // If no selected weekday remains in this cycle, the second pass tries the next
                // cycle. Two passes are always enough when at least one day is selected.
                currentRunTime = currentRunTime.AddDays(recurrenceInDays);
            }

            // Should always evaluate to at least one weekly recurrence day being today or a future day (because of recurrence in days).
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Calculate the next run time after currentTime
        /// </summary>
        /// <param name="currentTime">Time to start search</param>
        /// <returns>The next recurrence time</returns>
        private DateTime GetNextMonthlyRunTime(DateTime currentTime)
        {
            if (MonthlyRecurrenceMonths is null || !MonthlyRecurrenceMonths.Any())
                return DateTime.MaxValue;

            if (MonthlyRecurrenceDays is null || !MonthlyRecurrenceDays.Any())
                return DateTime.MaxValue;

            // Use the first run time if we are still trying to fit in refreshes for before the schedule is ready to run
            if (FirstRunTime > currentTime)
                currentTime = FirstRunTime;

            // Setting these to 0 after the first year makes every month compare as later, so the
            // following years consider all days.
            int currentMonth = currentTime.Month;
            int currentDayNumber = currentTime.Day;

            // Searches the current year and up to four more, so a day only valid in a leap year,
            // such as 29 February, can still be found. If nothing is found, the result is
            // MaxValue.
            for (int year = currentTime.Year; year <= currentTime.Year + 4 && year <= DateTime.MaxValue.Year; ++year)
            {
                // The setter keeps months sorted, so the first candidate found is the earliest in
                // the year.
                foreach (var month in MonthlyRecurrenceMonths)
                {
                    // If we are earlier in the calendar than the current month, then
                    // there is no valid day in this month
                    int? nextDay = null;

                    // Months earlier than currentMonth get nextDay = null in the first year and
                    // are skipped until the next year.
                    if (month == currentMonth)
                        // Matching month: next day is 'today' at the earliest
                        nextDay = GetNextValidDay(year, month, currentDayNumber);
                    else if (month > currentMonth)
                        // If the calendar month is later in the calendar than the current month, the next day
                        // is any day during the month
                        nextDay = GetNextValidDay(year, month);

                    while (nextDay != null)
                    {
                        // We have a valid day in a valid month and year, so see if it is after the schedule's
                        // first run time
                        var candidate = new DateTime(year, month, nextDay.Value) + FirstRunTime.TimeOfDay;

                        if (candidate >= currentTime)
                            return candidate;

                        // It wasn't >= current day/time, so try the next day
                        if (nextDay.Value < 31)
                            nextDay = GetNextValidDay(year, month, nextDay.Value + 1);
                        else
                            nextDay = null;
                    }
                }

                // We didn't find any valid days, let's start over in next year - and consider all days
                currentDayNumber = currentMonth = 0;
            }

            return DateTime.MaxValue; // couldn't find a valid day
        }

        /// <summary>
        /// A sentinel value meaning "the last day of the month, whatever its length". It sits
        /// outside 1-31 so it cannot clash with a real day.
        /// </summary>
        public const int LastDayOfMonth = 32;

        private int? GetNextValidDay(int year, int month) => GetNextValidDay(year, month, 1);

        /// <summary>
        /// Returns the smallest allowed day on or after firstAllowedDay that exists in this month,
        /// with LastDayOfMonth mapped to the actual length. Example: in February of a non-leap
        /// year, allowed days {30, 32} give 28. The days are sorted, so 32 comes last.
        /// </summary>
        private int? GetNextValidDay(int year, int month, int firstAllowedDay)
        {
            // DaysInMonth throws on a month outside 1-12, but the months setter already filters
            // those out.
            int month_length = DateTime.DaysInMonth(year, month);

            // The matching candidate can be outside the allowed range of the month length, so we have to fall back to today's month
            if (firstAllowedDay != LastDayOfMonth && firstAllowedDay > month_length)
                return null;

            // If we're still here, the matching day is valid for the month, let's return it
            return MonthlyRecurrenceDays.Where(day =>
                                               day == LastDayOfMonth ||
                                               day <= month_length && day >= firstAllowedDay)
                                        .Select(day => day == LastDayOfMonth ? month_length : day)
                                        .Cast<int?>().FirstOrDefault();
        }

        #endregion

        #region Additional properties

        /// <summary>
        /// Unique ID for both the Schedule and its Job.
        /// </summary>
        public Guid Guid { get; set; }

        /// <summary>
        /// User controlled name for this schedule
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The owner of the schedule.
        /// </summary>
        public string Owner { get; set; }

        /// <summary>
        /// A texual description of this schedule
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Whether this schedule is eligible to run free on server resources.  If not eneabled it will never be run.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// How often to recur this schedule
        /// </summary>
        public RecurrenceType RecurrenceType { get; set; }

        /// <summary>
        /// when to start the recurrence from. Should either be date-time.MaxValue or a real time
        /// </summary>
        public DateTime FirstRunTime { get; set; }

        /// <summary>
        /// If running on a Daily/Weekly recurrence, how often should it run (1 = every period, 2 = every second etc)
        /// </summary>
        public int RecurEvery { get; set; }

        private List<DayOfWeek> _weeklyRecurrenceDays;

        /// <summary>
        /// If running on a weekly recurrance schedule what day(s) of the week should it run on?
        /// </summary>
        public List<DayOfWeek> WeeklyRecurrenceDays
        {
            // The setters normalise their list, removing duplicates and sorting it. Editing the
            // returned list directly, as ReadUnknownScheduleElement does, bypasses this.
            get { return _weeklyRecurrenceDays;}
            set
            {
                if (value != null)
                {
                    // Removing duplicates and sorting here means callers can rely on this order.
                    value = value.Distinct().ToList();
                    value.Sort();
                }
                _weeklyRecurrenceDays = value;
            }
        }

        private List<int> _monthlyRecurrenceMonths;

        /// <summary>
        /// If running on a monthly recurrence what months should it run on? {1=January, 2=February ...}
        /// </summary>
        public List<int> MonthlyRecurrenceMonths
        {
            get { return _monthlyRecurrenceMonths; }
            set
            {
                if (value != null)
                {
                    // Months outside 1-12 are dropped without an error.
                    value = value.Where(m => (m <= 12) && (m >= 1)).Distinct().ToList();
                    value.Sort();
                }
                _monthlyRecurrenceMonths = value;
            }
        }

        private List<int> _monthlyRecurrenceDays;

        /// <summary>
        /// If running on a monthly recurrence, what days of month should it run on...
        /// </summary>
        /// <example>
        /// 1-31 : Should a fixed day in the month.  Example:  1 = the first day in month, 
        /// 4 = the 4th day in month. 31 = 31st day in month; months without that day are skipped.
        /// 32 = The last day of month (e.g. the 30th for June).
        /// </example>
        public List<int> MonthlyRecurrenceDays
        {
            get { return _monthlyRecurrenceDays; }
            set
            {
                if (value != null)
                {
                    // Days outside 1-31 are dropped, except LastDayOfMonth (32). Sorting leaves 32
                    // last.
                    value = value.Where(m => (m <= 31 && m >= 1) || m == LastDayOfMonth).Distinct().ToList();
                    value.Sort();
                }
                _monthlyRecurrenceDays = value;
            }
        }
        /// <summary>
        /// Whether to merge the files together.  Used for saving reports
        /// </summary>
        public bool MergeFiles { get; set; }

        /// <summary>
        /// Folder id of report schedule
        /// </summary>
        public int FolderID { get; set; }

        /// <summary>
        /// Whether user can run schedule from repository
        /// </summary>
        public bool AllowUserRun { get; set; }

        #endregion

        #region Load & Save

        /// <summary>
        /// Handles the elements shared by all schedules, for subclasses that pass on names they do
        /// not recognise. Anything else is skipped.
        /// </summary>
        protected void ReadUnknownScheduleElement(XmlReader reader)
        {
            switch (reader.LocalName)
            {
                default:
                    reader.Skip(); break;

                case "id":
                    // Guid.Parse throws FormatException on a malformed id, which stops the load.
                    Guid = Guid.Parse(reader.ReadElementContentAsString()); break;

                case "name":
                    Name = reader.ReadElementContentAsString(); break;

                case "description":
                    Description = reader.ReadElementContentAsString(); break;

                case "enabled":
                    Enabled = IsTrue(reader.ReadElementContentAsString()); break;

                case "recurrenceType":
                    RecurrenceType = (RecurrenceType) reader.ReadElementContentAsInt(); break;

                case "firstRunTime":
                    // ReadElementContentAsDateTime reads the round-trip "O" format that WriteXml
                    // writes.
                    FirstRunTime = reader.ReadElementContentAsDateTime(); break;

                case "lastruntime":
                    LastRunTime = reader.ReadElementContentAsDateTime(); break;

                case "nextRunTime":
                    NextRunTime = reader.ReadElementContentAsDateTime(); break;

                case "mergefiles":
                    MergeFiles = IsTrue(reader.ReadElementContentAsString()); break;

                case "allowuserrun":
                    AllowUserRun = IsTrue(reader.ReadElementContentAsString()); break;

                case "recurEvery":
                    RecurEvery = reader.ReadElementContentAsInt(); break;

                case "owner":
                    Owner = reader.ReadElementContentAsString(); break;

                case "folderid":
                    FolderID = reader.ReadElementContentAsInt(); break;

                case "weeklyRecurrenceDays":
                    // The list is cleared and then filled in place, so the setter's filtering and
                    // sorting do not run here. A file can load duplicate or out-of-range values.
                    WeeklyRecurrenceDays.Clear();
                    WeeklyRecurrenceDays.ReadXml(reader, "weeklyRecurrenceDays", "day", d => (DayOfWeek) Convert.ToInt32(d));
                    break;

                case "monthlyRecurrenceMonths":
                    MonthlyRecurrenceMonths.Clear();
                    MonthlyRecurrenceMonths.ReadXml(reader, "monthlyRecurrenceMonths", "month", Convert.ToInt32);
                    break;

                case "monthlyRecurrenceDays":
                    MonthlyRecurrenceDays.Clear();
                    MonthlyRecurrenceDays.ReadXml(reader, "monthlyRecurrenceDays", "day", Convert.ToInt32);
                    break;
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            // The base fields come first, then the subclass elements, all inside one element whose
            // name comes from the subclass.
            writer.WriteStartElement(GetXmlElementName());
            writer.WriteElementString("id", Guid.ToString());
            writer.WriteElementString("name", Name);
            writer.WriteElementString("description", Description);
            writer.WriteElementString("enabled", BoolToString(Enabled));
            writer.WriteElementString("recurrenceType", Convert.ToInt32(RecurrenceType).ToString());
            // The "O" round-trip format keeps the DateTimeKind and full precision, including
            // MaxValue, so reading back gives the same value.
            writer.WriteElementString("firstRunTime", FirstRunTime.ToString("O"));
            writer.WriteElementString("nextRunTime", NextRunTime.ToString("O"));
            writer.WriteElementString("lastruntime", LastRunTime.ToString("O"));
            writer.WriteElementString("recurEvery", RecurEvery.ToString());
            writer.WriteElementString("mergefiles", BoolToString(MergeFiles));
            writer.WriteElementString("allowuserrun", BoolToString(AllowUserRun));
            writer.WriteElementString("folderid", FolderID.ToString());

            // When Owner is null or empty, no owner element is written, and on reading Owner then
            // keeps whatever value it already had.
            if (!string.IsNullOrEmpty(Owner))
                writer.WriteElementString("owner", Owner);

            WeeklyRecurrenceDays.WriteXml(writer, "weeklyRecurrenceDays", "day", d => Convert.ToInt32(d).ToString());
            MonthlyRecurrenceMonths.WriteXml(writer, "monthlyRecurrenceMonths", "month", m => m.ToString());
            MonthlyRecurrenceDays.WriteXml(writer, "monthlyRecurrenceDays", "day", d => d.ToString());

            WriteAdditionalXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Write any element that is not a schedule type specific.
        /// </summary>
        /// <param name="writer">The writer to write to.</param>
        protected abstract void WriteAdditionalXml(XmlWriter writer);
        #endregion
    }

    /// <summary>
    /// Specialised collection of schedule objects.
    /// </summary>
    /// <remarks>
    /// Schedules are polymorphic.  Only ReportSchedules are supported at present.
    /// </remarks>
    public class ScheduleCollection : SerialisableAbstractObjectCollection<Schedule>, IGuidObjectCollection<Schedule>
    {
        public ScheduleCollection() : base(@"schedules")
        {}

        /// <summary>
        /// Only reportSchedule elements can be created. Any other schedule element name throws
        /// XmlException, even though ScheduleType lists other kinds.
        /// </summary>
        protected override Schedule New(XmlReader reader)
        {
            if (reader.LocalName == @"reportSchedule")
                return new ReportSchedule();
            // The element name is part of the message so a bad file can be traced to the offending
            // element.
            throw new XmlException(@"The element '" + reader.LocalName + @"' was not valid for the current XML position.");
        }

        /// <summary>
        /// Find a schedule using its guid ID
        /// </summary>
        /// <param name="ID">ID to look for</param>
        /// <returns>The found schedule, or null if it is not there</returns>
        public Schedule this[Guid ID] => this.Where(s => s.Guid == ID).FirstOrDefault();
    }
}

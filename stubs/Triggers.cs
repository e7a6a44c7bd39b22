// Stand-in for the triggers of DorbeVex.Integration.Scheduler, the maker's wrapper of the operating
// system's task scheduler: when a saved task runs, written to and read from its task file.
using System;
using System.Linq;

namespace DorbeVex.Integration.Scheduler
{
    public enum TriggerType
    {
        RunOnce,
        Daily,
        Weekly,
        Monthly
    }

    [Flags]
    public enum DaysOfTheWeek
    {
        Sunday = 0x1,
        Monday = 0x2,
        Tuesday = 0x4,
        Wednesday = 0x8,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40
    }

    public abstract class Trigger
    {
        protected Trigger(TriggerType type, DateTime beginDate, short hour, short minute)
        {
            Type = type;
            BeginDate = beginDate;
            StartHour = hour;
            StartMinute = minute;
        }

        public TriggerType Type { get; private set; }
        public DateTime BeginDate { get; private set; }
        public short StartHour { get; private set; }
        public short StartMinute { get; private set; }
        public int DurationMinutes { get; set; }
        public int IntervalMinutes { get; set; }

        /// <summary>
        /// Whether the trigger starts on this day, which is not before BeginDate
        /// </summary>
        protected abstract bool StartsOn(DateTime day);

        /// <summary>
        /// The values of the trigger's own type, as written to the task file
        /// </summary>
        protected abstract string Details { get; }

        /// <summary>
        /// The first run after now, found by a scan day by day from the day before (whose repeats
        /// may run past midnight); DateTime.MinValue when there is none in the next ten years
        /// </summary>
        internal DateTime NextRunAfter(DateTime now)
        {
            for (var day = now.Date.AddDays(-1); day < now.Date.AddYears(10); day = day.AddDays(1))
            {
                if (day < BeginDate.Date || !StartsOn(day))
                {
                    continue;
                }
                var start = day.AddHours(StartHour).AddMinutes(StartMinute);
                for (var run = start; run < start.AddMinutes(Math.Max(DurationMinutes, 1)); run = run.AddMinutes(IntervalMinutes))
                {
                    if (run > now)
                    {
                        return run;
                    }
                    if (IntervalMinutes <= 0)
                    {
                        break;
                    }
                }
            }
            return DateTime.MinValue;
        }

        internal string Write()
        {
            return string.Join(";", Type, BeginDate.Ticks, StartHour, StartMinute, DurationMinutes, IntervalMinutes, Details);
        }

        internal static Trigger Read(string text)
        {
            var values = text.Split(';');
            var beginDate = new DateTime(long.Parse(values[1]));
            var hour = short.Parse(values[2]);
            var minute = short.Parse(values[3]);
            Trigger trigger;
            switch ((TriggerType)Enum.Parse(typeof(TriggerType), values[0]))
            {
                case TriggerType.Daily:
                    trigger = new DailyTrigger(hour, minute, short.Parse(values[6]));
                    break;
                case TriggerType.Weekly:
                    trigger = new WeeklyTrigger(hour, minute, (DaysOfTheWeek)int.Parse(values[6]), short.Parse(values[7]));
                    break;
                case TriggerType.Monthly:
                    trigger = new MonthlyTrigger(hour, minute, values[6].Split(',').Select(int.Parse).ToArray());
                    break;
                default:
                    trigger = new RunOnceTrigger(beginDate.AddHours(hour).AddMinutes(minute));
                    break;
            }
            trigger.BeginDate = beginDate;
            trigger.DurationMinutes = int.Parse(values[4]);
            trigger.IntervalMinutes = int.Parse(values[5]);
            return trigger;
        }
    }

    public class DailyTrigger : Trigger
    {
        readonly short daysInterval;

        public DailyTrigger(short hour, short minute, short daysInterval)
            : base(TriggerType.Daily, DateTime.Today, hour, minute)
        {
            this.daysInterval = daysInterval;
        }

        protected override bool StartsOn(DateTime day)
        {
            return (day - BeginDate.Date).Days % daysInterval == 0;
        }

        protected override string Details
        {
            get { return daysInterval.ToString(); }
        }
    }

    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(short hour, short minute, DaysOfTheWeek weekDays, short weeksInterval)
            : base(TriggerType.Weekly, DateTime.Today, hour, minute)
        {
            WeekDays = weekDays;
            WeeksInterval = weeksInterval;
        }

        public DaysOfTheWeek WeekDays { get; private set; }
        public short WeeksInterval { get; private set; }

        protected override bool StartsOn(DateTime day)
        {
            var weeks = (day.AddDays(-(int)day.DayOfWeek) - BeginDate.Date.AddDays(-(int)BeginDate.DayOfWeek)).Days / 7;
            return (WeekDays & (DaysOfTheWeek)(1 << (int)day.DayOfWeek)) != 0 && weeks % WeeksInterval == 0;
        }

        protected override string Details
        {
            get { return (int)WeekDays + ";" + WeeksInterval; }
        }
    }

    public class MonthlyTrigger : Trigger
    {
        public MonthlyTrigger(short hour, short minute, int[] days)
            : base(TriggerType.Monthly, DateTime.Today, hour, minute)
        {
            Days = days;
        }

        public int[] Days { get; private set; }

        protected override bool StartsOn(DateTime day)
        {
            return Days.Contains(day.Day);
        }

        protected override string Details
        {
            get { return string.Join(",", Days); }
        }
    }

    public class RunOnceTrigger : Trigger
    {
        public RunOnceTrigger(DateTime time)
            : base(TriggerType.RunOnce, time.Date, (short)time.Hour, (short)time.Minute)
        {
        }

        protected override bool StartsOn(DateTime day)
        {
            return day == BeginDate.Date;
        }

        protected override string Details
        {
            get { return ""; }
        }
    }
}

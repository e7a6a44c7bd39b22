/*
 * Wraps a scheduler library so that local and online backup jobs become named scheduled tasks, and
 * reads those tasks back. TaskService creates or updates a task from a TaskTimeBase schedule, tags
 * it with a creator string, and later finds, counts or deletes tasks by that tag. TaskTimeBase and
 * its subclasses turn daily, hourly, weekly, monthly and one-off schedules into scheduler
 * triggers. CreateTaskTime maps a stored trigger back to one of them so that past runs can be
 * estimated. Each call builds its own Scheduler, so no state is shared between calls.
 */
using System;
using System.Security.Principal;
using System.Text;
using DorbeVex.Integration.Scheduler;
using DorbeVex.Common;

namespace DorbeVex.Client.Library.TaskSheduler
{
    /// <summary>
    /// SOS Task Service
    /// </summary>
    public class TaskService
    {
        /// <summary>
        /// Delete SOS Backup Scheduled Task
        /// </summary>
        public static void DeleteSOSScheduleTask(string taskName)
        {
            // Failures are logged and swallowed, so callers cannot tell whether the task was
            // removed or never existed.
            try
            {
                Scheduler sch = new Scheduler();
                sch.DeleteTask(taskName);
            }
            catch (Exception ex)
            {
                SysLog.Error(ex, "Error deleting task at DeleteSOSScheduleTask()");
            }
        }

        /// <summary>
        /// Parameters for working program in console mode
        /// </summary>
        /// <param name="taskName">Name of the task</param>
        /// <param name="backupMode">Mode of backup full/incremental/differential</param>
        /// <param name="backupFileName">Backup imagefile</param>
        /// <returns>String of parameters</returns>
        public static string GetParametersForLocalBackup(string taskName, string backupMode, string backupFileName)
        {
            // Each value is wrapped in double quotes so that paths with spaces stay one argument,
            // e.g. ("Nightly", "full", "D:\b\img.bak") gives "Nightly" "full" "D:\b\img.bak"; a
            // value that itself contains a quote is not escaped.
            return
                string.Format("\"{0}\" \"{1}\" \"{2}\"",
                              taskName,
                              backupMode,
                              backupFileName);
        }

        /// <summary>
        /// Creates scheduled task to LocalBackup. Returns Task if successful.
        /// </summary>
        public static Task SaveTaskLocalBackup(
            TaskTimeBase taskTime,
            string taskName,
            string applicationPath,
            string backupMode,
            string backupFileName,
            bool disabled = false)
        {
            string parameters = GetParametersForLocalBackup(taskName, backupMode, backupFileName);
            // The task runs from the folder that holds the backup image; a relative backupFileName
            // is resolved against the current directory at save time.
            string workingDirectory = new System.IO.FileInfo(backupFileName).Directory.FullName;
            // Null credentials make SaveTask run the task as the current Windows user with
            // RunOnlyIfLoggedOn, and the local creator tag is what GetTasksLocalBackup and
            // ExistLocalBackupTasksName filter on later.
            return SaveTask(null, applicationPath, parameters,
                            taskName,
                            Scheduler.LocalTasksCreator, taskTime,
                            workingDirectory,
                            disabled
                );
        }

        /// <summary>
        /// Saves scheduled task
        /// </summary>
        static Task SaveTask(WindowsCredentials windowsCredentials, string applicationPath,
                             string applicationParameters, string taskName, string creator,
                             TaskTimeBase taskTime,
                             string workingDirectory,
                             bool disabled
            )
        {
            Scheduler sch = new Scheduler();
            // An existing task with the same name is reused, so saving again overwrites its
            // program, parameters and trigger instead of adding a second task.
            Task sheduledTask = sch.LoadTask(taskName);

            if (sheduledTask == null)
            {
                sheduledTask = sch.Tasks.NewTask(taskName);
            }

            if (sheduledTask == null)
            {
                SysLog.Info("Unable to create Scheduler Record. Error: NewTask() return null .");
                return null;
            }

            sheduledTask.ApplicationName = applicationPath;
            sheduledTask.Parameters = applicationParameters;
            // Clearing first leaves exactly one trigger, which CountShouldOccurred relies on when
            // it reads Triggers[0].
            sheduledTask.Triggers.Clear();
            sheduledTask.Triggers.Add(taskTime.GetTrigger());

            if (windowsCredentials != null)
            {
                // Zero clears RunOnlyIfLoggedOn, so the task can run under the given account
                // without that user being logged on.
                sheduledTask.Flags = 0;
                sheduledTask.SetAccountInformation(windowsCredentials.DomainAndLogin, windowsCredentials.Password);
            }
            else
            {
                //According http://msdn.microsoft.com/en-us/library/aa382064(VS.85).aspx
                //TASK_RUNLEVEL_DEFAULT is default value
                sheduledTask.Flags = TaskFlags.RunOnlyIfLoggedOn;
                sheduledTask.SetAccountInformation(WindowsIdentity.GetCurrent().Name, null);
            }

            // Disabled is ORed in after Flags is assigned in either branch; setting it earlier
            // would be lost when Flags is overwritten.
            if (disabled)
            {
                sheduledTask.Flags |= TaskFlags.Disabled;
            }
            sheduledTask.WorkingDirectory = workingDirectory;
            sheduledTask.Hidden = false;

            // The creator string is the only marker the lookup methods use to tell local, online
            // and unrelated tasks apart.
            sheduledTask.Creator = creator;
            try
            {
                sheduledTask.Save();
            }
            catch (Exception ex)
            {
                // On a failed save the error and the task's ExitCode are logged and null is
                // returned, the same result as when NewTask fails, so callers cannot tell the two
                // cases apart.
                SysLog.Error(ex, "Unable to create or save Scheduler Record. Error: ExitCode = {0}.",
                                 sheduledTask.ExitCode);
                return null;
            }
            return sheduledTask;
        }

        /// <summary>
        /// Names are uppercased so that ExistLocalBackupTasksName compares them without regard to
        /// case.
        /// </summary>
        static System.Collections.Specialized.StringCollection GetTasksNamesLocalBackupUpper()
        {
            var sch = new Scheduler();
            var tasksUpper = new System.Collections.Specialized.StringCollection();
            foreach (Task task in sch.Tasks)
            {
                if ((task != null) && (task.Creator == Scheduler.LocalTasksCreator))
                {
                    tasksUpper.Add(task.Name.ToUpper());
                }
            }
            return tasksUpper;
        }

        public static bool ExistLocalBackupTasksName(string taskName)
        {
            var names = GetTasksNamesLocalBackupUpper();
            // Only tasks tagged with the local creator count, so a task with the same name created
            // by another tool is not reported.
            return names.Contains(taskName.ToUpper());
        }

        public static TaskCollection GetTasksLocalBackup()
        {
            var col = new TaskCollection();
            var sch = new Scheduler();
            foreach (Task task in sch.Tasks)
            {
                if ((task != null) && (task.Creator == Scheduler.LocalTasksCreator))
                {
                    col.Add(task);
                }
            }

            return col;
        }

        /// <summary>
        /// Returns the first task tagged as online backup in enumeration order; any further ones
        /// are ignored.
        /// </summary>
        public static Task GetTaskOnlineBackup()
        {
            var sch = new Scheduler();
            foreach (Task task in sch.Tasks)
            {
                if ((task != null) && (task.Creator == Scheduler.OnlineTasksCreator))
                {
                    return task;
                }
            }
            return null;
        }

        /// <summary>
        /// Sums, over all local and online backup tasks, how many runs were due in the last days
        /// days, by stepping back from each task's next run time. For example, an hourly task every
        /// 6 hours with next run at 18:00 and a window starting at 00:00 counts 12:00 and 06:00, so
        /// 2. Tasks whose trigger cannot be mapped are logged and skipped.
        /// </summary>
        public static int CountShouldOccurred(int days)
        {
            int totalOccurredCount = 0;
            var sch = new Scheduler();

            foreach (Task task in sch.Tasks)
            {
                if ((task.Creator == Scheduler.OnlineTasksCreator) || (task.Creator == Scheduler.LocalTasksCreator))
                {
                    TaskTimeBase taskTime;
                    try
                    {
                        // Only the first trigger is used; SaveTask stores exactly one.
                        taskTime = TaskTimeBase.CreateTaskTime(task.Triggers[0]);
                    }
                    catch (Exception ex)
                    {
                        SysLog.Error(ex, "CountShouldOccurred: Error in loading ");
                        continue;
                    }
                    totalOccurredCount += taskTime.CountShouldOccurred(DateTime.Now.AddDays(-days), task.NextRunTime);
                }
            }
            return totalOccurredCount;
        }

        public static void DeleteTasksForAccount(string login)
        {
            var sch = new Scheduler();

            foreach (Task task in sch.Tasks)
            {
                // A task is deleted when its parameters contain the login followed by a space,
                // anywhere in the string; the trailing space keeps a login from matching as the
                // final token.
                if (task.Parameters.IndexOf(login + " ") != -1)
                {
                    DeleteSOSScheduleTask(task.Name);
                }
            }
        }

        public static Task GetTask(string name)
        {
            var sch = new Scheduler();
            return sch.LoadTask(name);
        }

        public enum SOSUARunMode
        {
            backupnow = 0,
            scheduledbackup = 1,
            liveprotect = 2,
            sdkgui = 3
        }

        public enum SOSUARunResult
        {
            Success = 0,
            SOSUploadagentNotFound = 1,
            BackupAlreadyRunning = 2,
            CannotDeleteTemporaryFiles = 3
        }
    }

    public abstract class TaskTimeBase
    {
        public abstract Frequency TaskFrequency { get; }

        public abstract Trigger GetTrigger();

        public abstract string ToShortString();

        protected abstract DateTime GetPrevRunTime(DateTime nextRunTime);

        /// <summary>
        /// Counts runs strictly after startTime by calling GetPrevRunTime repeatedly; nextRunTime
        /// itself is not counted. The loop ends only when a step moves time backwards, which is why
        /// TaskTimeHourly must never get an interval of 0.
        /// </summary>
        public int CountShouldOccurred(DateTime startTime, DateTime nextRunTime)
        {
            int occurredCount = 0;
            for (var prevRunTime = GetPrevRunTime(nextRunTime); prevRunTime > startTime; prevRunTime = GetPrevRunTime(prevRunTime))
            {
                occurredCount++;
            }
            return occurredCount;
        }

        public static TaskTimeBase CreateTaskTime(Trigger trigger)
        {
            // Maps a stored trigger back to a schedule object: a daily trigger with a repeat
            // interval becomes hourly, a plain daily trigger becomes daily, and weekly and monthly
            // keep their start time. Any other trigger type, including run-once, throws
            // NotSupportedException.
            if (trigger.Type == TriggerType.Daily)
            {
                DailyTrigger dailyTrigger = (DailyTrigger)trigger;
                // GetTrigger in TaskTimeHourly writes its schedule as a daily trigger with
                // IntervalMinutes set, so this check recognises it; e.g. 240 minutes gives 4 hours
                // and 90 gives 1.
                if (dailyTrigger.IntervalMinutes > 0)
                {
                    // An interval shorter than 60 minutes is read as 1 hour, because 0 hours would
                    // keep CountShouldOccurred from ever finishing for that task.
                    return new TaskTimeHourly(Math.Max(1, dailyTrigger.IntervalMinutes / 60));
                }
                // The start date and time of day are combined into one DateTime, which the
                // schedule keeps and writes back through GetTrigger.
                var time = dailyTrigger.BeginDate + TimeSpan.FromHours(dailyTrigger.StartHour) +
                           TimeSpan.FromMinutes(dailyTrigger.StartMinute);
                return new TaskTimeDaily(time, LStorage.Program.TimeFormat);
            }
            if (trigger.Type == TriggerType.Weekly)
            {
                var weekTrigger = (WeeklyTrigger)trigger;
                var time = weekTrigger.BeginDate + TimeSpan.FromHours(weekTrigger.StartHour) +
                           TimeSpan.FromMinutes(weekTrigger.StartMinute);
                return new TaskTimeWeekly(time, weekTrigger.WeekDays, weekTrigger.WeeksInterval);
            }
            if (trigger.Type == TriggerType.Monthly)
            {
                var monthlyTrigger = (MonthlyTrigger)trigger;
                var time = monthlyTrigger.BeginDate + TimeSpan.FromHours(monthlyTrigger.StartHour) +
                           TimeSpan.FromMinutes(monthlyTrigger.StartMinute);
                // Only the first day in the monthly trigger is kept; other days are dropped.
                return new TaskTimeMonthly(time, monthlyTrigger.Days[0]);
            }
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A once-a-day schedule at a fixed time; the day interval is always 1 because the only
    /// constructor sets it to everyDayInterval.
    /// </summary>
    public class TaskTimeDaily : TaskTimeBase
    {
        private const int everyDayInterval = 1;
        readonly short daysInterval;

        readonly string timeFormat;
        private DateTime startTime;

        public TaskTimeDaily(DateTime startTime, string timeFormat)
        {
            if (string.IsNullOrEmpty(timeFormat))
            {
                // An empty format is rejected as well as null, both with ArgumentNullException,
                // because ToString needs a format for the start time.
                throw new ArgumentNullException("timeFormat");
            }

            daysInterval = everyDayInterval;

            this.startTime = startTime;
            this.timeFormat = timeFormat;
        }

        public override Frequency TaskFrequency
        {
            get { return Frequency.Daily; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
        }

        public short DaysInterval
        {
            get { return daysInterval; }
        }

        public override string ToString()
        {
            return string.Format("Every day at {0}", startTime.ToString(timeFormat));
        }

        public override Trigger GetTrigger()
        {
            // Only the hour and minute of startTime go into the trigger; its date part is not
            // passed.
            return new DailyTrigger((short)startTime.Hour, (short)startTime.Minute, daysInterval);
        }

        public override string ToShortString()
        {
            return "Daily";
        }

        protected override DateTime GetPrevRunTime(DateTime nextRunTime)
        {
            // Steps back one whole day per call, so with the fixed interval of 1 a 3-day window
            // counts 3 runs.
            return nextRunTime.AddDays(-daysInterval);
        }
    }

    /// <summary>
    /// A schedule that repeats every hourInterval hours, stored as a daily trigger with a repeat
    /// interval.
    /// </summary>
    public class TaskTimeHourly : TaskTimeBase
    {
        readonly int hourInterval;

        public TaskTimeHourly(int hourInterval)
        {
            this.hourInterval = hourInterval;
        }

        public override Frequency TaskFrequency
        {
            get { return Frequency.Hourly; }
        }

        public int HourInterval
        {
            get { return hourInterval; }
        }

        public override string ToString()
        {
            return string.Format("Every {0} hours", hourInterval);
        }

        public override Trigger GetTrigger()
        {
            // The trigger starts daily at 08:00 and repeats every hourInterval*60 minutes for 1440
            // minutes, covering the whole day; e.g. 6 hours gives 360-minute repeats. The 08:00
            // start is not kept when CreateTaskTime reads the trigger back.
            return new DailyTrigger(8, 0, 1)
            {
                DurationMinutes = 1440,
                IntervalMinutes = hourInterval * 60
            };
        }

        public override string ToShortString()
        {
            return "Hourly";
        }

        protected override DateTime GetPrevRunTime(DateTime nextRunTime)
        {
            return nextRunTime.AddHours(-hourInterval);
        }
    }

    public class TaskTimeMonthly : TaskTimeBase
    {
        readonly int _dayOfMonth;
        DateTime _startTime;

        public TaskTimeMonthly(DateTime startTime, int dayOfMonth)
        {
            _startTime = startTime;
            _dayOfMonth = dayOfMonth;
        }

        public override Frequency TaskFrequency
        {
            get { return Frequency.Monthly; }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
        }

        public int DayOfMonth
        {
            get { return _dayOfMonth; }
        }

        public override string ToString()
        {
            return String.Format("Every {0} day of month at {1}", _dayOfMonth, _startTime);
        }

        public override Trigger GetTrigger()
        {
            return new MonthlyTrigger((short)_startTime.Hour, (short)_startTime.Minute, new[] {_dayOfMonth});
        }

        public override string ToShortString()
        {
            return "Monthly";
        }

        protected override DateTime GetPrevRunTime(DateTime nextRunTime)
        {
            return nextRunTime.AddMonths(-1);
        }
    }

    /// <summary>
    /// A single run at a fixed date and time; CreateTaskTime never produces it, so it is only built
    /// directly.
    /// </summary>
    public class TaskTimeOnce : TaskTimeBase
    {
        private readonly DateTime _runDateTime;

        public TaskTimeOnce(DateTime runDateTime)
        {
            _runDateTime = runDateTime;
        }

        public override Frequency TaskFrequency
        {
            get { return Frequency.Once; }
        }

        public override Trigger GetTrigger()
        {
            return new RunOnceTrigger(_runDateTime);
        }

        public override string ToString()
        {
            return string.Format("Run once at {0}", _runDateTime);
        }

        public override string ToShortString()
        {
            return "Run once";
        }

        /// <summary>
        /// Returning DateTime.MinValue makes CountShouldOccurred stop at once, so a one-off task
        /// counts 0 past runs unless startTime is itself MinValue.
        /// </summary>
        protected override DateTime GetPrevRunTime(DateTime nextRunTime)
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// A weekly schedule on one or more days, held as DaysOfTheWeek flags with a week interval.
    /// </summary>
    public class TaskTimeWeekly : TaskTimeBase
    {
        private const int everyWeekInterval = 1;

        readonly DaysOfTheWeek weekDays;
        readonly short weeksInterval;
        private DateTime startTime;

        public TaskTimeWeekly(DateTime startTime, DaysOfTheWeek weekDays, short weeksInterval)
        {
            this.startTime = startTime;
            this.weekDays = weekDays;
            this.weeksInterval = weeksInterval;
        }

        /// <summary>
        /// Builds a schedule for a single day, numbered 1 for Sunday to 7 for Saturday as in
        /// GetDayOfTheWeek, repeating every week.
        /// </summary>
        public TaskTimeWeekly(DateTime startTime, int dayNumber)
        {
            this.startTime = startTime;
            weekDays = GetDayOfTheWeek(dayNumber);
            weeksInterval = everyWeekInterval;
        }

        public override Frequency TaskFrequency
        {
            get { return Frequency.Weekly; }
        }

        public DaysOfTheWeek WeekDays
        {
            get { return weekDays; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
        }

        public short WeeksInterval
        {
            get { return weeksInterval; }
        }

        /// <summary>
        /// Lists the selected days in the UI culture's language, separated by commas, from Sunday
        /// to Saturday; e.g. Monday and Friday flags give "Monday, Friday" in English.
        /// </summary>
        protected string GetDayNames()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            if (culture.IsNeutralCulture)
            {
                // A neutral culture is swapped for a specific culture before its DateTimeFormat
                // day names are read.
                culture = System.Globalization.CultureInfo.CreateSpecificCulture(culture.Name);
            }
            var dayNames = culture.DateTimeFormat.DayNames;
            var b = new StringBuilder();
            for (var d = 1; d < 8; d++)
            {
                var day = GetDayOfTheWeek(d);
                if ((weekDays & day) == day)
                {
                    if (b.Length != 0)
                    {
                        b.Append(", ");
                    }
                    // DayNames starts at Sunday, so index d - 1 matches the Sunday-first numbering
                    // of GetDayOfTheWeek.
                    b.Append(dayNames[d - 1]);
                }
            }
            return b.ToString();
        }

        public override string ToString()
        {
            return weeksInterval == everyWeekInterval
                       ? string.Format("Weekly on {0} at {1}", GetDayNames(), startTime)
                       : string.Format("Every {0} week on {1} at {2}", weeksInterval, GetDayNames(), startTime);
        }

        /// <summary>
        /// Maps 1..7 to Sunday..Saturday; any other number throws IndexOutOfRangeException.
        /// </summary>
        static DaysOfTheWeek GetDayOfTheWeek(int dayNumber)
        {
            switch (dayNumber)
            {
                case 1:
                    return DaysOfTheWeek.Sunday;
                case 2:
                    return DaysOfTheWeek.Monday;
                case 3:
                    return DaysOfTheWeek.Tuesday;
                case 4:
                    return DaysOfTheWeek.Wednesday;
                case 5:
                    return DaysOfTheWeek.Thursday;
                case 6:
                    return DaysOfTheWeek.Friday;
                case 7:
                    return DaysOfTheWeek.Saturday;
                default:
                    throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Inverse of GetDayOfTheWeek for a single day; a value that combines several day flags
        /// falls to the default and throws NotSupportedException.
        /// </summary>
        public static int GetOneDayNumber(DaysOfTheWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DaysOfTheWeek.Sunday:
                    return 1;
                case DaysOfTheWeek.Monday:
                    return 2;
                case DaysOfTheWeek.Tuesday:
                    return 3;
                case DaysOfTheWeek.Wednesday:
                    return 4;
                case DaysOfTheWeek.Thursday:
                    return 5;
                case DaysOfTheWeek.Friday:
                    return 6;
                case DaysOfTheWeek.Saturday:
                    return 7;
                default:
                    throw new NotSupportedException();
            }
        }

        public override Trigger GetTrigger()
        {
            return new WeeklyTrigger((short)startTime.Hour, (short)startTime.Minute, weekDays, weeksInterval);
        }

        public override string ToShortString()
        {
            return "Weekly";
        }

        protected override DateTime GetPrevRunTime(DateTime nextRunTime)
        {
            // Steps back seven days per call no matter how many days are selected or what
            // weeksInterval holds, so a 14-day window counts 2 runs.
            return nextRunTime.AddDays(-7);
        }
    }

    /// <summary>
    /// Holds an account name and password that SaveTask hands to SetAccountInformation; when none
    /// is given, the task runs as the current user.
    /// </summary>
    public class WindowsCredentials
    {
        readonly string domainAndLogin;
        readonly string password;

        public WindowsCredentials(string domainAndLogin, string password)
        {
            this.domainAndLogin = domainAndLogin;
            this.password = password;
        }

        public string DomainAndLogin
        {
            get { return domainAndLogin; }
        }

        public string Password
        {
            get { return password; }
        }
    }
}

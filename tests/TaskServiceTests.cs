/*
 * Tests of TaskService and the TaskTime classes, run against the file-backed Scheduler. Each test
 * object gets a fresh folder under the temp path. The constructor puts that folder into
 * SCHEDULER_TASKS_DIR, and Dispose clears the variable and removes the folder with every task file
 * in it. Tasks are saved through TaskService (SaveLocal) or directly through Scheduler with the
 * online creator (SaveOnline), then read back through TaskService or new Scheduler().Tasks. Logged
 * errors are checked by capturing standard error around a call, and several expectations follow
 * DateTime.Today and DateTime.Now.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using DorbeVex.Client.Library.TaskSheduler;
using DorbeVex.Integration.Scheduler;
using Xunit;

// Each test points the stand-in scheduler at its own folder through the environment, so the tests
// of this class, which all use it, run one after another.
public class TaskServiceTests : IDisposable
{
    /// <summary>
    /// Only compared with the saved ApplicationName; no test starts it.
    /// </summary>
    const string App = "/opt/backup/agent.exe";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Guid-named folder and
    /// never sees another test's tasks.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Today at 09:30. The weekly, monthly and once read-backs compare it whole, so the date must
    /// match as well as the time.
    /// </summary>
    readonly DateTime nineThirty = DateTime.Today.AddHours(9).AddMinutes(30);

    public TaskServiceTests()
    {
        // Scheduler.Folder reads the variable on every access, so every later save, load and
        // delete in the test goes to this folder.
        Environment.SetEnvironmentVariable("SCHEDULER_TASKS_DIR", folder);
    }

    public void Dispose()
    {
        // Without the variable, Scheduler.Folder falls back to Tasks under local application data.
        // The folder exists only if something was saved, hence the check before the recursive
        // delete.
        Environment.SetEnvironmentVariable("SCHEDULER_TASKS_DIR", null);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The backup file is &lt;folder&gt;/images/&lt;name&gt;.img. The first test shows that this
    /// path ends up quoted in Parameters and that its folder becomes the working directory.
    /// </summary>
    Task SaveLocal(string name, TaskTimeBase time, bool disabled = false)
    {
        return TaskService.SaveTaskLocalBackup(time, name, App, "full", Path.Combine(folder, "images", name + ".img"), disabled);
    }

    /// <summary>
    /// Writes a task that has only the online creator, with no program or trigger, bypassing
    /// TaskService. This lets the tests check that TaskService tells local and online tasks apart
    /// by Creator.
    /// </summary>
    static void SaveOnline(string name)
    {
        var task = new Scheduler().Tasks.NewTask(name);
        task.Creator = Scheduler.OnlineTasksCreator;
        task.Save();
    }

    /// <summary>
    /// Redirects Console.Error to a StringWriter while the action runs and returns what was
    /// written. The finally puts the old writer back even if the action throws, so later output
    /// does not land in this buffer.
    /// </summary>
    static string LoggedBy(Action action)
    {
        var log = new StringWriter();
        var before = Console.Error;
        Console.SetError(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetError(before);
        }
        return log.ToString();
    }

    [Fact]
    public void SaveTaskLocalBackup_StoresTheTaskAndReplacesItWhenSavedAgain()
    {
        SaveLocal("Nightly", new TaskTimeDaily(nineThirty, "HH:mm"));

        var task = TaskService.GetTask("Nightly");
        Assert.Equal(App, task.ApplicationName);
        Assert.Equal("\"Nightly\" \"full\" \"" + Path.Combine(folder, "images", "Nightly.img") + "\"", task.Parameters);
        Assert.Equal(Path.Combine(folder, "images"), task.WorkingDirectory);
        Assert.Equal(Scheduler.LocalTasksCreator, task.Creator);
        Assert.Equal(TaskFlags.RunOnlyIfLoggedOn, task.Flags);
        Assert.Equal(WindowsIdentity.GetCurrent().Name, task.AccountName);
        var trigger = Assert.Single(task.Triggers);
        Assert.Equal(TriggerType.Daily, trigger.Type);
        Assert.Equal(9, trigger.StartHour);
        Assert.Equal(30, trigger.StartMinute);

        // Saving again under the same name must overwrite the file. One task remains, now with a
        // monthly trigger and Disabled added to RunOnlyIfLoggedOn.
        SaveLocal("Nightly", new TaskTimeMonthly(nineThirty, 15), disabled: true);

        task = Assert.Single(new Scheduler().Tasks);
        Assert.Equal(TriggerType.Monthly, Assert.Single(task.Triggers).Type);
        Assert.Equal(TaskFlags.RunOnlyIfLoggedOn | TaskFlags.Disabled, task.Flags);
    }

    [Fact]
    public void SaveTaskLocalBackup_ReturnsNullAndLogsWhenTheTaskCannotBeWritten()
    {
        Directory.CreateDirectory(folder);
        var plainFile = Path.Combine(folder, "file");
        File.WriteAllText(plainFile, "");
        // Puts the tasks folder below a plain file, so Directory.CreateDirectory fails with an
        // IOException. SaveTaskLocalBackup has to catch this, return null and log it.
        Environment.SetEnvironmentVariable("SCHEDULER_TASKS_DIR", Path.Combine(plainFile, "tasks"));

        Task saved = null;
        // The lambda stores the result in saved, because LoggedBy returns only the captured log.
        var log = LoggedBy(() => saved = SaveLocal("Nightly", new TaskTimeHourly(6)));

        Assert.Null(saved);
        Assert.Contains("Unable to create or save Scheduler Record", log);
    }

    [Fact]
    public void ExistLocalBackupTasksName_IgnoresCaseAndOnlineTasks()
    {
        SaveLocal("Nightly", new TaskTimeHourly(6));
        SaveOnline("Cloud");

        // The lookup ignores case, so "nIGHTLY" matches "Nightly". Cloud exists, but under the
        // online creator it does not count as a local backup.
        Assert.True(TaskService.ExistLocalBackupTasksName("nIGHTLY"));
        Assert.False(TaskService.ExistLocalBackupTasksName("Cloud"));
    }

    [Fact]
    public void GetTasksLocalBackup_ListsLocalTasksOnly()
    {
        SaveLocal("Nightly", new TaskTimeHourly(6));
        SaveLocal("Weekend", new TaskTimeHourly(12));
        SaveOnline("Cloud");

        // Sorted because Directory.GetFiles, behind Scheduler.Tasks, gives no fixed order.
        var names = TaskService.GetTasksLocalBackup().Select(t => t.Name).OrderBy(n => n);

        Assert.Equal(new[] {"Nightly", "Weekend"}, names);
    }

    [Fact]
    public void GetTaskOnlineBackup_FindsTheOnlineTask()
    {
        SaveLocal("Nightly", new TaskTimeHourly(6));
        // With only a local task saved there is no online task, and the result is null rather than
        // an exception.
        Assert.Null(TaskService.GetTaskOnlineBackup());

        SaveOnline("Cloud");

        Assert.Equal("Cloud", TaskService.GetTaskOnlineBackup().Name);
    }

    [Fact]
    public void GetTask_FindsATaskByNameOnly()
    {
        SaveLocal("Nightly", new TaskTimeHourly(6));

        Assert.Equal("Nightly", TaskService.GetTask("Nightly").Name);
        // A name with no task file gives null, as Scheduler.LoadTask returns null when the file is
        // missing.
        Assert.Null(TaskService.GetTask("Never saved"));
    }

    [Fact]
    public void DeleteSOSScheduleTask_RemovesTheTaskAndLogsAnUnknownName()
    {
        SaveLocal("Nightly", new TaskTimeHourly(6));

        TaskService.DeleteSOSScheduleTask("Nightly");
        // Scheduler.DeleteTask throws FileNotFoundException for an unknown name. The call must
        // still return normally, with the failure only logged.
        var log = LoggedBy(() => TaskService.DeleteSOSScheduleTask("Never saved"));

        Assert.Null(TaskService.GetTask("Nightly"));
        Assert.Contains("Error deleting task", log);
    }

    [Fact]
    public void DeleteTasksForAccount_DeletesTasksWhoseParametersHoldTheLoginAndASpace()
    {
        // Parameters start with the quoted task name. "alice daily" therefore holds "alice " and
        // is deleted. "alice" is followed by a quote in its Parameters, and by a dot in its image
        // path, so it stays, and "bob daily" never contains "alice".
        SaveLocal("alice daily", new TaskTimeHourly(6));
        SaveLocal("alice", new TaskTimeHourly(6));
        SaveLocal("bob daily", new TaskTimeHourly(6));

        TaskService.DeleteTasksForAccount("alice");

        Assert.Equal(new[] {"alice", "bob daily"}, new Scheduler().Tasks.Select(t => t.Name).OrderBy(n => n));
    }

    [Fact]
    public void CountShouldOccurred_CountsRunsInTheWindowAndSkipsRunOnceTasks()
    {
        SaveLocal("Daily", new TaskTimeDaily(nineThirty, "HH:mm"));
        // One start a day at 09:30 gives seven runs in any seven-day window, whatever the current
        // time.
        Assert.Equal(7, TaskService.CountShouldOccurred(7));

        TaskService.DeleteSOSScheduleTask("Daily");
        // Set for tomorrow; as a run-once task it must add nothing to the count.
        SaveLocal("Once", new TaskTimeOnce(DateTime.Now.AddDays(1)));
        SaveLocal("Hourly", new TaskTimeHourly(6));

        // The hourly trigger begins today at 08:00, so before 02:00 its next run is more than 6
        // hours away and one more run fits into the last day.
        Assert.Equal(DateTime.Now.Hour < 2 ? 5 : 4, TaskService.CountShouldOccurred(1));

        // A task written elsewhere that repeats every 30 minutes is counted once an hour,
        // instead of never finishing the count.
        TaskService.DeleteSOSScheduleTask("Hourly");
        var everyHalfHour = new Scheduler().Tasks.NewTask("Every half hour");
        everyHalfHour.Creator = Scheduler.LocalTasksCreator;
        // Interval 1 makes it fire every day from 08:00. A 1440-minute duration stepped by 30
        // minutes gives 48 starts a day in NextRunAfter.
        everyHalfHour.Triggers.Add(new DailyTrigger(8, 0, 1) {DurationMinutes = 1440, IntervalMinutes = 30});
        everyHalfHour.Save();
        // Run on its own thread so that a count that never ends fails after ten seconds instead of
        // hanging the test run.
        var counting = System.Threading.Tasks.Task.Run(() => TaskService.CountShouldOccurred(1));
        Assert.True(counting.Wait(TimeSpan.FromSeconds(10)));
        Assert.InRange(counting.Result, 24, 32);
    }

    [Fact]
    public void CreateTaskTime_ReadsEachSavedKindBack()
    {
        SaveLocal("Daily", new TaskTimeDaily(nineThirty, "HH:mm"));
        SaveLocal("Hourly", new TaskTimeHourly(6));
        SaveLocal("Weekly", new TaskTimeWeekly(nineThirty, DaysOfTheWeek.Monday | DaysOfTheWeek.Friday, 2));
        SaveLocal("Monthly", new TaskTimeMonthly(nineThirty, 15));
        SaveLocal("Once", new TaskTimeOnce(nineThirty));
        // Each check covers a save, a round trip through the task file and the conversion back
        // into a TaskTime.
        Func<string, TaskTimeBase> readBack = name => TaskTimeBase.CreateTaskTime(TaskService.GetTask(name).Triggers[0]);

        Assert.Equal(nineThirty, Assert.IsType<TaskTimeDaily>(readBack("Daily")).StartTime);
        Assert.Equal(6, Assert.IsType<TaskTimeHourly>(readBack("Hourly")).HourInterval);
        var weekly = Assert.IsType<TaskTimeWeekly>(readBack("Weekly"));
        Assert.Equal(new object[] {nineThirty, DaysOfTheWeek.Monday | DaysOfTheWeek.Friday, (short)2},
                     new object[] {weekly.StartTime, weekly.WeekDays, weekly.WeeksInterval});
        var monthly = Assert.IsType<TaskTimeMonthly>(readBack("Monthly"));
        Assert.Equal(new object[] {nineThirty, 15}, new object[] {monthly.StartTime, monthly.DayOfMonth});
        // A run-once trigger can be saved but not turned back into a TaskTime; CreateTaskTime
        // throws NotSupportedException.
        Assert.Throws<NotSupportedException>(() => readBack("Once"));
    }

    [Fact]
    public void TaskTimes_DescribeTheirSchedules()
    {
        // Pins the UI culture for the texts compared below; it is not reset afterwards.
        Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        var days = DaysOfTheWeek.Monday | DaysOfTheWeek.Friday;

        Assert.Equal(new[] {"Every day at 09:30", "Daily"}, Describe(new TaskTimeDaily(nineThirty, "HH:mm")));
        Assert.Equal(new[] {"Every 6 hours", "Hourly"}, Describe(new TaskTimeHourly(6)));
        // The expected time comes from nineThirty's default ToString, which follows the current
        // culture. The daily text is fixed instead by the "HH:mm" format passed to it.
        Assert.Equal(new[] {"Weekly on Monday, Friday at " + nineThirty, "Weekly"}, Describe(new TaskTimeWeekly(nineThirty, days, 1)));
        // With an interval of 2 the text changes form, naming the interval instead of "Weekly on".
        Assert.Equal("Every 2 week on Monday, Friday at " + nineThirty, new TaskTimeWeekly(nineThirty, days, 2).ToString());
        Assert.Equal(new[] {"Every 15 day of month at " + nineThirty, "Monthly"}, Describe(new TaskTimeMonthly(nineThirty, 15)));
        Assert.Equal(new[] {"Run once at " + nineThirty, "Run once"}, Describe(new TaskTimeOnce(nineThirty)));
    }

    static string[] Describe(TaskTimeBase time)
    {
        return new[] {time.ToString(), time.ToShortString()};
    }

    [Fact]
    public void TaskTimes_RefuseWhatTheyCannotHold()
    {
        // Friday is 0x20, bit 5 of the mask, and is expected as day 6.
        Assert.Equal(6, TaskTimeWeekly.GetOneDayNumber(DaysOfTheWeek.Friday));
        // A mask with two days has no single number and must throw NotSupportedException.
        Assert.Throws<NotSupportedException>(() => TaskTimeWeekly.GetOneDayNumber(DaysOfTheWeek.Monday | DaysOfTheWeek.Friday));
        // An empty time format is rejected with ArgumentNullException, not ArgumentException.
        Assert.Throws<ArgumentNullException>(() => new TaskTimeDaily(nineThirty, ""));
    }
}

using System;
using DorbeVex.Client.Library.TaskSheduler;

// Saves a daily local backup task from the arguments (a task name and a backup file's path), then
// lists the local backup tasks with their schedules and counts the runs of the last week.
static class Program
{
    static void Main(string[] args)
    {
        var time = DateTime.Today.AddHours(22);
        TaskService.SaveTaskLocalBackup(new TaskTimeDaily(time, LStorage.Program.TimeFormat), args[0],
                                        typeof(Program).Assembly.Location, "full", args[1]);
        foreach (var task in TaskService.GetTasksLocalBackup())
        {
            Console.WriteLine("{0}: {1}, next run {2}", task.Name,
                              TaskTimeBase.CreateTaskTime(task.Triggers[0]), task.NextRunTime);
        }
        Console.WriteLine("Runs that should have occurred in the last 7 days: {0}", TaskService.CountShouldOccurred(7));
    }
}

// Stand-in for DorbeVex.Integration.Scheduler, the maker's wrapper of the operating system's task
// scheduler, which these machines lack. It keeps each saved task as a text file in a folder (the
// environment variable SCHEDULER_TASKS_DIR, else "Tasks" under the local application data) and
// runs no program.
using System;
using System.Collections.Generic;
using System.IO;

namespace DorbeVex.Integration.Scheduler
{
    public class Scheduler
    {
        public const string LocalTasksCreator = "Local backup";
        public const string OnlineTasksCreator = "Online backup";

        internal static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("SCHEDULER_TASKS_DIR");
                return string.IsNullOrEmpty(folder)
                           ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tasks")
                           : folder;
            }
        }

        public TaskCollection Tasks
        {
            get
            {
                var tasks = new TaskCollection();
                if (Directory.Exists(Folder))
                {
                    foreach (var file in Directory.GetFiles(Folder, "*" + Task.Extension))
                    {
                        tasks.Add(Task.Read(file));
                    }
                }
                return tasks;
            }
        }

        public Task LoadTask(string name)
        {
            var file = Task.FileOf(name);
            return File.Exists(file) ? Task.Read(file) : null;
        }

        public void DeleteTask(string name)
        {
            var file = Task.FileOf(name);
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("No scheduled task named " + name, file);
            }
            File.Delete(file);
        }
    }

    public class TaskCollection : List<Task>
    {
        public Task NewTask(string name)
        {
            return new Task(name);
        }
    }

    [Flags]
    public enum TaskFlags
    {
        Disabled = 0x4,
        RunOnlyIfLoggedOn = 0x2000
    }

    public class Task
    {
        internal const string Extension = ".task";

        internal Task(string name)
        {
            Name = name;
            ApplicationName = Parameters = WorkingDirectory = Creator = AccountName = "";
            Triggers = new List<Trigger>();
        }

        public string Name { get; private set; }
        public string ApplicationName { get; set; }
        public string Parameters { get; set; }
        public string WorkingDirectory { get; set; }
        public string Creator { get; set; }
        public string AccountName { get; private set; }
        public TaskFlags Flags { get; set; }
        public bool Hidden { get; set; }
        public List<Trigger> Triggers { get; private set; }

        public int ExitCode
        {
            get { return 0; }
        }

        /// <summary>
        /// The earliest time after now at which a trigger fires, or DateTime.MinValue when none will
        /// </summary>
        public DateTime NextRunTime
        {
            get
            {
                var now = DateTime.Now;
                var next = DateTime.MaxValue;
                foreach (var trigger in Triggers)
                {
                    var run = trigger.NextRunAfter(now);
                    if (run > now && run < next)
                    {
                        next = run;
                    }
                }
                return next == DateTime.MaxValue ? DateTime.MinValue : next;
            }
        }

        public void SetAccountInformation(string account, string password)
        {
            AccountName = account ?? "";
        }

        internal static string FileOf(string name)
        {
            return Path.Combine(Scheduler.Folder, name + Extension);
        }

        public void Save()
        {
            Directory.CreateDirectory(Scheduler.Folder);
            var lines = new List<string>
            {
                "ApplicationName=" + ApplicationName,
                "Parameters=" + Parameters,
                "WorkingDirectory=" + WorkingDirectory,
                "Creator=" + Creator,
                "AccountName=" + AccountName,
                "Flags=" + (int)Flags,
                "Hidden=" + Hidden
            };
            foreach (var trigger in Triggers)
            {
                lines.Add("Trigger=" + trigger.Write());
            }
            File.WriteAllLines(FileOf(Name), lines);
        }

        internal static Task Read(string file)
        {
            var task = new Task(Path.GetFileNameWithoutExtension(file));
            foreach (var line in File.ReadAllLines(file))
            {
                var at = line.IndexOf('=');
                var value = line.Substring(at + 1);
                switch (line.Substring(0, at))
                {
                    case "ApplicationName": task.ApplicationName = value; break;
                    case "Parameters": task.Parameters = value; break;
                    case "WorkingDirectory": task.WorkingDirectory = value; break;
                    case "Creator": task.Creator = value; break;
                    case "AccountName": task.AccountName = value; break;
                    case "Flags": task.Flags = (TaskFlags)int.Parse(value); break;
                    case "Hidden": task.Hidden = bool.Parse(value); break;
                    case "Trigger": task.Triggers.Add(Trigger.Read(value)); break;
                }
            }
            return task;
        }
    }
}

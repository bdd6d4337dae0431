// Stand-in for the Windows Task Scheduler, which this machine lacks (the TaskScheduler package's
// TaskService throws NotSupportedException here). It carries only the members of
// Microsoft.Win32.TaskScheduler that Helper's ScheduledTasks and ScanTask use, and keeps each
// registered task as a JSON file named after the task in the folder TaskService.Folder. Nothing is
// ever run: the scheduler's only work here is to keep, list, change and delete the tasks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum DaysOfTheWeek : short { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, AllDays = 127 }
    public enum TaskLogonType { None, Password, S4U, InteractiveToken, Group, ServiceAccount, InteractiveTokenOrPassword }
    public enum TaskRunLevel { LUA, Highest }
    public enum TaskTriggerType { Event, Time, Daily, Weekly }
    public enum TaskActionType { Execute }

    public class TaskService : IDisposable
    {
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tasks");
        public static TaskService Instance { get; } = new TaskService();
        public TaskFolder RootFolder { get; } = new TaskFolder();
        public IEnumerable<Task> AllTasks => RootFolder.AllTasks;
        public TaskDefinition NewTask() => new TaskDefinition();
        public Task GetTask(string name) => RootFolder.AllTasks.FirstOrDefault(t => t.Name == name);
        public void Dispose() { }
    }

    public class TaskFolder
    {
        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        public IEnumerable<Task> AllTasks => !Directory.Exists(TaskService.Folder) ? new List<Task>()
            : Directory.GetFiles(TaskService.Folder).Select(f => new Task(Path.GetFileName(f), JsonConvert.DeserializeObject<TaskDefinition>(File.ReadAllText(f), Json))).ToList();

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var task = new Task(path, definition);
            task.Save();
            return task;
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            var file = Path.Combine(TaskService.Folder, name);
            if (File.Exists(file))
                File.Delete(file);
            else if (exceptionOnNotExists)
                throw new FileNotFoundException("The task does not exist.", name);
        }
    }

    public class Task
    {
        internal Task(string name, TaskDefinition definition) { Name = name; Definition = definition; }
        public string Name { get; }
        public TaskDefinition Definition { get; }

        public bool Enabled
        {
            get { return Definition.Settings.Enabled; }
            set { Definition.Settings.Enabled = value; Save(); }
        }

        // DateTime.MinValue when the task is disabled or none of its triggers fires again.
        public DateTime NextRunTime => !Enabled ? DateTime.MinValue
            : Definition.Triggers.Select(t => t.NextRun(DateTime.Now)).Where(d => d != DateTime.MinValue).DefaultIfEmpty().Min();

        internal void Save()
        {
            Directory.CreateDirectory(TaskService.Folder);
            File.WriteAllText(Path.Combine(TaskService.Folder, Name), JsonConvert.SerializeObject(Definition, TaskFolder.Json));
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; set; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; set; } = new TaskPrincipal();
        public TaskSettings Settings { get; set; } = new TaskSettings();
        public List<Trigger> Triggers { get; set; } = new List<Trigger>();
        public List<Action> Actions { get; set; } = new List<Action>();
    }

    public class RegistrationInfo { public string Description { get; set; } }

    public class TaskPrincipal
    {
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskSettings
    {
        public bool Enabled { get; set; } = true;
        public bool StartWhenAvailable { get; set; }
        public bool Hidden { get; set; }
        public bool StopIfGoingOnBatteries { get; set; } = true;
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public IdleSettings IdleSettings { get; set; } = new IdleSettings();
        public ProcessPriorityClass Priority { get; set; } = ProcessPriorityClass.BelowNormal;
    }

    public class IdleSettings { public bool StopOnIdleEnd { get; set; } = true; }

    public class RepetitionPattern { public TimeSpan Interval { get; set; } }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }
        public DateTime EndBoundary { get; set; } = DateTime.MaxValue;
        public RepetitionPattern Repetition { get; set; } = new RepetitionPattern();
        public abstract TaskTriggerType TriggerType { get; }
        internal abstract bool RunsOn(DateTime day);

        // The first start at the trigger's time of day after now, within the week ahead.
        internal DateTime NextRun(DateTime now)
        {
            var first = StartBoundary > now ? StartBoundary.Date : now.Date;
            // This stub looks only eight days ahead and ignores Repetition, so a repeating or
            // rarer trigger gets DateTime.MinValue or its first daily start. The Task Scheduler
            // itself honours both.
            for (int i = 0; i < 8; i++)
            {
                var run = first.AddDays(i) + StartBoundary.TimeOfDay;
                if (run >= StartBoundary && run > now && run <= EndBoundary && RunsOn(run))
                    return run;
            }
            return DateTime.MinValue;
        }
    }

    public class TimeTrigger : Trigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Time;
        internal override bool RunsOn(DateTime day) => day.Date == StartBoundary.Date;
    }

    public class DailyTrigger : Trigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Daily;
        internal override bool RunsOn(DateTime day) => true;
    }

    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek = DaysOfTheWeek.Sunday, short weeksInterval = 1)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }
        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }
        public override TaskTriggerType TriggerType => TaskTriggerType.Weekly;
        /// <summary>
        /// WeeksInterval is ignored here: every listed day of every week counts. The Task Scheduler
        /// runs the task only every WeeksInterval-th week.
        /// </summary>
        internal override bool RunsOn(DateTime day) => DaysOfWeek.HasFlag((DaysOfTheWeek)(1 << (int)day.DayOfWeek));
    }

    public abstract class Action { public abstract TaskActionType ActionType { get; } }

    public class ExecAction : Action
    {
        public ExecAction(string path = null, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public override TaskActionType ActionType => TaskActionType.Execute;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.TaskScheduler;
using AvSrvEngine;
using Setup;
using Action = Microsoft.Win32.TaskScheduler.Action;
using File = System.IO.File;

namespace Helper
{
    public class ScheduledTasks
    {

        public enum TaskType
        {
            PopupTask,
            ScanTask
        }

        public static string PopupTaskName
        {
            get { return string.Format("{0}PopupTask", LabelSetup.LabelNameNoSpace); }
        }

        public static string ScanTaskNamePrefix
        {
            get { return string.Format("{0}ScanTask", LabelSetup.LabelNameNoSpace); }
        }

        public static string UpdateDefinitionsTaskName
        {
            get { return string.Format("{0}UpdateDefinitionsTask", LabelSetup.LabelNameNoSpace); }
        }

        public static string SkipUac
        {
            get { return string.Format("{0}SkipUACTask2", LabelSetup.LabelNameNoSpace); }
        }

        /// <summary>
        /// Gets the path to the main assembly
        /// </summary>
        private static string GetMainAssemblyLocation()
        {
            // Returns null when the directory is unknown or when no executable named after the
            // label exists there.
            string dir = GetMainAssemblyDir();
            if (dir == null) return null;
            string mainAssemblyLoc = Path.Combine(dir, string.Format("{0}.exe", LabelSetup.LabelNameNoSpace));
            if (File.Exists(mainAssemblyLoc))
                return mainAssemblyLoc;
            return null;
        }

        /// <summary>
        /// Gets the directory of the main assembly
        /// </summary>
        private static string GetMainAssemblyDir()
        {
            // Assembly.Location is empty for an assembly loaded from bytes, and then this returns
            // null.
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(directory))
                return directory;
            return null;
        }

        /// <summary>
        /// Creates the popup tasks.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="args">The args.</param>
        /// <param name="create">if set to <c>true</c> [create].</param>
        public static void CreatePopupTask(DateTime startTime, string args, bool create)
        {
            string directory = GetMainAssemblyDir();
            // The directory check comes first, so when the directory is unknown nothing is deleted
            // even with create false.
            if (directory == null) return;
            if (!create)
            {
                DeleteTask(PopupTaskName);
                return;
            }
            var runPath = Path.Combine(directory, "IxreRa.exe");

            // A year of 1901 or earlier, or a time of exactly midnight, counts as not provided and
            // gives 17:00 today. Otherwise the hour and minute are kept on today's date and the
            // seconds are dropped, so 21:15:40 becomes 21:15:00 today.
            DateTime startTimeCopy;
            // Use User provided time if available, otherwise use default (next evening)
            if (startTime.Year > 1901 && (startTime.Hour > 0 || startTime.Minute > 0 || startTime.Second > 0))
                startTimeCopy = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, startTime.Hour,
                    startTime.Minute, 0);
            else
                startTimeCopy = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 17, 00, 00);
            var td = TaskService.Instance.NewTask();
            td.RegistrationInfo.Description = PopupTaskName;
            td.Principal.LogonType = TaskLogonType.InteractiveToken;
            td.Settings.StartWhenAvailable = true;

            var dt = new DailyTrigger {StartBoundary = startTimeCopy};
            td.Triggers.Add(dt);

            // Empty args are passed as null, so the action has no argument string.
            td.Actions.Add(string.IsNullOrEmpty(args) ? new ExecAction(runPath, null, null) : new ExecAction(runPath, args, null));
            try
            {
                TaskService.Instance.RootFolder.RegisterTaskDefinition(PopupTaskName, td);
            }
            catch (Exception e)
            {
                Logger.AppendLine("            Create Popup Task failed. " + "Reason: ", e.Message, true);
            }
        }

        /// <summary>
        /// Gets a TaskDef item by PopupTaskName or ScanTaskName
        /// </summary>
        private static Task GetTask(TaskType taskType)
        {
            string name;
            switch (taskType)
            {
                // Only PopupTask maps to a name; ScanTask falls through to
                // ArgumentOutOfRangeException.
                case TaskType.PopupTask:
                    name = PopupTaskName;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("taskType");
            }
            return GetTask(name);
        }

        /// <summary>
        /// Gets a TaskDef item by name. Name may include path info or no path info. If no Path Info is supplied
        /// the item is looked for at the root.
        /// </summary>
        /// <param name="name">Full name or base name.</param>
        /// <returns></returns>
        private static Task GetTask(string name)
        {
            using (var ts = new TaskService())
            {
                // Every failure is reported as null, so a missing task and an unreadable one look
                // the same.
                try
                {
                    return ts.GetTask(name);
                }
                catch
                {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Delete the task.
        /// </summary>
        /// <param name="taskName">Name of the task.</param>
        public static void DeleteTask(string taskName)
        {
            try
            {
	        // The inner overload already catches its own failures, so this catch covers creating
	        // the TaskService.
	        using (var ts = new TaskService())
	        {
		        DeleteTask(ts, taskName);
		    }
            }
            catch (Exception e)
            {
                Logger.AppendLine(string.Format("Error while deleting task {0}. Reason: ", taskName), e.StackTrace, false);
            }
            
        }

        /// <summary>
        /// Delete the Task from the task scheduler.
        /// </summary>
        /// <param name="ts"><see cref="TaskService"/></param>
        /// <param name="taskDesc">name of the task to be deleted</param>
        public static void DeleteTask(TaskService ts,string taskDesc)
        {

            try
            {
                // With false, a task that does not exist is not an error. Failures are logged and
                // never thrown.
                ts.RootFolder.DeleteTask(taskDesc, false);
            }
            catch (Exception e)
            {
                Logger.AppendLine(string.Format("          Deleting Task failed. "), e.Message, true);
            }
        }

        public static void RunSkipUac()
        {
            string runPath = Path.Combine(GetMainAssemblyDir(), "SkipUAC.exe");

            if (!File.Exists(runPath))
            {
                return;
            }

            // An existing task is left as it is, so its settings are never updated here.
            if (GetTask(SkipUac) != null)
            {
                return;
            }

            using (var ts = new TaskService())
            {
                var td = ts.NewTask();
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
                td.RegistrationInfo.Description = "SkipUAC";
                td.Settings.Hidden = true;
                td.Settings.StopIfGoingOnBatteries = false;
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.IdleSettings.StopOnIdleEnd = false;
                td.Settings.Priority = ProcessPriorityClass.High;

                td.Actions.Add(new ExecAction(runPath, "smfs /task:c:\\ixrera.exe /start /tray", null));

                ts.RootFolder.RegisterTaskDefinition(SkipUac, td);
            }
        }


        ///<summary>
        /// Removes all tasks from task scheduler
        ///</summary>
        public static void RemoveAllTasks()
        {
            var ts = new TaskService();
            try
            {
                foreach (var task in ts.AllTasks)
                {
                    // A task matches on name prefix, name suffix or description, which also
                    // catches the guid-named push tasks through their description. A failed delete
                    // is logged by DeleteTask and the loop goes on; an enumeration error ends the
                    // whole loop.
                    if (task.Name.StartsWith(LabelSetup.LabelNameNoSpace) ||
                        task.Name.EndsWith(LabelSetup.LabelNameNoSpace) ||
                        ((task.Definition.RegistrationInfo.Description != null) &&
                         task.Definition.RegistrationInfo.Description.Contains(LabelSetup.LabelNameNoSpace)))
                    {
                        DeleteTask(ts, task.Name);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.AppendLine("Cannot enumerate all tasks. Reason: ", e.Message, true);
            }
            finally
            {
                ts.Dispose();
            }
        }


        #region methods related to scheduled scans

        /// <summary>
        /// Save the ScanTask into the task scheduler with version v1.3.
        /// The ScanTask allows now to run the new ScanType types.
        /// </summary>
        /// <param name="scanTask"></param>
        public static void SaveScanTask(ScanTask scanTask)
        {
            // Nothing is written when the stored task already matches; otherwise it is deleted and
            // created again.
            var task = GetTask(scanTask.TaskName);
            if (task != null)
            {
                if (TaskMatchesScanTask(task, scanTask))
                {
                    return;
                }

                RecreateTask(task, scanTask);
                return;
            }

            CreateTask(scanTask);
        }

        private static void RecreateTask(Task task, ScanTask scanTask)
        {
            TaskService taskService = new TaskService();
            try
            {
                try
                {
                    taskService.RootFolder.DeleteTask(scanTask.TaskName, false);
                }
                catch (UnauthorizedAccessException unauthAccessExc)
                {
                    Logger.AppendLine("Could not access scheduler:" + unauthAccessExc.Message, string.Empty, true);

                    try
                    {
                        // The helper is started elevated through the shell with "runas", so a UAC
                        // prompt can appear, and declining it throws into the catch below. The
                        // wait is capped at 5 seconds.
                        Process deleteSchedulerTaskProcess = Process.Start(new ProcessStartInfo(GetIxreRaHelperLoc())
                        {
                            Verb = "runas",
                            UseShellExecute = true,
                            Arguments = string.Format("deleteTask {0} {1}", scanTask.TaskName, scanTask.Guid)
                        });

                        if (deleteSchedulerTaskProcess != null)
                        {
                            deleteSchedulerTaskProcess.WaitForExit(5000);
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.AppendLine("Could not start process to set shedule:" + exc.Message, string.Empty, false);
                    }

                }
                catch (Exception deleteException)
                {
                    Logger.AppendLine("Could not delete scheduler:" + deleteException.Message, string.Empty, false);
                }

                // This runs whether the delete succeeded, went to the helper or failed outright.
                CreateTask(scanTask);
            }
            finally
            {
                taskService.Dispose();
            }
        }

        private static void CreateTask(ScanTask scanTask)
        {

            var runPath = GetIxreRaLoc();
            if (runPath == null) return;

            using (var taskService = new TaskService())
            {
                try
                {
                    var td = taskService.NewTask();
                    // The ScheduleID is stored as the description. LoadScanTask and
                    // TaskMatchesScanTask parse it back as an int, and cleanup deletes a prefixed
                    // task whose description is not an integer.
                    td.RegistrationInfo.Description = scanTask.ScheduleID.ToString();
                    td.Principal.LogonType = TaskLogonType.InteractiveToken;
                    td.Settings.StartWhenAvailable = true;

                    // The Sunday given to the constructor is replaced by the selected days two
                    // lines below.
                    var wt = new WeeklyTrigger(DaysOfTheWeek.Sunday);
                    wt.StartBoundary = scanTask.StartDt;
                    wt.DaysOfWeek = GetDays(scanTask);
                    td.Triggers.Add(wt);

                    td.Settings.StartWhenAvailable = true;

                    td.Actions.Add(new ExecAction(runPath, scanTask.Arguments, null));

                    // Enabled is set on the task returned by registration.
                    taskService.RootFolder.RegisterTaskDefinition(scanTask.TaskName, td).Enabled = scanTask.Enabled;
                }
                catch (Exception e)
                {
                    Logger.AppendLine(string.Format("          Saving Scheduled task failed."), e.Message, true);
                }
            }
        }

        /// <summary>
        /// Unlike GetMainAssemblyLocation, this does not check that the file exists.
        /// </summary>
        private static string GetIxreRaLoc()
        {
            string asmDir = GetMainAssemblyDir();
            if (asmDir != null)
                return Path.Combine(asmDir, $"{LabelSetup.LabelNameNoSpace}.exe");
            return null;
        }

        /// <summary>
        /// This path comes from the running process's executable directory, not from this
        /// assembly's directory as the other paths do.
        /// </summary>
        private static string GetIxreRaHelperLoc()
        {
            string asmDir = Path.GetDirectoryName(Application.ExecutablePath);
            return Path.Combine(asmDir, "SkipUAC.exe");
        }

        private static DaysOfTheWeek GetDays(ScanTask scanTask)
        {
            // Day flags in DaysOfTheWeek run from Sunday = 1 to Saturday = 64, so masking with bit
            // 7 clears every day and the checks below start from no days. For example, selecting
            // Monday and Friday gives Monday | Friday, and selecting nothing leaves the value
            // empty.
            var result = DaysOfTheWeek.AllDays;

            //clear whole byte
            result &= (DaysOfTheWeek)0b1000_0000;

            if (scanTask.Monday)
                result |= DaysOfTheWeek.Monday;
            if (scanTask.Tuesday)
                result |= DaysOfTheWeek.Tuesday;
            if (scanTask.Wednesday)
                result |= DaysOfTheWeek.Wednesday;
            if (scanTask.Thursday)
                result |= DaysOfTheWeek.Thursday;
            if (scanTask.Friday)
                result |= DaysOfTheWeek.Friday;
            if (scanTask.Saturday)
                result |= DaysOfTheWeek.Saturday;
            if (scanTask.Sunday)
                result |= DaysOfTheWeek.Sunday;

            return result;
        }

        private static bool TaskMatchesScanTask(Task task, ScanTask scanTask)
        {
            if (task.Enabled != scanTask.Enabled)
            {
                return false;
            }

            if (task.Definition.Actions.Count != 1 || task.Definition.Actions[0].ActionType != TaskActionType.Execute)
            {
                return false;
            }

            if (string.IsNullOrEmpty(task.Definition.RegistrationInfo.Description))
            {
                return false;
            }

            // The parsed description only has to be an integer; it is not compared with
            // ScheduleID.
            int scheduleIDearly;
            if (!int.TryParse(task.Definition.RegistrationInfo.Description, out scheduleIDearly))
            {
                return false;
            }

            // Make sure the type is correct. 
            var taction = task.Definition.Actions[0] as ExecAction;
            if (taction == null)
            {
                return false;
            }

            if (taction.Path != scanTask.RunPath)
            {
                return false;
            }

            if (taction.Arguments != scanTask.Arguments)
            {
                return false;
            }

            if (task.Definition.Triggers.Count != 1 || task.Definition.Triggers[0].TriggerType != TaskTriggerType.Weekly)
            {
                return false;
            }

            var trigger = task.Definition.Triggers[0] as WeeklyTrigger;
            if (trigger == null)
            {
                return false;
            }

            // Only the time of day is compared; the date of StartBoundary may differ.
            if (trigger.StartBoundary.TimeOfDay != scanTask.StartDt.TimeOfDay)
            {
                return false;
            }

            if (trigger.WeeksInterval != 1)
            {
                return false;
            }

            // Days are checked in one direction only: each day set on scanTask must be on the
            // trigger, but extra days on the trigger do not cause a mismatch.
            if (!trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Sunday) && scanTask.Sunday)
            {
                return false;
            }

            if (!trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Monday) && scanTask.Monday)
            {
                return false;
            }

            if (!trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Tuesday) && scanTask.Tuesday)
            {
                return false;
            }

            if (!trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Wednesday) && scanTask.Wednesday)
            {
                return false;
            }

            if (!trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Thursday) && scanTask.Thursday)
            {
                return false;
            }

            if (!trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Friday) && scanTask.Friday)
            {
                return false;
            }

            if (!trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Saturday) && scanTask.Saturday)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// load the new v1.3 scan tasks from the task scheduler
        /// </summary>
        /// <returns></returns>
        public static List<ScanTask> LoadScanTasksAndPerformCleanup()
        {
            var scanTasks = new List<ScanTask>();
            using (var taskService = new TaskService())
            foreach (var task in taskService.RootFolder.AllTasks)
            {
                if (!task.Name.StartsWith(ScanTaskNamePrefix))
                {
                    continue;
                }

                // Any task with the scan prefix that LoadScanTask rejects is deleted here. That
                // covers a non-integer description, anything but exactly one exec action, an
                // invalid scan type, an empty path, or anything but exactly one weekly trigger.
                // The elevated fallback passes an empty guid because none was parsed.
                ScanTask scanTask = LoadScanTask(task);
                if (scanTask == null)
                {
                    try
                    {
                        taskService.RootFolder.DeleteTask(task.Name, false);
                        continue;
                    }
                    catch (UnauthorizedAccessException unauthAccessExc)
                    {
                        Logger.AppendLine("Could not access scheduler:" + unauthAccessExc.Message, string.Empty, true);

                        try
                        {
                            Process deleteSchedulerTaskProcess = Process.Start(new ProcessStartInfo(GetIxreRaHelperLoc())
                            {
                                Verb = "runas",
                                UseShellExecute = true,
                                Arguments = string.Format("deleteTask {0} {1}", task.Name, Guid.Empty)
                            });

                            if (deleteSchedulerTaskProcess != null)
                            {
                                deleteSchedulerTaskProcess.WaitForExit(5000);
                            }
                        }
                        catch (Exception exc)
                        {
                            Logger.AppendLine("Could not start process to set shedule:" + exc.Message, string.Empty, false);
                        }
                    }
                    catch (Exception deleteException)
                    {
                        Logger.AppendLine("Could not delete scheduler:" + deleteException.Message, string.Empty, false);
                    }

                    continue;
                }

                scanTasks.Add(scanTask);
            }

            return scanTasks;
        }

        /// <summary>
        /// If there are no scheduled scans present in the task scheduler.
        /// And the IxreRa has been installed from scratch by the user
        /// manually. For example not by the update.
        /// </summary>
        public static void CreateDefaultScanTask(string[] args)
        {
            if (DefaultScanTaskAlreadyCreated())
            {
                // If the person manually deleted all the scheduled scan tasks. 
                // Despite the fact the program created a default scheduled scan task 
                // earlier on. We must assume the person has tweaked their preferences 
                // so that not to have the schedule popping up. But if all schedules  
                // get deleted by accident the below statement comes into effect. 
                // We dont want to create the default scan schedule on manual launch 
                // of IxreRa. 
                return;
            }

            bool running;
            // args.Contains matches a whole argument exactly and is case-sensitive. With
            // /noTrayArgs the default task is created; without it, the task is created only when
            // the state file already exists.
            if (args != null && args.Length > 0 && args.Contains("/noTrayArgs"))
                running = false;
            else
                running = !File.Exists(Helper.AppData + Helper.DefaultScanTaskStateTxt);

            if (running)
            {
                // Does not want to run with tray meaning its not running from the update. 
                return;
            }

            try
            {
                // Loading also deletes unreadable scan tasks before the next id is picked from the
                // ones that remain.
                var scanTasks = ScheduledTasks.LoadScanTasksAndPerformCleanup();
                var scanTask = new ScanTask(true){ScheduleID = FindNextId(scanTasks)};
                // The default schedule is Mondays at 06:27, dated today.
                scanTask.StartDt = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 06, 27, 00);
                scanTask.Enabled = true;

                scanTask.Sunday = false;
                scanTask.Monday = true;
                scanTask.Tuesday = false;
                scanTask.Wednesday = false;
                scanTask.Thursday = false;
                scanTask.Friday = false;
                scanTask.Saturday = false;

                SaveScanTask(scanTask);

                WriteDefaultScanTaskState();
            }
            catch (Exception e)
            {
                Logger.AppendLine("Error while trying to create Default scan task. " + e.StackTrace, string.Empty, false);
            }


        }


        public static void WriteDefaultScanTaskState()
        {
            try
            {
                // Only the file's existence is checked elsewhere; it holds no content.
                File.Create(Helper.AppData + Helper.DefaultScanTaskStateTxt).Dispose();
            }
            catch
            {
                // No security concern. Just write. 
            }
        }

        /// <summary>
        /// Default Scan task is when the person went and installed IxreRa manually.
        /// The first thing it will do is create a default scan schedule. 
        /// This test ensures that it has only been created once. 
        /// Even if the person deletes the task IxreRa won't 
        /// pop-up the scheduled scan wizard. Only on the very first time will it
        /// do that. 
        /// </summary>
        public static bool DefaultScanTaskAlreadyCreated()
        {
            bool taskExist = false;

            using (var taskService = new TaskService())
            {
                foreach (var task in taskService.RootFolder.AllTasks)
                {
                    if (task.Name.StartsWith(ScanTaskNamePrefix))
                    {
                        var scanTask = LoadScanTask(task);
                        // Guid.Empty marks the default scan task. ParseGuid returns Guid.Empty
                        // whenever no guid can be read, so any readable scan task without one also
                        // counts as the default.
                        if (scanTask != null && scanTask.Guid == System.Guid.Empty)
                        {
                            taskExist = true;
                            break;
                        }
                    }
                }
            }

            return taskExist;
        }

        /// <summary>
        /// Load the new v1.3 Scan task.
        /// It supports the new ScanTypes flag type.
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private static ScanTask LoadScanTask(Task task)
        {
            var scanTask = new ScanTask(false);

            int ovar;
            if (!int.TryParse(task.Definition.RegistrationInfo.Description, out ovar))
            {
                //This task doesn't belong to us, or it lacks integral data
                return null;
            }
            scanTask.ScheduleID = ovar;
            scanTask.Enabled = task.Enabled;

            if (task.Definition.Actions.Count == 1 && task.Definition.Actions[0].ActionType == TaskActionType.Execute)
            {
                var action = task.Definition.Actions[0] as ExecAction;
                scanTask.Arguments = action.Arguments;

                ScanTypes type = ParseType(action.Arguments);
                if (type == ScanTypes.Invalid)
                {
                    return null;
                }
                scanTask.ScanType = new ScanType(type);

                scanTask.Guid = ParseGuid(action.Arguments);

                string exePath = action.Path;
                if ((string.IsNullOrEmpty(exePath)))
                {
                    return null;
                }
                scanTask.RunPath = exePath;
            }
            else
            {
                return null;
            }

            if (task.Definition.Triggers.Count == 1 && task.Definition.Triggers[0].TriggerType == TaskTriggerType.Weekly)
            {
                var trigger = task.Definition.Triggers[0] as WeeklyTrigger;
                scanTask.StartDt = trigger.StartBoundary;

                scanTask.Monday = trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Monday);
                scanTask.Tuesday = trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Tuesday);
                scanTask.Wednesday = trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Wednesday);
                scanTask.Thursday = trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Thursday);
                scanTask.Friday = trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Friday);
                scanTask.Saturday = trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Saturday);
                scanTask.Sunday = trigger.DaysOfWeek.HasFlag(DaysOfTheWeek.Sunday);
            }
            else
            {
                return null;
            }

            return scanTask;
        }

        /// <summary>
        /// Arguments are split on single spaces and must give exactly four tokens, with the guid
        /// fourth. Any other shape, or an unparsable fourth token, yields Guid.Empty.
        /// </summary>
        public static Guid ParseGuid(string arguments)
        {
            if (string.IsNullOrEmpty(arguments))
            {
                return Guid.Empty;
            }

            var splitArgs = arguments.Split(' ');
            if (splitArgs.Length != 4)
            {
                return Guid.Empty;
            }

            Guid guid;
            if (Guid.TryParse(splitArgs[3], out guid))
            {
                return guid;
            }

            return Guid.Empty;
        }

        public static ScanTypes ParseType(string arguments)
        {
            if (string.IsNullOrEmpty(arguments))
            {
                return ScanTypes.Invalid;
            }

            // The scan type is the third space-separated token; with fewer than three tokens the
            // type is Invalid.
            return ScanType.StringToTypeOfScan(arguments.Split(' ').ElementAtOrDefault(2));
        }

        public static void RemoveScanTask(ScanTask task)
        {
            var ts = new TaskService();
            try
            {
                ts.RootFolder.DeleteTask(task.TaskName, false);
                
                try
                {
                    // These files are removed only after the scheduler delete has succeeded;
                    // failures here are ignored.
                    File.Delete($"{Helper.ScanFolderListFileSchedulerPrefix}{task.Guid}");

                    if (task.Guid == Guid.Empty)
                    {
                        File.Delete(Helper.AppData + Helper.DefaultScanTaskStateTxt);
                    }
                }
                catch
                {}
            }
            catch (UnauthorizedAccessException unauthAccessExc)
            {
                Logger.AppendLine("Could not access scheduler:" + unauthAccessExc.Message, string.Empty, true);

                try
                {
                    Process deleteSchedulerTaskProcess = Process.Start(new ProcessStartInfo(GetIxreRaHelperLoc())
                    {
                        Verb = "runas",
                        UseShellExecute = true,
                        Arguments = $"deleteTask {task.TaskName} {task.Guid}"
                    });

                    if (deleteSchedulerTaskProcess != null)
                    {
                        deleteSchedulerTaskProcess.WaitForExit(5000);
                    }
                }
                catch (Exception exc)
                {
                    Logger.AppendLine("Could not start process to set shedule:" + exc.Message, string.Empty, false);
                }

            }
            catch (Exception e)
            {
                Logger.AppendLine("Could not delete scheduler:" + e.Message, string.Empty, false);
            }
            finally
            {
                ts.Dispose();
            }
        }

        public static void EnableDisableScanTask(ScanTask scanTask)
        {
            try
            {
                var task = GetTask(scanTask.TaskName);
                if (task == null)
                {
                    return;
                }

                // Only the scheduler's task is deleted: the folder list file for this guid and the
                // default-task state file stay for the task created again below.
                DeleteTask(scanTask.TaskName);

                // Enabled is flipped on the passed object itself, so the caller's ScanTask holds
                // the new state.
                scanTask.Enabled = !scanTask.Enabled;
                CreateTask(scanTask);
            }
            catch
            {
                // No security risk if enable / disable 1 schedule fails 
            }
        }

        public static bool TimeAlreadyExists(ScanTask scanTask)
        {
            var taskService = new TaskService();
            try
            {
                foreach (var task in taskService.RootFolder.AllTasks)
                {
                    if (task.Name.StartsWith(ScanTaskNamePrefix))
                    {
                        var tempid = GetTaskId(task.Name);
                        // The task with the same id suffix as scanTask is skipped so an edited
                        // schedule does not clash with its own stored copy. Only the first trigger
                        // is examined.
                        if (task.Definition.Triggers != null && task.Definition.Triggers.Count > 0 &&
                            GetTaskId(scanTask.TaskName) != tempid)
                        {
                            var trig = task.Definition.Triggers[0] as WeeklyTrigger;
                            if (trig != null)
                            {
                                var dt = trig.StartBoundary;
                                // A clash is any shared day at the same hour and minute; seconds
                                // are ignored.
                                if (scanTask.Monday && trig.DaysOfWeek.HasFlag(DaysOfTheWeek.Monday) &&
                                    scanTask.StartDt.Hour == dt.Hour && scanTask.StartDt.Minute == dt.Minute)
                                {
                                    return true;
                                }

                                if (scanTask.Tuesday && trig.DaysOfWeek.HasFlag(DaysOfTheWeek.Tuesday) &&
                                    scanTask.StartDt.Hour == dt.Hour && scanTask.StartDt.Minute == dt.Minute)
                                {
                                    return true;
                                }

                                if (scanTask.Wednesday && trig.DaysOfWeek.HasFlag(DaysOfTheWeek.Wednesday) &&
                                    scanTask.StartDt.Hour == dt.Hour && scanTask.StartDt.Minute == dt.Minute)
                                {
                                    return true;
                                }

                                if (scanTask.Thursday && trig.DaysOfWeek.HasFlag(DaysOfTheWeek.Thursday) &&
                                    scanTask.StartDt.Hour == dt.Hour && scanTask.StartDt.Minute == dt.Minute)
                                {
                                    return true;
                                }

                                if (scanTask.Friday && trig.DaysOfWeek.HasFlag(DaysOfTheWeek.Friday) &&
                                    scanTask.StartDt.Hour == dt.Hour && scanTask.StartDt.Minute == dt.Minute)
                                {
                                    return true;
                                }

                                if (scanTask.Saturday && trig.DaysOfWeek.HasFlag(DaysOfTheWeek.Saturday) &&
                                    scanTask.StartDt.Hour == dt.Hour && scanTask.StartDt.Minute == dt.Minute)
                                {
                                    return true;
                                }

                                if (scanTask.Sunday && trig.DaysOfWeek.HasFlag(DaysOfTheWeek.Sunday) &&
                                    scanTask.StartDt.Hour == dt.Hour && scanTask.StartDt.Minute == dt.Minute)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                taskService.Dispose();
            }

            return false;
        }

        public static string GetTaskId(string taskName)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                return string.Empty;
            }

            if (taskName.Length < ScanTaskNamePrefix.Length)
            {
                return string.Empty;
            }

            // The id is the text after the prefix, so the prefix followed by "3" gives "3". A name
            // exactly as long as the prefix gives an empty string.
            return taskName.Substring(ScanTaskNamePrefix.Length);
        }

        /// <summary>
        /// Next Scheduled scan date and time
        /// </summary>
        /// <returns></returns>
        public static DateTime NextScanSchedule()
        {
            // DateTime.MaxValue is returned when no enabled scan task is found; disabled tasks are
            // skipped.
            var retVal = DateTime.MaxValue;

            var taskService = new TaskService();
            try
            {
                foreach (Task task in taskService.RootFolder.AllTasks)
                {
                    if (task.Name.StartsWith(ScanTaskNamePrefix))
                    {
                        if (task.Enabled)
                        {
                            if (task.NextRunTime < retVal)
                            {
                                retVal = task.NextRunTime;
                            }
                        }
                    }
                }
            }
            finally
            {
                taskService.Dispose();
            }

            return retVal;
        }

        /// <summary>
        /// Locate a task id that allows a new entry
        /// </summary>
        public static int FindNextId(List<ScanTask> tasks)
        {
            // The result is the highest id plus one, and gaps are not reused. An empty list gives
            // 1, and ids 1 and 4 give 5.
            var retVal = 0;
            foreach (var st in tasks)
            {
                if (st.ScheduleID > retVal)
                {
                    retVal = st.ScheduleID;
                }
            }

            return retVal + 1;
        }


        #endregion

        #region Login Page

        public static void CreateAutoUpdateSchedule()
        {
            var runPath = GetIxreRaLoc();
            if (runPath == null) return;

            using (var taskService = new TaskService())
            {
                try
                {
                    // An existing task is always deleted first, so a changed interval replaces it.
                    // With -1 the task is removed and nothing is created.
                    if (GetTask(UpdateDefinitionsTaskName) != null || Global.Settings.DefinitionsUpdateInterval == -1)
                    {
                        DeleteTask(taskService, UpdateDefinitionsTaskName);

                        // Since user has disabled auto updates exit here after the schedule has been removed.
                        if (Global.Settings.DefinitionsUpdateInterval == -1)
                            return;
                    }

                    var td = taskService.NewTask();
                    td.Principal.RunLevel = TaskRunLevel.Highest;
                    td.Principal.LogonType = TaskLogonType.InteractiveToken;

                    Trigger trigger = new DailyTrigger {StartBoundary = DateTime.Now};

                    double interval = GetScheduleInterval();
                    // Other negative values also leave no task, since any existing one was already
                    // deleted above.
                    if (interval < 0)
                        return;

                    trigger.Repetition.Interval = TimeSpan.FromHours(interval);

                    td.Triggers.Add(trigger);
                    td.Actions.Add(new ExecAction(runPath, "/updateDefs", null));

                    taskService.RootFolder.RegisterTaskDefinition(UpdateDefinitionsTaskName, td).Enabled = true;
                }
                catch (Exception e)
                {
                    Logger.AppendLine(string.Format("CreateAutoUpdateSchedule()."), e.Message, true);
                }
            }
        }

        /// <returns>A negative value if update is disabled.
        /// Otherwise the interval in hours; setting values above 100
        /// hold the interval in minutes plus 100.</returns>
        private static double GetScheduleInterval()
        {
            var value = Global.Settings.DefinitionsUpdateInterval;
            if (value < 0)
            {
                return value;
            }
            
            // Values above 100 hold minutes plus 100: 130 gives (130 - 100) / 60 = 0.5 hours, and
            // 160 gives 1 hour. Values from 0 to 100 are hours as they stand, so 100 means 100
            // hours and 3 means 3 hours.
            if (value > 100)
            {
                return (value - 100) / (double)60;
            }
            
            return value;
        }

        #endregion

        /// <summary>
        /// Update Guard Push Notifications
        /// </summary>
        public static void CreatePushPopupTask(DateTime runTime, string guid, string imageLink, string clickLink)
        {
            var directory = GetMainAssemblyDir();
            if (directory == null) return;

            var runPath = Path.Combine(directory, "SkipUAC.exe");

            // Only a moment that has already passed is moved; its time of day is kept and only the
            // date changes. A time of day not later than now goes to tomorrow, and so does one
            // less than an hour ahead; anything else stays today. With the clock at 14:00, 15:30
            // stays today, while 14:40 and 09:00 move to tomorrow.
            if (runTime <= DateTime.Now)
            {
                var compare = TimeSpan.Compare(runTime.TimeOfDay, DateTime.Now.TimeOfDay);
                var chosenDate = DateTime.Now;
                if (compare == 0 || compare == -1)
                {
                    chosenDate = DateTime.Now.Add(new TimeSpan(1, 0, 0, 0));
                }
                else
                {
                    var ts = runTime.TimeOfDay;
                    ts = ts.Subtract(DateTime.Now.TimeOfDay);
                    if (ts.TotalHours < 1)
                    {
                        chosenDate = DateTime.Now.Add(new TimeSpan(1, 0, 0, 0));
                    }
                }
                runTime = new DateTime(chosenDate.Year, chosenDate.Month, chosenDate.Day, runTime.Hour, runTime.Minute, runTime.Second);
            }

            
            using (var taskService = new TaskService())
            {
                // A guid listed in Recorded.txt means the popup already ran, so its task, named by
                // that guid, is deleted and no new one is created.
                if (PushPopupAlreadyExecuted(guid))
                {
                    DeleteTask(guid);
                    return;
                }
                
                var td = taskService.NewTask();
                // The task is registered under the guid, which holds no label, so the label in the
                // description is what lets RemoveAllTasks find it.
                td.RegistrationInfo.Description = LabelSetup.LabelNameNoSpace;
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
                td.Settings.StartWhenAvailable = true;

                // The trigger expires 30 hours after its start.
                var timeTrigger =
                    new TimeTrigger
                    {
                        StartBoundary = runTime,
                        EndBoundary = runTime.Add(new TimeSpan(30, 0, 0))
                    };
                Trigger trigger = timeTrigger;
                
                td.Triggers.Add(trigger);

                var args = string.Format("notif {0} {1} {2}", QuoteArgument(guid), QuoteArgument(imageLink),
                    QuoteArgument(clickLink ?? string.Empty));
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StartWhenAvailable = true;

                td.Actions.Add(new ExecAction(runPath, args, null));
                try
                {
                    // The task name is the guid itself, which is what the delete above relies on.
                    taskService.RootFolder.RegisterTaskDefinition(guid, td);
                    Logger.AppendLine("There has been a scheduled task to pop-up this message.", string.Empty, false);
                }
                catch (Exception e)
                {
                    Logger.AppendLine("Error occurred while trying to create scheduled task: " + e.Message,
                                      "Please investigate further. ", true
                        );
                }
            }
        }

        /// <summary>
        /// Quotes a single command-line argument so that it is parsed as exactly one argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Values with no space, tab, newline, vertical tab or quote are returned unchanged.
            // Null or empty gives an empty string without quotes.
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] {' ', '\t', '\n', '\v', '"'}) < 0)
                return value ?? string.Empty;

            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes are literal unless they come before a quote, so before an embedded
                // quote they are doubled and one more is added as its escape. For example, say
                // "hi" becomes "say \"hi\"".
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: a b\ becomes
            // "a b\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Has the update notification been executed already. 
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        private static bool PushPopupAlreadyExecuted(string guid)
        {
            var appDataDir = Path.Combine(Installation.AppData, "Recorded.txt");
            if (!File.Exists(appDataDir)) return false;

            using (var reader = new StreamReader(appDataDir))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines are trimmed and compared case-insensitively. A missing file means the
                    // popup has not run.
                    if (guid.Equals(line.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Prevents IxreRa from popping up the same notification message twice
                        return true;
                    }
                }
            }

            return false;
        }
    }

}

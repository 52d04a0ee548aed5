/*
 * Stand-in for the Windows Task Scheduler library (the TaskScheduler package needs Windows' Task Scheduler, a host
 * program): the members the setup wizard calls. Each registered task is kept as an XML file under the folder
 * COBRA_TASKS_DIR (by default TaskScheduler in the user's local application data), at its path: Cobra\Task is
 * Cobra/Task.xml, so GetTask finds what was registered and DeleteTask removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel { LUA, Highest }
    public enum TaskInstancesPolicy { Parallel, Queue, IgnoreNew, StopExisting }
    public enum TaskCreation { Create = 2, Update = 4, CreateOrUpdate = 6 }
    public enum TaskLogonType { None, Password, S4U, InteractiveToken }

    public class TaskService : IDisposable
    {
        internal static string Root
        {
            get
            {
                var lDir = Environment.GetEnvironmentVariable("COBRA_TASKS_DIR");
                return string.IsNullOrEmpty(lDir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler") : lDir;
            }
        }

        internal static string FileOf(string aPath)
        {
            return Path.Combine(new[] { Root }.Concat(aPath.Split('\\').Where(p => p.Length > 0)).ToArray()) + ".xml";
        }

        public TaskFolder RootFolder { get { return new TaskFolder(""); } }
        public TaskFolder GetFolder(string aPath) { return new TaskFolder(aPath); }
        public TaskDefinition NewTask() { return new TaskDefinition(); }

        public Task GetTask(string aPath)
        {
            return File.Exists(FileOf(aPath)) ? new Task(aPath, XDocument.Load(FileOf(aPath))) : null;
        }

        /// <summary>
        /// This stub's Dispose does nothing, while the library's TaskService releases its
        /// connection to Windows Task Scheduler.
        /// </summary>
        public void Dispose() { }
    }

    public class TaskFolder
    {
        readonly string Path;
        internal TaskFolder(string aPath) { Path = aPath; }

        public void DeleteTask(string aName, bool exceptionOnNotExists = true)
        {
            var lFile = TaskService.FileOf(Path + "\\" + aName);
            if (!File.Exists(lFile))
            {
                if (exceptionOnNotExists) throw new FileNotFoundException("La tarea no existe.", aName);
                return;
            }
            File.Delete(lFile);
        }

        /// <summary>
        /// The library registers the task with Windows Task Scheduler, which then runs it on its
        /// triggers. This stub only writes the XML file, so the task never runs, and it ignores the
        /// user id, the password and the SDDL.
        /// </summary>
        public Task RegisterTaskDefinition(string aPath, TaskDefinition aDefinition, TaskCreation aCreation, string aUserId, string aPassword,
            TaskLogonType aLogonType, string aSddl)
        {
            var lPath = Path.Length == 0 ? aPath : Path + "\\" + aPath;
            var lFile = TaskService.FileOf(lPath);
            if (File.Exists(lFile) && aCreation == TaskCreation.Create) throw new InvalidOperationException("La tarea ya existe.");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(lFile));
            var lSettings = aDefinition.Settings;
            var lXml = new XDocument(new XElement("Task", new XAttribute("path", lPath), new XAttribute("logonType", aLogonType),
                new XElement("Description", aDefinition.RegistrationInfo.Description),
                new XElement("RunLevel", aDefinition.Principal.RunLevel),
                new XElement("Settings", new XAttribute("Hidden", lSettings.Hidden), new XAttribute("StartWhenAvailable", lSettings.StartWhenAvailable),
                    new XAttribute("MultipleInstances", lSettings.MultipleInstances), new XAttribute("StopIfGoingOnBatteries", lSettings.StopIfGoingOnBatteries),
                    new XAttribute("DisallowStartIfOnBatteries", lSettings.DisallowStartIfOnBatteries)),
                aDefinition.Triggers.Select(t => new XElement("TimeTrigger", new XAttribute("StartBoundary", t.StartBoundary.ToString("s")),
                    new XAttribute("Interval", t.Repetition.Interval), new XAttribute("Duration", t.Repetition.Duration), new XAttribute("Enabled", t.Enabled))),
                aDefinition.Actions.Select(a => new XElement("Exec", new XAttribute("Path", a.Path), new XAttribute("Arguments", a.Arguments ?? ""),
                    new XAttribute("WorkingDirectory", a.WorkingDirectory ?? "")))));
            lXml.Save(lFile);
            return new Task(lPath, lXml);
        }
    }

    public class Task
    {
        internal Task(string aPath, XDocument aXml) { Path = aPath; Xml = aXml; }
        public string Path { get; }
        public string Name { get { return Path.Split('\\').Last(); } }
        /// <summary>The task as it was kept when registered.</summary>
        public XDocument Xml { get; }
    }

    public class TaskDefinition
    {
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public List<TimeTrigger> Triggers { get; } = new List<TimeTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class TaskPrincipal { public TaskRunLevel RunLevel { get; set; } }
    public class TaskRegistrationInfo { public string Description { get; set; } }

    public class TaskSettings
    {
        public bool Hidden { get; set; }
        public bool StartWhenAvailable { get; set; }
        public TaskInstancesPolicy MultipleInstances { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
    }

    public class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public class TimeTrigger
    {
        public DateTime StartBoundary { get; set; }
        public RepetitionPattern Repetition { get; } = new RepetitionPattern();
        public bool Enabled { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string aPath, string aArguments, string aWorkingDirectory)
        {
            Path = aPath; Arguments = aArguments; WorkingDirectory = aWorkingDirectory;
        }
        public string Path { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; }
    }
}

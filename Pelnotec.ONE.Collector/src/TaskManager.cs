/*
 * Discovers task plugins in a Tasks folder beside the running assembly and runs them one after
 * another. Run composes the plugins into _tasks before filtering and running them, so loading must
 * come first on the same instance. A load failure other than a type load error is logged by Run
 * and ends that run. A failure in one task is logged and the next task still runs.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Pelnotec.ONE.CardPublisher;

namespace Pelnotec.ONE.Collector
{
    public class TaskManager
    {
        readonly Logger _logger = new Logger("TaskManager");

        /// <summary>
        /// Set by ComposeParts in LoadTasks to every ITask export found in the scanned files.
        /// </summary>
        [ImportMany(typeof(ITask))]
        private ITask[] _tasks;

        public void Run(string taskName = null)
        {
            try
            {
                LoadTasks();

                RunTasks(taskName);
            }
            catch (Exception e)
            {
                _logger.Log(e.ToString(), EventLogEntryType.Error);
            }
        }

        private void LoadTasks()
        {
            var tasksFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Tasks");
            _logger.Log($"Loading tasks at : {tasksFolder}  ...", EventLogEntryType.Information);

            try
            {
                // Only files ending in .Task.dll are scanned.
                var directoryCatalog = new DirectoryCatalog(tasksFolder,
                    "*.Task.dll");
                var container = new CompositionContainer(directoryCatalog);
                container.ComposeParts(this);

                foreach (var filePath in directoryCatalog.LoadedFiles)
                {
                    _logger.Log($"Looked at [{filePath}] for tasks", EventLogEntryType.Information);
                }

                foreach (var task in _tasks)
                {
                    _logger.Log($"Loaded task : Id [{task.Id}] Name: [{task.Name}] DisplayName : [{task.DisplayName}] ", EventLogEntryType.Information);
                }
            }
            catch (ReflectionTypeLoadException reflectionTypeLoadException)
            {
                // Type load errors are logged together with each loader exception, and loading
                // still reports that it finished.
                _logger.Log(reflectionTypeLoadException.ToString(), EventLogEntryType.Error);
                foreach (var loadError in reflectionTypeLoadException.LoaderExceptions)
                {
                    _logger.Log(loadError.ToString(), EventLogEntryType.Error);
                }
            }

            _logger.Log("Tasks finished loading.", EventLogEntryType.Information);
        }

        private void RunTasks(string taskName)
        {
            // A null or empty taskName selects all tasks. Otherwise names are compared ignoring
            // case, so "Cleanup" matches "cleanup" but not "CleanupLogs".
            var tasksQuery = _tasks.Where(x => string.IsNullOrEmpty(taskName) || string.Equals(x.Name, taskName, StringComparison.CurrentCultureIgnoreCase));
            foreach (var task in tasksQuery.ToArray())
            {
                try
                {
                    _logger.Log($"Running task : [{task.Name}] Display Name: [{task.DisplayName}] ID : [{task.Id}]", EventLogEntryType.Information);

                    task.Run();
                }
                catch (Exception e)
                {
                    _logger.Log(e.ToString(), EventLogEntryType.Error);
                }
            }
        }
    }
}

/*
 * Schedules collector runs and task runs on two independent timers, and can also run a single
 * named collector once. Each timer fires once, runs its job, then rearms itself with the interval
 * read from configuration at that moment.
 */
using System.Timers;

namespace Pelnotec.ONE.Collector
{
    public class Listener
    {
        private readonly Timer _timerCollectors = new Timer();
        private readonly Timer _timerTasks = new Timer();

        public void Init()
        {
            // Hook up the Elapsed event for the timer. 
            _timerCollectors.Elapsed += (sender, args) => { ExecuteCollectorTimerJob(); };
            // An interval of 1 ms makes the first run start almost at once. With AutoReset false,
            // a run cannot overlap the next one, because the timer is restarted only in the
            // finally block after the job ends.
            _timerCollectors.Interval = 1;
            _timerCollectors.AutoReset = false;
            _timerCollectors.Start();

            _timerTasks.Elapsed += (sender, args) => { ExecuteTasksTimerJob(); };
            _timerTasks.Interval = 1; 
            _timerTasks.AutoReset = false;
            _timerTasks.Start();
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, outside the timers.
        /// </summary>
        public void StartSingle(string collectorName)
        {
            var collectorManager = new CollectorManager();
            collectorManager.Collect(collectorName);
        }

        public void Stop()
        {
            _timerCollectors.Close();
            _timerTasks.Close();
        }

        private void ExecuteCollectorTimerJob()
        {
            try
            {
                var collectorManager = new CollectorManager();
                collectorManager.Collect();
            }
            finally
            {
                _timerCollectors.Interval = Configuration.CollectorsTimerInterval;
                _timerCollectors.Start();
            }
        }

        private void ExecuteTasksTimerJob()
        {
            try
            {
                var taskManager = new TaskManager();
                taskManager.Run();
            }
            finally
            {
                _timerTasks.Interval = Configuration.TasksTimerInterval;
                _timerTasks.Start();
            }
        }
    }
}

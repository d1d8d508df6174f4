/*
 * Runs an action on the thread pool and, if it throws, runs it again after a fixed delay until a
 * set number of attempts is used up. QueueTask checks the arguments and wraps them in a private
 * AgentTask, whose attempt counter goes up at the start of each run. RunTask logs the outcome and
 * then does one of two things: it arms the task's one-shot timer, which calls RunTask again with
 * the same task, or it disposes the task. The timer is rearmed only after a run finishes, so no
 * two runs of one task overlap.
 */
using System;
using System.Threading;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Enables retrying agent administrative tasks in the event of error.
    /// </summary>
    public static class AgentTaskQueue
    {
        /// <summary>
        /// Queues an administrative task to be executed by the thread pool.
        /// </summary>
        /// <param name="action">Action to perform.</param>
        /// <param name="attemptCount">Maximum number of attempts at performing the action.</param>
        /// <param name="retryDelay">Delay in milliseconds between each attempt at the action.</param>
        /// <param name="description">Human-readable description of the action.</param>
        public static void QueueTask(Action action, int attemptCount, int retryDelay, string description)
        {
            if( action == null )
                throw new ArgumentNullException("action");
            if( attemptCount < 1 )
                throw new ArgumentOutOfRangeException("attemptCount");
            if( retryDelay < 0 )
                throw new ArgumentOutOfRangeException("retryDelay");

            // A null description is stored as an empty string, so Description is never null in the
            // log messages.
            var task = new AgentTask(action, attemptCount, retryDelay, description ?? string.Empty);
            ThreadPool.QueueUserWorkItem(RunTask, task);
        }

        private static void RunTask(object arg)
        {
            var currentTask = (AgentTask)arg;
            // The counter is raised before the action runs, so retry tells whether any attempts
            // remain after this one. With attemptCount 2, the first run makes it 1 (1 < 2, retry
            // allowed) and the second makes it 2 (no retry). With attemptCount 1, the action is
            // never retried.
            bool retry = currentTask.IncrementAttempt();
            try
            {
                Logger.Debug("Running task: " + currentTask.Description);
                currentTask.Action();
                Logger.Debug("Task completed successfully: " + currentTask.Description);
                // A success clears retry, so the task is disposed below instead of being
                // rescheduled.
                retry = false;
            }
            catch( Exception ex )
            {
                if( retry )
                {
                    // The delay is shown as a TimeSpan, so a RetryDelay of 5000 ms prints as
                    // 00:00:05.
                    Logger.Warning(string.Format("Task \"{0}\" failed; will try again in {1} ({2})", currentTask.Description, new TimeSpan(0, 0, 0, 0, currentTask.RetryDelay), ex.Message));
                }
                else
                {
                    // This branch is reached only when the counter has reached TotalAttempts, so
                    // the configured maximum is also the number of attempts made.
                    Logger.Error(string.Format("Task \"{0}\" failed after {1} attempts ({2})", currentTask.Description, currentTask.TotalAttempts, ex.Message));
                }
            }

            if( retry )
            {
                // The next run happens on the timer thread after RetryDelay ms and goes through
                // this same method.
                currentTask.SetTimer();
            }
            else
            {
                currentTask.Dispose();
            }
        }

        private sealed class AgentTask : IDisposable
        {
            private int currentAttempt;
            private Timer timer;

            public AgentTask(Action action, int attemptCount, int retryDelay, string description)
            {
                this.Action = action;
                this.TotalAttempts = attemptCount;
                this.RetryDelay = retryDelay;
                this.Description = description;
            }

            public int TotalAttempts { get; private set; }
            public int CurrentAttempt { get { return this.currentAttempt; } }
            public int RetryDelay { get; private set; }
            public Action Action { get; private set; }
            public string Description { get; private set; }

            public bool IncrementAttempt()
            {
                // Interlocked.Increment returns the new value, so the comparison uses the count
                // that includes the current attempt.
                return (Interlocked.Increment(ref this.currentAttempt) < this.TotalAttempts);
            }

            public void SetTimer()
            {
                if( timer == null )
                {
                    // A period of -1 makes the timer fire once per arming. The first retry creates
                    // it; later retries rearm the same timer with Change.
                    this.timer = new Timer(AgentTaskQueue.RunTask, this, this.RetryDelay, -1);
                }
                else
                {
                    this.timer.Change(this.RetryDelay, -1);
                }
            }

            /// <summary>
            /// Only the timer is released. A task that succeeded or failed without a retry never
            /// created one.
            /// </summary>
            public void Dispose()
            {
                if( this.timer != null )
                {
                    this.timer.Dispose();
                }
            }
        }
    }
}

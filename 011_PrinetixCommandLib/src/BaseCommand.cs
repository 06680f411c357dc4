using System;
using System.Threading;

namespace Prinetix.CommandLib
{
    public delegate void CommandCompletedHandler(BaseCommand sender, ExecutionState execState);

    /// <summary>
    /// A job that a CommandMediator runs on its worker thread: DoTask, or SimulateDoTask in simulation mode.
    /// </summary>
    public abstract class BaseCommand
    {
        private readonly object _Lock = new object();
        private bool _StopRequested;
        private bool _Finished;
        private bool _Aborting;
        private Thread _Worker;

        /// <summary>
        /// The mediator running the command; set before DoTask starts.
        /// </summary>
        protected CommandMediator _OwningMediator;

        /// <summary>
        /// Time limit in milliseconds; 0 (the default) means none. A command still running at the limit is stopped
        /// and completes with a TimeoutException as its error.
        /// </summary>
        public int TimeOut { get; set; }

        /// <summary>
        /// Raised once on the worker thread when the command has finished, after the mediator is idle again.
        /// </summary>
        public event CommandCompletedHandler Completed;

        protected abstract void DoTask();

        /// <summary>
        /// Runs instead of DoTask in simulation mode; by default it does nothing, so no hardware is touched.
        /// </summary>
        protected virtual void SimulateDoTask()
        {
        }

        /// <summary>
        /// Called once when the command is stopped before it finished, to leave the hardware safe.
        /// </summary>
        protected virtual void CleanUpOnAbort()
        {
        }

        /// <summary>
        /// Stops the command: CleanUpOnAbort runs once, then the worker thread running DoTask is aborted and the
        /// command completes as Cancelled. Does nothing once the command has finished or was already stopped.
        /// </summary>
        public void Stop()
        {
            lock (_Lock)
            {
                if (_Finished || _StopRequested)
                    return;
                _StopRequested = true;
            }
            CleanUpOnAbort();
            Thread worker;
            lock (_Lock)
            {
                if (_Finished || _Worker == null)
                    return;
                worker = _Worker;
                _Aborting = true;
            }
            worker.Abort();
        }

        internal bool StopRequested
        {
            get { lock (_Lock) { return _StopRequested; } }
        }

        internal void Run(CommandMediator mediator, bool simulate)
        {
            lock (_Lock)
            {
                if (_StopRequested)
                    return;
                _Worker = Thread.CurrentThread;
            }
            _OwningMediator = mediator;
            if (simulate)
                SimulateDoTask();
            else
                DoTask();
        }

        /// <summary>
        /// Marks the command finished; true when a stop is already aborting its worker.
        /// </summary>
        internal bool Finish()
        {
            lock (_Lock)
            {
                _Finished = true;
                return _Aborting;
            }
        }

        internal void RaiseCompleted(ExecutionState state)
        {
            CommandCompletedHandler handler = Completed;
            if (handler != null)
                handler(this, state);
        }
    }

    /// <summary>
    /// How a command ended: Error holds the exception of a failed or timed-out command.
    /// </summary>
    public class ExecutionState
    {
        public enum ExecutionStatus
        {
            Running,
            Completed,
            Cancelled,
            Error
        }

        public ExecutionStatus Status { get; internal set; }

        public Exception Error { get; internal set; }
    }
}

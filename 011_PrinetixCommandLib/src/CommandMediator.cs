using System;
using System.Threading;

namespace Prinetix.CommandLib
{
    public enum CommandMediatorState
    {
        Idle,
        Busy
    }

    public delegate void StateChangedDelegate(CommandMediator sender, CommandMediatorState state);

    public delegate void ExceptionDelegate(CommandMediator sender, Exception handledException);

    /// <summary>
    /// Runs one command at a time on a worker thread and reports its state, errors and completion.
    /// </summary>
    public class CommandMediator
    {
        private readonly object _Lock = new object();
        private BaseCommand _Current;
        private CommandMediatorState _State = CommandMediatorState.Idle;
        private Logger _Logger = new Logger();

        public event StateChangedDelegate StateChanged;

        /// <summary>
        /// Raised on the worker thread with the exception a command's DoTask threw.
        /// </summary>
        public event ExceptionDelegate Exception;

        public CommandMediatorState State
        {
            get { lock (_Lock) { return _State; } }
        }

        /// <summary>
        /// Commands run SimulateDoTask instead of DoTask.
        /// </summary>
        public bool IsSimulationMode { get; set; }

        /// <summary>
        /// The log commands write to; an unopened logger until SetLogger is called.
        /// </summary>
        public Logger Logger
        {
            get { return _Logger; }
        }

        public void SetLogger(Logger logger)
        {
            _Logger = logger ?? new Logger();
        }

        /// <summary>
        /// Starts the command on a worker thread and returns its state, which is updated when it ends. Throws
        /// InvalidOperationException while another command runs.
        /// </summary>
        public ExecutionState ExecuteCommand(BaseCommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            lock (_Lock)
            {
                if (_State == CommandMediatorState.Busy)
                    throw new InvalidOperationException("A command is already running.");
                _State = CommandMediatorState.Busy;
                _Current = command;
            }
            OnStateChanged(CommandMediatorState.Busy);

            ExecutionState state = new ExecutionState { Status = ExecutionState.ExecutionStatus.Running };
            bool simulate = IsSimulationMode;
            Thread worker = new Thread(() => Run(command, state, simulate));
            worker.IsBackground = true;
            worker.Name = command.GetType().Name;
            worker.Start();
            return state;
        }

        /// <summary>
        /// Stops the running command, if any.
        /// </summary>
        public void Cancel()
        {
            BaseCommand current;
            lock (_Lock)
            {
                current = _Current;
            }
            if (current != null)
                current.Stop();
        }

        private void Run(BaseCommand command, ExecutionState state, bool simulate)
        {
            bool timedOut = false;
            Timer timer = null;
            if (command.TimeOut > 0)
            {
                timer = new Timer(delegate
                {
                    timedOut = true;
                    command.Stop();
                }, null, command.TimeOut, Timeout.Infinite);
            }

            try
            {
                try
                {
                    command.Run(this, simulate);
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    state.Error = ex;
                    _Logger.LogException("Command " + command.GetType().Name + " failed.", ex);
                    ExceptionDelegate handler = Exception;
                    if (handler != null)
                        handler(this, ex);
                }
                // A stop that came before Finish has its abort on the way, which ends this wait.
                if (command.Finish())
                    Thread.Sleep(Timeout.Infinite);
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
                command.Finish();
            }
            finally
            {
                if (timer != null)
                    timer.Dispose();
            }

            if (state.Error == null && timedOut)
                state.Error = new TimeoutException("Command " + command.GetType().Name + " did not finish within " + command.TimeOut + " ms.");
            if (state.Error != null)
                state.Status = ExecutionState.ExecutionStatus.Error;
            else if (command.StopRequested)
                state.Status = ExecutionState.ExecutionStatus.Cancelled;
            else
                state.Status = ExecutionState.ExecutionStatus.Completed;

            lock (_Lock)
            {
                _Current = null;
                _State = CommandMediatorState.Idle;
            }
            OnStateChanged(CommandMediatorState.Idle);
            command.RaiseCompleted(state);
        }

        private void OnStateChanged(CommandMediatorState state)
        {
            StateChangedDelegate handler = StateChanged;
            if (handler != null)
                handler(this, state);
        }
    }
}

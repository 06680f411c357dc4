/*
 * Drives the command mediator with two small commands. GateCommand blocks in DoTask until the test
 * releases it, which lets a test act while a command is running; PlainCommand only counts its
 * runs. Wait subscribes to Completed before starting, so a fast command cannot finish unobserved,
 * and returns the final ExecutionState. The tests cover one-at-a-time execution, cancellation,
 * errors and time-outs, simulation mode, and the logger's line format under concurrent writers.
 */
using System;
using System.IO;
using System.Threading;
using Prinetix.CommandLib;
using Xunit;

namespace Prinetix.Tests
{
    public class CommandLibTests
    {
        class GateCommand : BaseCommand
        {
            /// <summary>
            /// Started is set once the task runs and Release lets it finish. DoTask waits at most
            /// 10 s, so a test that never releases still ends.
            /// </summary>
            public readonly ManualResetEvent Release = new ManualResetEvent(false);
            public readonly ManualResetEvent Started = new ManualResetEvent(false);
            /// <summary>
            /// When set, DoTask throws it after release, which drives the error path.
            /// </summary>
            public Exception Failure;
            /// <summary>
            /// The counters show which of the three overrides the mediator called and how often.
            /// </summary>
            public int Tasks, Simulations, CleanUps;

            protected override void DoTask()
            {
                Tasks++;
                _OwningMediator.Logger.LogMessage("gate task");
                Started.Set();
                Release.WaitOne(10000);
                if (Failure != null)
                    throw Failure;
            }

            protected override void SimulateDoTask()
            {
                Simulations++;
            }

            protected override void CleanUpOnAbort()
            {
                CleanUps++;
            }
        }

        class PlainCommand : BaseCommand
        {
            public int Tasks;
            /// <summary>
            /// Only DoTask is overridden, so in simulation mode nothing of this command runs.
            /// </summary>
            protected override void DoTask() { Tasks++; }
        }

        static ExecutionState Wait(BaseCommand command, Action start, int timeout = 10000)
        {
            var done = new ManualResetEvent(false);
            ExecutionState result = null;
            // The handler is attached before start(), so a command that completes on another
            // thread before WaitOne is still caught.
            command.Completed += (sender, state) => { result = state; done.Set(); };
            start();
            Assert.True(done.WaitOne(timeout));
            return result;
        }

        [Fact]
        public void RunsOneCommandAtATimeAndIsIdleBeforeCompleted()
        {
            var mediator = new CommandMediator();
            var states = new System.Collections.Generic.List<CommandMediatorState>();
            mediator.StateChanged += (sender, state) => { lock (states) states.Add(state); };
            var first = new GateCommand();
            var second = new PlainCommand();
            CommandMediatorState stateInCompleted = CommandMediatorState.Busy;
            // Inside the first command's Completed handler the mediator is already Idle, so it
            // accepts the second command from there.
            first.Completed += (sender, state) =>
            {
                stateInCompleted = mediator.State;
                mediator.ExecuteCommand(second);
            };

            ExecutionState result = Wait(second, () =>
            {
                mediator.ExecuteCommand(first);
                Assert.True(first.Started.WaitOne(5000));
                Assert.Equal(CommandMediatorState.Busy, mediator.State);
                // While busy, the mediator rejects a further command with
                // InvalidOperationException rather than queuing it.
                Assert.Throws<InvalidOperationException>(() => mediator.ExecuteCommand(new PlainCommand()));
                first.Release.Set();
            });

            Assert.Equal(CommandMediatorState.Idle, stateInCompleted);
            Assert.Equal(ExecutionState.ExecutionStatus.Completed, result.Status);
            Assert.Equal(1, second.Tasks);
            // The last Idle notification can arrive after the second Completed, so the test waits
            // before comparing the sequence Busy, Idle, Busy, Idle.
            Thread.Sleep(100);
            Assert.Equal(new[] { CommandMediatorState.Busy, CommandMediatorState.Idle, CommandMediatorState.Busy, CommandMediatorState.Idle }, states.ToArray());
        }

        [Fact]
        public void StopCancelsOnceAndDoesNothingAfterCompletion()
        {
            var mediator = new CommandMediator();
            var command = new GateCommand();
            ExecutionState result = Wait(command, () =>
            {
                mediator.ExecuteCommand(command);
                Assert.True(command.Started.WaitOne(5000));
                // Two Stops while running and one more after completion still yield a single
                // CleanUpOnAbort and a Cancelled status with no error.
                command.Stop();
                command.Stop();
            }, 2000);
            Assert.Equal(ExecutionState.ExecutionStatus.Cancelled, result.Status);
            Assert.Null(result.Error);
            command.Stop();
            Assert.Equal(1, command.CleanUps);
            Assert.Equal(CommandMediatorState.Idle, mediator.State);

            var cancelled = new GateCommand();
            result = Wait(cancelled, () =>
            {
                mediator.ExecuteCommand(cancelled);
                Assert.True(cancelled.Started.WaitOne(5000));
                // Cancelling through the mediator ends the running command the same way, and the
                // mediator then accepts the next command.
                mediator.Cancel();
            }, 2000);
            Assert.Equal(ExecutionState.ExecutionStatus.Cancelled, result.Status);
            var next = new PlainCommand();
            Assert.Equal(ExecutionState.ExecutionStatus.Completed, Wait(next, () => mediator.ExecuteCommand(next)).Status);
            Assert.Equal(1, next.Tasks);
        }

        [Fact]
        public void ExceptionsAndTimeOutsCompleteWithError()
        {
            var mediator = new CommandMediator();
            Exception reported = null;
            mediator.Exception += (sender, ex) => reported = ex;
            var failing = new GateCommand { Failure = new IOException("port gone") };
            // Released up front, so DoTask throws at once. The same exception instance is reported
            // both in ExecutionState.Error and through the mediator's Exception event.
            failing.Release.Set();
            ExecutionState result = Wait(failing, () => mediator.ExecuteCommand(failing));
            Assert.Equal(ExecutionState.ExecutionStatus.Error, result.Status);
            Assert.Same(failing.Failure, result.Error);
            Assert.Same(failing.Failure, reported);
            Assert.Equal(CommandMediatorState.Idle, mediator.State);

            // This gate is never released, so a 100 ms TimeOut ends it with a TimeoutException and
            // exactly one clean-up.
            var slow = new GateCommand { TimeOut = 100 };
            result = Wait(slow, () => mediator.ExecuteCommand(slow));
            Assert.IsType<TimeoutException>(result.Error);
            Assert.Equal(1, slow.CleanUps);
        }

        [Fact]
        public void SimulationRunsSimulateDoTaskOnly()
        {
            // In simulation mode only SimulateDoTask runs. PlainCommand, which does not override
            // it, completes with DoTask never called.
            var mediator = new CommandMediator { IsSimulationMode = true };
            var gate = new GateCommand();
            Assert.Equal(ExecutionState.ExecutionStatus.Completed, Wait(gate, () => mediator.ExecuteCommand(gate)).Status);
            Assert.Equal(new[] { 0, 1 }, new[] { gate.Tasks, gate.Simulations });
            var plain = new PlainCommand();
            Wait(plain, () => mediator.ExecuteCommand(plain));
            Assert.Equal(0, plain.Tasks);
        }

        [Fact]
        public void LoggerWritesReadableLinesFromSeveralThreads()
        {
            string path = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N") + ".log");
            var logger = new Logger();
            // A message logged before Open never reaches the file.
            logger.LogMessage("before open");
            logger.Open(path);
            var mediator = new CommandMediator();
            // The mediator's logger is what GateCommand reaches through _OwningMediator.Logger, so
            // "gate task" lands in the same file.
            mediator.SetLogger(logger);
            var command = new GateCommand();
            command.Release.Set();
            Wait(command, () => mediator.ExecuteCommand(command));
            var threads = new Thread[4];
            for (int t = 0; t < threads.Length; t++)
            {
                int id = t;
                // Four threads each write 50 pairs. id copies t so that each closure keeps its own
                // thread number.
                threads[t] = new Thread(() => { for (int i = 0; i < 50; i++) logger.LogParamValuePair("thread" + id, i.ToString()); });
                threads[t].Start();
            }
            foreach (Thread thread in threads) thread.Join();
            logger.LogEmptyLine();
            logger.LogException("Failure", new InvalidOperationException("bad state"));

            string text;
            // FileShare.ReadWrite lets the file be read while the logger still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                text = reader.ReadToEnd();
            logger.Close();
            // Logging after Close does not throw.
            logger.LogMessage("after close");
            File.Delete(path);

            string[] lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Each entry is a timestamp to the millisecond, two spaces, then "name = value". All
            // 200 threaded entries have to match whole lines, so no two writes interleaved.
            var entry = new System.Text.RegularExpressions.Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}  thread\d = \d+$");
            Assert.Equal(200, Array.FindAll(lines, l => entry.IsMatch(l)).Length);
            Assert.Contains(lines, l => l.EndsWith("  gate task"));
            Assert.Contains(lines, l => l == "");
            Assert.Contains("System.InvalidOperationException: bad state", text);
            Assert.DoesNotContain("before open", text);
        }
    }
}

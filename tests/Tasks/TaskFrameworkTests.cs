/*
 * Tests KSTask containers, dependencies, context passing, errors, cancel, pause and resume, and
 * the rules for building them. Tasks run on other threads, so tests wait through
 * RecordingListener, which stores events and lets WaitFor block on a monitor until a matching
 * event arrives or time runs out. Gated builds executable tasks that write one output and then
 * stop, either at once or when their gate opens. Each test subscribes a listener before Start so
 * no event is missed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;
using Xunit;

namespace Sdk.Tests.Tasks
{
    /// <summary>Records every event of the tasks it listens to.</summary>
    internal sealed class RecordingListener : ITaskListener
    {
        /// <summary>
        /// The list is also the monitor that TaskEventReceived pulses and WaitFor waits on.
        /// </summary>
        private readonly List<TaskEvent> events = new List<TaskEvent>();

        public void TaskEventReceived(TaskEvent taskEvent)
        {
            lock (events)
            {
                events.Add(taskEvent);
                // Wakes every WaitFor so it can scan the new event.
                Monitor.PulseAll(events);
            }
        }

        /// <summary>Waits for an event of the task reaching the state (from the given previous state, if any).</summary>
        internal TaskEvent WaitFor(KSTask task, TaskState state, int millis = 5000, TaskState? previous = null)
        {
            // The deadline is fixed once, so repeated wake-ups do not extend the total wait.
            DateTime end = DateTime.UtcNow.AddMilliseconds(millis);
            lock (events)
            {
                while (true)
                {
                    // All stored events are scanned, including those recorded before WaitFor was
                    // called, so an event that came early is still found.
                    foreach (TaskEvent taskEvent in events)
                    {
                        if (taskEvent.EventSourceTask.Equals(task) && taskEvent.CurrentTaskState == state
                            && (previous == null || taskEvent.PreviousTaskState == previous))
                        {
                            return taskEvent;
                        }
                    }
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        // null means the timeout passed; tests use it to prove that an event did
                        // not happen.
                        return null;
                    }
                    // Monitor.Wait releases the lock while waiting, so TaskEventReceived can add
                    // events in the meantime.
                    Monitor.Wait(events, left);
                }
            }
        }
    }

    /// <summary>An executable task that fails in Execute.</summary>
    internal sealed class FailingTask : KSTask
    {
        internal FailingTask(string name) : base(name) { }

        public override void Execute()
        {
            // The error goes through RaiseError rather than being thrown; the tests expect the
            // message "failed " plus the task name in the container's error list.
            RaiseError(new InvalidOperationException("failed " + Name));
        }
    }

    public class TaskFrameworkTests
    {
        /// <summary>
        /// ran, when given, records which executes actually ran, under a lock because tasks run on
        /// pool threads.
        /// </summary>
        private static KSTask Gated(string name, ManualResetEventSlim gate, string outputKey, Func<Dictionary<string, object>, object> output, List<string> ran = null)
        {
            // A held task ends when its gate opens, without keeping a pool thread waiting.
            return new KSTask(null, (task, outputContext, errorContext) =>
            {
                if (ran != null)
                {
                    lock (ran) { ran.Add(name); }
                }
                try
                {
                    // The input context holds the container's inputs, the task's own inputs and
                    // the outputs of its prerequisites, as the sums in the first test show.
                    outputContext[outputKey] = output(task.InputContext);
                }
                catch (Exception e)
                {
                    // A missing input shows in the output instead of ending the test process.
                    outputContext[outputKey] = e.GetType().Name;
                }
                // Without a gate the task stops, and so ends, at once.
                if (gate == null)
                {
                    task.Stop();
                    return;
                }
                // The wait runs once and stops the task when the gate opens, or after 5000 ms even
                // if it never opens.
                ThreadPool.RegisterWaitForSingleObject(gate.WaitHandle, (state, timedOut) => task.Stop(), null, 5000, true);
            });
        }

        [Fact]
        public void ContainerRunsDependentsWithPrerequisiteOutputsAndEndsWhenAllEnd()
        {
            KSTask container = new KSTask("container");
            container.InputContext["seed"] = 10;
            KSTask a = Gated("a", null, "a", input => (int)input["seed"] + (int)input["ownA"]);
            a.InputContext["ownA"] = 1;
            KSTask b = Gated("b", null, "b", input => (int)input["seed"] * 2);
            KSTask sum = Gated("sum", null, "sum", input => (int)input["a"] + (int)input["b"] + (int)input["seed"]);
            container.AddDependencyBetween(a, sum);
            container.AddDependencyBetween(b, sum);
            RecordingListener listener = new RecordingListener();
            container.SubscribeForTaskUpdates(listener);

            container.Start();

            Assert.NotNull(listener.WaitFor(container, TaskState.Ended));
            Assert.Equal(TaskState.Ended, sum.State);
            // seed 10 plus ownA 1 gives 11 and seed times 2 gives 20; sum then reads both
            // prerequisite outputs plus seed, 11 + 20 + 10 = 41, and all three reach the
            // container's output.
            Assert.Equal(11, container.OutputContext["a"]);
            Assert.Equal(20, container.OutputContext["b"]);
            Assert.Equal(41, container.OutputContext["sum"]);
        }

        [Fact]
        public void RestartedContainerEndsOnlyAfterEverySubtaskEnds()
        {
            KSTask container = new KSTask("container");
            // The gate starts open, so on the first run b ends at once.
            ManualResetEventSlim gateB = new ManualResetEventSlim(true);
            KSTask a = Gated("a", null, "a", input => 1);
            KSTask b = Gated("b", gateB, "b", input => 2);
            container.AddSubTasks(new List<KSTask> { a, b });
            RecordingListener listener = new RecordingListener();
            container.SubscribeForTaskUpdates(listener);
            container.Start();
            Assert.NotNull(listener.WaitFor(container, TaskState.Ended));

            // Second run: b is held, so the container must not end when a ends.
            gateB.Reset();
            container.UnsubscribeForTaskUpdates(listener);
            listener = new RecordingListener();
            container.SubscribeForTaskUpdates(listener);
            // Subscribing to a as well lets the test see a end while b is still held.
            a.SubscribeForTaskUpdates(listener);
            container.Start();
            Assert.NotNull(listener.WaitFor(a, TaskState.Ended));
            // A 300 ms wait that gives null shows the container has not ended.
            Assert.Null(listener.WaitFor(container, TaskState.Ended, 300));
            gateB.Set();
            Assert.NotNull(listener.WaitFor(container, TaskState.Ended));
            Assert.Equal(TaskState.Ended, b.State);
        }

        [Fact]
        public void ErrorInSubtaskEndsContainerAsErroredAndStopsDependents()
        {
            KSTask container = new KSTask("container");
            List<string> ran = new List<string>();
            FailingTask failing = new FailingTask("failing");
            KSTask dependent = Gated("dependent", null, "d", input => 1, ran);
            container.AddDependencyBetween(failing, dependent);
            RecordingListener listener = new RecordingListener();
            container.SubscribeForTaskUpdates(listener);

            container.Start();

            TaskEvent errored = listener.WaitFor(container, TaskState.Errored);
            Assert.NotNull(errored);
            // Errors are kept as a list of exceptions under the key "ErrorContext".
            List<Exception> errors = (List<Exception>)container.ErrorContext["ErrorContext"];
            Exception error = Assert.Single(errors);
            Assert.Equal("failed failing", error.Message);
            Assert.Empty(ran);
            // The dependent never ran and stays NotStarted, rather than being cancelled.
            Assert.Equal(TaskState.NotStarted, dependent.State);

            // An exception thrown by an execute block errors its task.
            KSTask throwing = new KSTask(null, (t, output, error) => { throw new InvalidOperationException("thrown"); });
            throwing.SubscribeForTaskUpdates(listener);
            throwing.Start();
            Assert.NotNull(listener.WaitFor(throwing, TaskState.Errored));
        }

        [Fact]
        public void InvalidInputErrorsTheTaskWithCode2100()
        {
            List<string> ran = new List<string>();
            // The first lambda validates the input; throwing InvalidTaskInputException errors the
            // task before the execute block runs.
            KSTask task = new KSTask(t => { throw new InvalidTaskInputException(t.Name, t.ID, null); },
                (t, output, error) => { ran.Add("ran"); t.Stop(); });

            task.Start();

            // The state is checked right after Start with no wait, so the validation failure is
            // already recorded when Start returns.
            Assert.Equal(TaskState.Errored, task.State);
            TaskException error = Assert.IsType<TaskException>(Assert.Single((List<Exception>)task.ErrorContext["ErrorContext"]));
            Assert.Equal(2100, error.ErrorCode);
            Assert.Empty(ran);
        }

        [Fact]
        public void StructureRulesRefuseCyclesTooManySubtasksAndEditsWhileRunning()
        {
            KSTask container = new KSTask("container");
            KSTask a = new KSTask("a");
            KSTask b = new KSTask("b");
            KSTask c = new KSTask("c");
            container.AddDependencyBetween(a, b);
            container.AddDependencyBetween(b, c);
            // c to a would close the chain a, b, c into a loop; a to itself is refused as well.
            Assert.Throws<CyclicDependencyException>(() => container.AddDependencyBetween(c, a));
            Assert.Throws<CyclicDependencyException>(() => container.AddDependencyBetween(a, a));
            // a already belongs to container, so another task cannot take it.
            Assert.Throws<InvalidSubtaskException>(() => new KSTask("other").AddSubTask(a));
            // Removing the first subtask keeps the dependency between those after it.
            container.RemoveSubTask(a);
            // b to c still holds after a is removed, so c to b would be a loop.
            Assert.Throws<CyclicDependencyException>(() => container.AddDependencyBetween(c, b));

            KSTask big = new KSTask("big");
            for (int i = 0; i < 50; i++)
            {
                big.AddSubTask(new KSTask("t" + i));
            }
            // 50 subtasks are accepted and the 51st is refused.
            Assert.Throws<TooManySubTasksException>(() => big.AddSubTask(new KSTask("t50")));

            ManualResetEventSlim gate = new ManualResetEventSlim(false);
            KSTask running = new KSTask("running");
            KSTask held = Gated("held", gate, "x", input => 1);
            running.AddSubTask(held);
            RecordingListener listener = new RecordingListener();
            running.SubscribeForTaskUpdates(listener);
            running.Start();
            // The running container refuses new subtasks; the gate is opened afterwards so the
            // task ends.
            Assert.Throws<TaskAlreadyStartedException>(() => running.AddSubTask(new KSTask("late")));
            gate.Set();
            Assert.NotNull(listener.WaitFor(running, TaskState.Ended));
        }

        [Fact]
        public void CancelStopsContainerAndDependentsAndCancelledTaskCannotStart()
        {
            KSTask container = new KSTask("container");
            ManualResetEventSlim gate = new ManualResetEventSlim(false);
            List<string> ran = new List<string>();
            KSTask first = Gated("first", gate, "first", input => 1, ran);
            KSTask dependent = Gated("dependent", null, "dependent", input => 2, ran);
            container.AddDependencyBetween(first, dependent);
            RecordingListener listener = new RecordingListener();
            container.SubscribeForTaskUpdates(listener);
            first.SubscribeForTaskUpdates(listener);
            container.Start();
            Assert.NotNull(listener.WaitFor(first, TaskState.Started));

            // A running executable on its own cannot be cancelled; the container can.
            Assert.False(first.Cancel());
            Assert.Equal(TaskState.Started, first.State);
            Assert.True(container.Cancel());
            Assert.Equal(TaskState.Cancelled, container.State);
            // The dependent, not yet started, is cancelled together with the container.
            Assert.Equal(TaskState.Cancelled, dependent.State);

            gate.Set();
            Assert.NotNull(listener.WaitFor(first, TaskState.Ended));
            // Only first ran; the cancelled dependent never ran, even after first ended.
            Assert.Equal(new List<string> { "first" }, ran);
            Assert.Equal(TaskState.Cancelled, container.State);

            // A second cancel throws instead of returning false.
            Assert.Throws<TaskCannotCancelException>(() => container.Cancel());
            container.Start();
            // Start on a cancelled container does not throw; it errors the container with
            // TaskCancelledCannotStartException.
            Assert.Equal(TaskState.Errored, container.State);
            Assert.IsType<TaskCancelledCannotStartException>(Assert.Single((List<Exception>)container.ErrorContext["ErrorContext"]));
        }

        [Fact]
        public void PauseAndResumeAreReportedAndTheContainerStillEnds()
        {
            KSTask container = new KSTask("container");
            ManualResetEventSlim gate = new ManualResetEventSlim(false);
            KSTask held = Gated("held", gate, "held", input => 1);
            container.AddSubTask(held);
            RecordingListener listener = new RecordingListener();
            container.SubscribeForTaskUpdates(listener);
            container.Start();

            container.Pause();
            // The pause is reported with Started as the previous state, and resume by a Started
            // event with previous Paused.
            TaskEvent paused = listener.WaitFor(container, TaskState.Paused);
            Assert.NotNull(paused);
            Assert.Equal(TaskState.Started, paused.PreviousTaskState);
            container.Resume();
            Assert.NotNull(listener.WaitFor(container, TaskState.Started, previous: TaskState.Paused));

            gate.Set();
            Assert.NotNull(listener.WaitFor(container, TaskState.Ended));
            // The output of the held task still reaches the container after pause and resume.
            Assert.Equal(1, container.OutputContext["held"]);
        }
    }
}

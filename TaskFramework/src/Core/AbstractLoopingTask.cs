/*
 * Runs one wrapped subtask over and over. Execute checks that there is exactly one subtask, builds
 * its input from its old input plus this task's input, and starts it. The subtask reports back
 * through TaskEventReceived. On Ended or Errored, its output is merged into this task's output and
 * ShouldIterate decides whether to rerun it. For a rerun, child errors are linked, the subclass
 * reshapes the input context, the error list is cleared and the subtask restarts. Otherwise the
 * loop finishes as success or error.
 */
using CollectionUtility;
using System;
using System.Collections.Generic;
using TaskFramework.Constants;
using TaskFramework.Exceptions;

namespace TaskFramework.Core
{
    public abstract class AbstractLoopingTask : KSTask
    {
        protected KSTask loopingContainerTask = null;

        /// <summary>
        /// When the final iteration Errored, true links the child's errors to this task and ends it
        /// normally instead of failing.
        /// </summary>
        protected abstract bool TreatErrorAsSuccess();

        /// <summary>
        /// Runs after child errors are linked and before the error list is cleared, so an override
        /// can move those errors into the next iteration's input.
        /// </summary>
        protected abstract void TransformInputContextForNextIteration();

        /// <summary>
        /// Registers the subtask as this task's only subtask, which is what the count check in
        /// Execute expects, and subscribes to its updates.
        /// </summary>
        public AbstractLoopingTask(KSTask subTaskForLooping)
        {
            loopingContainerTask = subTaskForLooping;

            AddSubTask(loopingContainerTask);

            loopingContainerTask.SubscribeForTaskUpdates(this);
        }

        /// <summary>
        /// Only Ended or Errored reach this, and the default returns true for both, so a subclass
        /// must override it for the loop to stop.
        /// </summary>
        protected virtual bool ShouldIterate(TaskState state)
        {
            if (TaskState.Cancelled == state)
            {
                return false;
            }

            return true;
        }

        private void StartLoopingTaskWithInputContext()
        {
            TaskFrameworkLogger.Instance.LogDebug("Starting iteration of " + loopingContainerTask);

            var newInputContext = new Dictionary<string, object>(32);

            // The subtask's previous input is merged first, then this task's input, which
            // TransformInputContextForNextIteration may have changed.
            DictionaryUtil.MergeDictionary(newInputContext, loopingContainerTask.InputContext);
            DictionaryUtil.MergeDictionary(newInputContext, this.InputContext);

            this.loopingContainerTask.InputContext = newInputContext;

            this.loopingContainerTask.Start();
        }

        public sealed override void Execute()
        {
            try
            {
                // With zero or several subtasks nothing starts and InvalidSubtaskException is
                // raised.
                if (SubTasks.Count == 1)
                {
                    StartLoopingTaskWithInputContext();
                }
                else
                {
                    RaiseError(new TaskFramework.Exceptions.InvalidSubtaskException(this.Name, this.ID));
                }
            }
            catch (Exception exp)
            {
                // Start failures are reported through RaiseError rather than thrown to the caller.
                RaiseError(exp);
            }
        }

        public sealed override void TaskEventReceived(TaskEvent taskEvent)
        {
            // After Cancel, events from the subtask are ignored, so the loop neither restarts nor
            // finishes.
            if (this.State != TaskState.Cancelled)
            {
                if (taskEvent.CurrentTaskState == TaskState.Ended || taskEvent.CurrentTaskState == TaskState.Errored)
                {
                    //Merge the output of the iteration to this tasks output context
                    DictionaryUtil.MergeDictionary(this.outputContext, taskEvent.OutputContext);
                    if (ShouldIterate(taskEvent.CurrentTaskState))
                    {

                        KSTask.LinkChildErrorsToParentTaskErrors(taskEvent.EventSourceTask, this);
                        try
                        {
                            TransformInputContextForNextIteration();

                            //Clearing Errorcontext becos we have transformed the inputcontext to set the errors tht need to be consumed by next iteration
                            this.errorContext["ErrorContext"] = new System.Collections.Generic.List<System.Exception>(32);

                            StartLoopingTaskWithInputContext();
                        }
                        catch (Exception exp)
                        {
                            RaiseError(exp);
                            // Stops further events from the subtask so a failed restart does not
                            // trigger more iterations.
                            this.loopingContainerTask.UnsubscribeForTaskUpdates(this);
                        }


                    }
                    else
                    {
                        if (taskEvent.CurrentTaskState == TaskState.Ended)
                        {
                            HandleTaskEnded(loopingContainerTask);
                        }
                        else if (taskEvent.CurrentTaskState == TaskState.Errored)
                        {
                            if (TreatErrorAsSuccess())
                            {
                                KSTask.LinkChildErrorsToParentTaskErrors(taskEvent.EventSourceTask, this);
                                HandleTaskEnded(loopingContainerTask);
                            }
                            else
                            {
                                HandleTaskError(loopingContainerTask);
                                // Unsubscribes after failing so later subtask events cannot
                                // restart the loop.
                                this.loopingContainerTask.UnsubscribeForTaskUpdates(this);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Throws if the state cannot be cancelled or a cancel is already in progress; otherwise
        /// marks this task Cancelled and returns true. It does not call Cancel on the subtask.
        /// </summary>
        public sealed override bool Cancel()
        {
            if (IsCurrentTaskInCancellableState(this) == false)
            {
                throw new TaskFramework.Exceptions.TaskCannotCancelException(this.Name, this.ID, new InvalidOperationException("Invalid task state for Cancellation : " + this.State));
            }

            if (this.IsCancelInProgress == true)
            {
                throw new TaskCancellationInProgressException(this.Name, this.ID);
            }

            IsCancelInProgress = true;
            this.State = TaskState.Cancelled;
            bool cancelResult = true;

            ResetAllFlags();

            return cancelResult;
        }
    }
}

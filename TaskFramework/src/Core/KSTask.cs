/*
 * Models a task that either runs its own work or acts as a container whose subtasks form a
 * dependency graph, held in a matrix indexed by subtask position. Callers add subtasks and
 * dependencies before a run. Start then clears contexts, validates input and trims the matrix, and
 * either schedules an executable task on TaskQueueManager or runs a container's Execute, which
 * starts the subtasks without prerequisites. The container subscribes to each subtask it starts.
 * When a subtask's Ended event arrives, the container sets that subtask's bit in taskBitMap,
 * merges its output and starts dependents whose prerequisites are all set. An Errored subtask
 * copies its errors upward and errors the container, and every State assignment notifies
 * subscribers on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CollectionUtility;
using IxsaRix.Core;
using TaskFramework.Constants;
using TaskFramework.Exceptions;
using TaskFramework.Utils;
using TaskFramework.Utils.JAMA;

namespace TaskFramework.Core
{
    /// <summary>
    /// Implements ITaskListener so that a container can subscribe to its own subtasks and react to
    /// their state events through TaskEventReceived.
    /// </summary>
    public class KSTask : ITaskListener
    {
        private string name;
        public string Name
        {
            get
            {
                return name;
            }
            private set
            {
                // Rejects null, empty and whitespace-only names. The constructor assigns through
                // this setter, so such a name makes construction throw.
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new NullReferenceException("Task name cannot be null or empty or sequence of spaces.");
                }

                name = value;
            }
        }

        /// <summary>
        /// Set once in the constructor from TaskUtils.GenerateUniqueID. Equals and GetHashCode use
        /// only this value, so two tasks with the same name are still distinct.
        /// </summary>
        public string ID { get; private set; }

        /// <summary>
        /// Initialized to None in the constructor; nothing else in this class changes it.
        /// </summary>
        internal OwningQueueType OwningQueueType { get; set; }

        /// <summary>
        /// Set true while Cancel walks the tree and cleared by ResetAllFlags at its end, so a
        /// second Cancel call within that window throws TaskCancellationInProgressException.
        /// </summary>
        protected bool IsCancelInProgress { get; set; }

        /// <summary>
        /// Order matters: a subtask's position in this list is its row and column in
        /// dependencyMatrix and its bit in taskBitMap.
        /// </summary>
        private List<KSTask> subTasks;
        public ReadOnlyList<KSTask> SubTasks { get; }

        public TaskType TaskType
        {
            get
            {
                // A task is a container if it has any subtask or is an AbstractLoopingTask. Adding
                // the first subtask therefore changes what Start does with it: it calls Execute
                // directly instead of scheduling the task on the queue manager.
                if (subTasks.Count > 0 || this is AbstractLoopingTask)
                    return TaskType.Container;
                else
                    return TaskType.Executable;
            }
        }

        /// <summary>
        /// Publicly settable. StartOffTask replaces it with the prepared input just before starting
        /// a subtask, and a container's own input is merged into its initial subtasks.
        /// </summary>
        public Dictionary<string, Object> InputContext { get; set; }

        protected Dictionary<string, Object> outputContext;
        public ReadOnlyDictionary<string, Object> OutputContext
        {
            get { return new ReadOnlyDictionary<string, Object>(outputContext); }
        }

        /// <summary>
        /// Holds the key "ErrorContext" mapped to a List&lt;Exception&gt;. The constructor,
        /// ClearContextsAndBitVectors, RaiseError and LinkChildErrorsToParentTaskErrors all rely on
        /// that key being present.
        /// </summary>
        protected Dictionary<string, Object> errorContext;
        public ReadOnlyDictionary<string, Object> ErrorContext
        {
            get { return new ReadOnlyDictionary<string, Object>(errorContext); }
        }

        /// <summary>
        /// Set by AddSubTask and AddSubTasks and cleared by the removal methods. A non-null value
        /// stops the task from being added under another parent.
        /// </summary>
        public KSTask ParentTask { get; private set; }

        private TaskState state;
        public TaskState State
        {
            get
            {
                return state;
            }

            // A terminal state (Cancelled, Ended or Errored) removes this task from the queue
            // manager and lets the next scheduled task move into progress. Every assignment, even
            // to the same value, then notifies listeners with the old and new state. Code that
            // wants no notification writes the state field directly, as the constructor does.
            protected set
            {
                TaskState currentlyExistingState = state;
                state = value;
                if (state == TaskState.Cancelled || state == TaskState.Ended || state == TaskState.Errored)
                {
                    TaskQueueManager.Instance.RemoveTaskFromQueueManager(this);
                    TaskQueueManager.Instance.MoveNextTaskFromScheduledToInProgressQueue();
                }
                TaskStateUpdated(currentlyExistingState, state);
            }
        }

        /// <summary>
        /// Optional delegates. When set, Start calls ValidateInputBlock instead of ValidateInput,
        /// and StartTaskExecution calls ExecuteBlock with the output and error dictionaries instead
        /// of Execute.
        /// </summary>
        public Action<KSTask> ValidateInputBlock;
        public Action<KSTask, Dictionary<string, Object>, Dictionary<string, Object>> ExecuteBlock;

        /// <summary>
        /// Serializes TaskEventReceived, so events from several subtasks, delivered on thread-pool
        /// threads, update taskBitMap and start dependents one at a time.
        /// </summary>
        private Object lockObject;
        /// <summary>
        /// Bit i is set when subtask i has ended. With the 50-subtask limit, every index fits in
        /// this 64-bit value.
        /// </summary>
        protected Int64 taskBitMap;
        protected HashSet<ITaskListener> listeners;

        /// <summary>
        /// Created for 50 subtasks in advance because its size is fixed when built; Start replaces
        /// it with one sized to the actual subtask count.
        /// </summary>
        protected DependencyMatrix dependencyMatrix;
        /// <summary>
        /// Starts at 50 to size the matrix; CorrectTheNumberOfSubtasks sets it to the real count
        /// when the task starts.
        /// </summary>
        private int numberOfSubTasks;        

        /// <summary>
        /// The default name is "task_" plus an ID from its own GenerateUniqueID call, separate from
        /// the call that sets this task's ID.
        /// </summary>
        public KSTask() : this("task_" + TaskUtils.GenerateUniqueID())
        {
        }

        /// <summary>
        /// The debug line is logged before Name is validated, so a blank name is logged and then
        /// throws NullReferenceException. The state is written to the field, so construction sends
        /// no notification.
        /// </summary>
        public KSTask(String name)
        {
            TaskFrameworkLogger.Instance.LogDebug("Creating task with name : " + name);
            ID = TaskUtils.GenerateUniqueID();
            Name = name;
            state = TaskState.NotStarted;
            InputContext = new Dictionary<String, Object>(32);
            outputContext = new Dictionary<String, Object>(32);
            errorContext = new Dictionary<string, object>(32);
            DictionaryUtil.AddOrUpdateDictionary(errorContext, "ErrorContext", new List<Exception>(32));
            subTasks = new List<KSTask>(32);
            SubTasks = new ReadOnlyList<KSTask>(subTasks);
            listeners = new HashSet<ITaskListener>();
            numberOfSubTasks = 50;
            dependencyMatrix = new DependencyMatrix(numberOfSubTasks);
            taskBitMap = 0;
            ParentTask = null;
            OwningQueueType = OwningQueueType.None;
            lockObject = new Object();
            ResetAllFlags();
        }

        /// <summary>
        /// Runs the name-generating constructor first, then stores the delegates that Start and
        /// StartTaskExecution prefer over ValidateInput and Execute.
        /// </summary>
        public KSTask(Action<KSTask> validateBlock, Action<KSTask, Dictionary<string, object>, Dictionary<string, object>> executeBlock) : this("task_" + TaskUtils.GenerateUniqueID())
        {
            ValidateInputBlock = validateBlock;
            ExecuteBlock = executeBlock;
        }

        /// <summary>
        /// Identity is ID alone. List.Contains, IndexOf and Remove on subTasks, and the listener
        /// HashSet, all find tasks this way.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is KSTask))
            {
                return false;
            }

            KSTask other = (KSTask)obj;

            return ID.Equals(other.ID);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override string ToString()
        {
            return "< Task: " + Name + " ID: " + ID + " > ";
        }

        /// <summary>
        /// The 50 limit is checked before anything else, so a full task throws
        /// TooManySubTasksException even for a task it already holds or when it has started. A task
        /// already present is otherwise a no-op. A task that has another parent, or that shares an
        /// ancestor with this one per TaskUtils.HaveCommonAncestorTask, is rejected.
        /// </summary>
        public void AddSubTask(KSTask task)
        {
            if (subTasks.Count() >= 50)
            {
                throw new TooManySubTasksException(Name, ID);
            }

            if (CanStartTask())
            {
                if (subTasks.Contains(task))
                {
                    return;
                }

                if (task.ParentTask != null)
                    throw new InvalidSubtaskException(Name, ID);
                else if (TaskUtils.HaveCommonAncestorTask(this, task))
                    throw new CyclicParentChildHierarchyException(Name, ID);

                subTasks.Add(task);
                task.ParentTask = this;
            }
            else
                throw new TaskAlreadyStartedException(Name, ID);
        }

        /// <summary>
        /// The combined count is checked against 50 before duplicates are filtered, so a list that
        /// contains present tasks can be refused even when the real total would fit. Checks run per
        /// task inside the loop, so an exception midway leaves the earlier tasks already added.
        /// </summary>
        public void AddSubTasks(List<KSTask> tasks)
        {
            if (subTasks.Count() + tasks.Count() > 50)
            {
                throw new TooManySubTasksException(Name, ID);
            }

            if (CanStartTask())
            {
                foreach (KSTask task in tasks)
                {
                    if (!subTasks.Contains(task))
                    {
                        if (task.ParentTask != null)
                            throw new InvalidSubtaskException(Name, ID);
                        else if (TaskUtils.HaveCommonAncestorTask(this, task))
                            throw new CyclicParentChildHierarchyException(Name, ID);

                        subTasks.Add(task);
                        task.ParentTask = this;
                    }
                }
            }
            else
                throw new TaskAlreadyStartedException(Name, ID);
        }

        /// <summary>
        /// Dependencies are deleted and the matrix compacted before the task leaves the list,
        /// because DeleteRelatedTaskDependencies needs the task's current index and the count
        /// before removal.
        /// </summary>
        public void RemoveSubTask(KSTask task)
        {
            if (CanStartTask())
            {
                DeleteRelatedTaskDependencies(task);

                subTasks.Remove(task);
                task.ParentTask = null;
            }
            else
                throw new TaskAlreadyStartedException(Name, ID);
        }

        /// <summary>
        /// Handles each task as RemoveSubTask does. Each later task's index is looked up after the
        /// earlier removals have shifted positions.
        /// </summary>
        public void RemoveSubTasks(List<KSTask> tasks)
        {
            if (CanStartTask())
            {
                foreach (KSTask task in tasks)
                {
                    DeleteRelatedTaskDependencies(task);
                    task.ParentTask = null;
                    subTasks.Remove(task);
                }
            }
            else
                throw new TaskAlreadyStartedException(Name, ID);
        }

        private void DeleteRelatedTaskDependencies(KSTask task)
        {
            // Matrix rows are subtask positions, so once the task's dependencies are removed the
            // later subtasks' rows and columns move up one, as their positions do on removal.
            int index = subTasks.IndexOf(task);
            dependencyMatrix.RemoveAllDependenciesForTask(index);
            double[][] cells = dependencyMatrix.Array;
            // Example with four subtasks and index 1: rows 2 and 3 are copied into rows 1 and 2
            // and row 3 is zeroed, and the next loop does the same for columns. A task that is not
            // present gives index -1, and the index >= 0 condition skips both loops.
            for (int later = index + 1; index >= 0 && later < subTasks.Count; later++)
            {
                for (int other = 0; other < subTasks.Count; other++)
                {
                    cells[later - 1][other] = cells[later][other];
                    cells[later][other] = 0;
                }
            }
            for (int later = index + 1; index >= 0 && later < subTasks.Count; later++)
            {
                for (int other = 0; other < subTasks.Count; other++)
                {
                    cells[other][later - 1] = cells[other][later];
                    cells[other][later] = 0;
                }
            }
        }

        #region Event notification methods

        private void TaskStateUpdated(TaskState previousState, TaskState currentState)
        {
            SendNotificationToSubscribers(previousState, currentState);
        }

        /// <summary>
        /// Announces context changes without a state change; listeners get an event whose previous
        /// and current states are equal.
        /// </summary>
        public void TaskContextUpdated()
        {
            SendNotificationToSubscribers(state, state);
        }

        /// <summary>
        /// Runs under the listeners lock, so subscription changes cannot interleave with the loop.
        /// One TaskEvent is shared by all listeners, and it holds the live input, output and error
        /// dictionaries rather than copies, so a listener that runs later sees their contents at
        /// that time. Each listener runs in its own thread-pool work item, so delivery order is not
        /// fixed.
        /// </summary>
        private void SendNotificationToSubscribers(TaskState previousState, TaskState currentState)
        {
            lock (listeners)
            {
                if (listeners != null && listeners.Count() > 0)
                {
                    // anonymous object to combine taskrelated context
                    Dictionary<String, Dictionary<String, Object>> taskContext = new Dictionary<string, Dictionary<string, object>>();

                    if (taskContext.ContainsKey("InputContext"))
                    {
                        taskContext["InputContext"] = InputContext;
                    }
                    else
                    {
                        taskContext.Add("InputContext", InputContext);
                    }

                    if (taskContext.ContainsKey("OutputContext"))
                    {
                        taskContext["OutputContext"] = outputContext;
                    }
                    else
                    {
                        taskContext.Add("OutputContext", outputContext);
                    }

                    if (taskContext.ContainsKey("ErrorContext"))
                    {
                        taskContext["ErrorContext"] = errorContext;
                    }
                    else
                    {
                        taskContext.Add("ErrorContext", errorContext);
                    }

                    TaskEvent taskEvent = new TaskEvent(this, previousState, currentState, taskContext);

                    foreach (ITaskListener listener in listeners)
                    {
                        ITaskListener currentListener = listener;
                        ThreadPool.QueueUserWorkItem((message) =>
                        {
                            currentListener.TaskEventReceived(taskEvent);
                        });
                    }
                }                    
            }
        }

        /// <summary>
        /// Backed by a HashSet, so subscribing the same listener twice, as judged by Equals, has no
        /// further effect.
        /// </summary>
        public void SubscribeForTaskUpdates(ITaskListener listener)
        {
            lock (listeners)
            {
                listeners.Add(listener);
            }
        }

        public void UnsubscribeForTaskUpdates(ITaskListener listener)
        {
            lock(listeners)
            {
                listeners.Remove(listener);
            }
        }

        public void UnsubscribeAll()
        {
            lock (listeners)
            {
                listeners.Clear();
            }
        }

        #endregion

        #region Task Dependency modifiers

        /// <summary>
        /// Adds either task as a subtask if needed, then records an edge from task1's index to
        /// task2's index in the matrix.
        /// </summary>
        public void AddDependencyBetween(KSTask task1, KSTask task2)
        {
            TaskFrameworkLogger.Instance.LogDebug("Attempting to add dependency from " + task1 + " to " + task2);
            if (CanStartTask())
            {
                int index1 = AddSubtaskIfNotPresent(task1);
                int index2 = AddSubtaskIfNotPresent(task2);

                // The same task on both sides would be a self-loop, so it is refused.
                if(index1 == index2)
                {
                    throw new CyclicDependencyException(Name, ID);
                }

                // Recreates the matrix at full size if it is null.
                if (dependencyMatrix == null)
                {
                    dependencyMatrix = new DependencyMatrix(50);
                }

                // The edge is added tentatively and rolled back if TaskUtils.IsCyclic reports a
                // cycle, so a refused dependency leaves the matrix as it was. Subtasks already
                // added by AddSubtaskIfNotPresent stay.
                dependencyMatrix.AddDependency(index1, index2);

                if(TaskUtils.IsCyclic(dependencyMatrix))
                {
                    dependencyMatrix.RemoveDependency(index1, index2);
                    throw new CyclicDependencyException(Name, ID);
                }
            }
            else
                throw new TaskAlreadyStartedException(Name, ID);
        }

        /// <summary>
        /// The new index is the count taken before AddSubTask appends, which matches the task's
        /// position because AddSubTask adds at the end. AddSubTask's checks can still throw here.
        /// </summary>
        private int AddSubtaskIfNotPresent(KSTask subTask)
        {
            int index = subTasks.IndexOf(subTask);
            if (index < 0)
            {
                index = subTasks.Count();
                AddSubTask(subTask);
            }

            return index;
        }

        /// <summary>
        /// Both tasks must already be subtasks, otherwise InvalidDependencyException is thrown.
        /// </summary>
        public void RemoveDependencyBetween(KSTask task1, KSTask task2)
        {
            if (CanStartTask())
            {
                int index1 = subTasks.IndexOf(task1);
                if (index1 < 0)
                {
                    throw new InvalidDependencyException(Name, ID);
                }

                int index2 = subTasks.IndexOf(task2);

                if (index2 < 0)
                {
                    throw new InvalidDependencyException(Name, ID);
                }

                dependencyMatrix.RemoveDependency(index1, index2);
            }
            else
                throw new TaskAlreadyStartedException(Name, ID);
        }

        /// <summary>
        /// Clears every edge while leaving the subtasks in place.
        /// </summary>
        public void RemoveAllDependencies()
        {
            if (CanStartTask())
            {
                dependencyMatrix.ClearAllDependencies();
            }
            else
                throw new TaskAlreadyStartedException(Name, ID);
        }

        #endregion

        #region On-Demand Execution Methods
        /// <summary>
        /// Called on a thread-pool thread by a subtask's notification. Once this task is Cancelled,
        /// all events are ignored. Only Ended and Errored are acted on; other state changes of the
        /// subtask are dropped.
        /// </summary>
        public virtual void TaskEventReceived(TaskEvent taskEvent)
        {
            lock (lockObject)
            {
                if (state != TaskState.Cancelled)
                {
                    if (taskEvent.CurrentTaskState == TaskState.Ended)
                        HandleTaskEnded(taskEvent.EventSourceTask);
                    else if (taskEvent.CurrentTaskState == TaskState.Errored)
                        HandleTaskError(taskEvent.EventSourceTask);
                }
            }
        }

        protected void ResetAllFlags()
        {
            IsCancelInProgress = false;
        }

        /// <summary>
        /// Events from tasks that are not subtasks (index -1) are ignored. The finished subtask's
        /// bit is set before dependents are examined, because CanStartDependentTask checks
        /// prerequisite bits, including this one.
        /// </summary>
        protected void HandleTaskEnded(KSTask task)
        {
            TaskFrameworkLogger.Instance.LogDebug("Received TaskEnded event for : " + task);
            int indexOfTask = subTasks.IndexOf(task);
            if (indexOfTask >= 0)
            {
                // Mark the task as Completed
                SetSubtaskFinished(indexOfTask);

                // Unsubscribe for task updates of this task since it succeeded
                task.UnsubscribeForTaskUpdates(this);

                List<int> dependentTasks = TaskUtils.GetDependentNodeIndices(indexOfTask, dependencyMatrix);

                // Merge the output context of the finished Task to the Parent Task
                MergeOutputToParentTaskOutput(task);

                // The completion check runs only when the finished subtask has no dependents, so
                // ending is detected when such a subtask finishes and all bits are set.
                if (dependentTasks.Count() > 0)
                {
                    // Now start the tasks which are dependent on this Task
                    HandleAllDependentTasks(task, dependentTasks);
                }
                else
                {
                    // Check if all the tasks are done
                    if(AreAllSubtasksDone())
                    {
                        State = TaskState.Ended;
                    }
                }
            }
        }

        /// <summary>
        /// A dependent starts only when all of its prerequisites from
        /// TaskUtils.GetPreRequisiteNodes have their bits set. A dependent still waiting is
        /// reconsidered when its next prerequisite ends and this method runs again.
        /// </summary>
        private void HandleAllDependentTasks(KSTask task, List<int> dependentTasks)
        {
            foreach (int index in dependentTasks)
            {
                List<int> preRequisiteTasks = TaskUtils.GetPreRequisiteNodes(index, dependencyMatrix);

                if (CanStartDependentTask(index, preRequisiteTasks))
                {
                    Dictionary<String, Object> inputContextForTask = PrepareInputForTaskIndex(index, preRequisiteTasks);
                    StartOffTask(index, inputContextForTask);
                }
            }
        }

        /// <summary>
        /// Compares the bitmap with 2^n − 1, the value with the low n bits set. Example: three
        /// subtasks give 7 (binary 111), so the check holds only once bits 0, 1 and 2 are set. The
        /// double from Math.Pow is exact up to the 50-subtask limit, since 2^50 − 1 is below 2^53.
        /// </summary>
        private bool AreAllSubtasksDone()
        {
            int numberOfSubTasks = subTasks.Count();
            double numberVerificationValue = Math.Pow(2, numberOfSubTasks) - 1;
            return numberVerificationValue == taskBitMap;
        }

        private void SetSubtaskFinished(int subTaskIndex)
        {
            taskBitMap = TaskUtils.SetBit(taskBitMap, subTaskIndex);
        }

        private bool IsSubTaskCompleted(int subTaskIndex)
        {
            return TaskUtils.IsBitSet(taskBitMap, subTaskIndex);
        }

        /// <summary>
        /// True when every prerequisite bit is set, and also for an empty prerequisite list. The
        /// dependent's own index is not used.
        /// </summary>
        private bool CanStartDependentTask(int indexOfDependentTask, List<int> preRequisiteTaskIndices)
        {
            bool result = true;
            foreach (var index in preRequisiteTaskIndices)
            {
                if (!IsSubTaskCompleted(index))
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Starts from a copy of this container's input and merges each prerequisite's output in
        /// prerequisite order. For a key present in several of them, the result follows
        /// DictionaryUtil.MergeDictionary's rule for existing keys.
        /// </summary>
        private Dictionary<String, Object> PrepareInputForTaskIndex(int dependentTaskIndex, List<int> preRequisiteTaskIndices)
        {
            // best case - only initial inputs are present for this task
            Dictionary<String, Object> inputContextForTask = new Dictionary<string, object>(InputContext);
            foreach (int index in preRequisiteTaskIndices)
            {
                KSTask prerequisiteTask = subTasks[index];
                DictionaryUtil.MergeDictionary(inputContextForTask, prerequisiteTask.outputContext);
            }

            return inputContextForTask;
        }

        /// <summary>
        /// Called for both ended and errored subtasks, so child outputs accumulate in this
        /// container's output.
        /// </summary>
        private void MergeOutputToParentTaskOutput(KSTask childTask)
        {
            DictionaryUtil.MergeDictionary(outputContext, childTask.outputContext);
        }

        /// <summary>
        /// One errored subtask errors the whole container. Its exceptions and output are copied up
        /// first, so listeners notified by the Errored state already see them, and this container's
        /// own parent receives that Errored event in turn.
        /// </summary>
        protected void HandleTaskError(KSTask task)
        {
            TaskFrameworkLogger.Instance.LogError("Received TaskErrored event for : " + task);
            LinkChildErrorsToParentTaskErrors(task, this);
            MergeOutputToParentTaskOutput(task);
            State = TaskState.Errored;
        }

        /// <summary>
        /// Appends the child's exceptions to the parent's existing list in place;
        /// AddOrUpdateDictionary then stores that same list under the key again.
        /// </summary>
        protected static void LinkChildErrorsToParentTaskErrors(KSTask childTask, KSTask parentTask)
        {
            List<Exception> childErrors = (List<Exception>)childTask.errorContext["ErrorContext"];
            List<Exception> parentErrors = (List<Exception>)parentTask.errorContext["ErrorContext"];

            parentErrors.AddRange(childErrors);
            DictionaryUtil.AddOrUpdateDictionary(parentTask.errorContext, "ErrorContext", parentErrors);
        }

        /// <summary>
        /// Structure may change only before a run or after a run has ended; any other state rejects
        /// changes.
        /// </summary>
        private bool CanStartTask()
        {
            return state == TaskState.NotStarted || state == TaskState.Ended;
        }

        /// <summary>
        /// True for any state other than Ended, Errored and Cancelled, including NotStarted and
        /// Paused.
        /// </summary>
        protected static bool IsCurrentTaskInCancellableState(KSTask task)
        {
            return task.state != TaskState.Ended && task.state != TaskState.Errored && task.state != TaskState.Cancelled;
        }

        /// <summary>
        /// A started executable task cannot be cancelled. A started container can be, unless one of
        /// its started container subtasks, checked recursively, is not cancellable; started
        /// executable subtasks do not block it. Other non-terminal states are cancellable.
        /// </summary>
        protected virtual bool IsCancellable()
        {
            TaskFrameworkLogger.Instance.LogDebug("Checking " + this + " for cancellability");
            bool result = false;
            if (state == TaskState.NotStarted)
            {
                result = true;
            }
            else if (!IsCurrentTaskInCancellableState(this))
            {
                result = false;
            }
            else
            {
                result = true;
                if (state == TaskState.Started)
                {
                    if (TaskType == TaskType.Executable)
                    {
                        result = false;
                    }
                    else
                    {
                        foreach (var task in subTasks)
                        {
                            if (task.state == TaskState.Started && task.TaskType == TaskType.Container && !task.IsCancellable())
                            {
                                result = false;
                                break;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps the validation failure in a TaskException and errors the task through RaiseError.
        /// </summary>
        protected void HandleInvalidInput(TaskException exp)
        {
            TaskException tException = new TaskException(Name, ID, 2100, "TaskErrors", exp);
            RaiseError(tException);
        }

        /// <summary>
        /// Appends to the exception list in place, then sets Errored, which removes the task from
        /// the queue manager and notifies listeners, including a parent container.
        /// </summary>
        protected void RaiseError(Exception exp)
        {
            List<Exception> existingErrors = (List<Exception>)errorContext["ErrorContext"];
            existingErrors.Add(exp);
            DictionaryUtil.AddOrUpdateDictionary(errorContext, "ErrorContext", existingErrors);
            State = TaskState.Errored;
        }

        /// <summary>
        /// Resets run state so the task can start again: output and errors are emptied, the
        /// "ErrorContext" key gets a fresh list and all completion bits are cleared. Input is left
        /// as the caller or parent set it.
        /// </summary>
        private void ClearContextsAndBitVectors()
        {
            lock (outputContext)
            {
                outputContext.Clear();
            }

            lock (errorContext)
            {
                errorContext.Clear();
            }

            DictionaryUtil.AddOrUpdateDictionary(errorContext, "ErrorContext", new List<Exception>());
            taskBitMap = TaskUtils.ResetAllBits(taskBitMap);
        }

        /// <summary>
        /// A cancelled task cannot restart. RaiseError records TaskCancelledCannotStartException
        /// and moves the task to Errored.
        /// </summary>
        public void Start()
        {
            if (state == TaskState.Cancelled)
            {
                RaiseError(new TaskCancelledCannotStartException(Name, ID));
                return;
            }

            // A rerun from any other state goes back to NotStarted through the setter, so
            // listeners see that transition.
            if (State != TaskState.NotStarted)
            {
                State = TaskState.NotStarted;
            }

            // Only InvalidTaskInputException thrown inside this block becomes a task error; other
            // exceptions reach the caller.
            try
            {
                ClearContextsAndBitVectors();
                if (ValidateInputBlock == null)
                {
                    ValidateInput();
                }
                else
                {
                    ValidateInputBlock(this);
                }
                
                // The matrix is resized to the actual subtask count before any dependency lookups
                // during the run.
                CorrectTheNumberOfSubtasks();
                OptimizeDependencyMatrixSize();

                if (TaskType == TaskType.Executable)
                {
                    // Sends the tasks to the priority queue and then the priority queue decides when the task has to run
                    TaskQueueManager.Instance.ScheduleTask(this);
                }
                else
                {
                    // A container becomes Started and runs Execute on the calling thread; its
                    // subtasks are then started from there.
                    State = TaskState.Started;
                    Execute();
                }
            }
            catch (InvalidTaskInputException exp)
            {
                HandleInvalidInput(exp);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread: sets Started, then runs ExecuteBlock if present, otherwise
        /// Execute. A normal return sets no further state here, so the executed code must reach a
        /// terminal state itself, for example through Stop or, in the default Execute,
        /// StartOffInitialTasks.
        /// </summary>
        internal void StartTaskExecution()
        {
            ThreadPool.QueueUserWorkItem((message) =>
            {
                TaskFrameworkLogger.Instance.LogDebug("Invoking execute() method for task : " + Name);
                State = TaskState.Started;
                try
                {
                    if (ExecuteBlock == null)
                    {
                        Execute();
                    }
                    else
                    {
                        ExecuteBlock(this, outputContext, errorContext);
                    }
                }
                catch (Exception exception)
                {
                    // An exception escaping execution errors the task instead of ending the
                    // process.
                    RaiseError(exception);
                }
            });
        }

        /// <summary>
        /// The size of the dependency matrix has to be defined at the beginning - hence there will be a number of empty
        /// tasks (added as dummy tasks) which need to be removed before execution
        /// </summary>
        private void CorrectTheNumberOfSubtasks()
        {
            // Only records the count; OptimizeDependencyMatrixSize resizes the matrix separately.
            numberOfSubTasks = subTasks.Count();
        }

        private void OptimizeDependencyMatrixSize()
        {
            // Replaces the matrix with TaskUtils's resized version for the current subtask count;
            // later dependency lookups use that replacement.
            dependencyMatrix = TaskUtils.OptimizeDependencyMatrixSize(dependencyMatrix, subTasks.Count());
        }

        /// <summary>
        /// Only changes State and notifies listeners; running work is not interrupted here.
        /// </summary>
        public virtual void Pause()
        {
            State = TaskState.Paused;
        }

        /// <summary>
        /// Throws, rather than returning false, when a cancel is already in progress or the task is
        /// in a terminal state. Otherwise executables in the tree are marked in the queue manager
        /// and IsCancellable decides. On success, every non-terminal task in the tree becomes
        /// Cancelled from the top down; on failure the marks are removed and false is returned.
        /// </summary>
        public virtual bool Cancel()
        {
            TaskFrameworkLogger.Instance.LogDebug("Attempting to cancel : " + this);
            Boolean result = false;

            if (IsCancelInProgress)
            {
                TaskFrameworkLogger.Instance.LogError("Cancel is already in progress.");
                throw new TaskCancellationInProgressException(Name, ID);
            }

            if (IsCurrentTaskInCancellableState(this) == false)
            {
                TaskFrameworkLogger.Instance.LogError("Invalid task state for Cancellation : " + state);
                throw new TaskCannotCancelException(Name, ID, new InvalidOperationException("Invalid task state for Cancellation : " + state));
            }

            IsCancelInProgress = true;

            // Marking sub tasks for cancellation
            MarkForCancellationRecursively(this);

            // Checking if task can be cancelled
            if (IsCancellable())
            {
                PropagateCancellationRecursively(this);
                result = true;
            }
            else
            {
                UnmarkForCancellationRecursively(this);
                result = false;
            }

            ResetAllFlags();
            return result;
        }

        /// <summary>
        /// Stops descending at a task that is already Ended, Errored or Cancelled, so finished
        /// branches keep their state. Each Cancelled assignment also removes that task from the
        /// queue manager.
        /// </summary>
        private void PropagateCancellationRecursively(KSTask task)
        {
            if (IsCurrentTaskInCancellableState(task))
            {
                task.State = TaskState.Cancelled;
                if (task.TaskType == TaskType.Container)
                {
                    foreach (var subTask in task.subTasks)
                        PropagateCancellationRecursively(subTask);
                }
            }
        }

        /// <summary>
        /// Marks only leaf executables and recurses through containers, since Start places only
        /// executables on the queue manager.
        /// </summary>
        private void MarkForCancellationRecursively(KSTask task)
        {
            if (task.TaskType == TaskType.Executable)
            {
                TaskQueueManager.Instance.MarkScheduledTaskForCancellation(task);
            }
            else
            {
                foreach (var subTask in task.subTasks)
                {
                    MarkForCancellationRecursively(subTask);
                }
            }
        }

        /// <summary>
        /// Undoes MarkForCancellationRecursively along the same path when IsCancellable refuses.
        /// </summary>
        private void UnmarkForCancellationRecursively(KSTask task)
        {
            if (task.TaskType == TaskType.Executable)
            {
                TaskQueueManager.Instance.UnmarkTaskForCancellation(task);
            }
            else
            {
                foreach (var subTask in task.subTasks)
                {
                    UnmarkForCancellationRecursively(subTask);
                }
            }
        }

        /// <summary>
        /// Only sets Started and notifies listeners.
        /// </summary>
        public virtual void Resume()
        {
            State = TaskState.Started;
        }

        /// <summary>
        /// Setting Ended removes the task from the queue manager, promotes the next scheduled task
        /// and lets a parent container count this subtask as finished.
        /// </summary>
        public virtual void Stop()
        {
            State = TaskState.Ended;
        }

        /// <summary>
        /// Default for containers: start the subtasks that have no prerequisites. An executable
        /// without ExecuteBlock also reaches this method unless a subclass overrides it.
        /// </summary>
        public virtual void Execute()
        {
            StartOffInitialTasks();
        }

        /// <summary>
        /// Accepts any input by default. An override signals bad input by throwing
        /// InvalidTaskInputException, which Start turns into an Errored state.
        /// </summary>
        public virtual void ValidateInput()
        {
        }

        /// <summary>
        /// Since the dependencies are built per task, initial tasks can only be identified after the necessary dependencies are added.
        /// This method should ideally be called during a stage where all the dependencies have been added.
        /// </summary>
        private void StartOffInitialTasks()
        {
            List<int> initialTaskIndices = new List<int>();
            initialTaskIndices.Clear();

            if (dependencyMatrix != null)
            {
                initialTaskIndices = TaskUtils.GetInitialNodes(dependencyMatrix);
            }

            // When no initial nodes are found, the task ends at once rather than waiting for
            // events that would never arrive.
            if (initialTaskIndices.Count() > 0)
            {
                SendInputsToInitialTasks(initialTaskIndices);
                StartOffTasks(initialTaskIndices);
            }
            else
            {
                State = TaskState.Ended;
            }
        }

        private void SendInputsToInitialTasks(List<int> initialTaskIndices)
        {
            // any input data to the container task can be sent to the initial tasks
            // which have no dependencies
            foreach (int index in initialTaskIndices)
            {
                // The container's input is merged into the subtask's own dictionary rather than
                // replacing it.
                DictionaryUtil.MergeDictionary(subTasks[index].InputContext, InputContext);
            }
        }

        private void StartOffTasks(List<int> initialTaskIndices)
        {
            foreach (int index in initialTaskIndices)
            {
                // Passes each subtask its own just-merged dictionary, so StartOffTask's assignment
                // leaves it in place.
                StartOffTask(index, subTasks[index].InputContext);
            }
        }

        private void StartOffTask(int index, Dictionary<String, Object> input)
        {
            KSTask task = subTasks[index];
            if (task != null)
            {
                // Set input of sub-task
                // First subscribe on this element and then start the task
                task.SubscribeForTaskUpdates(this);
                // For dependents, this installs the dictionary built by PrepareInputForTaskIndex,
                // replacing any input they had.
                task.InputContext = input;
                task.Start();
            }
        }

        #endregion

    }
}

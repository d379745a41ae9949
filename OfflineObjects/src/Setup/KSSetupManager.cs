/*
 * Refreshes metadata for a set of object services and answers object metadata lookups from the
 * result. Setup records the caller's service list and callback, creates one
 * KSObjectServiceSetupTask per service with this singleton as listener, and starts them.
 * TaskEventReceived counts each task that ends or errors and stores its root metadata or its
 * error. When the count reaches the number of registered tasks, it resets the task state, tells
 * KSSyncEngine and calls the callback. SetupContext (service name to root metadata) and
 * ObjectServiceListContext (service name to its url and version) are the shared state the lookup
 * methods read, and those methods write endpoint details onto the metadata they return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Diagnostics.Contracts;

using TaskFramework.Core;
using TaskFramework.Constants;

using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Setup.Tasks;
using OfflineObjects.Engine;
using OfflineObjects.Logger;
using OfflineObjects.Constants;
using OfflineObjects.ObjectModel;
using OfflineObjects.Utils;
using OfflineObjects.Exceptions;
using SDKCommons.CommonUtility;

namespace OfflineObjects.Setup
{
    /// <summary>
    /// Implements ITaskListener so setup tasks deliver their state changes to TaskEventReceived;
    /// the private constructor means instances come only through Instance.
    /// </summary>
    class KSSetupManager:ITaskListener
    {
        /// <summary>
        /// ObjectServiceListContext stays null until the first Setup; the lookups still work then
        /// because they read SetupContext first, and SetupContext starts empty.
        /// </summary>
        private KSSetupManager()
        {
            refreshCounter = 0;
            ObjectServiceSetupTaskMap = new Dictionary<string, KSObjectServiceSetupTask>();
            SetupContext = new Dictionary<string, KSRootMetadataObject>();
            SetupStatus = new KSSetupStatus();
        }

        /// <summary>
        /// Service name to that service's setup task for the current run; a terminal event counts
        /// toward completion only while its service name is present here, and the map is emptied
        /// when a run completes.
        /// </summary>
        internal Dictionary<string, KSObjectServiceSetupTask> ObjectServiceSetupTaskMap { get; private set; }
        internal KSCompletionCallback SetupCompletionHandler { get; private set; }
        internal KSSetupStatus SetupStatus { get; private set; }
        /// <summary>
        /// Service name to the root metadata from that service's last successful task; entries are
        /// overwritten by later successes and removed only by Reset, so a service whose refresh
        /// fails keeps its earlier metadata.
        /// </summary>
        internal Dictionary<string, KSRootMetadataObject> SetupContext { get; private set; }
        /// <summary>
        /// Copy of the service list given to Setup, keyed by service name: the outer dictionary is
        /// copied and the inner ones are shared. Each inner dictionary is read for its "url" and
        /// "version" keys during lookups.
        /// </summary>
        internal Dictionary<string, Dictionary<string, string>> ObjectServiceListContext { get; private set; }

        //we need this as a different thread might update this value
        internal int refreshCounter;

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the single instance on the first
        /// read of Instance.
        /// </summary>
        private static readonly Lazy<KSSetupManager> lazy = new Lazy<KSSetupManager>(() =>
            {
                return new KSSetupManager();
            });

        internal static KSSetupManager Instance { get { return lazy.Value; } }

        private static void CreateLordevelSyncMetaTables()
        {
            Utils.KSMetadataUtils.SetupMetaTables();
        }

        /// <summary>
        /// Zeroes the completion counter and empties the task map, so a late event from the
        /// finished run no longer matches and the next Setup can register the same service names
        /// again.
        /// </summary>
        private void ResetMetadataRefresherTaskProperties()
        {
            Interlocked.Exchange(ref refreshCounter, 0);
            ObjectServiceSetupTaskMap.Clear();
        }

        /// <summary>
        /// All tasks are registered in the map before any is started. Otherwise an early completion
        /// could match a counter against a map that is not yet full and report the run as finished
        /// too soon. An empty service list starts no task, so completion is reported at once.
        /// </summary>
        internal void Setup(Dictionary<string,object> options,Dictionary<string, Dictionary<string, string>> objectServicesList, KSCompletionCallback completionCallback)
		{
            // The callback, status and service list are replaced before any task starts, so a task
            // that finishes immediately already reports into the new run.
            IntializeValuesForSetup(objectServicesList, completionCallback);
            KSObjectServiceSetupTask objectServiceSetupTask = null;
            KSObjectServiceMetadataContext objectServiceMetadataContext = null;
            Dictionary<string,object> inputContext = null;
            // Dictionary.Add throws on a name already in ObjectServiceSetupTaskMap, so the map
            // must have been emptied by the previous run's completion or by Reset before Setup is
            // called again.
            foreach (string objectServiceName in objectServicesList.Keys)
            {
                objectServiceSetupTask = new KSObjectServiceSetupTask();
                objectServiceMetadataContext = new KSObjectServiceMetadataContext(objectServiceName, objectServicesList[objectServiceName]);
                inputContext = new Dictionary<string, object>();
                inputContext.Add("objectServiceMetadataContext", objectServiceMetadataContext);
                objectServiceSetupTask.InputContext = inputContext;
                // Subscribing before Start ensures this task's Ended or Errored event reaches
                // TaskEventReceived.
                objectServiceSetupTask.SubscribeForTaskUpdates(this);
                ObjectServiceSetupTaskMap.Add(objectServiceName, objectServiceSetupTask);

            }

            foreach (KSObjectServiceSetupTask objectServiceSyncTask in ObjectServiceSetupTaskMap.Values)
            {
                objectServiceSyncTask.Start();
            }
            // With no services no task will ever raise an event, so the engine and the callback
            // are notified here, under the same lock TaskEventReceived uses.
            if (objectServicesList.Count == 0)
            {
                lock (this)
                {
                    KSSyncEngine.Instance.SetupTaskCompleted();
                    InvokeSetupCompletionHandler();
                }
            }
		}

        void IntializeValuesForSetup(Dictionary<string, Dictionary<string, string>> objectServicesList,KSCompletionCallback completionCallback)
        {
            lock (this)
            {
                SetupCompletionHandler = completionCallback;
                SetupStatus.Clear();
                ObjectServiceListContext = new Dictionary<string, Dictionary<string, string>>(objectServicesList);

                //need to do this here as the metadata refresh request can arrive any point of application life time
                //each time we need to have the metadata tables created
                CreateLordevelSyncMetaTables();
            }
        }

        /// <summary>
        /// Called by each subscribed task on its state changes, possibly from other threads; only
        /// Ended and Errored are acted on. Example with three services: the first two terminal
        /// events raise refreshCounter to 1 and 2, and the third raises it to 3, which equals
        /// ObjectServiceSetupTaskMap.Count, so the run completes.
        /// </summary>
        public void TaskEventReceived(TaskEvent taskEvent)
        {
            lock (this)
            {
                TaskState taskState = taskEvent.CurrentTaskState;
                if (taskState == TaskState.Ended || taskState == TaskState.Errored)
                {
                    // The service name is recovered from the input context Setup attached to the
                    // task.
                    DictionaryUtility.TryGetValue(taskEvent.InputContext, "objectServiceMetadataContext", out KSObjectServiceMetadataContext objectServiceMetadataContext);
                    string objectServiceName = objectServiceMetadataContext?.Name;

                    // Events from tasks not in the current map, such as one arriving after its run
                    // was reset, are neither counted nor recorded.
                    if (DictionaryUtility.IsNonEmptyDictionary(ObjectServiceSetupTaskMap)
                        && DictionaryUtility.GetValueForKey(ObjectServiceSetupTaskMap, objectServiceName) != null)
                    {
                        Interlocked.Increment(ref refreshCounter);

                        if (taskState == TaskState.Ended)
                        {
                            KSSyncLogger.Instance.LogDebug("Finished refreshing metadata for Object service, " + objectServiceName);
                            // Replaces any metadata stored for this service by an earlier run.
                            SetupContext[objectServiceName] = taskEvent.OutputContext["rootMetadataObject"] as KSRootMetadataObject;
                            SetupStatus.SetSuccessfulStatusForObjectService(objectServiceName);
                        }
                        else
                        {
                            KSSyncLogger.Instance.LogFatal("Couldn't refresh metadata for Object service, " + objectServiceName);
                            KSSyncLogger.Instance.LogError("Task Error in " + taskEvent.EventSourceTask + ": " + taskEvent.ErrorContext);
                            KSOfflineObjectsException offlineObjectsException = GetOfflineObjectsException(taskEvent.ErrorContext);
                            SetupStatus.SetFailureStatusForObjectService(objectServiceName, offlineObjectsException);
                        }
                        // Detaches this manager from the task once its terminal event has been
                        // handled.
                        ObjectServiceSetupTaskMap[objectServiceName].UnsubscribeForTaskUpdates(this);
                    }
                    // Checked on every terminal event, counted or not; refreshCounter > 0 keeps a
                    // completion from being reported again after the reset below has set both the
                    // counter and the map count to 0.
                    if (refreshCounter > 0 && refreshCounter == ObjectServiceSetupTaskMap.Count)
                    {
                        // Reset runs before the callback, so anything the callback starts finds an
                        // empty map and a zero counter.
                        ResetMetadataRefresherTaskProperties();
                        KSSyncEngine.Instance.SetupTaskCompleted();
                        InvokeSetupCompletionHandler();
                    }
                }
            }
        }

        /// <summary>
        /// Reports failure if any service failed, even when others succeeded. The callback then
        /// gets a null result and one exception whose message embeds SetupStatus.ToString();
        /// otherwise it gets a dictionary holding only "status". Both callers hold lock(this).
        /// </summary>
        void InvokeSetupCompletionHandler()
        {
            if(SetupStatus.FailedObjectServices.Count > 0)
            {
                KSOfflineObjectsException offlineObjectsException = new KSOfflineObjectsException(KSSyncErrorCodes.SetupMetadataRefreshError,
                                                                                                  "OfflineObjectsError",
																								  string.Format("{0}: {1}", "Metadata refresh failed with an error", "setupStatus: " + SetupStatus.ToString()));
                SetupCompletionHandler.OnCompletion(null, offlineObjectsException);
                return;
            }
            Dictionary<string,object> result = new Dictionary<string, object>();
            result.Add("status", KSSyncErrorCodes.StatusSuccess);
            SetupCompletionHandler.OnCompletion(result, null);
        }

        /// <summary>
        /// Prefers the exception KSSyncUtils extracts from the task's error context; if none is
        /// found, it wraps the context's "ErrorContext" entry, cast to List&lt;Exception&gt;, in a
        /// generic metadata refresh error.
        /// </summary>
        static KSOfflineObjectsException GetOfflineObjectsException(Dictionary<string, object> context)
        {
            KSOfflineObjectsException offlineObjectException = KSSyncUtils.GetSyncExceptionFromTaskErrorContext(context);
            if(offlineObjectException != null)
            {
                return offlineObjectException;
            }
            return new KSOfflineObjectsException(KSSyncErrorCodes.SetupMetadataRefreshError,
                                                  "OfflineObjectsError",
                                                  string.Format("{0}: {1}", "Metadata refresh failed with an error", "Unknown error in metadata manager "),
                                                  context["ErrorContext"] as List<Exception>);
        }

        /// <summary>
        /// Clears the counter, stored metadata, status, service list and task map together under
        /// the lock, so later lookups find nothing and throw their not-found errors.
        /// </summary>
        void ClearMetadataObjects()
        {
            lock(this)
            {
                Interlocked.Exchange(ref refreshCounter, 0);
                SetupContext.Clear();
                SetupStatus.Clear();
                ObjectServiceListContext = null;
                ObjectServiceSetupTaskMap.Clear();
            }
		}

        internal void Reset()
        {
            ClearMetadataObjects();
        }

        /// <summary>
        /// Scans every service that has both stored root metadata and an entry in the current
        /// service list, and takes the first one, in SetupContext enumeration order, whose
        /// namespace holds an object named name. It then writes that service's endpoint URL,
        /// version and name onto the metadata object it returns. Throws SetupObjectMetadataNotFound
        /// if no service has the object.
        /// </summary>
        internal KSObjectMetadata ObjectMetadataForSDKObjectName(string name,string namespaceName)
        {
            KSObjectMetadata objectMetaData = null;
            // Without braces the lock covers only the foreach; the not-found check after it runs
            // outside the lock.
            lock (this)
            foreach (KeyValuePair<string, KSRootMetadataObject> entry in SetupContext)
            {
                if (!ObjectServiceListContext.ContainsKey(entry.Key))
                {
                    continue;
                }
                if (SetupContext.TryGetValue(entry.Key, out KSRootMetadataObject root))
                {
                    // The parameter is replaced by its normalized form, so the log messages and
                    // the endpoint name below use that form.
                    namespaceName = KSCommonUtils.NormalizeNamespaceName(namespaceName);

                    if (root.NamespaceMetadataDictionary.Contains(namespaceName))
                    {
                        KSNamespaceMetadata namespaceMetaData = root.NamespaceMetadataDictionary[namespaceName] as KSNamespaceMetadata;
                        if (namespaceMetaData != null)
                        {
                            if (namespaceMetaData.ObjectMetadataDictionary.Contains(name))
                            {
                                objectMetaData = namespaceMetaData.ObjectMetadataDictionary[name] as KSObjectMetadata;
                                if (objectMetaData == null)
                                {
                                    // An entry that is not a KSObjectMetadata leaves
                                    // objectMetaData null and moves on to the next service.
                                    continue;
                                }
                                string objServiceUrl = ObjectServiceListContext[entry.Key]["url"].ToString();
                                // Objects in the "lordevel_unnamed" namespace use their bare name;
                                // others are qualified. For example, url U, namespace sales and
                                // name Order give the endpoint U/objects/sales.Order.
                                string objectServiceName = namespaceName.Equals("lordevel_unnamed") ? name : (namespaceName + "." + name);
                                objectMetaData.EndpointURL = objServiceUrl + "/objects/" + objectServiceName;
                                objectMetaData.Version = ObjectServiceListContext[entry.Key]["version"].ToString();
                                objectMetaData.ObjectServiceName = entry.Key;
                                // Stops at the first match, so a service later in enumeration
                                // order that also defines this object is never used.
                                break;
                            }
                            else
                            {
                                KSSyncLogger.Instance.LogInfo("Namespace metadata doesn't contain object metadata with key " + name);
                            }
                        }
                    }
                    else
                    {
                        KSSyncLogger.Instance.LogInfo("Root metadata object doesn't contain namespace metadata with key " + namespaceName);
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Root metadata object doesn't contain namespace metadata with key " + namespaceName);
                }
            }
            if (objectMetaData == null)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupObjectMetadataNotFound,
                                                    "OfflineObjectsError",
                                                    string.Format("{0}: {1}", "Object metadata not found for the given offline object", name));
            }
            return objectMetaData;
        }

        /// <summary>
        /// Looks in one named service only. A missing root or namespace throws from the helper with
        /// its own error code, while a missing object comes back as null and becomes
        /// SetupObjectMetadataNotFound here.
        /// </summary>
        internal KSObjectMetadata ObjectMetadataForSDKObjectName(string objectServiceName,string name,string namespaceName)
        {
            KSObjectMetadata objectMetaData = ObjectMetaDataForSDKObjectNameUtil(objectServiceName, name, namespaceName);
            if (objectMetaData == null)
            {
                string errorCondition = "No object metadata available for the given SDKObject "
                            + name
                            + " in " + namespaceName + " namespace and " + objectServiceName + " object service.";

                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupObjectMetadataNotFound,
                                                    "OfflineObjectsError",
                                                    string.Format("{0}: {1}", "Object metadata not found for the given offline object", errorCondition + " " + name));
            }
            return objectMetaData;
        }

        /// <summary>
        /// Takes no lock. Needs stored root metadata and a service-list entry for
        /// objectServiceName, else it throws SetupRootMetadataNotFound; the namespace must exist
        /// and be a KSNamespaceMetadata, else it throws SetupNamespaceMetadataNotFound. Returns
        /// null when the namespace has no object dictionary or lacks the object; otherwise it fills
        /// endpoint URL, version and service name as the scanning overload does.
        /// </summary>
        private KSObjectMetadata ObjectMetaDataForSDKObjectNameUtil(string objectServiceName,string name,string namespaceName)
        {
            KSObjectMetadata objectMetaData = null;
            if (SetupContext.TryGetValue(objectServiceName, out KSRootMetadataObject root) && ObjectServiceListContext.ContainsKey(objectServiceName))
            {
                namespaceName = KSCommonUtils.NormalizeNamespaceName(namespaceName);

                if (root.NamespaceMetadataDictionary.Contains(namespaceName))
                {
                    KSNamespaceMetadata namespaceMetaData = root.NamespaceMetadataDictionary[namespaceName] as KSNamespaceMetadata;
                    if (namespaceMetaData != null)
                    {
                        KSSyncLogger.Instance.LogDebug("Object metadata available for the given SDKObject "
                              + name
                              + " in " + namespaceName + " namespace and " + objectServiceName + " object service");

                        if (namespaceMetaData.ObjectMetadataDictionary != null
                            && namespaceMetaData.ObjectMetadataDictionary.Contains(name))
                        {
                            objectMetaData = namespaceMetaData.ObjectMetadataDictionary[name] as KSObjectMetadata;

                            string objServiceUrl = ObjectServiceListContext[objectServiceName]["url"].ToString();
                            string objectName = namespaceName.Equals("lordevel_unnamed") ? name : (namespaceName + "." + name);
                            objectMetaData.EndpointURL = objServiceUrl + "/objects/" + objectName;
                            objectMetaData.Version = ObjectServiceListContext[objectServiceName]["version"].ToString();
                            objectMetaData.ObjectServiceName = objectServiceName;
                        }
                    }
                    else
                    {
                        KSSyncLogger.Instance.LogError("No namespace metadata available for the given SDKObject "
                                                       + name
                                                       + " in " + namespaceName + " namespace and " + objectServiceName + " object service");

                        throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupNamespaceMetadataNotFound,
                                                                "OfflineObjectsError",
                                                                string.Format("{0}: {1}", "Namespace metadata not found for the given offline object", name));
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogError("No namespace metadata available for the given SDKObject "
                                                       + name
                                                       + " in " + namespaceName + " namespace and " + objectServiceName + " object service");

                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupNamespaceMetadataNotFound,
                                                            "OfflineObjectsError",
                                                            string.Format("{0}: {1}", "Namespace metadata not found for the given offline object", name));
                }

            }
            else
            {
                KSSyncLogger.Instance.LogError("No root metadata available for the given SDKObject "
                                               + name
                                               + " in " + namespaceName + " namespace and " + objectServiceName + " object service");

                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupRootMetadataNotFound,
                                                        "OfflineObjectsError",
                                                        string.Format("{0}: {1}", "Root metadata not found for the given offline object", name));
            }
            return objectMetaData;
        }

        /// <summary>
        /// Reads the singleton's SetupContext; a service with no stored root metadata, or whose
        /// stored value is not a KSRootMetadataObject, reports false.
        /// </summary>
        public bool IsUploadCacheEnabledForSyncObject(ISyncableObject syncObject)
        {
            KSRootMetadataObject rootMetadata = null;
            if (DictionaryUtility.TryGetValue<string, object>(Instance.SetupContext, syncObject.ObjectServiceName, out object rootMetadataValue))
            {
                rootMetadata = rootMetadataValue as KSRootMetadataObject;
            }
            return rootMetadata != null && rootMetadata.IsUploadCacheEnabled;
        }

    }
}

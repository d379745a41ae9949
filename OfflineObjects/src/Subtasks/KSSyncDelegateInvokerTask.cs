/*
 * Runs one step of a sync, upload or download, against a syncable object and passes the step's
 * state on to the next task. ValidateInput unpacks the input context into fields and checks them,
 * collecting every failure but raising only one. Execute then dispatches on the command to the
 * sync engine's upload or download handler and copies the relevant values into the output context.
 * Because the fields are filled only during validation, Execute relies on ValidateInput having run
 * first.
 */
using System.Collections.Generic;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Logger;
using OfflineObjects.RequestResponseMetadata;
using SDKCommons.CommonUtility;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;
using System;
using OfflineObjects.Engine;
using OfflineObjects.Stats;

namespace OfflineObjects.Subtasks
{
    internal class KSSyncDelegateInvokerTask : KSTask
    {
        #region Private data members

        /// <summary>
        /// Chooses the upload or download branch in Execute; validation rejects None.
        /// </summary>
        private KSDelegateTaskCommand command;
        private ISyncableObject syncObject;
        private List<KSSDKObject> dataObjects;
        private KSDownloadResponseMetadata downloadMetadata;
        private KSUploadResponseMetadata uploadMetadata;
        /// <summary>
        /// When false, the upload handler is not called, but the upload values are still passed on.
        /// </summary>
        private bool areThereChangesToUpload;
        private KSSyncBatch uploadStats;
        private KSSyncBatch downloadStats;
        /// <summary>
        /// Opaque batch context string, read from and written back under the key "bc" in the
        /// download branch only.
        /// </summary>
        private string batchContext;
        private int downloadBatchNumber;

        #endregion        

        internal KSSyncDelegateInvokerTask()
            : base("DelegateInvokerTask")
        {
        }

        /// <summary>
        /// Command is read outside the try, so a failure there is not caught by the warning handler
        /// below. Inside the try, a failing lookup logs a warning and leaves that field and every
        /// field after it at its default, which the Validate methods then report as missing.
        /// </summary>
        private void UnpackInputContext()
        {
            DictionaryUtility.TryGetValue(InputContext, "DelegateTaskCommand", out command);
            try
            {
                DictionaryUtility.TryGetValue(InputContext, "dataObjects", out dataObjects);
                DictionaryUtility.TryGetValue(InputContext, "SyncObject", out syncObject);
                DictionaryUtility.TryGetValue(InputContext, "downloadResponseMetadata", out downloadMetadata);
                DictionaryUtility.TryGetValue(InputContext, "uploadResponseMetadata", out uploadMetadata);
                DictionaryUtility.TryGetValue(InputContext, "uploadStats", out uploadStats);
                DictionaryUtility.TryGetValue(InputContext, "downloadStats", out downloadStats);
                DictionaryUtility.TryGetValue(InputContext, "bc", out batchContext);
                DictionaryUtility.TryGetValue(InputContext, "downloadBatchNumber", out downloadBatchNumber);
                DictionaryUtility.TryGetValue(InputContext, "areThereChangesToUpload", out areThereChangesToUpload);                
            }
            catch(Exception e)
            {
                KSSyncLogger.Instance.LogWarning(Name, e.ToString());
            } 
        }

        public override void Execute()
        {           
            try
            {
                // The None case does nothing and still ends the task, but ValidateInput has
                // already rejected None.
                switch (command)
                {
                    case KSDelegateTaskCommand.DataUpload:
                        // Outputs are added whether or not an upload happened, so the next task
                        // always finds these three keys after an upload step.
                        if (areThereChangesToUpload)
                        {
                            KSSyncEngine.HandleUploadOnSyncObjectWithResponseMetadata(syncObject, dataObjects, uploadMetadata);
                        }
                        DictionaryUtility.AddOrUpdateDictionary(outputContext, "areThereChangesToUpload", areThereChangesToUpload);
                        DictionaryUtility.AddOrUpdateDictionary(outputContext, "uploadResponseMetadata", uploadMetadata);
                        DictionaryUtility.AddOrUpdateDictionary(outputContext, "uploadStats", uploadStats);                        
                        break;
                    case KSDelegateTaskCommand.DataDownload:
                        // Unlike upload, download always calls the engine; batch context and batch
                        // number are forwarded unchanged for the next download batch.
                        KSSyncEngine.HandleDownloadOnSyncObjectWithResponseMetadata(syncObject, downloadMetadata);
                        DictionaryUtility.AddOrUpdateDictionary(outputContext, "downloadResponseMetadata", downloadMetadata);
                        DictionaryUtility.AddOrUpdateDictionary(outputContext, "downloadStats", downloadStats);
                        DictionaryUtility.AddOrUpdateDictionary(outputContext, "bc", batchContext);
                        DictionaryUtility.AddOrUpdateDictionary(outputContext, "downloadBatchNumber", downloadBatchNumber);
                        break;
                    case KSDelegateTaskCommand.None:
                        break;
                }
                // Reached only if the engine call did not throw; a KSOfflineObjectsException skips
                // this and is raised as a task error instead, and any other exception type is not
                // caught here.
                State = TaskState.Ended;
            }
            catch (KSOfflineObjectsException e)
            {                
                RaiseError(e);
            }
        }

        public override void ValidateInput()
        {
            // The four checks all run so each failure is collected, but only the last one becomes
            // the inner exception. For example, with command None and a null sync object, the
            // inner exception comes from ValidateSyncObject.
            UnpackInputContext();
            Exception commandError = ValidateCommand();
            Exception dataObjectsError = ValidateDataObjects();
            Exception syncObjectError = ValidateSyncObject();
            Exception metadataError = ValidateMetadata();

            List<Exception> exceptions = new List<Exception>();
            if (commandError != null) exceptions.Add(commandError);
            if (dataObjectsError != null) exceptions.Add(dataObjectsError);
            if (syncObjectError != null) exceptions.Add(syncObjectError);
            if (metadataError != null) exceptions.Add(metadataError);

            if (exceptions.Count > 0)
                throw new KSOfflineObjectsException(KSSyncErrorCodes.StatusFailure, string.Empty, string.Empty, exceptions[exceptions.Count - 1]);
        }

        private Exception ValidateCommand()
        {
            Exception validationError = null;
            if (command == KSDelegateTaskCommand.None)
            {
                validationError = new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", string.Empty, new TaskException(Name, ID, KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError"));
            }
            return validationError;
        }

        private Exception ValidateDataObjects()
        {
            Exception validationError = null;
            if (dataObjects == null)
            {
                validationError = new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", string.Empty, new TaskException(Name, ID, KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError"));
            }
            return validationError;
        }

        private Exception ValidateSyncObject()
        {
            Exception validationError = null;
            if (syncObject == null)
            {
                validationError = new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", string.Empty, new TaskException(Name, ID, KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError"));
            }
            return validationError;
        }

        private Exception ValidateMetadata()
        {
            Exception validationError = null;
            // Only one of the two metadata objects is needed, since a step is either an upload or
            // a download; this check does not verify that the present one matches the command.
            if (downloadMetadata == null && uploadMetadata == null)
            {
                validationError = new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", string.Empty, new TaskException(Name, ID, KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError"));
            }
            return validationError;
        }
    }
}

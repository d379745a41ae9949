/*
 * Records, for one setup run, which object services refreshed their metadata and the errors of
 * those that failed, and renders both as text. KSSetupManager clears it at each Setup, fills it
 * from task events, and treats any failed entry as a failed run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OfflineObjects.Setup;
using SDKCommons.CommonUtility;
using OfflineObjects.Exceptions;

namespace OfflineObjects.Setup
{
    class KSSetupStatus
    {

        internal List<string> SuccessfulObjectServices { get; private set; }
        /// <summary>
        /// Service name to every error recorded for it in the run; a non-zero Count decides that
        /// the setup callback receives an error.
        /// </summary>
        internal ConcurrentDictionary<string, List<KSOfflineObjectsException>> FailedObjectServices { get; private set; }

        internal KSSetupStatus()
        {
            SuccessfulObjectServices = new List<string>();
            FailedObjectServices = new ConcurrentDictionary<string, List<KSOfflineObjectsException>>();
        }

        internal void SetSuccessfulStatusForObjectService(string objectServiceName)
        {
            lock (SuccessfulObjectServices)
            {
                SuccessfulObjectServices.Add(objectServiceName);
            }
        }

        /// <summary>
        /// A repeat failure for a service is appended to a copy of its current list, and that copy
        /// is then stored; for example, a second error for service A leaves a two-element list. The
        /// lock makes the read, copy and store one step, so two concurrent failures for one service
        /// cannot lose an error.
        /// </summary>
        internal void SetFailureStatusForObjectService(string objectServiceName, KSOfflineObjectsException error)
        {
            lock (FailedObjectServices)
            {
                if (FailedObjectServices.ContainsKey(objectServiceName))
                {
                    List<KSOfflineObjectsException> existingErrors =
                                                    new List<KSOfflineObjectsException>(FailedObjectServices[objectServiceName]);
                    existingErrors.Add(error);

                    DictionaryUtility.AddOrUpdateDictionary(FailedObjectServices, objectServiceName, existingErrors);
                }
                else
                {
                    List<KSOfflineObjectsException> errors = new List<KSOfflineObjectsException>();
                    errors.Add(error);
                    DictionaryUtility.AddOrUpdateDictionary(FailedObjectServices, objectServiceName, errors);
                }
            }
        }

        /// <summary>
        /// Takes no lock of its own; KSSetupManager calls it while holding its own lock.
        /// </summary>
        internal void Clear()
        {
            this.SuccessfulObjectServices.Clear();
            this.FailedObjectServices.Clear();
        }

        // what happens if an object service has failed for the second time after a success (refreshSkew case) ,
        // whether the same errors should be still added? yes as errors has to be logged for the latest fail
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Example with one success S and one failure F holding a single error: a header
            // reporting 1 item and then S, followed by a header reporting 1 item, then "F : " and
            // the exception text.
            stringBuilder.Append("\nSuccessful object services (").Append(SuccessfulObjectServices.Count).Append(" items) ...");
            foreach (String objService in SuccessfulObjectServices)
            {
                stringBuilder.Append('\n').Append(objService);
            }
            stringBuilder.Append("\n\nObject services with failures (").Append(FailedObjectServices.Count).Append(" items) ...");
            foreach (var objServiceEntry in FailedObjectServices)
            {
                stringBuilder.Append("\n\n").Append(objServiceEntry.Key).Append(" : ");
                foreach (Exception error in FailedObjectServices[objServiceEntry.Key])
                {
                    stringBuilder.Append('\n').Append(error);
                }
            }
            return stringBuilder.ToString();
        }
    }
}

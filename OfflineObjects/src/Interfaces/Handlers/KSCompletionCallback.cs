/*
 * Wraps a completion event that hands a result object or an offline-objects exception to every
 * subscriber.
 */
using OfflineObjects.Exceptions;

namespace OfflineObjects.Interfaces.Handlers
{
    class KSCompletionCallback
    {
        public delegate void CompletionHandler(object obj, KSOfflineObjectsException e);

        public event CompletionHandler Completion;

        internal void OnCompletion(object obj, KSOfflineObjectsException e)
        {
            this.Completion(obj, e);
        }
    }
}

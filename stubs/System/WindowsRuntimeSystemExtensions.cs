// Stands in for System.WindowsRuntimeSystemExtensions.AsAsyncOperation (Task to Windows Runtime
// operation), which 001's BlobStoreUtil calls; the operation waits for the task.
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            return CompletedOperation<TResult>.Run(() => source.GetAwaiter().GetResult());
        }
    }
}

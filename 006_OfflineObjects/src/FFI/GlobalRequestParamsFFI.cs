using Framework;
using SDKCommons.Network;

namespace OfflineObjects.FFI
{
    public static class GlobalRequestParamsFFI
    {
        /// <summary>
        /// Forwards to the shared network parameters, so the setting affects every later request,
        /// not only sync.
        /// </summary>
        public static void SetGlobalRequestParam(string paramName, string paramValue, string paramType)
        {
            GlobalRequestParams.SetGlobalRequestParam(paramName, paramValue, paramType);
        }

        public static void RemoveGlobalRequestParam(string paramName, string paramType)
        {
            GlobalRequestParams.RemoveGlobalRequestParam(paramName, paramType);
        }

        public static void ResetGlobalRequestParams()
        {
            GlobalRequestParams.ResetGlobalRequestParams();
        }
    }
}

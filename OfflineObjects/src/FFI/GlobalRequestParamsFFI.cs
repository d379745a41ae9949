/*
 * Exposes three static entry points that pass global request parameter calls, keyed by parameter
 * name and type, straight to LordevelNativeFacade with no conversion or checks.
 */
using Framework;
using SDKCommons.Network;
using IxsaRix.Core;

namespace OfflineObjects.FFI
{
    public static class GlobalRequestParamsFFI
    {
        public static void SetGlobalRequestParam(string paramName, string paramValue, string paramType)
        {
            LordevelNativeFacade.SetGlobalRequestParam(paramName, paramValue, paramType);
        }

        public static void RemoveGlobalRequestParam(string paramName, string paramType)
        {
            LordevelNativeFacade.RemoveGlobalRequestParam(paramName, paramType);
        }

        public static void ResetGlobalRequestParams()
        {
            LordevelNativeFacade.ResetGlobalRequestParams();
        }
    }
}

/*
 * Lets script code turn message integrity checking on or off; the settings arrive as a LuaTable
 * and become a dictionary before reaching MessageIntegrityManager.
 */
using Framework;
using SDKCommons.Network;

namespace OfflineObjects.FFI
{
    public static class HttpIntegrityFFI
    {
        public static void SetIntegrityCheck(object properties)
        {
            MessageIntegrityManager.SetIntegrityCheck(FFIUtils.ConvertLuaTableToDictionary(properties as LuaTable));
        }

        public static void RemoveIntegrityCheck()
        {
            MessageIntegrityManager.RemoveIntegrityCheck();
        }
    }
}

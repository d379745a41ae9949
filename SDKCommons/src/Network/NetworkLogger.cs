/*
 * Gives network code one shared LordevelNativeFacade logger under a fixed log name, built lazily
 * on the first read of Instance.
 */
using System;
using IxsaRix;
using IxsaRix.Core;
namespace SDKCommons.Network
{
    class NetworkLogger
    {
        public static LordevelNativeFacade Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private static readonly Lazy<LordevelNativeFacade> lazy = new Lazy<LordevelNativeFacade>(() =>
        {
            return new LordevelNativeFacade("NORNELIANetworkLogger", null); ;
        });
    }
}

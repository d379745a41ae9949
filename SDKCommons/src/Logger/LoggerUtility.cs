/*
 * Gives SDKCommons code one shared LordevelNativeFacade logger, built on the first read of
 * Instance; Lazy's default thread-safe mode hands every caller that same object.
 */
using IxsaRix;
using IxsaRix.Core;
using System;

namespace SDKCommons.Logger
{
    class LoggerUtility
    {
        private static readonly String LogName = "SDKCommons";

        static internal LordevelNativeFacade Instance
        {
            get {
                return lazy.Value;
            }
        }

        private static readonly Lazy<LordevelNativeFacade> lazy = new Lazy<LordevelNativeFacade>(() =>
        {
            return new LordevelNativeFacade(LogName, null);
        });
    }
}

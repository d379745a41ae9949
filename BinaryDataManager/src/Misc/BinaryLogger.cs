/*
 * Creates the native log facade for the BinaryDataManager source on first use of getSharedInstance
 * and returns that same instance afterwards.
 */
using IxsaRix.Core;
using System;

namespace BinaryDataManager.Misc
{
    // Logger for internal usage
    internal class BinaryLogger
    {
        private static readonly Lazy<LordevelNativeFacade> lazy = new Lazy<LordevelNativeFacade>(() => { return new LordevelNativeFacade("BinaryDataManager"); });
        internal static LordevelNativeFacade getSharedInstance { get { return lazy.Value; } }
    }
}

using System;
using IxsaRix;
using IxsaRix.Core;
using IxsaRix.UserHelperClasses;

namespace OfflineObjects.Logger
{
    /// <summary>
    /// Holds one logger facade, created lazily on the first Instance access and shared afterwards;
    /// the default Lazy mode makes that creation thread-safe.
    /// </summary>
    class KSSyncLogger
    {
        private static readonly Lazy<LordevelNativeFacade> lazy = new Lazy<LordevelNativeFacade>(() => new LordevelNativeFacade("NORNELIAObjects"));

        internal static LordevelNativeFacade Instance { get { return lazy.Value; } }
    }
}

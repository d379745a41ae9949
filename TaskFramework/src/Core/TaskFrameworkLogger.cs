/*
 * Lazily creates one shared LordevelNativeFacade named "TaskFramework" on first use of Instance,
 * for the framework's internal logging.
 */
using IxsaRix.Core;
using System;

namespace TaskFramework.Core
{
    // Logger for internal usage
    internal class TaskFrameworkLogger
    {
        private static readonly Lazy<LordevelNativeFacade> lazy = new Lazy<LordevelNativeFacade>(() => { return new LordevelNativeFacade("TaskFramework"); });
        internal static LordevelNativeFacade Instance { get { return lazy.Value; } }
    }
}

using IxsaRix.LoggerEngine;
using System.Collections.Generic;

namespace IxsaRix.LogPersisters
{
    /// <summary>
    /// A LogAccumulator calls this listener once for each statement it receives, and again when it
    /// flushes.
    /// </summary>
    internal interface ILogAccumulatorListener
    {
        /// <summary>
        /// To be invoked by a LogAccumulator to notify listeners of recieving a statement
        /// </summary>
        /// <param name="statement"></param>
        public void RecievedStatement(LogStatement statement);

        /// <summary>
        /// To be invoked by a LogAccumulator to notify listeners of a flush event
        /// </summary>
        /// <param name="context"></param>
        public void FlushEventReceived(Dictionary<object, object> context);
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OfflineObjects.RequestResponseMetadata
{
    /// <summary>
    /// Sync context serialized under the short keys "curobj" and "objs", so those names must stay
    /// stable for stored or exchanged contexts to be read back.
    /// </summary>
    [DataContract]
    class KSSyncContext
    {
        /// <summary>
        /// Current ObjectService in the ObjectInsert or ObjectUpdate payload whose records we are processing. 
        /// This is needed to delete the correct parent in case the Child Object is added(with create or update) but the Parent 
        /// Object does not have a meaningful change.
        /// </summary>
        [DataMember(Name = "curobj")]
        public String CurrentObject { get; set; }

        /// <summary>
        /// A separate DeltaContext maintained for each ObjectService which in the ObjectInsert and ObjectUpdate payload.
        /// Each DeltaContext contains the metadata for that Object and we need the metadata to delete the correct parent in case 
        /// the Child Object is added(with create or update) but the Parent Object does not have a meaningful change.
        /// </summary>
        [DataMember(Name = "objs")]
        public Dictionary<string, KSDeltaContext> Objects { get; set; }

    }
}

/*
 * Checks whether a record leaves every foreign-key source attribute empty in a way the schema
 * allows.
 */
using System.Collections.Generic;
using System.Linq;
using OfflineObjects.GenericObject;
using OfflineObjects.Logger;
using OfflineObjects.ObjectModel;

namespace OfflineObjects.Utils
{
    internal class KSValidationUtils
    {
        public static bool AreAllForeignKeySourceObjectAttributeTypesNullableAndValuesNull(HashSet<KSObjectAttribute> sourceObjectAttributes, KSSDKObjectRecord sourceRecord)
        {
            bool isForeignKeySourceRecordNull = false;
            //Check if the foreignKeySourceRecord is null when validate, push and deleteping record.
            KSSyncLogger.Instance.LogDebug("Checking foreign key source object attribute types and values nullable ");
            // Any looks for a blocker: an attribute that is not nullable, or one whose value is
            // set. The result is negated, so an empty attribute set returns true.
            isForeignKeySourceRecordNull = sourceObjectAttributes.Any(objAttribute => !objAttribute.Nullable || sourceRecord[objAttribute.Name] != null);
            KSSyncLogger.Instance.LogDebug(" all types and values nullable "+ !isForeignKeySourceRecordNull);
            return !isForeignKeySourceRecordNull;
        }
    }
}

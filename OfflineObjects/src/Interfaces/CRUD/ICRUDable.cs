/*
 * Contract for creating, reading, updating and deleting generic object records in the local
 * database, with each call steered by a string-keyed options dictionary.
 */
using OfflineObjects.GenericObject;
using System.Collections.Generic;

namespace OfflineObjects.Interfaces.CRUD
{
    interface ICRUDable
    {
        Dictionary<string, object> CreateRecordsInDatabase( KSSDKObjectRecord record, Dictionary<string, object> options);
        List<Dictionary<string, object>> ReadRecordsFromDatabaseWithOptions(Dictionary<string, object> options);
        int UpdateRecordsInDatabase(KSSDKObjectRecord record, Dictionary<string, object> options);
        bool DeleteRecordsInDatabase(Dictionary<string, object> options);
    }
}

/*
 * Holds default change-tracking flags, option key strings and the kinds of record-selection
 * criteria used when building CRUD queries.
 */
namespace OfflineObjects.Database.QueryBuilder
{
    static class KSCRUDConstants
    {
        public const bool   DefaultValueForTrackChanges = true;

        public const bool   DefaultValueForTrackIntermediateUpdates = true;

        public const string OptionSkipValidation = "skipValidation";
        public const string OptionCriteria       = "criteria";
        public const string OptionIsUpdateByPK   = "isUpdateByPK";
        public const string OptionIsDeleteByPK   = "isDeleteByPK";

    }

    /// <summary>
    /// Since None is declared last, default(KSCRUDCriteria) is PrimaryKeys (0), not None, whose
    /// value is 3.
    /// </summary>
    enum KSCRUDCriteria
    {
        PrimaryKeys,
        WhereConditionAsAMap,
        WhereConditionAsAString,
        None
    }
}

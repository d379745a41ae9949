/*
 * Enumerates database schema versions and SQL query kinds.
 */
using System.ComponentModel;

namespace OfflineObjects.Database
{
    /// <summary>
    /// This attribute is metadata only; default(KSDatabaseSchemaVersion) is still VersionNone.
    /// </summary>
    [DefaultValue(Version4)]
    enum KSDatabaseSchemaVersion
    {
        VersionNone = 0,
        Version4    = 4
    }

    enum KSSQLQueryType
    {
        Select
    }
}

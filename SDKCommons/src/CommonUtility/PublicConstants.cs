/*
 * Public key and ordering tokens for callers: ascending and descending sort, each with a
 * case-insensitive variant.
 */
namespace SDKCommons.CommonUtility
{
    public static class PublicConstants
    {
        public const string Status = "status";
        public const string OrderByAscending = "ASC";
        public const string OrderByDescending = "DESC";

        public const string OrderByAscendingIgnoreCase = "ASC_IGNORECASE";
        public const string OrderByDescendingIgnoreCase = "DESC_IGNORECASE"; 
    }
}

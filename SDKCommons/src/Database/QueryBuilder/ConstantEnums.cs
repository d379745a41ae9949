using SDKCommons.Database.Constants;

namespace SDKCommons.Database.QueryBuilder
{
    /// <summary>
    /// Operators used to for joining conditions as a part of where clause
    /// </summary>
    public enum ConjunctiveOperators
    {
        /// <summary>
        /// The trailing space separates the conjunction from the next condition.
        /// </summary>
        [StringValue("AND ")]
        And = 0,
        [StringValue("OR ")]
        Or = 1
    }
    /// <summary>
    /// Operators used to build conditions as a part of where clause
    /// </summary>
    public enum ConditionalOperators
    {
        [StringValue("=")]
        EqualTo = 0,
        [StringValue(">")]
        GreaterThan = 1,
        [StringValue(">=")]
        GreaterThanAndEqualTo = 2,
        [StringValue("<")]
        LesserThan = 3,
        [StringValue("<=")]
        LesserThanAndEqualTo = 4,
        /// <summary>
        /// IN and NOT IN expect a parenthesised list after them.
        /// </summary>
        [StringValue("IN")]
        In = 5,
        [StringValue("NOT IN")]
        NotIn = 6
    }

    /// <summary>
    /// Different types of PreparedStatementBuilders that can be built
    /// </summary>
    public enum PreparedStatementBuilderType
    {
        /// <summary>
        /// The order sets numeric values; inserting a member shifts later ones.
        /// </summary>
        Create,
        Read,
        Update,
        PartialUpdate,
        Delete,
        InsertOrReplace,
        ReadDistinct
    }
}

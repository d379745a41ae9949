/*
 * Builds a list of the given number of placeholder tokens, each followed by a separator, for use
 * in prepared statement queries.
 */
using System.Text;

/**
 * Query Builder Utility class contains helper methods for PreparedStatement QueryBuilder files"*/

namespace SDKCommons.Database.QueryBuilder
{
    class QueryBuilderUtility
    {
        internal static string GetPlaceholderStringForCount(long numberOfPlaceHolders)
        {
            StringBuilder placeholders = new StringBuilder();

            // A zero or negative count skips the loop and the trim, and returns an empty string.
            if (numberOfPlaceHolders > 0)
            {
                for (int i = 0; i < numberOfPlaceHolders; i++)
                {
                    placeholders.Append(Constants.STRING_QUESTION_MARK).Append(Constants.STRING_COMMA).Append(Constants.STRING_SPACE);
                }
                placeholders.Remove(placeholders.Length - 2, 2);
            }

            return placeholders.ToString();
        }
    }
}

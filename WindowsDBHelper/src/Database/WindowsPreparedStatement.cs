/*
 * Abstract form of a parameterized statement: SQL text plus its values, held either as plain
 * strings or as values tagged with an SQLDataType. The helper reads only GetQuery and GetValues.
 */
using System;
using System.Collections.Generic;

namespace WindowsDBHelper.Database
{
    public abstract class WindowsPreparedStatement
    {
        public abstract string GetQuery();

        public abstract void SetQuery(string query);

        public abstract string[] GetStringValuesArray();

        public abstract void SetStringValuesArray(string[] valuesArray);

        public abstract List<KeyValuePair<SQLDataType, Object>> GetValues();

        public abstract void SetValuesArray(List<KeyValuePair<SQLDataType, Object>> valuesArray);
    }
}

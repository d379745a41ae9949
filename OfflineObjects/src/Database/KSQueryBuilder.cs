using OfflineObjects.Logger;
using OfflineObjects.Utils;
using SDKCommons.Exceptions;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using OfflineObjects.Constants;
using OfflineObjects.MetadataParser.Constants;

namespace OfflineObjects.Database
{
    /// <summary>
    /// This class is used to build the sqlite queries to fetch records from database.
    /// Currently it supports only 'Select' query type.
    /// The following examples will explain the usage of this class more clearly.
    /// </summary>
    /// <example>
    /// <code>
    /// //Create select sql query without where condition
    /// query = new KSQueryBuilder(KSSQLQueryType.Select, "Order").Build();  // SELECT * FROM Order;
    /// Console.WriteLine("Query:" + query);
    /// 
    /// //Create select sql query with columnnames and table name
    /// query = new KSQueryBuilder(KSSQLQueryType.Select, "Order")
    ///         .AddColumns(new List&lt;string&gt;() { "OrderId", "ShipAddress" }).Build(); // SELECT OrderId, ShipAddress FROM Order;
    /// Console.WriteLine("Query:" + query);
    /// 
    /// //Create select sql query with where condition
    /// query = new KSQueryBuilder(KSSQLQueryType.Select, "Order").AddWhereCondition("(Key1=Value1 OR Key2=Value2) AND Key3=Value3").Build();
    ///         // SELECT * FROM Order WHERE (Key1=Value1 OR Key2=Value2) AND Key3=Value3;
    /// Console.WriteLine("Query:" + query);
    /// 
    /// //Create select sql query with a pair of primary keys and value to acts as a where condition
    /// query = new KSQueryBuilder(KSSQLQueryType.Select, "Order")
    ///         .AddPrimaryKeys(new Dictionary&lt;string, object&gt; { { "OrderId", 50 }, {"ShipAddress","Pune" } }).Build();
    ///         
    /// 
    /// //Create select sql query with orderBy condition
    /// query = new KSQueryBuilder(KSSQLQueryType.Select, "Order")
    ///         .AddOrderByCondition(new List&lt;Dictionary&lt;string, string&gt;&gt; { new Dictionary&lt;string, string&gt; { { "OrderId", "ASC"} }, new Dictionary&lt;string, string&gt; { { "ShipAddress", "DESC"} } }).Build();
    ///
    ///
    /// </code>
    /// </example>
    class KSQueryBuilder
    {
        private String sqlQueryType;
        private List<String> columnNames;
        private Dictionary<String, Object> primaryKeys;
        private String whereCondition;
        private String tableName;
        private List<Dictionary<String, String>> orderByDictionary;

        /// <param name="sqlQueryType">sets the type of sql query like select</param>
        /// <param name="tableName">sets the table name from which values to be selected</param>
        internal KSQueryBuilder(KSSQLQueryType? sqlQueryType, string tableName)
        {
            if ((sqlQueryType != null) && !string.IsNullOrWhiteSpace(tableName))
            {
                this.sqlQueryType = GetSQLQueryTypeString(sqlQueryType);
                this.tableName = tableName;
            }
            else
            {
                KSSyncLogger.Instance.LogError("QueryType or object name cannot be null or empty");
                throw new DatabaseException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                    String.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, "QueryType or object name cannot be null or empty"));
            }
        }

        /// <summary>
        /// set the list of columns are to be fetched from table, if this method is not called then Query builder will use 'Select *'
        /// </summary>
        /// <param name="columnNames">list of column names which are to be selected from the table, cannot be null</param>
        internal KSQueryBuilder AddColumns(List<String> columnNames)
        {
            this.columnNames = columnNames;
            return this;
        }

        /// <summary>
        /// sets the pair of primary keys and its value to act as where condition, using this method might override the functionality of setWhereCondition,
        /// Valid pair to be passed as keyValuePair. Cannot be null
        /// </summary>
        /// <param name="primaryKeys">the primary key values to be selected,cannot be null</param>

        internal KSQueryBuilder AddPrimaryKeys(Dictionary<String, Object> primaryKeys)
        {
            this.primaryKeys = primaryKeys;
            return this;
        }

        /// <summary>
        /// set the where condition of the query, if no where condition is passed then Query builder will by default fetch all records. (Select *)
        /// Right now where condition can be passed as string.
        /// If where condition is null or empty, all records are returned
        /// </summary>
        internal KSQueryBuilder AddWhereCondition(string whereCondition)
        {
            this.whereCondition = whereCondition;
            return this;
        }


        /// <summary>
        /// sets the pair of columnnames and their orderDesc(ASC/DESC) to order the rows returned by the select query. Valid pair to be passed as KeyValuePair(cannot be null)
        /// </summary>
        /// <param name="orderByDictionary">the OrderBy condition to be applied specifyin the column names and OrderDesc(ASC/DESC), cannot be null</param>
        internal KSQueryBuilder AddOrderByCondition(List<Dictionary<string, string>> orderByDictionary)
        {
            this.orderByDictionary = orderByDictionary;
            return this;
        }

        /// <summary>
        /// Builds the sql query based on the parameters values passed to query builder
        /// <returns>the sql query as string </returns>
        /// </summary>
        internal string Build()
        {
            StringBuilder querryBuilder = new StringBuilder(sqlQueryType);

            if (columnNames != null && columnNames.Count > 0)
            {
                var shouldAppendComma = false;
                foreach (var column in columnNames)
                {
                    if (!string.IsNullOrWhiteSpace(column))
                    {
                        if (shouldAppendComma)
                        {
                            querryBuilder.Append(",");
                        }
                        querryBuilder.Append(" ").Append(column);
                        shouldAppendComma = true;
                    }
                }
            }
            else
            {
                querryBuilder.Append(" *");
            }
            querryBuilder.Append(" FROM ").Append(tableName);

            if (primaryKeys != null && primaryKeys.Count > 0)
            {
                var isFirstIteration = true;
                foreach (KeyValuePair<string, object> hashMap in primaryKeys)
                {
                    if (string.IsNullOrWhiteSpace(hashMap.Key))
                    {
                        KSSyncLogger.Instance.LogError("Primary key can not be null");
                        throw new DatabaseException(KSSyncErrorCodes.CRUDNullOrEmptyPrimaryKeyValue, KSSyncErrorDomains.OfflineObjects, "Primary key values cannot be null or empty");
                    }

                    if (hashMap.Value == null || string.IsNullOrWhiteSpace(hashMap.Value.ToString()))
                    {
                        KSSyncLogger.Instance.LogError("value of Primary key " + hashMap.Value + " cannot be null or empty");
                        throw new DatabaseException(KSSyncErrorCodes.CRUDNullOrEmptyPrimaryKeyValue, KSSyncErrorDomains.OfflineObjects,
                       String.Format("{0}: {1}", KSSyncErrorMessages.CRUDNullOrEmptyPrimaryKeyValue, hashMap));
                    }

                    if (isFirstIteration)
                    {
                      querryBuilder.Append(" WHERE ");
                     }
                    else
                    {
                        querryBuilder.Append(KSMetadataParserConstants.And);
                    }

                        querryBuilder.Append(hashMap.Key).Append("=")
                                .Append(" '").Append(hashMap.Value.ToString().Replace("'", "''")).Append("'");
                    isFirstIteration = false;
                }
            }
            else if (!string.IsNullOrWhiteSpace(whereCondition))
            {
                querryBuilder.Append(KSMetadataParserConstants.Where).Append(whereCondition);
            }
            

            if (orderByDictionary != null && orderByDictionary.Count > 0)
            {
                Boolean delimiter = true;
                foreach (var keyValuePair in orderByDictionary)
                {
                    if (keyValuePair.Count == 0) { continue; }
                    var propertyName = keyValuePair.GetEnumerator();
                    propertyName.MoveNext();
                    string columnName = propertyName.Current.Key;
                    String orderDesc = keyValuePair[columnName];
                    if (string.IsNullOrWhiteSpace(columnName))
                    {
                        KSSyncLogger.Instance.LogError("Column names cannot be null or empty in orderByMap");
                        throw new DatabaseException(KSSyncErrorCodes.CRUDNullOrEmptyColumnNameInOrderByMap, KSSyncErrorDomains.OfflineObjects,
                               KSSyncErrorMessages.CRUDNullOrEmptyColumnNameInOrderByMap);
                    } 
                    else
                    {
                        Regex expression = new Regex(@"(?i)^(ASC|DESC)$");
                        orderDesc = string.IsNullOrWhiteSpace(orderDesc)|| !expression.IsMatch(orderDesc) ? "ASC" : orderDesc;
                    }

                    if (delimiter)
                    {
                        querryBuilder.Append(" ORDER BY ");
                    }
                    else
                    {
                        querryBuilder.Append(", ");
                    }

                    querryBuilder.Append(columnName).Append(" ").Append(orderDesc);
                    delimiter = false;
                }
            }
            querryBuilder.Append(";");
            return querryBuilder.ToString();
        }

        /// <summary>
        /// get the SQL query type string
        /// Curretnly we support only SELECT query type
        /// </summary>
        /// <param name="queryType">type of the sql query to be returned</param>
        /// <returns>the sql string with which the query to be build</returns>
        private static string GetSQLQueryTypeString(KSSQLQueryType? queryType)
        {
            KSSQLQueryType? enm = queryType;
            if (enm != null)
            {
                KSSQLQueryType types = (KSSQLQueryType)enm;
                if (types == KSSQLQueryType.Select)
                {
                    return KSMetadataParserConstants.Select;
                }
            }
            KSSyncLogger.Instance.LogInfo("queryType doesn't match with support SQL query type");
            throw new NotSupportedException("Trying to build a query type that is not supported by Query Builder");
        }
    }
}

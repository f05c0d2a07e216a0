/*
 * Keeps an in-memory copy of one database table, filled once when the adapter is built, and serves
 * both reads and writes from it. Insert, Delete and Update change rows of that copy, locating
 * existing rows through FindRows by key values. They then push every pending change to the
 * database through UpdateStore, which undoes unsent changes when the database refuses one. Delete
 * and Update first pick the update or delete command that lets either the client's values or the
 * stored values win a conflict. GetData and QueryRows read only the in-memory rows, narrowing them
 * with a chain of lazy filters, sorts and paging steps built from a DataQuery, so they see earlier
 * writes but never reread the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Zentanex.DataService.DBHelpers;
using Zentanex.Unity.Communication.Client;
using Zentanex.Unity.Communication.Client.DataClient;

namespace Zentanex.DataService.DBHelpers
{
    public class DataServiceDataAdapter
    {
        /// <summary>
        /// Built from the table name alone, so the fill reads every row and column of the table.
        /// </summary>
        private string selectCommandText;
        /// <summary>
        /// Only used in the constructor, to create the provider-specific connection, command
        /// builder and adapter.
        /// </summary>
        private DBHelper dbHelper;
        private string connectionString;
        private DbCommand selectCommand;

        /// <summary>
        /// Shared by every write: Delete and Update replace its DeleteCommand and UpdateCommand on
        /// each call, so the mode chosen by one call stays in force until another call replaces it.
        /// </summary>
        private DbDataAdapter adpt;
        /// <summary>
        /// Derives its statements from the adapter's select command, so it must be attached to the
        /// adapter before any of its Get...Command methods is called.
        /// </summary>
        private DbCommandBuilder commandBuilder;
        /// <summary>
        /// Never opened here; the adapter's Fill and Update open a closed connection themselves and
        /// close it again afterwards.
        /// </summary>
        private DbConnection con;

        /// <summary>
        /// The in-memory table filled from the database table and written back by the adapter.
        /// </summary>
        private DataTable schemaTable;

        /// <summary>
        /// The four commands are prepared once in the constructor; Delete and Update only swap
        /// which of them the adapter uses.
        /// </summary>
        private DbCommand clientWinsUpdateCommand;
        private DbCommand storeWinsUpdateCommand;
        private DbCommand clientWinsDeleteCommand;
        private DbCommand storeWinsDeleteCommand;

        /// <summary>
        /// Contacts the database twice while constructing: the builder reads the select statement's
        /// schema to derive commands, and Fill loads every row. A missing table or a bad connection
        /// string therefore makes construction throw.
        /// </summary>
        public DataServiceDataAdapter(DataTable table, DBHelper dbHelper, string connectionString)
        {
            this.schemaTable = table;
            this.dbHelper = dbHelper;
            this.connectionString = connectionString;

            // The name is placed between square brackets unchanged, so schemaTable.TableName must
            // equal the database table's name; e.g. a table named Orders gives select * from
            // [Orders].
            this.selectCommandText = string.Format("select * from [{0}]", table.TableName);
            this.con = dbHelper.CreateConnection();
            con.ConnectionString = this.connectionString;

            this.commandBuilder = dbHelper.CreateCommandBuilder();

            this.adpt = dbHelper.CreateDataAdapter();
            this.selectCommand = con.CreateCommand();
            selectCommand.CommandText = this.selectCommandText;

            adpt.SelectCommand = this.selectCommand;
            // Attaching the builder lets it derive insert, update and delete statements from the
            // select command's result schema; the update and delete statements need a key or
            // unique column in that schema.
            commandBuilder.DataAdapter = adpt;

            // Passing true names the parameters after the columns instead of numbering them.
            adpt.InsertCommand = commandBuilder.GetInsertCommand(true);

            // The builder hands back and rebuilds one command object per statement, so the
            // store-wins commands are copies taken before this switch: their WHERE clause compares
            // every original column value and an update or delete fails with a concurrency error
            // when the stored row has changed since the fill. Commands taken after it compare only
            // the key columns, so the client's values overwrite whatever is stored.
            this.storeWinsUpdateCommand = (DbCommand)((ICloneable)commandBuilder.GetUpdateCommand(true)).Clone();
            this.storeWinsDeleteCommand = (DbCommand)((ICloneable)commandBuilder.GetDeleteCommand(true)).Clone();
            commandBuilder.ConflictOption = ConflictOption.OverwriteChanges;
            this.clientWinsUpdateCommand = commandBuilder.GetUpdateCommand(true);
            this.clientWinsDeleteCommand = commandBuilder.GetDeleteCommand(true);

            // Fill runs last, after all commands exist, and loads every row as Unchanged, so the
            // adapter sends only rows changed later by Insert, Delete or Update.
            adpt.Fill(schemaTable);
        }

        /// <summary>
        /// Adds one new row per entity and sends them all. Each property's ColumnName must name a
        /// column of the table, or the row indexer throws before that row is added; columns without
        /// a property keep their default or DBNull.
        /// </summary>
        public void Insert(List<DataEntity> insertedEntities)
        {
            foreach (DataEntity item in insertedEntities)
            {
                DataRow row = schemaTable.NewRow();
                foreach (var prop in item.Properties)
                {
                    row[prop.ColumnName] = prop.Value;
                }

                // The Added state is what makes the adapter run InsertCommand for this row.
                schemaTable.Rows.Add(row);
            }

            // The adapter sends every pending row of the table, not only the rows added here.
            UpdateStore();
        }

        /// <summary>
        /// Marks the rows found by the entities' original key values as deleted and sends them. Any
        /// mode value not listed below leaves the adapter's DeleteCommand as an earlier call left
        /// it.
        /// </summary>
        public void Delete(List<DataEntity> deletedEntities, RefreshMode mode)
        {
            switch (mode)
            {
                case RefreshMode.ClientWins:
                    adpt.DeleteCommand = clientWinsDeleteCommand;
                    break;
                case RefreshMode.StoreWins:
                    adpt.DeleteCommand = storeWinsDeleteCommand;
                    break;
            }

            // FindRows returns a filled list, so every row is found before any is deleted and
            // deleting cannot change what the loop visits.
            IEnumerable<DataRow> rows = FindRows(deletedEntities);
            foreach (DataRow row in rows)
            {
                // A row loaded by Fill becomes Deleted and stays in the table until the adapter
                // has sent DeleteCommand for it; an entity that matches no row deletes nothing.
                row.Delete();
            }

            UpdateStore();
        }

        /// <summary>
        /// Writes each entity's property values onto the rows found by its original key values,
        /// then sends them through the update command that mode selects.
        /// </summary>
        public void Update(List<DataEntity> updateEntities, RefreshMode mode)
        {
            switch (mode)
            {
                case RefreshMode.ClientWins:
                    adpt.UpdateCommand = clientWinsUpdateCommand;
                    break;
                case RefreshMode.StoreWins:
                    adpt.UpdateCommand = storeWinsUpdateCommand;
                    break;
            }

            // Each entity's properties are written to the rows found for that entity alone.
            foreach (DataEntity item in updateEntities)
            {
                // Rows are found by OriginalValue and held in a list before any property is
                // written, so a property that changes a key column still reaches every matched
                // row; e.g. key Id with OriginalValue 7 and Value 9 finds the row holding 7 and
                // sets it to 9.
                IEnumerable<DataRow> rows = FindRows(new List<DataEntity> { item });
                foreach (var prop in item.Properties)
                {
                    foreach (DataRow row in rows)
                    {
                        // Assigning a value marks a row loaded by Fill as Modified, which makes
                        // the adapter run UpdateCommand for it; an entity that matches no row
                        // changes nothing.
                        row[prop.ColumnName] = prop.Value;
                    }
                }
            }

            UpdateStore();
        }

        /// <summary>
        /// Sends the pending rows through the adapter. When the database refuses one, the rows it
        /// has not taken go back to their last accepted values, so a refused change is neither kept
        /// in memory nor sent again by a later call.
        /// </summary>
        private void UpdateStore()
        {
            try
            {
                adpt.Update(schemaTable);
            }
            catch
            {
                schemaTable.RejectChanges();
                // A bare throw passes the original exception and its stack trace on to the caller.
                throw;
            }
        }

        /// <summary>
        /// Finds the rows whose key columns match the original values of the entities' key properties
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        private IEnumerable<DataRow> FindRows(List<DataEntity> entities)
        {
            List<DataRow> rows = new List<DataRow>();

            foreach (DataEntity entity in entities)
            {
                IEnumerable<DataRow> dynRows = schemaTable.Rows.Cast<DataRow>();

                // Primary-key properties are preferred. An entity that marks none is matched on
                // all of its properties, and an entity with no properties adds no filter, so it
                // matches every row.
                IEnumerable<DataProperty> keys = entity.Properties.Where(p => p.IsPrimaryKey);

                if (keys.Count() == 0)
                {
                    keys = entity.Properties;
                }

                foreach (var key in keys)
                {
                    // Each pass narrows the same lazy sequence, and the foreach variable is new
                    // per iteration, so each filter keeps its own key. Equals on boxed values also
                    // compares types, so an OriginalValue of 5L does not match an Int32 column
                    // holding 5.
                    dynRows = dynRows.Where(row => row[key.ColumnName].Equals(key.OriginalValue));
                }

                // AddRange runs the filters now, against the rows as they stand at this call; an
                // entity listed twice adds its rows twice.
                rows.AddRange(dynRows);
            }
            return rows;
        }

        /// <summary>
        /// 根据查询条件，从内存表（schemaTable）中查询出相应的记
        /// 录，然后组装成DataSet返回
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public DataSet GetData(DataQuery query)
        {
            // 根据queryData查询出rows集合
            IEnumerable<DataRow> rows = QueryRows(query);

            // 将rows集合转换为DataTable对象; a query that matches no row gives an empty table
            DataTable target = schemaTable.Clone();
            // Clone copies columns and constraints but no rows, so target receives only the
            // matched rows. OverwriteChanges loads them as Unchanged copies, so edits to target do
            // not touch schemaTable.
            rows.CopyToDataTable(target, LoadOption.OverwriteChanges);

            // 查询合并的queryData
            foreach (DataQuery innerQuery in query.MergedQueries)
            {
                IEnumerable<DataRow> innerRows = QueryRows(innerQuery);
                DataTable inner = schemaTable.Clone();
                innerRows.CopyToDataTable(inner, LoadOption.OverwriteChanges);
                // Merge matches rows by primary key when the cloned schema has one; without a key
                // it appends, so a row matched by both queries appears twice.
                target.Merge(inner);
            }
            DataSet ds = new DataSet();
            // target is a fresh clone that belongs to no other DataSet, which Tables.Add requires.
            ds.Tables.Add(target);
            return ds;
        }

        /// <summary>
        /// 根据Query条件查询出范围集合
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public IEnumerable<DataRow> QueryRows(DataQuery query)
        {
            // Nothing is evaluated here: each step wraps the previous sequence, so the steps run
            // when the caller enumerates, against schemaTable's rows at that time.
            IEnumerable<DataRow> dynRows = schemaTable.Rows.Cast<DataRow>();
            // Steps apply in list order, which matters for paging: Skip 10 then Take 5 yields rows
            // 11 to 15, while Take 5 then Skip 10 yields none.
            foreach (QueryData item in query.Queries)
            {
                switch (item.Type)
                {
                    case QueryType.None:
                        break;
                    case QueryType.EqualsTo:
                        dynRows = QueryEqualsTo(dynRows, item);
                        break;
                    case QueryType.NotEqualsTo:
                        dynRows = QueryNotEqualsTo(dynRows, item);
                        break;
                    case QueryType.OrderBy:
                        // A later OrderBy becomes the main order; because the sort is stable, an
                        // earlier one only breaks ties. Column values are compared as objects, so
                        // they must be mutually comparable.
                        dynRows = dynRows.OrderBy(row => row[item.Key]);
                        break;
                    case QueryType.OrderByDesc:
                        dynRows = dynRows.OrderByDescending(row => row[item.Key]);
                        break;
                    case QueryType.Take:
                        // Take with a count of zero or less yields no rows; Skip with a count of
                        // zero or less yields them all.
                        dynRows = dynRows.Take(item.Take);
                        break;
                    case QueryType.Skip:
                        dynRows = dynRows.Skip(item.Skip);
                        break;
                    case QueryType.GreaterThan:
                        dynRows = QueryGreaterThan(dynRows, item);
                        break;
                    case QueryType.GreaterThanOrEqualsTo:
                        dynRows = QueryGreaterThanOrEqualsTo(dynRows, item);
                        break;
                    case QueryType.SmallerThan:
                        dynRows = QuerySmallerThan(dynRows, item);
                        break;
                    case QueryType.SmallerThanOrEqualsTo:
                        dynRows = QuerySmallerThanOrEqualsTo(dynRows, item);
                        break;
                    // An unknown query type adds no step, just as None does.
                    default:
                        break;
                }
            }

            return dynRows;
        }

        /// <summary>
        /// 根据QueryType为EqualsTo的查询条件获得内存表中匹配的记录
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        private IEnumerable<DataRow> QueryEqualsTo(IEnumerable<DataRow> rows, QueryData query)
        {
            // TypeName picks the unboxing cast. Both the column value and query.Value must be
            // boxed as exactly that type, and a DBNull column value fails too; the
            // InvalidCastException is raised when the rows are enumerated, not here. A TypeName
            // outside this list returns the rows unfiltered.
            switch (query.TypeName)
            {
                case "Guid":
                    rows = rows.Where(row => (Guid)row[query.Key] == (Guid)query.Value);
                    break;
                case "Byte":
                    rows = rows.Where(row => (byte)row[query.Key] == (byte)query.Value);
                    break;
                case "Int16":
                    rows = rows.Where(row => (Int16)row[query.Key] == (Int16)query.Value);
                    break;
                case "Int32":
                    rows = rows.Where(row => (Int32)row[query.Key] == (Int32)query.Value);
                    break;
                case "Int64":
                    rows = rows.Where(row => (Int64)row[query.Key] == (Int64)query.Value);
                    break;
                case "UInt16":
                    rows = rows.Where(row => (UInt16)row[query.Key] == (UInt16)query.Value);
                    break;
                case "UInt32":
                    rows = rows.Where(row => (UInt32)row[query.Key] == (UInt32)query.Value);
                    break;
                case "UInt64":
                    rows = rows.Where(row => (UInt64)row[query.Key] == (UInt64)query.Value);
                    break;
                case "Double":
                    // Double and Single compare exactly, so a column holding 0.1 + 0.2 does not
                    // equal a query value of 0.3.
                    rows = rows.Where(row => (Double)row[query.Key] == (Double)query.Value);
                    break;
                case "Single":
                    rows = rows.Where(row => (Single)row[query.Key] == (Single)query.Value);
                    break;
                case "Decimal":
                    rows = rows.Where(row => (decimal)row[query.Key] == (Decimal)query.Value);
                    break;
                case "Boolean":
                    rows = rows.Where(row => (Boolean)row[query.Key] == (Boolean)query.Value);
                    break;
                case "String":
                    // Both sides are compared as text, so this case also works for columns of
                    // other types; e.g. an Int32 column holding 5 matches a Value of "5".
                    rows = rows.Where(row => row[query.Key].ToString() == query.Value.ToString());
                    break;
            }

            return rows;
        }
        /// <summary>
        /// 根据QueryType为NotEqualsTo的查询条件获得内存表中匹配的记录
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        private IEnumerable<DataRow> QueryNotEqualsTo(IEnumerable<DataRow> rows, QueryData query)
        {
            // Uses the same casts and type names as QueryEqualsTo. For Double and Single, a NaN
            // column value always passes this filter, since NaN equals nothing.
            switch (query.TypeName)
            {
                case "Guid":
                    rows = rows.Where(row => (Guid)row[query.Key] != (Guid)query.Value);
                    break;
                case "Byte":
                    rows = rows.Where(row => (byte)row[query.Key] != (byte)query.Value);
                    break;
                case "Int16":
                    rows = rows.Where(row => (Int16)row[query.Key] != (Int16)query.Value);
                    break;
                case "Int32":
                    rows = rows.Where(row => (Int32)row[query.Key] != (Int32)query.Value);
                    break;
                case "Int64":
                    rows = rows.Where(row => (Int64)row[query.Key] != (Int64)query.Value);
                    break;
                case "UInt16":
                    rows = rows.Where(row => (UInt16)row[query.Key] != (UInt16)query.Value);
                    break;
                case "UInt32":
                    rows = rows.Where(row => (UInt32)row[query.Key] != (UInt32)query.Value);
                    break;
                case "UInt64":
                    rows = rows.Where(row => (UInt64)row[query.Key] != (UInt64)query.Value);
                    break;
                case "Double":
                    rows = rows.Where(row => (Double)row[query.Key] != (Double)query.Value);
                    break;
                case "Single":
                    rows = rows.Where(row => (Single)row[query.Key] != (Single)query.Value);
                    break;
                case "Decimal":
                    rows = rows.Where(row => (decimal)row[query.Key] != (Decimal)query.Value);
                    break;
                case "Boolean":
                    rows = rows.Where(row => (Boolean)row[query.Key] != (Boolean)query.Value);
                    break;
                case "String":
                    rows = rows.Where(row => row[query.Key].ToString() != query.Value.ToString());
                    break;
            }

            return rows;
        }

        /// <summary>
        /// Guid, Boolean and String have no case here, so those type names, like any other unlisted
        /// name, leave the rows unfiltered; e.g. a String GreaterThan query returns every row it
        /// receives.
        /// </summary>
        private IEnumerable<DataRow> QueryGreaterThan(IEnumerable<DataRow> rows, QueryData query)
        {
            switch (query.TypeName)
            {
                case "Byte":
                    rows = rows.Where(row => (byte)row[query.Key] > (byte)query.Value);
                    break;
                case "Int16":
                    rows = rows.Where(row => (Int16)row[query.Key] > (Int16)query.Value);
                    break;
                case "Int32":
                    rows = rows.Where(row => (Int32)row[query.Key] > (Int32)query.Value);
                    break;
                case "Int64":
                    rows = rows.Where(row => (Int64)row[query.Key] > (Int64)query.Value);
                    break;
                case "UInt16":
                    rows = rows.Where(row => (UInt16)row[query.Key] > (UInt16)query.Value);
                    break;
                case "UInt32":
                    rows = rows.Where(row => (UInt32)row[query.Key] > (UInt32)query.Value);
                    break;
                case "UInt64":
                    rows = rows.Where(row => (UInt64)row[query.Key] > (UInt64)query.Value);
                    break;
                case "Double":
                    rows = rows.Where(row => (Double)row[query.Key] > (Double)query.Value);
                    break;
                case "Single":
                    rows = rows.Where(row => (Single)row[query.Key] > (Single)query.Value);
                    break;
                case "Decimal":
                    rows = rows.Where(row => (decimal)row[query.Key] > (Decimal)query.Value);
                    break;
            }

            return rows;
        }

        /// <summary>
        /// Has the same cases and cast rules as QueryGreaterThan, but also keeps rows whose value
        /// exactly equals query.Value.
        /// </summary>
        private IEnumerable<DataRow> QueryGreaterThanOrEqualsTo(IEnumerable<DataRow> rows, QueryData query)
        {
            switch (query.TypeName)
            {
                case "Byte":
                    rows = rows.Where(row => (byte)row[query.Key] >= (byte)query.Value);
                    break;
                case "Int16":
                    rows = rows.Where(row => (Int16)row[query.Key] >= (Int16)query.Value);
                    break;
                case "Int32":
                    rows = rows.Where(row => (Int32)row[query.Key] >= (Int32)query.Value);
                    break;
                case "Int64":
                    rows = rows.Where(row => (Int64)row[query.Key] >= (Int64)query.Value);
                    break;
                case "UInt16":
                    rows = rows.Where(row => (UInt16)row[query.Key] >= (UInt16)query.Value);
                    break;
                case "UInt32":
                    rows = rows.Where(row => (UInt32)row[query.Key] >= (UInt32)query.Value);
                    break;
                case "UInt64":
                    rows = rows.Where(row => (UInt64)row[query.Key] >= (UInt64)query.Value);
                    break;
                case "Double":
                    rows = rows.Where(row => (Double)row[query.Key] >= (Double)query.Value);
                    break;
                case "Single":
                    rows = rows.Where(row => (Single)row[query.Key] >= (Single)query.Value);
                    break;
                case "Decimal":
                    rows = rows.Where(row => (decimal)row[query.Key] >= (Decimal)query.Value);
                    break;
            }

            return rows;
        }

        /// <summary>
        /// Keeps rows strictly below query.Value. Unsigned types compare without sign, so a UInt32
        /// column holding 4000000000 is not smaller than 1.
        /// </summary>
        private IEnumerable<DataRow> QuerySmallerThan(IEnumerable<DataRow> rows, QueryData query)
        {
            switch (query.TypeName)
            {
                case "Byte":
                    rows = rows.Where(row => (byte)row[query.Key] < (byte)query.Value);
                    break;
                case "Int16":
                    rows = rows.Where(row => (Int16)row[query.Key] < (Int16)query.Value);
                    break;
                case "Int32":
                    rows = rows.Where(row => (Int32)row[query.Key] < (Int32)query.Value);
                    break;
                case "Int64":
                    rows = rows.Where(row => (Int64)row[query.Key] < (Int64)query.Value);
                    break;
                case "UInt16":
                    rows = rows.Where(row => (UInt16)row[query.Key] < (UInt16)query.Value);
                    break;
                case "UInt32":
                    rows = rows.Where(row => (UInt32)row[query.Key] < (UInt32)query.Value);
                    break;
                case "UInt64":
                    rows = rows.Where(row => (UInt64)row[query.Key] < (UInt64)query.Value);
                    break;
                case "Double":
                    rows = rows.Where(row => (Double)row[query.Key] < (Double)query.Value);
                    break;
                case "Single":
                    rows = rows.Where(row => (Single)row[query.Key] < (Single)query.Value);
                    break;
                case "Decimal":
                    rows = rows.Where(row => (decimal)row[query.Key] < (Decimal)query.Value);
                    break;
            }

            return rows;
        }

        /// <summary>
        /// The inclusive form of QuerySmallerThan. With Double or Single, a NaN on either side
        /// fails every ordered comparison, so such rows are dropped by all four ordered filters.
        /// </summary>
        private IEnumerable<DataRow> QuerySmallerThanOrEqualsTo(IEnumerable<DataRow> rows, QueryData query)
        {
            switch (query.TypeName)
            {
                case "Byte":
                    rows = rows.Where(row => (byte)row[query.Key] <= (byte)query.Value);
                    break;
                case "Int16":
                    rows = rows.Where(row => (Int16)row[query.Key] <= (Int16)query.Value);
                    break;
                case "Int32":
                    rows = rows.Where(row => (Int32)row[query.Key] <= (Int32)query.Value);
                    break;
                case "Int64":
                    rows = rows.Where(row => (Int64)row[query.Key] <= (Int64)query.Value);
                    break;
                case "UInt16":
                    rows = rows.Where(row => (UInt16)row[query.Key] <= (UInt16)query.Value);
                    break;
                case "UInt32":
                    rows = rows.Where(row => (UInt32)row[query.Key] <= (UInt32)query.Value);
                    break;
                case "UInt64":
                    rows = rows.Where(row => (UInt64)row[query.Key] <= (UInt64)query.Value);
                    break;
                case "Double":
                    rows = rows.Where(row => (Double)row[query.Key] <= (Double)query.Value);
                    break;
                case "Single":
                    rows = rows.Where(row => (Single)row[query.Key] <= (Single)query.Value);
                    break;
                case "Decimal":
                    rows = rows.Where(row => (decimal)row[query.Key] <= (Decimal)query.Value);
                    break;
            }

            return rows;
        }
    }
}

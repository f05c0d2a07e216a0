/*
 * Holds the entities of one schema table and keeps them in step with the server. LoadAsync sends a
 * GetData request built from a DataQuery, or a CreateDataSet request built from command text, and
 * MergeTable folds the returned rows in. A row whose primary-key values equal an existing entity's
 * original values overwrites that entity; any other row becomes a new Unchanged entity. Entities
 * hides deleted entries, ChangedEntities feeds SaveChanges, and AcceptChanges drops deleted
 * entities and resets the rest once a save succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zentanex.Unity.Communication.Client.Models;

namespace Zentanex.Unity.Communication.Client.DataClient
{
    /// <summary>
    /// 表示数据实体集
    /// </summary>
    public class DataEntitySet
    {
        /// <summary>
        /// 通过该字段得到当前的数据服务上下文
        /// </summary>
        private DataContext currentContext;

        private DataTable schemaTable;

        bool isNavigationTable;

        public String TableName { get { return this.schemaTable.TableName; } }

        public IEnumerable<DataEntity> Entities
        {
            get
            {
                // Deleted entities stay in list until AcceptChanges, so Count and the enumerator
                // still include them while Entities does not.
                return list.Where(entity => entity.State != EntityState.Deleted);
            }
        }

        internal IEnumerable<DataEntity> ChangedEntities
        {
            get
            {
                // Covers any state other than Unchanged, so added, edited and deleted entities all
                // go into the batch.
                return list.Where(entity => entity.State != EntityState.Unchanged);
            }
        }

        /// <summary>
        /// 通过命令文本异步加载数据
        /// </summary>
        protected void LoadAsync(Action fillAsyncCompleted, String commandText, Dictionary<String, Object> parameters)
        {
            DataServicePackage package = new DataServicePackage();
            package.Command = "CreateDataSet";
            package.CommandText = commandText;
            // The parameters travel as a property set: each name with its value.
            if (parameters != null)
            {
                DataPropertySet parameterSet = new DataPropertySet();
                foreach (KeyValuePair<String, Object> parameter in parameters)
                    parameterSet.Add(new DataProperty(parameter.Key, parameter.Value));
                package.Result = new ResultInfo() { AdditionalData = parameterSet.ToArray() };
            }
            // fillAsyncCompleted runs only after the reply has been merged, and only if a reply
            // arrives.
            this.currentContext.SendMessage(package, (result) => 
            {
                this.MergeTable(result);
                fillAsyncCompleted();
            });
        }

        private void MergeTable(DataServicePackage result)
        {
            // Key column names come from the local schema table, so the reply rows must contain
            // those columns.
            var keyColumns = this.schemaTable.PrimaryKey.Select(col => col.ColumnName).ToList();

            // Only the first table of the returned DataSet is merged.
            DataSet ds = result.Result.AdditionalData as DataSet;

            foreach (DataRow row in ds.Tables[0].Rows)
            {

                List<DataEntity> list = this.list.Where((entity) => {
                    //表示上面的状态
                    List<Boolean> states = new List<bool>();
                    foreach (var key in keyColumns)
                    {

                        // Matching uses OriginalValue, so an entity whose key was edited but not
                        // yet accepted still pairs with its server row. For example, with key Id,
                        // an entity whose original Id is 5 matches a row with Id 5 even if its Id
                        // now reads 6.
                        if (entity.Properties[key].OriginalValue.Equals(row[key]))
                        {
                            states.Add(true);
                        }
                        else
                        {
                            states.Add(false);
                        }
                    }
                    // A table without a primary key yields no states, so no entity ever matches
                    // and every row is added as a new entity.
                    if (states.Count == 0)
                    {
                        return false;
                    }
                    var retVal = states[0];
                    foreach (var state in states)
                    {
                        retVal = retVal && state;
                    }
                    return retVal;
                }).ToList();

                if (list.Count() == 0)
                {
                    // Renaming the incoming table lets the DataEntity constructor find this
                    // table's primary key in the context schema by name.
                    row.Table.TableName = this.schemaTable.TableName;
                    this.Add(new DataEntity(row, this.currentContext));
                }
                else
                {
                    DataEntity entity = list.First();
                    foreach (DataProperty property in entity.Properties)
                    {
                        // Every property, key or not, takes the server value and overwrites
                        // unsaved local edits. OriginalValue and State are left as they were.
                        property.Value = row[property.ColumnName];
                    }
                }

            }
        }

        public void LoadAsync(Action fillAsyncCompleted, DataQuery query)
        {
            DataServicePackage package = new DataServicePackage();
            package.Command = "GetData";
            package.CommandText = this.TableName;
            package.Result = new ResultInfo() { AdditionalData = query.ToArray() };
            this.currentContext.SendMessage(package, (result) =>
            {
                this.MergeTable(result);
                fillAsyncCompleted();
            });
        }

        public void LoadAsync(Action fillAsyncCompleted)
        {
            // An empty DataQuery serializes to two zero counts, eight bytes in all.
            this.LoadAsync(fillAsyncCompleted, new DataQuery());
        }

        List<DataEntity> list = new List<DataEntity>();

        public DataEntitySet(DataContext context,DataTable schemaTable,Boolean isNavigationTable = false)
        {
            this.schemaTable = schemaTable;
            this.currentContext = context;
            this.isNavigationTable = isNavigationTable;
        }

        #region 集合成员

        public void Add(DataEntity item)
        {
            this.list.Add(item);
        }

        public void Clear()
        {
            this.list.Clear();
        }

        public bool Contains(DataEntity item)
        {
            return this.list.Contains(item);
        }

        public void CopyTo(DataEntity[] array, int arrayIndex)
        {
            this.list.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return this.list.Count; }
        }

        public bool Remove(DataEntity item)
        {
            return this.list.Remove(item);
        }

        #endregion

        #region 枚举成员

        public IEnumerator<DataEntity> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        #endregion

        #region 数据实体修改

        /// <summary>
        /// 添加一个新的实体
        /// </summary>
        /// <returns></returns>
        public DataEntity NewEntity()
        {
            DataRow row = this.schemaTable.NewRow();
            // The row serves only as a template for the columns. Neither the row nor the entity is
            // added anywhere, so call Add to include the entity. isNew keeps the state at Added
            // through later edits.
            return new DataEntity(row, this.currentContext) { isNew = true, state = EntityState.Added };
        }

        /// <summary>
        /// 确认当前的修改
        /// </summary>
        public void AcceptChanges(Guid packageID)
        {
            // Deleted entities are collected into an array first because removing from list while
            // enumerating it would throw. Only entities stamped with this batch's ID are touched;
            // others keep their pending state.
            DataEntity[] deletedEntities = this.list.Where(e => e.state == EntityState.Deleted && e.UpdateStub == packageID).ToArray();
            for (int i = 0; i < deletedEntities.Length; i++)
            {
                this.list.Remove(deletedEntities[i]);
            }
            var entities = this.list.Where(e => e.UpdateStub == packageID);
            foreach (DataEntity entity in entities)
            {
                entity.AcceptChanges();
            }
        }

        public void AcceptChanges()
        {
            // Works like the Guid overload but applies to every entity, whatever its stamp.
            DataEntity[] deletedEntities = this.list.Where(e => e.state == EntityState.Deleted).ToArray();
            for (int i = 0; i < deletedEntities.Length; i++)
            {
                this.list.Remove(deletedEntities[i]);
            }
            foreach (DataEntity entity in this.list)
            {
                entity.AcceptChanges();
            }
        }
        #endregion
    }
}

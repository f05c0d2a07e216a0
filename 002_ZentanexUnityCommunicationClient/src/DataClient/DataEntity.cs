/*
 * Holds one row of business data as a set of named properties with original and current values,
 * plus an empty entity set for each child relation of its table. State tracks edits: rows built
 * from server data start Unchanged, the indexer moves them to Changed, Delete moves them to
 * Deleted, and AcceptChanges copies current values into originals and returns to Unchanged. Create
 * and ToArray convert an entity to and from a byte layout of table name, state byte and
 * length-prefixed property bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Zentanex.Unity.Communication.Client.DataClient
{
    /// <summary>
    /// 表示业务数据的数据实体类
    /// </summary>
    public class DataEntity
    {
        /// <summary>
        /// 通过该属性获取数据实体中的子表
        /// </summary>
        public Dictionary<string, DataEntitySet> ChildTables;

        /// <summary>
        /// 通过该字段得到当前的数据服务上下文
        /// </summary>
        private DataContext currentContext;

        /// <summary>
        /// Guid.Empty until SaveChanges stamps the entity with its batch ID;
        /// DataEntitySet.AcceptChanges(Guid) matches on this value.
        /// </summary>
        internal Guid UpdateStub { get; set; }

        /// <summary>
        /// 获取数据实体中的字段
        /// </summary>
        public DataPropertySet Properties
        {
            get
            {
                return this.properties;
            }
        }

        /// <summary>
        /// 当前数据实体状态
        /// </summary>
        public EntityState State
        {
            get
            {
                return this.state;
            }
        }

        /// <summary>
        /// 内部使用的构造器
        /// </summary>
        internal DataEntity()
        {
        }

        /// <summary>
        /// 内部使用的构造器
        /// </summary>
        /// <param name="row"></param>
        /// <param name="currentContext"></param>
        internal DataEntity(DataRow row, DataContext currentContext)
        {
            this.currentContext = currentContext;
            this.tableName = row.Table.TableName;
            foreach (DataColumn col in row.Table.Columns)
            {
                // A column is flagged as a key when its name appears in the context schema's
                // primary key for this table. That table is found by row.Table.TableName, so the
                // row's table name must match a schema table.
                if (this.currentContext.dsSchema.Tables[tableName].PrimaryKey.Count((DataColumn key) => { return key.ColumnName == col.ColumnName; }) != 0)
                {
                    this.properties.Add(new DataProperty(col.ColumnName, row[col.ColumnName],true));
                }
                else
                {
                    this.properties.Add(new DataProperty(col.ColumnName, row[col.ColumnName]));
                }
            }
            this.ChildTables = new Dictionary<string, DataEntitySet>();
            foreach (DataRelation dataRelation in row.Table.ChildRelations)
            {
                // One entry per child relation, keyed by child table name. Each child set starts
                // empty and is marked as a navigation set.
                this.ChildTables.Add(dataRelation.ChildTable.TableName, new DataEntitySet(this.currentContext, dataRelation.ChildTable, true));
            }
            this.state = EntityState.Unchanged;
        }

        /// <summary>
        /// 获取指定的属性
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public object this[string columnName]
        {
            get
            {
                return this.properties[columnName].Value;
            }
            set
            {
                // Writing an equal value does nothing and leaves State as it is, e.g. setting a
                // value from 10 to 10 keeps Unchanged, while 10 to 12 makes it Changed. A new
                // entity stays Added because isNew blocks the move to Changed.
                if (!this.properties[columnName].Value.Equals(value))
                {
                    if (!this.isNew)
                    {
                        this.state = EntityState.Changed;
                    }
                    this.properties[columnName].Value = value;
                }
            }
        }

        /// <summary>
        /// 删除数据实体
        /// </summary>
        public void Delete()
        {
            // Only the state changes. The entity stays in its set, is hidden from Entities and is
            // removed by AcceptChanges after a successful save.
            this.state = EntityState.Deleted;
        }

        /// <summary>
        /// 确认数据体的修改
        /// </summary>
        public void AcceptChanges()
        {
            // Copying current values into OriginalValue makes the new key values the ones
            // MergeTable matches server rows against.
            foreach (DataProperty property in this.properties)
                property.OriginalValue = property.Value;
            this.isNew = false;
            this.state = EntityState.Unchanged;
        }

        /// <summary>
        /// 通过二进制数据生成实体对象
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static DataEntity Create(byte[] buffer)
        {
            // The parameterless constructor leaves the context and ChildTables null, so an entity
            // built from bytes has no child sets and isNew is false.
            DataEntity dataEntity = new DataEntity();
            using (MemoryStream memoryStream = new MemoryStream(buffer))
            {
                using (BinaryReader binaryReader = new BinaryReader(memoryStream))
                {
                    dataEntity.tableName = binaryReader.ReadString();
                    dataEntity.state = (EntityState)binaryReader.ReadByte();
                    int length = binaryReader.ReadInt32();
                    byte[] propertiesBuffer = new byte[length];
                    binaryReader.Read(propertiesBuffer, 0, length);
                    dataEntity.properties = DataPropertySet.Create(propertiesBuffer);
                }
            }
            return dataEntity;
        }

        /// <summary>
        /// 将实体转换为二进制数据
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            byte[] result = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
                {
                    // Field order must match Create: table name as a length-prefixed string, state
                    // as one byte, then the Int32 byte count and the property bytes it counts.
                    binaryWriter.Write(this.tableName);
                    binaryWriter.Write((byte)this.state);
                    byte[] propertiesBuffer = this.properties.ToArray();
                    binaryWriter.Write(propertiesBuffer.Length);
                    binaryWriter.Write(propertiesBuffer, 0, propertiesBuffer.Length);
                }
                result = memoryStream.ToArray();
            }
            return result;
        }

        /// <summary>
        /// 表名
        /// </summary>
        private string tableName;

        /// <summary>
        /// 字段列表
        /// </summary>
        private DataPropertySet properties = new DataPropertySet();

        /// <summary>
        /// 标记该实体对象是否为新添加的实体对象
        /// </summary>
        internal bool isNew;

        /// <summary>
        /// 实体对象的数据状态
        /// </summary>
        internal EntityState state;

        /// <summary>
        /// 获取表名
        /// </summary>
        public string TableName
        {
            get
            {
                return this.tableName;
            }
        }
    }
}

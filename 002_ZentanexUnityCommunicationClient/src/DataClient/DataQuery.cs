/*
 * Builds query descriptions on the client and turns them into bytes for the GetData request.
 * DataQuery is a fluent builder: each filter, ordering, Take or Skip call appends one QueryData
 * entry and returns the same instance. And copies another query's entries into the first query,
 * and Or nests the second query under the first. ToArray writes the entry list and the nested list
 * as length-prefixed blocks, recursing into nested queries, and Create reads the same layout back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Zentanex.Unity.Communication.Client.Internals;

namespace Zentanex.Unity.Communication.Client.DataClient
{
    /// <summary>
    /// Equality uses object.Equals on boxed values, so types must match exactly: a column holding
    /// Int32 5 compared with a Value of Int64 5 returns false.
    /// </summary>
    [Serializable]
    class WhereFunctionClass
    {
        public String Key { get; set; }

        public Object Value { get; set; }

        public Boolean Function(DataRow row)
        {
            return row[this.Key].Equals(this.Value);
        }
    }

    /// <summary>
    /// 表示一个数据查询
    /// </summary>
    public class QueryData
    {
        /// <summary>
        /// Defaults to the full name of Object. The comparison builders overwrite it with the short
        /// name of T, such as Int32 for int.
        /// </summary>
        public String TypeName { get; set; }

        public String Key { get; set; }

        public Object Value { get; set; }
        /// <summary>
        /// Take and Skip default to -1 and are set only by entries of the matching Type, e.g.
        /// Take(10) gives Take 10 and Skip -1.
        /// </summary>
        public Int32 Take { get; set; }

        public Int32 Skip { get; set; }

        /// <summary>
        /// ToArray does not write OrderBy or OrderByDesc; an ordering entry travels as its Type and
        /// Key instead.
        /// </summary>
        public String OrderBy { get; set; }

        public String OrderByDesc { get; set; }

        public QueryType Type { get; set; }

        /// <summary>
        /// Key and TypeName start non-null because BinaryWriter.Write(string) throws on null, and
        /// ToArray writes both unconditionally.
        /// </summary>
        public QueryData()
        {
            this.Key = "";
            this.Take = -1;
            this.Skip = -1;
            this.TypeName = typeof(Object).FullName;
            this.Type = QueryType.None;
        }

        /// <summary>
        /// Reads fields in the order ToArray writes them. A value length of 0 means no value, so
        /// Value stays null.
        /// </summary>
        public static QueryData Create(byte[] buffer)
        {
            QueryData data = new QueryData();
            using (MemoryStream mStream = new MemoryStream(buffer))
            {
                using (BinaryReader reader = new BinaryReader(mStream))
                {
                    data.Key = reader.ReadString();
                    data.Take = reader.ReadInt32();
                    data.Skip = reader.ReadInt32();
                    data.Type = (QueryType)reader.ReadByte();
                    data.TypeName = reader.ReadString();
                    Int32 length = reader.ReadInt32();
                    if (length != 0)
                    {
                        Byte[] buf = new Byte[length];
                        reader.Read(buf, 0, buf.Length);
                        // Value types are resolved through TypeListBinder.Values during
                        // deserialization.
                        BinaryFormatter formatter = new BinaryFormatter { Binder = TypeListBinder.Values };
                        MemoryStream stream = new MemoryStream(buf);
                        data.Value = formatter.Deserialize(stream);
                        stream.Close();
                    }
                }
            }
            return data;
        }

        public byte[] ToArray()
        {
            byte[] buffer = null;
            using (MemoryStream mStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(mStream))
                {
                    writer.Write(this.Key);
                    writer.Write(this.Take);
                    writer.Write(this.Skip);
                    writer.Write((Byte)this.Type);
                    writer.Write(this.TypeName);
                    // A null Value is written as a zero length. A serialized object is never
                    // empty, so zero has only one meaning on read.
                    if (this.Value == null)
                    {
                        writer.Write(0);
                    }
                    else
                    {
                        // Serializing requires Value's runtime type to be serializable, which
                        // holds for boxed primitives such as Int32 and for String.
                        BinaryFormatter formatter = new BinaryFormatter();
                        MemoryStream stream = new MemoryStream();
                        formatter.Serialize(stream, this.Value);
                        byte[] value = stream.ToArray();
                        writer.Write(value.Length);
                        writer.Write(value);
                        stream.Close();
                    }
                }
                buffer = mStream.ToArray();
            }
            return buffer;
        }
    }

    /// <summary>
    /// 查询
    /// </summary>
    public class DataQuery
    {
        /// <summary>
        /// 查询列表
        /// </summary>
        private List<QueryData> queries = new List<QueryData>();

        /// <summary>
        /// 被合并到当前查询中的查询列表
        /// </summary>
        private List<DataQuery> mergedQueries = new List<DataQuery>();

        /// <summary>
        /// 获取查询列表
        /// </summary>
        public List<QueryData> Queries
        {
            get
            {
                return this.queries;
            }
        }

        /// <summary>
        /// 获取被合并到当前查询中的查询列表
        /// </summary>
        public List<DataQuery> MergedQueries
        {
            get
            {
                return this.mergedQueries;
            }
        }

        /// <summary>
        /// 指示字段应该等于指定的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DataQuery EqualsTo<T>(String key, T value) where T : IComparable
        {
            // Each builder appends an entry and returns this, so calls chain: new
            // DataQuery().EqualsTo("Id", 5).Take(10) holds two entries, the first with Key Id,
            // Value 5 and TypeName Int32.
            this.queries.Add(new QueryData()
            {
                Type = QueryType.EqualsTo,
                Key = key,
                Value = value,
                TypeName = typeof(T).Name
            });
            return this;
        }

        /// <summary>
        /// 指示字段不应该等于指定的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DataQuery NotEqualsTo<T>(String key, T value) where T : IComparable
        {
            this.queries.Add(new QueryData()
            {
                Type = QueryType.NotEqualsTo,
                Key = key,
                Value = value,
                TypeName = typeof(T).Name
            });
            return this;
        }

        /// <summary>
        /// 字段的值应该大于指定的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DataQuery GreaterThan<T>(String key, T value) where T : IComparable
        {
            this.queries.Add(new QueryData()
            {
                Type = QueryType.GreaterThan,
                Key = key,
                Value = value,
                TypeName = typeof(T).Name
            });
            return this;
        }

        /// <summary>
        /// 字段的值应该大于或等于指定的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DataQuery GreaterThanOrEqualsTo<T>(String key, T value) where T : IComparable
        {
            this.queries.Add(new QueryData()
            {
                Type = QueryType.GreaterThanOrEqualsTo,
                Key = key,
                Value = value,
                TypeName = typeof(T).Name
            });
            return this;
        }

        /// <summary>
        /// 字段的值应该小于指定的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DataQuery SmallerThan<T>(String key, T value) where T : IComparable
        {
            this.queries.Add(new QueryData()
            {
                Type = QueryType.SmallerThan,
                Key = key,
                Value = value,
                TypeName = typeof(T).Name
            });
            return this;
        }

        /// <summary>
        /// 字段的值应该小于或等于指定的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DataQuery SmallerThanOrEqualsTo<T>(String key, T value) where T : IComparable
        {
            this.queries.Add(new QueryData()
            {
                Type = QueryType.SmallerThanOrEqualsTo,
                Key = key,
                Value = value,
                TypeName = typeof(T).Name
            });
            return this;
        }

        /// <summary>
        /// 按指定的字段升序排列
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public DataQuery OrderBy(String key)
        {
            // Ordering entries carry only Key. Value stays null and is written as length 0, and
            // TypeName stays the full name of Object.
            this.queries.Add(new QueryData()
            {
                Type = QueryType.OrderBy,
                Key = key
            });
            return this;
        }

        /// <summary>
        /// 按指定的字段降序排列
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public DataQuery OrderByDescending(String key)
        {
            this.queries.Add(new QueryData()
            {
                Type = QueryType.OrderByDesc,
                Key = key
            });
            return this;
        }

        /// <summary>
        /// 仅返回指定的行数
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public DataQuery Take(Int32 count)
        {
            // In a Take entry, Key stays empty and Skip stays -1; Skip entries mirror this with
            // Take at -1.
            this.queries.Add(new QueryData()
            {
                Type = QueryType.Take,
                Take = count
            });
            return this;
        }

        /// <summary>
        /// 跳过指定行数
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public DataQuery Skip(Int32 count)
        {
            this.queries.Add(new QueryData()
            {
                Type = QueryType.Skip,
                Skip = count
            });
            return this;
        }

        /// <summary>
        /// 合并两个查询
        /// </summary>
        /// <param name="q1"></param>
        /// <param name="q2"></param>
        /// <returns></returns>
        public static DataQuery Or(DataQuery q1, DataQuery q2)
        {
            // Modifies and returns q1 itself. q2 is kept by reference, so later changes to q2 also
            // change what q1 serializes.
            q1.mergedQueries.Add(q2);
            return q1;
        }

        /// <summary>
        /// 合并两个查询
        /// </summary>
        /// <param name="q1"></param>
        /// <param name="q2"></param>
        /// <returns></returns>
        public static DataQuery And(DataQuery q1, DataQuery q2)
        {
            // Only q2's own entries are copied, not its merged queries, and both queries then
            // share the same QueryData instances. q1 is modified and returned.
            foreach (QueryData qd in q2.queries)
            {
                q1.queries.Add(qd);
            }
            return q1;
        }

        /// <summary>
        /// Mirrors ToArray: entry count, then each entry as an Int32 length plus bytes for
        /// QueryData.Create, then the nested count, with each nested query decoded by a recursive
        /// call.
        /// </summary>
        public static DataQuery Create(byte[] buffer)
        {
            DataQuery query = new DataQuery();
            using (MemoryStream mStream = new MemoryStream(buffer))
            {
                using (BinaryReader reader = new BinaryReader(mStream))
                {
                    Int32 count = reader.ReadInt32();
                    for (Int32 i = 0; i < count; i++)
                    {
                        Int32 length = reader.ReadInt32();
                        byte[] buf = new byte[length];
                        reader.Read(buf, 0, buf.Length);
                        QueryData qd = QueryData.Create(buf);
                        query.queries.Add(qd);
                    }
                    Int32 mergedCount = reader.ReadInt32();
                    for (Int32 i = 0; i < mergedCount; i++)
                    {
                        Int32 length = reader.ReadInt32();
                        byte[] buf = new byte[length];
                        reader.Read(buf, 0, buf.Length);
                        DataQuery dq = Create(buf);
                        query.mergedQueries.Add(dq);
                    }
                }
            }
            return query;
        }

        public byte[] ToArray()
        {
            byte[] buffer = null;
            using (MemoryStream mStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(mStream))
                {
                    // Layout example: one EqualsTo entry and no nested queries gives Int32 1, that
                    // entry's length and bytes, then Int32 0.
                    writer.Write(queries.Count);
                    foreach (QueryData qd in this.queries)
                    {
                        byte[] buf = qd.ToArray();
                        writer.Write(buf.Length);
                        writer.Write(buf);
                    }
                    writer.Write(MergedQueries.Count);
                    foreach (DataQuery dq in this.MergedQueries)
                    {
                        // Nested queries are written recursively in the same layout, so an Or
                        // chain nests as deep as it was built.
                        byte[] buf = dq.ToArray();
                        writer.Write(buf.Length);
                        writer.Write(buf);
                    }
                }
                buffer = mStream.ToArray();
            }
            return buffer;
        }
    }
}

/*
 * A named column value that keeps both its current and its original value, plus a primary-key
 * flag, and converts itself to and from bytes. The layout is the column name and the flag written
 * by BinaryWriter, then the original value and the value. Each value is an Int32 byte count
 * followed by that many BinaryFormatter bytes, and a count of zero stands for null.
 * DataPropertySet stores these blobs one after another.
 */
namespace Zentanex.Unity.Communication.Client.DataClient
{
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using Zentanex.Unity.Communication.Client.Internals;
    public class DataProperty
    { 
        private bool isPrimaryKey = false;

        public string ColumnName { get; set; }

        public object OriginalValue { get; set; }

        public object Value { get; set; }

        public bool IsPrimaryKey
        {
            get
            {
                return this.isPrimaryKey;
            }
            set
            {
                this.isPrimaryKey = value;
            }
        }

        public DataProperty(string columnName, object value)
        {
            this.ColumnName = columnName;
            this.Value = value;
            // Both constructors start OriginalValue equal to Value, so a new property shows no
            // change until Value is set again.
            this.OriginalValue = value;
            this.isPrimaryKey = false;
        }

        public DataProperty(string columnName, object value, bool isPrimaryKey)
        {
            this.ColumnName = columnName;
            this.Value = value;
            this.OriginalValue = value;
            this.isPrimaryKey = isPrimaryKey;
        }

        /// <summary>
        /// Reads the layout that ToArray writes, in the same order. The object initializer then
        /// replaces OriginalValue, which the constructor had set to value, with the decoded
        /// original. Example: a property with both values null is read as name, flag, 0, 0, and
        /// comes back with both values null.
        /// </summary>
        public static DataProperty Create(byte[] buffer)
        {
            DataProperty property = null;

            using (MemoryStream ms = new MemoryStream(buffer))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    string columnName = br.ReadString();
                    bool isPrimaryKey = br.ReadBoolean();
                    object value = null;
                    object originalValue = null;

                    int originalValueLength = br.ReadInt32();
                    if (originalValueLength != 0)
                    {
                        // Deserialization here sets Binder to TypeListBinder.Values; the
                        // serializers in ToArray set no binder.
                        BinaryFormatter bf = new BinaryFormatter { Binder = TypeListBinder.Values };
                        byte[] bytes = new byte[originalValueLength];
                        br.Read(bytes, 0, bytes.Length);
                        MemoryStream ms1 = new MemoryStream(bytes);
                        originalValue = bf.Deserialize(ms1);
                        ms1.Close();
                    }

                    int valueLength = br.ReadInt32();
                    if (valueLength != 0)
                    {
                        BinaryFormatter bf = new BinaryFormatter { Binder = TypeListBinder.Values };
                        byte[] bytes = new byte[valueLength];
                        br.Read(bytes, 0, bytes.Length);
                        MemoryStream ms1 = new MemoryStream(bytes);
                        value = bf.Deserialize(ms1);
                        ms1.Close();
                    }
                    property = new DataProperty(columnName, value)
                    {
                        IsPrimaryKey = isPrimaryKey,
                        OriginalValue = originalValue
                    };

                }

            }
            return property;
        }

        /// <summary>
        /// Writes the layout that Create reads. Each non-null value must be serializable by
        /// BinaryFormatter, otherwise Serialize throws SerializationException.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] buffer = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(this.ColumnName);
                    bw.Write(this.IsPrimaryKey);

                    // A length of zero marks null, and Create reads it back as null.
                    if (this.OriginalValue == null)
                    {
                        bw.Write(0);
                    }
                    else
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        MemoryStream oms = new MemoryStream();
                        bf.Serialize(oms,this.OriginalValue);
                        byte[] b = oms.ToArray();
                        oms.Close();
                        bw.Write(b.Length);
                        bw.Write(b, 0, b.Length);
                    } 

                    if (this.Value == null)
                    {
                        bw.Write(0);
                    }
                    else
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        MemoryStream vms = new MemoryStream();
                        bf.Serialize(vms, this.Value);
                        byte[] b = vms.ToArray();
                        vms.Close();
                        bw.Write(b.Length);
                        bw.Write(b, 0, b.Length);
                    }
                }
                // Taken after the writer has disposed ms, which MemoryStream.ToArray still allows.
                buffer = ms.ToArray();
            }
            return buffer;
        }
    }
}

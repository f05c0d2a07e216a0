/*
 * A collection of DataProperty items keyed by column name, so each column appears at most once.
 * Create and ToArray convert the whole set to and from bytes: an Int32 count, then for each
 * property an Int32 length followed by the bytes of DataProperty.ToArray, which
 * DataProperty.Create decodes.
 */
namespace Zentanex.Unity.Communication.Client.DataClient
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using Models;

    public class DataPropertySet : ICollection<DataProperty>
    {
        private Dictionary<string, DataProperty> properties = new Dictionary<string, DataProperty>();

        public void Add(DataProperty item)
        {
            // Throws ArgumentException when a property with the same ColumnName is already
            // present.
            properties.Add(item.ColumnName, item); 
        }

        public void Clear()
        {
            properties.Clear();
        }

        public bool Contains(DataProperty item)
        {
            // Searches the stored values rather than the column names, so it scans every entry.
            return properties.ContainsValue(item);
        }

        public void CopyTo(DataProperty[] array, int arrayIndex)
        {
            properties.Values.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return properties.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(DataProperty item)
        {
            // Removes by column name, so whatever property holds that ColumnName is removed, even
            // if it is a different instance from item.
            return properties.Remove(item.ColumnName);
        }

        public System.Collections.Generic.IEnumerator<DataProperty> GetEnumerator()
        {
            return properties.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return properties.Values.GetEnumerator();
        }

        public DataProperty this[string columnName]
        {
            get { return properties[columnName]; }
        }

        public DataProperty this[int index]
        {
            // Copies the dictionary into an array on every call. The index follows the
            // dictionary's enumeration order.
            get { return properties.ToArray()[index].Value; }
        }

        /// <summary>
        /// A column name repeated in the buffer makes Add throw ArgumentException partway through
        /// reading.
        /// </summary>
        public static DataPropertySet Create(byte[] buffer)
        {
            DataPropertySet set = new DataPropertySet();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    int count = br.ReadInt32();

                    for (int i = 0; i < count; i++)
                    {
                        int length = br.ReadInt32();
                        byte[] tmp = new byte[length];
                        br.Read(tmp, 0, length);

                        DataProperty property = DataProperty.Create(tmp);
                        set.Add(property);
                    }
                }

            }
            return set;
        }

        /// <summary>
        /// Example: two properties whose blobs are 20 and 30 bytes long give 4 + (4 + 20) + (4 +
        /// 30) = 62 bytes.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] buffer = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(this.properties.Count);

                    foreach (var property in this.properties)
                    {
                        var tmp = property.Value.ToArray();
                        bw.Write(tmp.Length);
                        bw.Write(tmp, 0, tmp.Length);
                    }
                }
                buffer = ms.ToArray();
            }
            return buffer;
        }
    }


}

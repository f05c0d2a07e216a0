/*
 * Packs a list of DataEntity records as an Int32 count, then for each entity an Int32 length
 * followed by the bytes of entity.ToArray(). ToDataEntityList walks the same layout and rebuilds
 * each record through DataEntity.Create.
 */
namespace Zentanex.Unity.Communication.Client.DataClient
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// 数据实体列表与字节数组之间的转换
    /// </summary>
    public static class Extension
    {
        public static byte[] ToByteArray(this List<DataEntity> entities)
        {
            byte[] buffer = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    // A null list throws here at entities.Count, and an empty list becomes just
                    // the four bytes of a zero count.
                    bw.Write(entities.Count);
                    foreach (DataEntity entity in entities)
                    {
                        byte[] tmp = entity.ToArray();
                        bw.Write(tmp.Length);
                        bw.Write(tmp, 0, tmp.Length);
                    }
                }
                buffer = ms.ToArray();
            }
            return buffer;
        }

        public static List<DataEntity> ToDataEntityList(byte[] buffer)
        {
            List<DataEntity> entities = new List<DataEntity>();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // A buffer holding only a zero count gives an empty list. An empty buffer
                    // makes ReadInt32 throw EndOfStreamException.
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        int length = br.ReadInt32();
                        entities.Add(DataEntity.Create(br.ReadBytes(length)));
                    }
                }
            }
            return entities;
        }
    }
}

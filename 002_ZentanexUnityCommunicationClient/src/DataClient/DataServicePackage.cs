/*
 * Carries one request or answer between the data client and the data service as a compact binary
 * record: a command, its text, a request ID, a refresh mode and an optional ResultInfo. ToArray
 * writes these fields with BinaryWriter in a fixed order, and FillData reads them back in that
 * same order, so a change to one must be made in the other. The result's AdditionalData travels as
 * a length-prefixed BinaryFormatter blob. The instance's additionalDataBinder limits what that
 * blob may deserialize to, and Create narrows it before reading.
 */
namespace Zentanex.Unity.Communication.Client.DataClient
{
    using System;
    using System.Data;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using Zentanex.Unity.Communication.Client.Contracts;
    using Zentanex.Unity.Communication.Client.Internals;
    using Zentanex.Unity.Communication.Client.Models;

    /// <summary>
    /// 数据服务与客户端之间传递的数据包
    /// </summary>
    public class DataServicePackage : IMessage, IResponseMessage
    {
        public string Command { get; set; }

        public string CommandText { get; set; }

        public Guid ID { get; set; }

        public RefreshMode RefreshMode { get; set; }

        public ResultInfo Result { get; set; }

        /// <summary>
        /// An answer's AdditionalData may be a DataSet. Create reads a client's package for the
        /// service, whose AdditionalData is only ever bytes, so it admits no type at all.
        /// </summary>
        private TypeListBinder additionalDataBinder = new TypeListBinder(typeof(DataSet), typeof(Version));

        public static DataServicePackage Create(byte[] buffer)
        {
            // The binder is set in the initializer, before FillData runs, because FillData hands
            // this.additionalDataBinder to the BinaryFormatter. If it were set afterwards, the
            // list that admits DataSet and Version would still apply to this read.
            DataServicePackage package = new DataServicePackage { additionalDataBinder = new TypeListBinder() };
            package.FillData(buffer);
            return package;
        }

        public void FillData(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    this.Command = br.ReadString();
                    this.CommandText = br.ReadString();
                    // ReadBytes may return fewer than 16 bytes at the end of the buffer, and the
                    // Guid constructor then throws rather than building a partial ID.
                    this.ID = new Guid(br.ReadBytes(16));
                    // The byte is cast without a range check, so a value that matches no
                    // RefreshMode member is kept as that number.
                    this.RefreshMode = (RefreshMode)br.ReadByte();
                    // This presence flag mirrors ToArray's Result != null. When it is false,
                    // Result is left as it was, so refilling a used package does not clear an
                    // older result.
                    if (br.ReadBoolean())
                    {
                        this.Result = new ResultInfo();
                        this.Result.OperationDone = br.ReadBoolean();
                        this.Result.Message = br.ReadString();
                        int length = br.ReadInt32();
                        // Zero is the marker ToArray writes for a null AdditionalData. A
                        // serialized object never takes zero bytes, so the two cases cannot be
                        // confused.
                        if (length != 0)
                        {
                            BinaryFormatter bf = new BinaryFormatter { Binder = this.additionalDataBinder };
                            MemoryStream ms1 = new MemoryStream(br.ReadBytes(length));
                            this.Result.AdditionalData = bf.Deserialize(ms1);
                            ms1.Close();
                        }
                    }
                }
            }
        }

        public byte[] ToArray()
        {
            byte[] buffer = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    // Null strings are written as empty ones, so a package with Command null reads
                    // back with Command "" and not null.
                    bw.Write(this.Command ?? "");
                    bw.Write(this.CommandText ?? "");
                    bw.Write(this.ID.ToByteArray());
                    bw.Write((byte)this.RefreshMode);
                    bw.Write(this.Result != null);
                    if (this.Result != null)
                    {
                        bw.Write(this.Result.OperationDone);
                        bw.Write(this.Result.Message ?? "");
                        if (this.Result.AdditionalData == null)
                        {
                            bw.Write(0);
                        }
                        else
                        {
                            BinaryFormatter bf = new BinaryFormatter();
                            MemoryStream dms = new MemoryStream();
                            bf.Serialize(dms, this.Result.AdditionalData);
                            byte[] b = dms.ToArray();
                            dms.Close();
                            bw.Write(b.Length);
                            bw.Write(b, 0, b.Length);
                        }
                    }
                }
                // Disposing the BinaryWriter has already closed ms. MemoryStream.ToArray still
                // returns the bytes of a closed stream, so this copy holds everything the writer
                // put out.
                buffer = ms.ToArray();
            }
            return buffer;
        }
    }
}

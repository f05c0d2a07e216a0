/*
 * Encodes a named command with typed properties into a length-prefixed binary frame and decodes it
 * back. ToArray writes the command name, then for each property its key, a DataTypes tag byte and
 * the value, all through BinaryWriter. It then puts the payload length in front as a two-byte
 * short. The buffer constructor, through MessageBase, runs FillProperties, which reads the same
 * layout but expects the buffer without that length prefix.
 */
namespace Zentanex.Unity.Communication.Client.Contracts
{
    using System.IO;
    using System.Linq;
    using System;

    public class ZentanexMessage : MessageBase
    {
        public ZentanexMessage()
        {
        }

        public ZentanexMessage(byte[] buffer) : base(buffer)
        {
        }

        public string CommandName { get; set; }

        /// <summary>
        /// Throws when CommandName is null or empty. Example: CommandName A with one property x = 5
        /// (int) gives a 9-byte payload: 2 bytes for A, 2 for x, 1 tag byte and 4 for the int. The
        /// result is 11 bytes, the short 9 followed by the payload.
        /// </summary>
        public override byte[] ToArray()
        {
            if (string.IsNullOrEmpty(CommandName))
            {
                throw new Exception("协议名不能为空！");
            }

            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(CommandName);

            foreach (var prop in this.Properties)
            {
                bw.Write(prop.Key);
                // Types are matched exactly on the boxed value, so a uint, char, decimal or null
                // value falls through to NotSupportedException.
                if (prop.Value is byte)
                {
                    bw.Write((byte)DataTypes.BYTE);
                    bw.Write((byte)prop.Value);
                }
                else if (prop.Value is bool)
                {
                    bw.Write((byte)DataTypes.BOOL);
                    bw.Write((bool)prop.Value);
                }
                else if (prop.Value is short)
                {
                    bw.Write((byte)DataTypes.SHORT);
                    bw.Write((short)prop.Value);
                }
                else if (prop.Value is int)
                {
                    bw.Write((byte)DataTypes.INT);
                    bw.Write((int)prop.Value);
                }
                else if (prop.Value is long)
                {
                    bw.Write((byte)DataTypes.LONG);
                    bw.Write((long)prop.Value);
                }
                else if (prop.Value is float)
                {
                    bw.Write((byte)DataTypes.FLOAT);
                    bw.Write((float)prop.Value);
                }
                else if (prop.Value is double)
                {
                    bw.Write((byte)DataTypes.DOUBLE);
                    bw.Write((double)prop.Value);
                }
                else if (prop.Value is string)
                {
                    bw.Write((byte)DataTypes.STRING);
                    bw.Write(prop.Value.ToString());
                }
                else
                {
                    throw new NotSupportedException("属性 " + prop.Key + " 的值不是可发送的类型！");
                }
            }
            byte[] buffer = ms.ToArray();
            ms.Close();
            bw.Close();

            // The prefix is the payload length as a short from BitConverter, in the machine's byte
            // order, and does not count its own two bytes.
            return BitConverter.GetBytes((short)buffer.Length).Concat(buffer).ToArray();
        }

        /// <summary>
        /// Reads from the start of buffer, so callers pass the payload without the two-byte length.
        /// Properties are read until the stream ends, and a cut-off value raises
        /// EndOfStreamException from BinaryReader.
        /// </summary>
        protected override void FillProperties(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                ms.Position = 0;
                using (BinaryReader br = new BinaryReader(ms))
                {
                    this.CommandName = br.ReadString();
                    while (ms.Position != ms.Length)
                    {
                        string key = br.ReadString();
                        DataTypes type = (DataTypes)br.ReadByte();
                        // A key that appears twice in one frame makes Properties.Add throw
                        // ArgumentException.
                        switch (type)
                        {
                            case DataTypes.BYTE:
                                this.Properties.Add(key, br.ReadByte());
                                break;
                            case DataTypes.BOOL:
                                this.Properties.Add(key, br.ReadBoolean());
                                break;
                            case DataTypes.SHORT:
                                this.Properties.Add(key, br.ReadInt16());
                                break;
                            case DataTypes.INT:
                                this.Properties.Add(key, br.ReadInt32());
                                break;
                            case DataTypes.LONG:
                                this.Properties.Add(key, br.ReadInt64());
                                break;
                            case DataTypes.FLOAT:
                                this.Properties.Add(key, br.ReadSingle());
                                break;
                            case DataTypes.DOUBLE:
                                this.Properties.Add(key, br.ReadDouble());
                                break;
                            case DataTypes.STRING:
                                this.Properties.Add(key, br.ReadString());
                                break;
                        }
                    }
                }
            }
        }
    }
}

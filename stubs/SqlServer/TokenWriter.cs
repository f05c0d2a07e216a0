// Part of the SQL Server stand-in: writes the TDS tokens of its answers.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public enum ColumnKind { Int, BigInt, Bit, Float, NVarChar }

    public class Column
    {
        public Column(string name, string declaredType, bool nullable)
        {
            Name = name;
            Nullable = nullable;
            string type = (declaredType ?? "").ToLower();
            // Any other declared type, dates and decimals among them, is described as nvarchar
            // here, where SQL Server gives each column its own type.
            Kind = type.Contains("bigint") ? ColumnKind.BigInt : type.Contains("int") ? ColumnKind.Int : type.Contains("bit") ? ColumnKind.Bit
                : type.Contains("float") || type.Contains("real") || type.Contains("double") ? ColumnKind.Float : ColumnKind.NVarChar;
        }

        public string Name { get; private set; }

        public ColumnKind Kind { get; private set; }

        public bool Nullable { get; private set; }
    }

    public class TokenWriter
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public TokenWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }

        private void BVarChar(string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private void UsVarChar(string text)
        {
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            writer.Write(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChangeCollation()
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)8);
            writer.Write((byte)7);
            writer.Write((byte)5);
            writer.Write(Collation);
            writer.Write((byte)0);
        }

        public void LoginAck()
        {
            const string program = "SQL Server stand-in";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + 2 * program.Length));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(program);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        public void Done(ushort status, ushort command, long count, byte token)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        public void ReturnStatus()
        {
            writer.Write((byte)0x79);
            // The return status is always 0 here. SQL Server reports the value the procedure
            // returned.
            writer.Write(0);
        }

        public void Error(string message)
        {
            const string server = "standin";
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            UsVarChar(message);
            BVarChar(server);
            BVarChar("");
            writer.Write(1);
        }

        public void ColumnMetadata(Column[] columns)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Length);
            foreach (Column column in columns)
            {
                writer.Write(0);
                // Updatable as SqlClient reads it (bit 3), and nullable (bit 0) but for a key column.
                writer.Write((ushort)(column.Nullable ? 0x0009 : 0x0008));
                // SqlClient reads a column that is not nullable as a fixed-length type.
                if (!column.Nullable && column.Kind != ColumnKind.NVarChar)
                    writer.Write(new byte[] { 0x38, 0x7F, 0x32, 0x3E }[(int)column.Kind]);
                else switch (column.Kind)
                {
                    case ColumnKind.Int: writer.Write(new byte[] { 0x26, 4 }); break;
                    case ColumnKind.BigInt: writer.Write(new byte[] { 0x26, 8 }); break;
                    case ColumnKind.Bit: writer.Write(new byte[] { 0x68, 1 }); break;
                    case ColumnKind.Float: writer.Write(new byte[] { 0x6D, 8 }); break;
                    default:
                        writer.Write((byte)0xE7);
                        writer.Write((ushort)8000);
                        writer.Write(Collation);
                        break;
                }
                BVarChar(column.Name);
            }
        }

        public void Row(Column[] columns, object[] values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < columns.Length; i++)
            {
                object value = values[i];
                if (value == DBNull.Value)
                {
                    if (columns[i].Kind == ColumnKind.NVarChar)
                        writer.Write((ushort)0xFFFF);
                    else
                        writer.Write((byte)0);
                    continue;
                }
                byte[] lengths = { 4, 8, 1, 8 };
                if (columns[i].Nullable && columns[i].Kind != ColumnKind.NVarChar)
                    writer.Write(lengths[(int)columns[i].Kind]);
                switch (columns[i].Kind)
                {
                    case ColumnKind.Int: writer.Write(Convert.ToInt32(value)); break;
                    case ColumnKind.BigInt: writer.Write(Convert.ToInt64(value)); break;
                    case ColumnKind.Bit: writer.Write(Convert.ToBoolean(value)); break;
                    case ColumnKind.Float: writer.Write(Convert.ToDouble(value)); break;
                    default:
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                        writer.Write((ushort)text.Length);
                        writer.Write(text);
                        break;
                }
            }
        }

        public void TableName(string table)
        {
            writer.Write((byte)0xA4);
            writer.Write((ushort)(3 + 2 * table.Length));
            writer.Write((byte)1);
            UsVarChar(table);
        }

        /// <summary>Each column's status: 0x08 for a key column, 0x04 for an expression.</summary>
        public void ColumnInfo(byte[] statuses)
        {
            writer.Write((byte)0xA5);
            writer.Write((ushort)(3 * statuses.Length));
            for (int i = 0; i < statuses.Length; i++)
            {
                writer.Write((byte)(i + 1));
                writer.Write((byte)(statuses[i] == 0x04 ? 0 : 1));
                writer.Write(statuses[i]);
            }
        }
    }
}

// Stand-in: writes the TDS reply tokens of the SQL Server stand-in (tests and the example only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A result set: column names, and rows whose values give each column's type.</summary>
    public class Table
    {
        public readonly string[] Columns;
        public readonly List<object[]> Rows = new List<object[]>();

        public Table(params string[] columns)
        {
            Columns = columns;
        }

        public Table Add(params object[] values)
        {
            Rows.Add(values);
            return this;
        }
    }

    public class TokenWriter
    {
        public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        /// <summary>
        /// The same collation is sent for every string column and at login, whatever the instance.
        /// SQL Server reports its own server and column collations.
        /// </summary>
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream stream = new MemoryStream();

        public int Length { get { return (int)stream.Length; } }
        public byte[] ToArray() { return stream.ToArray(); }

        public void Bytes(params byte[] bytes) { stream.Write(bytes, 0, bytes.Length); }
        public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
        public void Long(long value) { Bytes(BitConverter.GetBytes(value)); }

        public void BVarChar(string text)
        {
            Bytes((byte)text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        public void UsVarChar(string text)
        {
            UShort(text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Bytes(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Bytes(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void CollationChange()
        {
            Bytes(0xE3);
            UShort(8);
            Bytes(7, 5);
            Bytes(Collation);
            Bytes(0);
        }

        public void Done(byte token, ushort status, long rows)
        {
            Bytes(token);
            UShort(status);
            UShort(0xC1);
            Long(rows);
        }

        public void ReturnStatus(int value)
        {
            Bytes(0x79);
            Int(value);
        }

        public void Error(int number, byte severity, string message)
        {
            Bytes(0xAA);
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4);
            Int(number);
            Bytes(1, severity);
            UsVarChar(message);
            Bytes(0, 0);
            Int(1);
        }

        static Type ColumnType(Table table, int column)
        {
            foreach (object[] row in table.Rows)
                if (row[column] != null)
                    return row[column].GetType();
            return typeof(string);
        }

        /// <summary>COLMETADATA then one ROW a row: nvarchar(max), int, tinyint, uniqueidentifier, datetime, varbinary.</summary>
        public void Table(Table table)
        {
            var types = new Type[table.Columns.Length];
            Bytes(0x81);
            UShort(types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = ColumnType(table, i);
                Int(0);
                UShort(1);
                if (types[i] == typeof(string))
                {
                    Bytes(0xE7, 0xFF, 0xFF);
                    Bytes(Collation);
                }
                else if (types[i] == typeof(int))
                    Bytes(0x26, 4);
                else if (types[i] == typeof(byte))
                    Bytes(0x26, 1);
                else if (types[i] == typeof(Guid))
                    Bytes(0x24, 16);
                else if (types[i] == typeof(DateTime))
                    Bytes(0x6F, 8);
                else
                    Bytes(0xA5, 0x40, 0x1F);
                BVarChar(table.Columns[i]);
            }
            foreach (object[] row in table.Rows)
            {
                Bytes(0xD1);
                for (int i = 0; i < types.Length; i++)
                    Value(types[i], row[i]);
            }
        }

        void Value(Type type, object value)
        {
            if (type == typeof(string))
            {
                if (value == null)
                {
                    Long(-1);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes((string)value);
                Long(text.Length);
                if (text.Length > 0)
                {
                    Int(text.Length);
                    Bytes(text);
                }
                Int(0);
            }
            else if (type == typeof(byte[]))
            {
                if (value == null)
                    UShort(0xFFFF);
                else
                {
                    UShort(((byte[])value).Length);
                    Bytes((byte[])value);
                }
            }
            else if (value == null)
                Bytes(0);
            else if (type == typeof(int))
            {
                Bytes(4);
                Int((int)value);
            }
            else if (type == typeof(byte))
                Bytes(1, (byte)value);
            else if (type == typeof(Guid))
            {
                Bytes(16);
                Bytes(((Guid)value).ToByteArray());
            }
            else
            {
                DateTime time = (DateTime)value;
                Bytes(8);
                Int((time.Date - new DateTime(1900, 1, 1)).Days);
                // The fraction is cut down to whole 300ths of a second, so 5 ms gives tick 1. SQL
                // Server rounds datetime values to the nearest such step instead.
                Int((int)(time.TimeOfDay.TotalMilliseconds * 3 / 10));
            }
        }
    }
}

// Part of the SQL Server stand-in (see Program.cs): writes the TDS reply tokens.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Builds the token stream of one reply; numbers are little-endian as TDS wants.</summary>
    sealed class Tokens
    {
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its flags, sort id 0x34.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream buffer = new();
        readonly BinaryWriter writer;

        public Tokens() => writer = new BinaryWriter(buffer, Encoding.Unicode);

        public byte[] ToArray() => buffer.ToArray();

        void BVarChar(string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>A token whose body is preceded by its u16 length.</summary>
        void WithLength(byte token, Action<Tokens> body)
        {
            var inner = new Tokens();
            body(inner);
            byte[] bytes = inner.ToArray();
            writer.Write(token);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        public void EnvChangeDatabase(string database) => WithLength(0xE3, t =>
        {
            t.writer.Write((byte)1);
            t.BVarChar(database);
            t.BVarChar("");
        });

        public void EnvChangeCollation() => WithLength(0xE3, t =>
        {
            t.writer.Write((byte)7);
            t.writer.Write((byte)Collation.Length);
            t.writer.Write(Collation);
            t.writer.Write((byte)0);
        });

        public void LoginAck() => WithLength(0xAD, t =>
        {
            t.writer.Write((byte)1);
            t.writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            t.BVarChar("SQL Server stand-in");
            t.writer.Write(new byte[] { 16, 0, 0, 0 });
        });

        public void Error(string message) => WithLength(0xAA, t =>
        {
            // Every error goes out as number 50000, state 1 and class 16 with PostgreSQL's
            // message, unlike SQL Server, which gives each error its own number and severity.
            t.writer.Write(50000);
            t.writer.Write((byte)1);
            t.writer.Write((byte)16);
            t.writer.Write((ushort)message.Length);
            t.writer.Write(Encoding.Unicode.GetBytes(message));
            t.BVarChar("localhost");
            t.BVarChar("");
            t.writer.Write(1);
        });

        public void ReturnStatus()
        {
            writer.Write((byte)0x79);
            writer.Write(0);
        }

        /// <summary>DONE (0xFD), DONEINPROC (0xFF) or DONEPROC (0xFE).</summary>
        public void Done(byte token, ushort status, ushort command, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        /// <summary>COLMETADATA: each column as nullable, with the TDS type for its CLR type.</summary>
        public void Columns(IReadOnlyList<(string Name, Type Type, int Precision, int Scale)> columns)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Count);
            foreach (var column in columns)
            {
                writer.Write(0);
                writer.Write((ushort)1);
                Type type = column.Type;
                if (type == typeof(int) || type == typeof(short) || type == typeof(long))
                    writer.Write(new byte[] { 0x26, (byte)(type == typeof(int) ? 4 : type == typeof(short) ? 2 : 8) });
                else if (type == typeof(bool))
                    writer.Write(new byte[] { 0x68, 1 });
                else if (type == typeof(double) || type == typeof(float))
                    writer.Write(new byte[] { 0x6D, (byte)(type == typeof(double) ? 8 : 4) });
                else if (type == typeof(decimal))
                    writer.Write(new byte[] { 0x6A, 17, (byte)column.Precision, (byte)column.Scale });
                else if (type == typeof(DateTime))
                    writer.Write(new byte[] { 0x6F, 8 });
                else if (type == typeof(byte[]))
                    writer.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                else
                {
                    // Types without a branch above, such as Guid or TimeSpan, go out as
                    // nvarchar(max) text, whereas SQL Server sends its own type for such columns.
                    writer.Write((byte)0xE7);
                    writer.Write(ushort.MaxValue);
                    writer.Write(Collation);
                }
                BVarChar(column.Name);
            }
        }

        /// <summary>ROW: one value per column, in the form its COLMETADATA type gave.</summary>
        public void Row(IReadOnlyList<(string Name, Type Type, int Precision, int Scale)> columns, object[] values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                Type type = columns[i].Type;
                object value = values[i] is DBNull ? null : values[i];
                if (type == typeof(int) || type == typeof(short) || type == typeof(long) || type == typeof(bool)
                    || type == typeof(double) || type == typeof(float) || type == typeof(DateTime) || type == typeof(decimal))
                {
                    if (value == null)
                        writer.Write((byte)0);
                    else if (type == typeof(decimal))
                        Decimal((decimal)value, columns[i].Scale);
                    else if (type == typeof(DateTime))
                        DateTime((DateTime)value);
                    else
                    {
                        byte[] bytes = value switch
                        {
                            int v => BitConverter.GetBytes(v),
                            short v => BitConverter.GetBytes(v),
                            long v => BitConverter.GetBytes(v),
                            bool v => new[] { (byte)(v ? 1 : 0) },
                            double v => BitConverter.GetBytes(v),
                            _ => BitConverter.GetBytes((float)value),
                        };
                        writer.Write((byte)bytes.Length);
                        writer.Write(bytes);
                    }
                }
                else if (value == null)
                    writer.Write(ulong.MaxValue);
                else
                {
                    // PLP: total length, one chunk, then a zero-length chunk to end it.
                    byte[] text = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    writer.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        writer.Write(text.Length);
                        writer.Write(text);
                    }
                    writer.Write(0);
                }
            }
        }

        void Decimal(decimal value, int scale)
        {
            string digits = Math.Abs(value).ToString("F" + scale, CultureInfo.InvariantCulture).Replace(".", "");
            byte[] magnitude = new byte[16];
            BigInteger.Parse(digits, CultureInfo.InvariantCulture).TryWriteBytes(magnitude, out _, isUnsigned: true);
            writer.Write((byte)17);
            writer.Write((byte)(value < 0 ? 0 : 1));
            writer.Write(magnitude);
        }

        void DateTime(DateTime value)
        {
            // Days since 1900-01-01, then 1/300-second ticks since midnight.
            var ticks = (uint)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3);
            int days = (value.Date - new DateTime(1900, 1, 1)).Days;
            if (ticks >= 300u * 86400)
            {
                days++;
                ticks = 0;
            }
            writer.Write((byte)8);
            writer.Write(days);
            writer.Write(ticks);
        }
    }
}

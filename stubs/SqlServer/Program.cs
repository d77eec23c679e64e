// Stand-in for SQL Server, which doesn't run on these machines: it speaks just enough TDS 7.4 on
// 127.0.0.1:1433 for System.Data.SqlClient, keeps each catalog in a SQLite file CATALOG.db in its
// working folder and translates only the T-SQL that BrireLor and db/*.sql use.
// Start: dotnet run --project stubs/SqlServer -- CATALOG=FILE ...  (each FILE's GO batches run first)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                int i = arg.IndexOf('=');
                using (SqliteConnection cn = Open(arg.Substring(0, i)))
                {
                    string script = File.ReadAllText(arg.Substring(i + 1));
                    foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        if (batch.Trim() != "")
                            Execute(cn, batch, new BinaryWriter(new MemoryStream()));
                    }
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:1433");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            SqliteConnection cn = null;
            try
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] data;
                while ((data = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream ms = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(ms);
                    // Only PRELOGIN, LOGIN7 and SQL batch messages get an answer; any other type,
                    // such as an RPC call or an attention, is read and dropped with no reply,
                    // where SQL Server would answer it.
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte) = not supported
                        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        // Only the database name is read from LOGIN7; user name and password are
                        // never checked, and any catalog opens, a missing one as a new empty
                        // SQLite file, where SQL Server would refuse the login.
                        string catalog = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
                        cn = Open(catalog);
                        Token(w, 0xE3, Body(b => { b.Write((byte)1); BVarchar(b, catalog); BVarchar(b, "master"); }));
                        Token(w, 0xAD, Body(b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarchar(b, "SqlServer stand-in"); b.Write(new byte[] { 16, 0, 0, 0 }); }));
                        Done(w, 0, 0);
                    }
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(data, 0);
                        try
                        {
                            Execute(cn, Encoding.Unicode.GetString(data, headers, data.Length - headers), w);
                        }
                        catch (Exception ex)
                        {
                            ms.SetLength(0);
                            // Any failure comes back as error number 50000, state 1, class 16 with
                            // the SQLite message, not as SQL Server's own error number and text.
                            Token(w, 0xAA, Body(b => { b.Write(50000); b.Write((byte)1); b.Write((byte)16); b.Write((ushort)ex.Message.Length); b.Write(Encoding.Unicode.GetBytes(ex.Message)); BVarchar(b, "SqlServer"); BVarchar(b, ""); b.Write(1); }));
                            Done(w, 0x02, 0);
                        }
                    }
                    else
                        continue;
                    w.Flush();
                    Send(stream, ms.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (cn != null)
                    cn.Dispose();
                client.Close();
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream data = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (stream.ReadAtLeast(body, body.Length, false) < body.Length)
                    return null;
                data.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return data.ToArray();
        }

        static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(4088, payload.Length - offset);
                bool last = offset + n == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
                stream.Write(payload, offset, n);
                offset += n;
            } while (offset < payload.Length);
        }

        static byte[] Body(Action<BinaryWriter> fill)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter b = new BinaryWriter(ms);
            fill(b);
            b.Flush();
            return ms.ToArray();
        }

        static void Token(BinaryWriter w, byte token, byte[] body)
        {
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body);
        }

        static void BVarchar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(rows);
        }

        // Runs one batch and writes its results as TDS tokens; a DECLARE batch's variable is worked out
        // statement by statement (set, if ... set) and bound as a parameter of its closing select.
        static void Execute(SqliteConnection cn, string sql, BinaryWriter w)
        {
            sql = Translate(sql);
            Dictionary<string, object> variables = new Dictionary<string, object>();
            Match declare = Regex.Match(sql, @"^\s*declare\s+(@\w+)\s+\w+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (declare.Success)
            {
                variables[declare.Groups[1].Value] = DBNull.Value;
                string[] parts = Regex.Split(declare.Groups[2].Value, @"\b(set|if|select)\b", RegexOptions.IgnoreCase);
                string condition = null;
                for (int p = 1; p + 1 < parts.Length; p += 2)
                {
                    string word = parts[p].ToLower();
                    if (word == "select")
                    {
                        sql = "select" + string.Join("", parts, p + 1, parts.Length - p - 1);
                        break;
                    }
                    if (word == "if")
                    {
                        condition = parts[p + 1];
                        continue;
                    }
                    Match set = Regex.Match(parts[p + 1], @"^\s*(@\w+)\s*=(.*)$", RegexOptions.Singleline);
                    string expression = set.Groups[2].Value;
                    if (condition != null)
                        expression = "case when " + condition + " then " + expression + " else " + set.Groups[1].Value + " end";
                    using (SqliteCommand cmd = Command(cn, "select " + expression, variables))
                        variables[set.Groups[1].Value] = cmd.ExecuteScalar();
                    condition = null;
                }
            }
            using (SqliteCommand cmd = Command(cn, sql, variables))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    w.Write((byte)0x81);
                    w.Write((ushort)reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Every column is described as nvarchar of 8000 bytes and each value is
                        // sent as invariant-culture text, so a DataTable filled through SqlClient
                        // gets string columns where SQL Server would send int, datetime or other
                        // types.
                        w.Write(0);
                        w.Write((ushort)1);
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                        BVarchar(w, reader.GetName(i));
                    }
                    long rows = 0;
                    while (reader.Read())
                    {
                        rows++;
                        w.Write((byte)0xD1);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.IsDBNull(i))
                            {
                                w.Write((ushort)0xFFFF);
                                continue;
                            }
                            byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                            w.Write((ushort)value.Length);
                            w.Write(value);
                        }
                    }
                    Done(w, 0x11, rows);
                } while (reader.NextResult());
                Done(w, 0x10, Math.Max(0, reader.RecordsAffected));
            }
        }

        static SqliteCommand Command(SqliteConnection cn, string sql, Dictionary<string, object> variables)
        {
            SqliteCommand cmd = new SqliteCommand(sql, cn);
            foreach (KeyValuePair<string, object> variable in variables)
                cmd.Parameters.AddWithValue(variable.Key, variable.Value ?? DBNull.Value);
            return cmd;
        }

        static string Translate(string sql)
        {
            // Only isnull, dateadd, datepart, convert and int identity are rewritten; any other
            // T-SQL reaches SQLite unchanged and runs only if SQLite accepts it.
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(dateadd|datepart)\s*\(\s*(\w+)\s*,", "$1('$2',", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bconvert\s*\(\s*(\w+(\s*\(\s*\d+\s*\))?)\s*,", "convert('$1',", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)", "integer", RegexOptions.IgnoreCase);
        }

        static SqliteConnection Open(string catalog)
        {
            SqliteConnection cn = new SqliteConnection("Data Source=" + catalog + ".db");
            cn.Open();
            // dateadd by day and datepart(dw, ...) (Sunday 1 .. Saturday 7), the only parts Program.cs uses
            cn.CreateFunction("getdate", () => Text(DateTime.Now));
            cn.CreateFunction("dateadd", (string part, long n, object date) => Empty(date) ? null : Text(Parse(date).AddDays(n)), true);
            cn.CreateFunction("datepart", (string part, object date) => Empty(date) ? (object)null : (long)Parse(date).DayOfWeek + 1, true);
            cn.CreateFunction("convert", (string type, object value) => ConvertValue(type, value, 0), true);
            cn.CreateFunction("convert", (string type, object value, long style) => ConvertValue(type, value, style), true);
            return cn;
        }

        static string ConvertValue(string type, object value, long style)
        {
            if (Empty(value))
                return null;
            if (type.ToLower() == "datetime")
                return Text(Parse(value));
            // Styles other than 101 and 108 are ignored, and a varchar(n) target is not cut to n
            // characters, unlike SQL Server's convert.
            if (style == 101)
                return Parse(value).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            if (style == 108)
                return Parse(value).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static bool Empty(object value)
        {
            return value == null || value is DBNull;
        }

        static DateTime Parse(object value)
        {
            return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        static string Text(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}

// Stand-in: a plain SQL Server for tests and the example only. It speaks enough TDS (MS-TDS 7.x,
// no encryption) on a loopback port for System.Data.SqlClient, and hands every statement to Engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Reply = 0x04;
        const byte StatusEom = 0x01, StatusResetConnection = 0x08;
        readonly TcpListener listener;
        public readonly Engine Engine;

        public TdsServer(Instance instance, int port)
        {
            Engine = new Engine(instance);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>Listens, then writes the instance's registry entries with the port.</summary>
        public void Start()
        {
            listener.Start();
            Engine.Instance.WriteRegistry(Port);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var session = new Session();
                int packetSize = 4096;
                try
                {
                    byte type, status;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type, out status)) != null)
                    {
                        var reply = new TokenWriter();
                        if (type == PreLogin)
                            WritePreLoginReply(reply);
                        else if (type == Login7)
                        {
                            if (!LogIn(message, session, reply, ref packetSize))
                            {
                                Send(stream, reply, packetSize);
                                return;
                            }
                        }
                        else if (type == Attention)
                            reply.Done(TokenWriter.DoneToken, TokenWriter.DoneAttention, 0);
                        else
                        {
                            // Only the database is reset, and always to master. SQL Server also
                            // clears other session state and returns to the database chosen at
                            // login.
                            if ((status & StatusResetConnection) != 0)
                                session.Database = "master";
                            int start = SkipHeaders(message);
                            if (type == SqlBatch)
                                Engine.ExecuteBatch(session, Encoding.Unicode.GetString(message, start, message.Length - start), reply);
                            else if (type == Rpc)
                                ExecuteRpc(session, message, reply);
                        }
                        Send(stream, reply, packetSize);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = status = 0;
            byte[] header = new byte[8];
            bool first = true;
            while (true)
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                int length = (header[2] << 8 | header[3]) - 8;
                byte[] body = new byte[length];
                if (!ReadFully(stream, body, length))
                    return null;
                message.Write(body, 0, length);
                if ((header[1] & StatusEom) != 0)
                    return message.ToArray();
            }
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        static void Send(Stream stream, TokenWriter reply, int packetSize)
        {
            byte[] data = reply.ToArray();
            int offset = 0, packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length >= data.Length;
                byte[] header = { Reply, (byte)(last ? StatusEom : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }

        /// <summary>PRELOGIN answer: VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, THREADID, MARS.</summary>
        static void WritePreLoginReply(TokenWriter reply)
        {
            byte[][] options = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Bytes((byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length);
                offset += options[i].Length;
            }
            reply.Bytes(0xFF);
            foreach (byte[] option in options)
                reply.Bytes(option);
        }

        static string ReadString(byte[] data, int offsetField, bool password = false)
        {
            int offset = BitConverter.ToUInt16(data, offsetField), chars = BitConverter.ToUInt16(data, offsetField + 2);
            byte[] text = new byte[chars * 2];
            Array.Copy(data, offset, text, 0, text.Length);
            if (password)
                for (int i = 0; i < text.Length; i++)
                {
                    int b = text[i] ^ 0xA5;
                    text[i] = (byte)((b << 4 | b >> 4) & 0xFF);
                }
            return Encoding.Unicode.GetString(text);
        }

        /// <summary>
        /// LOGIN7: a SQL login must match a login of the instance; an integrated login (fIntSecurity)
        /// is taken as the domain login without checking its token.
        /// </summary>
        bool LogIn(byte[] data, Session session, TokenWriter reply, ref int packetSize)
        {
            uint tdsVersion = BitConverter.ToUInt32(data, 4);
            int requestedSize = BitConverter.ToInt32(data, 8);
            bool integrated = (data[25] & 0x80) != 0;
            string user = ReadString(data, 40);
            string database = ReadString(data, 68);
            if (integrated)
                session.Login = Environment.UserName;
            else
            {
                string password = ReadString(data, 44, true);
                // Login names compare case-sensitively here. SQL Server compares them under the
                // server collation, which ignores case by default.
                Login login = Engine.Instance.Logins.Find(l => l.Name == user && l.Password == password);
                if (login == null)
                {
                    reply.Error(18456, 14, string.Format("Login failed for user '{0}'.", user));
                    reply.Done(TokenWriter.DoneToken, TokenWriter.DoneError, 0);
                    return false;
                }
                session.Login = login.Name;
            }
            if (database.Length > 0)
                session.Database = database;
            if (requestedSize >= 512)
                packetSize = requestedSize;

            reply.EnvChange(1, session.Database, session.Database);
            reply.EnvChange(4, packetSize.ToString(), "4096");
            reply.CollationChange();
            Version version = new Version(Engine.Instance.ProductVersion);
            var ack = new TokenWriter();
            ack.Bytes(1, (byte)(tdsVersion >> 24), (byte)(tdsVersion >> 16), (byte)(tdsVersion >> 8), (byte)tdsVersion);
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes((byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build);
            reply.Bytes(0xAD);
            reply.UShort(ack.Length);
            reply.Bytes(ack.ToArray());
            reply.Done(TokenWriter.DoneToken, 0, 0);
            return true;
        }

        static int SkipHeaders(byte[] data)
        {
            return data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
        }

        /// <summary>
        /// RPC: ProcID 10 is sp_executesql (@stmt, @params, then the named parameters); any other
        /// procedure comes by name with its parameters.
        /// </summary>
        void ExecuteRpc(Session session, byte[] data, TokenWriter reply)
        {
            int pos = SkipHeaders(data);
            int nameLength = BitConverter.ToUInt16(data, pos);
            pos += 2;
            string procedure = null;
            // The ProcID that follows is skipped unread, so every request by ID runs as
            // sp_executesql. SQL Server runs whichever procedure the ID names.
            if (nameLength == 0xFFFF)
                pos += 2;
            else
            {
                procedure = Encoding.Unicode.GetString(data, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2;
            var names = new List<string>();
            var values = new List<object>();
            while (pos < data.Length)
            {
                int length = data[pos++];
                names.Add(Encoding.Unicode.GetString(data, pos, length * 2));
                pos += length * 2 + 1;
                values.Add(ReadParameterValue(data, ref pos));
            }
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (procedure == null)
            {
                // @params (value 1) is never parsed, so names and types are not checked against
                // its declarations, which SQL Server does.
                for (int i = 2; i < names.Count; i++)
                    parameters[names[i]] = values[i];
                Engine.ExecuteBatch(session, (string)values[0], reply, parameters, true);
            }
            else
            {
                for (int i = 0; i < names.Count; i++)
                    parameters[names[i].StartsWith("@") ? names[i] : "@" + names[i]] = values[i];
                Engine.ExecuteProcedure(session, procedure, parameters, reply);
            }
        }

        /// <summary>Reads the TYPE_INFO and value of one parameter: the Unicode strings that SqlClient sends.</summary>
        static object ReadParameterValue(byte[] data, ref int pos)
        {
            byte type = data[pos++];
            // Only nvarchar and nchar values are read. SQL Server takes parameters of any type,
            // but here any other type throws.
            if (type != 0xE7 && type != 0xEF)
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            int maxLength = BitConverter.ToUInt16(data, pos);
            pos += 2 + 5;
            if (maxLength != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(data, pos);
                pos += 2;
                if (length == 0xFFFF)
                    return null;
                pos += length;
                return Encoding.Unicode.GetString(data, pos - length, length);
            }
            ulong total = BitConverter.ToUInt64(data, pos);
            pos += 8;
            if (total == ulong.MaxValue)
                return null;
            var text = new StringBuilder();
            int chunk;
            while ((chunk = BitConverter.ToInt32(data, pos)) != 0)
            {
                text.Append(Encoding.Unicode.GetString(data, pos + 4, chunk));
                pos += 4 + chunk;
            }
            pos += 4;
            return text.ToString();
        }
    }

    /// <summary>What one connection keeps between requests.</summary>
    public class Session
    {
        public string Login;
        public string Database = "master";
    }
}

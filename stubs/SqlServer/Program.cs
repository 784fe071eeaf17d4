// Stand-in for Microsoft SQL Server. It is not SQL Server: it speaks just enough TDS 7.4 for the
// backup service (PRELOGIN without encryption, one SQL login, and BACKUP DATABASE [name] TO
// DISK=@backupFile sent through sp_executesql) and answers everything else with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Usage: SqlServer.exe PORT DATAFOLDER USER PASSWORD
    /// Listens on 127.0.0.1:PORT. The databases it holds are the files DATAFOLDER/name.mdf; a backup
    /// appends the bytes of name.mdf to the file named by @backupFile.
    /// </summary>
    class Program
    {
        #region Members
        private static string dataFolder;
        private static string user;
        private static string password;
        private static readonly Regex backupStatement = new Regex(@"^\s*BACKUP DATABASE \[(\w+)\] TO DISK=@backupFile\b", RegexOptions.IgnoreCase);
        #endregion

        static void Main(string[] args)
        {
            dataFolder = args[1];
            user = args[2];
            password = args[3];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thr = new Thread(() => Serve(client));
                thr.IsBackground = true;
                thr.Start();
            }
        }

        #region Connection
        /// <summary>
        /// Answers one client's messages until it disconnects or its login is refused.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            bool loggedIn = false;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == 0x12) Send(stream, PreLoginResponse());
                        else if (type == 0x10)
                        {
                            Send(stream, Login(message, out loggedIn));
                            if (!loggedIn) return;
                        }
                        else if (type == 0x03 && loggedIn) Send(stream, Rpc(message));
                        else Send(stream, Error(50000, 16, "This stand-in serves only BACKUP DATABASE through sp_executesql after a login.", 0xFD));
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Reads the packets of one message (up to the one flagged end of message) and returns their
        /// data, or null when the client has closed the connection.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header)) return null;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data)) return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0) return false;
                read += count;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply as one tabular result packet.
        /// </summary>
        private static void Send(Stream stream, byte[] data)
        {
            int length = data.Length + 8;
            byte[] header = { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
            stream.Write(header, 0, header.Length);
            stream.Write(data, 0, data.Length);
        }
        #endregion

        #region Messages
        /// <summary>
        /// PRELOGIN reply: a version and ENCRYPT_NOT_SUP, so the login travels unencrypted.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            return new byte[]
            {
                0x00, 0x00, 11, 0x00, 6,   // VERSION at 11, 6 bytes
                0x01, 0x00, 17, 0x00, 1,   // ENCRYPTION at 17, 1 byte
                0xFF,
                11, 0, 0x0C, 0x38, 0, 0,   // 11.0.3128.0
                0x02                       // ENCRYPT_NOT_SUP
            };
        }

        /// <summary>
        /// Checks the LOGIN7 user and password; a wrong one is refused with error 18456.
        /// </summary>
        private static byte[] Login(byte[] login, out bool ok)
        {
            string loginUser = LoginField(login, 40, false);
            string loginPassword = LoginField(login, 44, true);
            string database = LoginField(login, 68, false);
            ok = loginUser == user && loginPassword == password;
            if (!ok) return Error(18456, 14, "Login failed for user '" + loginUser + "'.", 0xFD);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // ENVCHANGE: the current database becomes the one asked for.
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 2 * (1 + database.Length * 2)));
            w.Write((byte)1);
            WriteBVarChar(w, database);
            WriteBVarChar(w, database);
            // ENVCHANGE: the default collation (LCID 0x0409, case-insensitive, sort id 52), which the
            // client puts on the nvarchar parameters it sends.
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            // LOGINACK: SQL_TSQL interface, TDS 7.4 (sent high byte first), program name and version.
            string program = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, program);
            w.Write(new byte[] { 11, 0, 0x0C, 0x38 });
            WriteDone(w, 0xFD, 0);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads one LOGIN7 string from its offset/length pair; the password's bytes are unscrambled
        /// (XOR 0xA5, then the two nibbles swapped).
        /// </summary>
        private static string LoginField(byte[] login, int at, bool scrambled)
        {
            int offset = BitConverter.ToUInt16(login, at);
            int length = BitConverter.ToUInt16(login, at + 2) * 2;
            byte[] text = new byte[length];
            Array.Copy(login, offset, text, 0, length);
            if (scrambled)
                for (int i = 0; i < length; i++)
                {
                    int b = text[i] ^ 0xA5;
                    text[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
                }
            return Encoding.Unicode.GetString(text);
        }

        /// <summary>
        /// Runs sp_executesql (procedure id 10) when its statement is a BACKUP DATABASE to @backupFile.
        /// </summary>
        private static byte[] Rpc(byte[] rpc)
        {
            try
            {
                // ALL_HEADERS starts with its own total length.
                int pos = BitConverter.ToInt32(rpc, 0);
                bool executeSql = BitConverter.ToUInt16(rpc, pos) == 0xFFFF && BitConverter.ToUInt16(rpc, pos + 2) == 10;
                if (!executeSql) return Error(50000, 16, "This stand-in serves only sp_executesql.", 0xFE);
                pos += 6;
                string statement = null;
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                while (pos < rpc.Length)
                {
                    string name = Encoding.Unicode.GetString(rpc, pos + 1, rpc[pos] * 2);
                    pos += 1 + rpc[pos] * 2 + 1;
                    // Only NVARCHAR(n) values: type, max length, 5 collation bytes, length, text.
                    if (rpc[pos] != 0xE7 || BitConverter.ToUInt16(rpc, pos + 1) == 0xFFFF)
                        return Error(50000, 16, "This stand-in takes only nvarchar(n) parameters.", 0xFE);
                    int length = BitConverter.ToUInt16(rpc, pos + 8);
                    string value = Encoding.Unicode.GetString(rpc, pos + 10, length);
                    pos += 10 + length;
                    if (statement == null) statement = value;
                    parameters[name] = value;
                }
                Match match = backupStatement.Match(statement ?? "");
                if (!match.Success || !parameters.ContainsKey("@backupFile"))
                    return Error(50000, 16, "This stand-in runs only BACKUP DATABASE [name] TO DISK=@backupFile.", 0xFE);
                string database = match.Groups[1].Value;
                string source = Path.Combine(dataFolder, database + ".mdf");
                if (!File.Exists(source))
                    return Error(911, 16, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.", 0xFE);
                byte[] data = File.ReadAllBytes(source);
                // NOINIT: an existing backup file is appended to.
                using (FileStream target = new FileStream(parameters["@backupFile"], FileMode.Append))
                    target.Write(data, 0, data.Length);
                MemoryStream ms = new MemoryStream();
                WriteDone(new BinaryWriter(ms), 0xFE, 0);
                return ms.ToArray();
            }
            catch (Exception ex)
            {
                return Error(3201, 16, "Cannot open backup device. " + ex.Message, 0xFE);
            }
        }
        #endregion

        #region Tokens
        /// <summary>
        /// An ERROR token followed by a DONE (0xFD) or DONEPROC (0xFE) token flagged as an error.
        /// </summary>
        private static byte[] Error(int number, byte severity, string message, byte doneToken)
        {
            string server = Environment.MachineName;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, server);
            WriteBVarChar(w, "");
            w.Write(1);
            WriteDone(w, doneToken, 0x0002);
            return ms.ToArray();
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(0L);
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
        #endregion
    }
}

// Stand-in for SQL Server, which no registry here serves. It listens on 127.0.0.1 at the port
// given, answers SqlClient over TDS (pre-login without encryption, any login) and executes only
// BACKUP DATABASE <db> TO DISK = @disk WITH [DIFFERENTIAL,] ... NAME = @name ... sent through
// sp_executesql: it writes the backup set (database, name, full or differential, time) to the file
// @disk, appending under NOINIT and overwriting under INIT. Anything else, or a write that fails,
// is answered with a TDS error. Run it as `mono SqlServer.exe PORT`, or start it in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class SqlServerStandIn : IDisposable
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, Reply = 0x04;
        private const ushort SpExecuteSql = 10, DoneError = 0x0002;
        private static readonly byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex _backupStatement = new Regex(@"^\s*BACKUP\s+DATABASE\s+(\w+)\s+TO\s+DISK\s*=\s*@disk\s+WITH\s+(.*)$",
                                                                   RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly TcpListener _listener;

        public SqlServerStandIn(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new SqlServerStandIn(int.Parse(args[0])))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new BinaryWriter(new MemoryStream());
                        if (type == PreLogin)
                            WritePreLoginReply(reply);
                        else if (type == Login7)
                            WriteLoginReply(reply);
                        else if (type == Rpc)
                            Execute(message, reply);
                        else
                            WriteError(reply, 50000, "Only RPC requests are executed by this stand-in.");

                        WritePacket(stream, ((MemoryStream) reply.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message; only status bit 0x01 marks the last one. Null at the end
        /// of the stream.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            byte[] header;
            do
            {
                header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                var payload = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
                if (payload == null)
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count; )
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Every reply goes out as one packet marked last. SQL Server instead splits a reply longer
        /// than the negotiated packet size across several packets.
        /// </summary>
        private static void WritePacket(Stream stream, byte[] payload)
        {
            var length = payload.Length + 8;
            var header = new byte[] { Reply, 0x01, (byte) (length >> 8), (byte) length, 0, 0, 1, 0 };
            stream.Write(header, 0, header.Length);
            stream.Write(payload, 0, payload.Length);
        }

        /// <summary>
        /// VERSION at offset 11 and ENCRYPTION (0x02, not supported) at offset 17.
        /// </summary>
        private static void WritePreLoginReply(BinaryWriter reply)
        {
            reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
        }

        /// <summary>
        /// Any login succeeds here, whereas SQL Server checks the user and password and refuses bad
        /// ones with error 18456. SQL Server also sends further ENVCHANGE tokens, such as the
        /// database and packet size, where this sends only the collation.
        /// </summary>
        private static void WriteLoginReply(BinaryWriter reply)
        {
            // ENVCHANGE: the SQL collation.
            reply.Write((byte) 0xE3);
            reply.Write((ushort) (3 + _collation.Length));
            reply.Write((byte) 7);
            reply.Write((byte) _collation.Length);
            reply.Write(_collation);
            reply.Write((byte) 0);

            // LOGINACK: interface, TDS version 7.4 (big-endian), program name and version.
            var program = Encoding.Unicode.GetBytes("SQL Server stand-in");
            reply.Write((byte) 0xAD);
            reply.Write((ushort) (10 + program.Length));
            reply.Write(new byte[] { 1, 0x74, 0, 0, 0x04, (byte) (program.Length / 2) });
            reply.Write(program);
            reply.Write(new byte[] { 15, 0, 0x07, 0xD0 });

            WriteDone(reply, 0);
        }

        private static void WriteDone(BinaryWriter reply, ushort status)
        {
            reply.Write((byte) 0xFD);
            reply.Write(status);
            reply.Write((ushort) 0);
            reply.Write(0UL);
        }

        private static void WriteError(BinaryWriter reply, int number, string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            var server = Encoding.Unicode.GetBytes("STANDIN");
            reply.Write((byte) 0xAA);
            reply.Write((ushort) (4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            reply.Write(number);
            reply.Write((byte) 1);
            reply.Write((byte) 16);
            reply.Write((ushort) message.Length);
            reply.Write(text);
            reply.Write((byte) (server.Length / 2));
            reply.Write(server);
            reply.Write((byte) 0);
            reply.Write(1);

            WriteDone(reply, DoneError);
        }

        private static void Execute(byte[] message, BinaryWriter reply)
        {
            string statement, disk, name;
            try
            {
                var parameters = ReadSpExecuteSqlParameters(message);
                statement = parameters[0].Value;
                disk = parameters.First(p => p.Key == "@disk").Value;
                name = parameters.First(p => p.Key == "@name").Value;
            }
            catch (Exception)
            {
                WriteError(reply, 50000, "Only sp_executesql with NVARCHAR @disk and @name is executed by this stand-in.");
                return;
            }

            // The database named in the statement is not checked against any catalogue, and a
            // DIFFERENTIAL set is written even when no full backup exists. SQL Server refuses
            // both.
            var match = _backupStatement.Match(statement);
            var options = match.Success ? match.Groups[2].Value.Split(',').Select(o => Regex.Replace(o.Trim().ToUpperInvariant(), @"\s+", " ")).ToList()
                                        : new List<string>();
            // SQL Server also accepts NAME as a literal or without any NAME option. Here only the
            // parameter form passes, compared after trimming, upper-casing and folding whitespace.
            if (!options.Contains("NAME = @NAME"))
            {
                WriteError(reply, 102, "This stand-in executes only BACKUP DATABASE <db> TO DISK = @disk WITH ... NAME = @name.");
                return;
            }

            var path = disk.Replace('\\', Path.DirectorySeparatorChar);
            var time = DateTime.Now;
            var backupSet = string.Format("{0}\t{1}\t{2}\t{3:o}{4}", match.Groups[1].Value, name,
                                          options.Contains("DIFFERENTIAL") ? "DIFFERENTIAL" : "FULL", time, Environment.NewLine);
            try
            {
                if (options.Contains("INIT"))
                    File.WriteAllText(path, backupSet);
                else
                    File.AppendAllText(path, backupSet);
                // The file system's clock is coarser than DateTime.Now; the file carries the set's time.
                File.SetLastWriteTime(path, time);
            }
            catch (Exception ex)
            {
                WriteError(reply, 3201, string.Format("Cannot open backup device '{0}'. {1}", disk, ex.Message));
                return;
            }

            WriteDone(reply, 0);
        }

        /// <summary>
        /// Reads an RPC request for sp_executesql whose parameters are all NVARCHAR; the statement
        /// comes first.
        /// </summary>
        private static List<KeyValuePair<string, string>> ReadSpExecuteSqlParameters(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = reader.ReadUInt32();
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != SpExecuteSql)
                throw new NotSupportedException();
            reader.ReadUInt16();

            var parameters = new List<KeyValuePair<string, string>>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                if (reader.ReadByte() != 0xE7)
                    throw new NotSupportedException();
                var maxLength = reader.ReadUInt16();
                reader.ReadBytes(_collation.Length);

                var value = new MemoryStream();
                if (maxLength == 0xFFFF)
                {
                    if (reader.ReadUInt64() != ulong.MaxValue)
                        for (var chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                            value.Write(reader.ReadBytes((int) chunk), 0, (int) chunk);
                }
                else
                {
                    var length = reader.ReadUInt16();
                    if (length != 0xFFFF)
                        value.Write(reader.ReadBytes(length), 0, length);
                }
                parameters.Add(new KeyValuePair<string, string>(name, Encoding.Unicode.GetString(value.ToArray())));
            }
            return parameters;
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}

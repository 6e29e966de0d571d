// A stand-in for a MongoDB server, for tests and the example; not a MongoDB server.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and answers MongoDB wire protocol messages (OP_QUERY and OP_MSG) from
    /// the driver, running each command against one in-memory store.
    /// </summary>
    public sealed class WireServer : IDisposable
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;

        private readonly TcpListener _listener;
        private readonly Store _store = new Store();
        private int _lastRequestId;
        private int _lastConnectionId;

        private WireServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Gets the port the stand-in listens on.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts a stand-in listening on 127.0.0.1.
        /// </summary>
        /// <param name="port">The port to listen on; 0 takes any free port.</param>
        /// <returns>The running stand-in.</returns>
        public static WireServer Start(int port)
        {
            return new WireServer(port);
        }

        /// <summary>
        /// Stops listening for new connections.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    var connectionId = Interlocked.Increment(ref _lastConnectionId);
                    new Thread(() => Serve(client, connectionId)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client, int connectionId)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                try
                {
                    while (true)
                    {
                        var length = reader.ReadInt32();
                        var requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        var opCode = reader.ReadInt32();
                        var body = new BinaryReader(new MemoryStream(reader.ReadBytes(length - 16)));
                        if (opCode == OpQuery)
                        {
                            body.ReadInt32();
                            ReadCString(body);
                            body.ReadInt64();
                            // OP_QUERY commands always run against admin here, whatever the
                            // collection name says; MongoDB uses the database named in it.
                            var reply = _store.Run("admin", ReadDocument(body), connectionId);
                            Write(writer, requestId, OpReply, w =>
                            {
                                w.Write(0);
                                w.Write(0L);
                                w.Write(0);
                                w.Write(1);
                                w.Write(reply.ToBson());
                            });
                        }
                        else if (opCode == OpMsg)
                        {
                            var reply = _store.Run(null, ReadMessage(body), connectionId);
                            Write(writer, requestId, OpMsg, w =>
                            {
                                w.Write(0);
                                w.Write((byte)0);
                                w.Write(reply.ToBson());
                            });
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                catch (IOException)
                {
                    // The driver closed the connection.
                }
            }
        }

        /// <summary>
        /// Reads an OP_MSG body: the kind-0 command document, with each kind-1 document sequence
        /// added to it as an array under its identifier.
        /// </summary>
        private static BsonDocument ReadMessage(BinaryReader body)
        {
            // A checksum only shortens the body by its 4 bytes and is never verified, whereas
            // MongoDB rejects a message whose CRC-32C does not match.
            var end = body.BaseStream.Length - ((body.ReadUInt32() & 1) == 1 ? 4 : 0);
            var command = new BsonDocument();
            var sequences = new BsonDocument();
            while (body.BaseStream.Position < end)
            {
                if (body.ReadByte() == 0)
                {
                    command = ReadDocument(body);
                    continue;
                }

                var sequenceEnd = body.BaseStream.Position + body.ReadInt32();
                var documents = new BsonArray();
                sequences[ReadCString(body)] = documents;
                while (body.BaseStream.Position < sequenceEnd)
                {
                    documents.Add(ReadDocument(body));
                }
            }

            return command.Merge(sequences);
        }

        private static BsonDocument ReadDocument(BinaryReader body)
        {
            var length = body.ReadInt32();
            body.BaseStream.Position -= 4;
            return BsonSerializer.Deserialize<BsonDocument>(body.ReadBytes(length));
        }

        private static string ReadCString(BinaryReader body)
        {
            var bytes = new MemoryStream();
            for (var b = body.ReadByte(); b != 0; b = body.ReadByte())
            {
                bytes.WriteByte(b);
            }

            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

        private void Write(BinaryWriter writer, int responseTo, int opCode, Action<BinaryWriter> writeBody)
        {
            var body = new MemoryStream();
            writeBody(new BinaryWriter(body));
            writer.Write((int)body.Length + 16);
            writer.Write(Interlocked.Increment(ref _lastRequestId));
            writer.Write(responseTo);
            writer.Write(opCode);
            writer.Write(body.ToArray());
            writer.Flush();
        }
    }
}

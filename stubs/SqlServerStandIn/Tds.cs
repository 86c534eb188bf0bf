// Part of the SQL Server stand-in: the TDS protocol, as much of it as System.Data.SqlClient needs
// for a login without encryption, SQL batches and RPCs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace StandIn.SqlServer
{
    /// <summary>A result of one request: rows of one column, or an error, or neither.</summary>
    public class SqlResult
    {
        public string Column;
        public bool IsBigInt;
        public List<object> Rows;
        public string Error;
    }

    public class TdsSession
    {
        private const int PacketSize = 4096;
        private readonly Stream _stream;
        private readonly SqlEngine _engine;

        public TdsSession(TcpClient client, SqlEngine engine)
        {
            _stream = client.GetStream();
            _engine = engine;
        }

        public void Run()
        {
            while (true)
            {
                var message = ReadMessage(out var type);
                if (message == null)
                {
                    return;
                }

                switch (type)
                {
                    case 0x12: Send(0x04, PreLoginResponse()); break;
                    // The login packet is not read, so every login is accepted and gets the same
                    // tokens, unlike SQL Server, which checks the credentials before answering.
                    case 0x10: Send(0x04, LoginResponse()); break;
                    case 0x01: Send(0x04, Answer(_engine.Execute(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), new Dictionary<string, object>()), 0xFD)); break;
                    case 0x03: Send(0x04, Rpc(message)); break;
                    case 0x06: Send(0x04, Done(0xFD, 0x0020, 0)); break;
                    default: Send(0x04, Answer(new SqlResult {Error = "Unsupported request type " + type}, 0xFD)); break;
                }
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadExactly(header))
                {
                    return null;
                }

                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                {
                    return null;
                }

                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var n = _stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return false;
                }

                read += n;
            }

            return true;
        }

        private void Send(byte type, byte[] payload)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var size = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + size == payload.Length;
                var length = size + 8;
                _stream.Write(new byte[] {type, (byte) (last ? 1 : 0), (byte) (length >> 8), (byte) length, 0, 0, packetId++, 0}, 0, 8);
                _stream.Write(payload, offset, size);
                offset += size;
            } while (offset < payload.Length);

            _stream.Flush();
        }

        private static byte[] PreLoginResponse()
        {
            // option, offset, length; then VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS
            byte[][] values = {new byte[] {15, 0, 0x10, 0, 0, 0}, new byte[] {2}, new byte[] {0}, new byte[4], new byte[] {0}};
            var response = new List<byte>();
            var offset = values.Length * 5 + 1;
            for (var option = 0; option < values.Length; option++)
            {
                response.AddRange(new[] {(byte) option, (byte) (offset >> 8), (byte) offset, (byte) 0, (byte) values[option].Length});
                offset += values[option].Length;
            }

            response.Add(0xFF);
            foreach (var value in values)
            {
                response.AddRange(value);
            }

            return response.ToArray();
        }

        private static byte[] LoginResponse()
        {
            var w = new BinaryWriter(new MemoryStream());
            EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            // The session always reports master as its current database, whatever database the
            // login asked for, where SQL Server switches to the requested one.
            EnvChange(w, 1, BVarChar("master"), BVarChar("master"));
            EnvChange(w, 7, new byte[] {5, 0x09, 0x04, 0xD0, 0x00, 0x34}, new byte[] {0});
            var program = BVarChar("SQL Server stand-in");
            w.Write((byte) 0xAD);
            w.Write((ushort) (1 + 4 + program.Length + 4));
            w.Write((byte) 1);
            w.Write(new byte[] {0x74, 0x00, 0x00, 0x04});
            w.Write(program);
            w.Write(new byte[] {15, 0, 0x10, 0});
            w.Write(Done(0xFD, 0, 0));
            return ((MemoryStream) w.BaseStream).ToArray();
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte) 0xE3);
            w.Write((ushort) (1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        private static byte[] BVarChar(string value)
        {
            var bytes = new List<byte> {(byte) value.Length};
            bytes.AddRange(Encoding.Unicode.GetBytes(value));
            return bytes.ToArray();
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private byte[] Rpc(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = SkipHeaders(message);
            var nameLength = r.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < message.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name.TrimStart('@'), ReadValue(r)));
            }

            if (procedure == "#10" || procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (var i = 2; i < values.Count; i++)
                {
                    parameters[values[i].Key] = values[i].Value;
                }

                return Answer(_engine.Execute((string) values[0].Value, parameters), 0xFE);
            }

            var arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            values.ForEach(v => arguments[v.Key] = v.Value);
            return Answer(_engine.Call(procedure, arguments), 0xFE);
        }

        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    var maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    var bytes = maxLength == 0xFFFF ? ReadPlp(r) : ReadUShortBytes(r);
                    return bytes == null ? null : type >= 0xE7 ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
                }
                case 0xA5: case 0xAD:
                    return r.ReadUInt16() == 0xFFFF ? ReadPlp(r) : ReadUShortBytes(r);
                case 0x63: case 0x23:
                {
                    r.ReadInt32();
                    r.ReadBytes(5);
                    var length = r.ReadInt32();
                    return length < 0 ? null : (type == 0x63 ? Encoding.Unicode : Encoding.UTF8).GetString(r.ReadBytes(length));
                }
                case 0x6A: case 0x6C:
                    r.ReadBytes(3);
                    return r.ReadBytes(r.ReadByte());
                case 0x28:
                    return r.ReadBytes(r.ReadByte());
                default:
                {
                    r.ReadByte();
                    var bytes = r.ReadBytes(r.ReadByte());
                    if (type == 0x6F && bytes.Length == 8)
                    {
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10.0 / 3);
                    }

                    if (type == 0x26 && bytes.Length > 0)
                    {
                        return bytes.Length == 8 ? BitConverter.ToInt64(bytes, 0) : bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : (long) bytes[0];
                    }

                    return bytes.Length == 0 ? null : bytes;
                }
            }
        }

        private static byte[] ReadUShortBytes(BinaryReader r)
        {
            var length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }

            var bytes = new MemoryStream();
            for (var chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
            {
                bytes.Write(r.ReadBytes((int) chunk), 0, (int) chunk);
            }

            return bytes.ToArray();
        }

        /// <summary>The tokens for a result; doneToken is DONE for a batch, DONEPROC for an RPC.</summary>
        private static byte[] Answer(SqlResult result, byte doneToken)
        {
            var w = new BinaryWriter(new MemoryStream());
            if (result.Error != null)
            {
                var text = Encoding.Unicode.GetBytes(result.Error);
                var server = BVarChar("standin");
                w.Write((byte) 0xAA);
                w.Write((ushort) (4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
                // Every error goes out as number 50000, state 1, class 16, whatever went wrong,
                // where SQL Server gives each error its own number and severity.
                w.Write(50000);
                w.Write((byte) 1);
                w.Write((byte) 16);
                w.Write((ushort) result.Error.Length);
                w.Write(text);
                w.Write(server);
                w.Write((byte) 0);
                w.Write(1);
                w.Write(Done(doneToken, 0x0002, 0));
                return ((MemoryStream) w.BaseStream).ToArray();
            }

            if (result.Rows != null)
            {
                w.Write((byte) 0x81);
                w.Write((ushort) 1);
                w.Write(0);
                w.Write((ushort) 1);
                // The single column is always described as nvarchar(4000) with one fixed
                // collation, or as bigint, whatever the query selected, unlike SQL Server, which
                // describes each column by its real type.
                w.Write(result.IsBigInt ? new byte[] {0x26, 8} : new byte[] {0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34});
                w.Write(BVarChar(result.Column));
                foreach (var row in result.Rows)
                {
                    w.Write((byte) 0xD1);
                    if (result.IsBigInt)
                    {
                        w.Write((byte) 8);
                        w.Write(Convert.ToInt64(row));
                    }
                    else if (row == null)
                    {
                        w.Write((ushort) 0xFFFF);
                    }
                    else
                    {
                        var text = Encoding.Unicode.GetBytes((string) row);
                        w.Write((ushort) text.Length);
                        w.Write(text);
                    }
                }

                if (doneToken == 0xFD)
                {
                    w.Write(Done(0xFD, 0x0010, result.Rows.Count));
                    return ((MemoryStream) w.BaseStream).ToArray();
                }

                w.Write(Done(0xFF, 0x0011, result.Rows.Count));
            }

            if (doneToken == 0xFE)
            {
                // An RPC always gets a return status of 0, unlike SQL Server, which sends the
                // procedure's own return value.
                w.Write((byte) 0x79);
                w.Write(0);
            }

            w.Write(Done(doneToken, 0, 0));
            return ((MemoryStream) w.BaseStream).ToArray();
        }

        private static byte[] Done(byte token, ushort status, long count)
        {
            var done = new byte[13];
            done[0] = token;
            BitConverter.GetBytes(status).CopyTo(done, 1);
            BitConverter.GetBytes(count).CopyTo(done, 5);
            return done;
        }
    }
}

// Stand-in for an SSISDB server (SQL Server with an SSIS catalog): speaks just enough TDS on
// 127.0.0.1 to answer the extension's two catalog statements with files from a data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SsisDb;

/// <summary>
/// Serves catalog.get_project from &lt;data&gt;/&lt;folder&gt;/&lt;project&gt;.ispac and the
/// version-store batch from &lt;data&gt;/&lt;folder&gt;/&lt;project&gt;/&lt;package&gt;; any other
/// statement gets a TDS error. The statements are told apart by their text, not parsed.
/// </summary>
public sealed class SsisDbServer : IDisposable
{
    private const int PacketSize = 4096;
    private readonly string _dataFolder;
    private readonly TcpListener _listener;
    private readonly Action<string>? _log;

    public SsisDbServer(string dataFolder, int port = 0, Action<string>? log = null)
    {
        _dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        _listener = new TcpListener(IPAddress.Loopback, port);
        _log = log;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public void Dispose()
    {
        _listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
                return;
            }

            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>
    /// One connection carries any number of requests, so pooled connections can be reused.
    /// </summary>
    private void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                while (ReadMessage(stream) is (var type, var payload))
                {
                    // SQL Server also runs SQL batch messages (type 0x01) and others; here any
                    // type but prelogin, login and RPC is answered with an error.
                    var response = type switch
                    {
                        0x12 => PreloginResponse(),
                        0x10 => LoginResponse(),
                        0x03 => Execute(payload),
                        _ => Error($"TDS message type 0x{type:X2} is not served by the SSISDB stand-in.")
                    };
                    WriteMessage(stream, response);
                }
            }
            catch (IOException)
            {
                // The client closed the connection.
            }
        }
    }

    private static (byte Type, byte[] Payload)? ReadMessage(Stream stream)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (!ReadExactly(stream, header))
            {
                return null;
            }

            var data = new byte[((header[2] << 8) | header[3]) - header.Length];
            if (!ReadExactly(stream, data))
            {
                return null;
            }

            body.Write(data, 0, data.Length);
        }
        while ((header[1] & 0x01) == 0);

        return (header[0], body.ToArray());
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0)
            {
                return false;
            }

            read += count;
        }

        return true;
    }

    /// <summary>
    /// Splits the tabular result into packets of the size announced at login; the last one is
    /// marked end of message.
    /// </summary>
    private static void WriteMessage(Stream stream, byte[] payload)
    {
        var offset = 0;
        byte packetId = 1;
        do
        {
            var length = Math.Min(PacketSize - 8, payload.Length - offset);
            var last = offset + length == payload.Length;
            var total = length + 8;
            stream.Write([0x04, (byte)(last ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0], 0, 8);
            stream.Write(payload, offset, length);
            offset += length;
        }
        while (offset < payload.Length);

        stream.Flush();
    }

    /// <summary>
    /// VERSION, ENCRYPTION = not supported (so nothing is encrypted), INSTOPT, THREADID and MARS.
    /// </summary>
    private static byte[] PreloginResponse()
    {
        byte[][] options = [[16, 0, 0, 0, 0, 0], [0x02], [0x00], [0, 0, 0, 0], [0x00]];
        var headerLength = options.Length * 5 + 1;
        var result = new MemoryStream();
        var offset = headerLength;
        for (var index = 0; index < options.Length; index++)
        {
            result.Write([(byte)index, (byte)(offset >> 8), (byte)offset, 0, (byte)options[index].Length], 0, 5);
            offset += options[index].Length;
        }

        result.WriteByte(0xFF);
        foreach (var option in options)
        {
            result.Write(option, 0, option.Length);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Any login is accepted: ENVCHANGE for database, packet size and collation, LOGINACK, DONE.
    /// </summary>
    private static byte[] LoginResponse()
    {
        return Tokens(writer =>
        {
            Token(writer, 0xE3, body => { body.Write((byte)1); BVarChar(body, "SSISDB"); BVarChar(body, "master"); });
            // The packet size is announced as 4096 whatever the login asked for, and WriteMessage
            // splits replies by it; SQL Server grants the size the client requests within its
            // limits.
            Token(writer, 0xE3, body => { body.Write((byte)4); BVarChar(body, PacketSize.ToString()); BVarChar(body, PacketSize.ToString()); });
            Token(writer, 0xE3, body => { body.Write((byte)7); body.Write((byte)5); body.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); body.Write((byte)0); });
            Token(writer, 0xAD, body => { body.Write((byte)1); body.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(body, "SSISDB stand-in"); body.Write(new byte[] { 16, 0, 0, 0 }); });
            Done(writer, 0xFD, 0, 0, 0);
        });
    }

    /// <summary>
    /// Reads an sp_executesql RPC: the unnamed statement and declarations, then the named NVARCHAR
    /// parameters, and answers with one varbinary(max) column.
    /// </summary>
    private byte[] Execute(byte[] payload)
    {
        var reader = new BinaryReader(new MemoryStream(payload));
        reader.ReadBytes(reader.ReadInt32() - 4);
        // SQL Server runs any procedure named or numbered in an RPC; this stub only answers the
        // special id 10, sp_executesql.
        if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
        {
            return Error("Only sp_executesql is served by the SSISDB stand-in.");
        }

        reader.ReadUInt16();
        string? statement = null;
        var parameters = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
            reader.ReadByte();
            // SQL Server accepts parameters of any type; here anything other than NVARCHAR (0xE7)
            // ends the request with an error.
            if (reader.ReadByte() != 0xE7)
            {
                return Error($"Parameter '{name}' is not NVARCHAR.");
            }

            var isPlp = reader.ReadUInt16() == 0xFFFF;
            reader.ReadBytes(5);
            var value = isPlp ? ReadPlp(reader) : ReadShort(reader);
            if (name.Length == 0)
            {
                statement ??= value;
            }
            else
            {
                parameters[name.TrimStart('@')] = value;
            }
        }

        string Parameter(string key) => parameters.TryGetValue(key, out var value) && value is not null
            ? value
            : throw new InvalidDataException($"Parameter '@{key}' is missing.");

        try
        {
            if (statement?.Contains("[catalog].[get_project]") == true)
            {
                var path = Path.Combine(_dataFolder, Parameter("folder_name"), Parameter("project_name") + ".ispac");
                return Result("get_project", path, File.Exists(path) ? File.ReadAllBytes(path) : null, hasRow: File.Exists(path));
            }

            if (statement?.Contains("[internal].[object_versions]") == true)
            {
                var projectFolder = Path.Combine(_dataFolder, Parameter("folder_name"), Parameter("project_name"));
                var path = Path.Combine(projectFolder, Parameter("package_name_exact"));
                if (!File.Exists(path))
                {
                    path = Path.Combine(projectFolder, Parameter("package_name_without_extension"));
                }

                return Result("object_versions", path, File.Exists(path) ? File.ReadAllBytes(path) : null, hasRow: true);
            }
        }
        catch (InvalidDataException ex)
        {
            return Error(ex.Message);
        }

        return Error("Statement is not served by the SSISDB stand-in.");
    }

    private static string? ReadShort(BinaryReader reader)
    {
        var length = reader.ReadUInt16();
        return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
    }

    private static string? ReadPlp(BinaryReader reader)
    {
        if (reader.ReadUInt64() == ulong.MaxValue)
        {
            return null;
        }

        var bytes = new MemoryStream();
        for (int chunk; (chunk = reader.ReadInt32()) != 0;)
        {
            bytes.Write(reader.ReadBytes(chunk), 0, chunk);
        }

        return Encoding.Unicode.GetString(bytes.ToArray());
    }

    /// <summary>
    /// COLMETADATA with one varbinary(max) column, then a ROW (PLP data, or the PLP null marker)
    /// unless there is none, DONEINPROC, RETURNSTATUS and DONEPROC.
    /// </summary>
    private byte[] Result(string request, string path, byte[]? data, bool hasRow)
    {
        _log?.Invoke($"{request}: '{path}' -> {(data is null ? "none" : data.Length + " bytes")}");
        return Tokens(writer =>
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)1);
            writer.Write(0);
            writer.Write((ushort)0x0001);
            writer.Write((byte)0xA5);
            writer.Write((ushort)0xFFFF);
            writer.Write((byte)0);
            if (hasRow)
            {
                writer.Write((byte)0xD1);
                if (data is null)
                {
                    writer.Write(ulong.MaxValue);
                }
                else
                {
                    writer.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        writer.Write(data.Length);
                        writer.Write(data);
                    }

                    writer.Write(0);
                }
            }

            Done(writer, 0xFF, 0x0010, 0xC1, hasRow ? 1 : 0);
            writer.Write((byte)0x79);
            writer.Write(0);
            Done(writer, 0xFE, 0, 0xE0, 0);
        });
    }

    private byte[] Error(string message)
    {
        _log?.Invoke($"error: {message}");
        return Tokens(writer =>
        {
            Token(writer, 0xAA, body =>
            {
                body.Write(50000);
                body.Write((byte)1);
                body.Write((byte)16);
                body.Write((ushort)message.Length);
                body.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(body, "SSISDB stand-in");
                BVarChar(body, string.Empty);
                body.Write(1);
            });
            Done(writer, 0xFD, 0x0002, 0, 0);
        });
    }

    private static byte[] Tokens(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            write(writer);
        }

        return stream.ToArray();
    }

    private static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> write)
    {
        var body = Tokens(write);
        writer.Write(token);
        writer.Write((ushort)body.Length);
        writer.Write(body);
    }

    private static void Done(BinaryWriter writer, byte token, ushort status, ushort command, long rowCount)
    {
        writer.Write(token);
        writer.Write(status);
        writer.Write(command);
        writer.Write(rowCount);
    }

    private static void BVarChar(BinaryWriter writer, string value)
    {
        writer.Write((byte)value.Length);
        writer.Write(Encoding.Unicode.GetBytes(value));
    }
}

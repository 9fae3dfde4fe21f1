/*
 * Runs one command on a Minecraft server over RCON: it connects to the settings' host and port,
 * logs in with the RCON password and sends the command, each as a length-prefixed little-endian
 * packet (length, request id, type, text, two zero bytes). The server answers a failed login with
 * request id -1.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

internal static class MinecraftRcon
{
    private const int Login = 3, Command = 2;

    public static async Task<string> ExecuteAsync(StudioSettings settings, string command, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var client = new TcpClient();
        await client.ConnectAsync(settings.RconHost, settings.RconPort, timeout.Token);
        var stream = client.GetStream();
        await WriteAsync(stream, 1, Login, settings.RconPassword, timeout.Token);
        if ((await ReadAsync(stream, timeout.Token)).Id != 1) throw new InvalidOperationException("RCON login was refused.");
        await WriteAsync(stream, 2, Command, command, timeout.Token);
        return (await ReadAsync(stream, timeout.Token)).Text;
    }

    private static async Task WriteAsync(NetworkStream stream, int id, int type, string text, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes(text);
        var packet = new byte[14 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(packet, 10 + body.Length);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), id);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), type);
        body.CopyTo(packet, 12);
        await stream.WriteAsync(packet, token);
    }

    private static async Task<(int Id, string Text)> ReadAsync(NetworkStream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 10 or > 4110) throw new InvalidDataException("Invalid RCON packet.");
        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet, token);
        return (BinaryPrimitives.ReadInt32LittleEndian(packet), Encoding.UTF8.GetString(packet, 8, length - 10));
    }
}

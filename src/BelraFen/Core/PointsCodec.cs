using System;
using System.Buffers.Binary;
using System.IO;

namespace BelraFen.Core;

// Corpo da mensagem de pontos: versão (1 byte), motivo (1 byte), saldo e delta (int32 little-endian).
public static class PointsCodec
{
    public const byte Version = 1;
    private const int Size = 10;

    public static byte[] Encode(int points, int delta, PointsReason reason)
    {
        var body = new byte[Size];
        body[0] = Version;
        body[1] = (byte)reason;
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(2), points);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(6), delta);
        return body;
    }

    /// <summary>
    /// Another length, another version or an unknown reason throws InvalidDataException, which the
    /// handler reads as another version of the mod.
    /// </summary>
    public static (int Points, int Delta, PointsReason Reason) Decode(byte[] body)
    {
        if (body == null || body.Length != Size) throw new InvalidDataException("Tamanho do corpo: " + (body?.Length ?? 0));
        if (body[0] != Version) throw new InvalidDataException("Versão desconhecida: " + body[0]);
        var reason = (PointsReason)body[1];
        if (!Enum.IsDefined(reason)) throw new InvalidDataException("Motivo desconhecido: " + body[1]);
        return (BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(2)), BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(6)), reason);
    }
}

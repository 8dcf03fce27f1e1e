using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The TLS server name of a QUIC version 1 client Initial (RFC 9000, RFC 9001). The Initial keys
/// come from the destination connection id alone, so any observer can open the packet: derive
/// them, remove header protection, decrypt the payload, gather its CRYPTO frames and read the
/// ClientHello's server_name extension. Anything else, or anything malformed, gives null.
/// </summary>
public static class QuicExtractor
{
    private static readonly byte[] InitialSalt = Convert.FromHexString("38762cf7f55934b34d179ae6a4c80cadccbb7f0a");
    private const int TagLength = 16;

    public static string? ServerName(ReadOnlySpan<byte> datagram)
    {
        try
        {
            var crypto = DecryptInitialCrypto(datagram);
            return crypto is null ? null : ClientHelloServerName(crypto);
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>The CRYPTO stream bytes at offset 0 of a client Initial, or null when it isn't one.</summary>
    private static byte[]? DecryptInitialCrypto(ReadOnlySpan<byte> p)
    {
        // Long header, fixed bit, packet type Initial (0), version 1.
        if (p.Length < 7 || (p[0] & 0xC0) != 0xC0 || ((p[0] >> 4) & 0x03) != 0) return null;
        if (BinaryPrimitives.ReadUInt32BigEndian(p[1..]) != 1) return null;
        var pos = 5;
        int dcidLen = p[pos++];
        if (dcidLen > 20) return null;
        var dcid = p.Slice(pos, dcidLen);
        pos += dcidLen;
        pos += 1 + p[pos];                          // source connection id
        var tokenLen = VarInt(p, ref pos);
        pos += checked((int)tokenLen);
        var length = checked((int)VarInt(p, ref pos));
        var pnOffset = pos;
        if (length < 20 || pnOffset + length > p.Length) return null;

        var (key, iv, hp) = ClientInitialKeys(dcid);
        using var aes = Aes.Create();
        aes.Key = hp;
        var mask = aes.EncryptEcb(p.Slice(pnOffset + 4, 16), PaddingMode.None);
        var header = p[..(pnOffset + 4)].ToArray();
        header[0] ^= (byte)(mask[0] & 0x0F);
        var pnLen = (header[0] & 0x03) + 1;
        ulong pn = 0;
        for (var i = 0; i < pnLen; i++)
        {
            header[pnOffset + i] ^= mask[1 + i];
            pn = (pn << 8) | header[pnOffset + i];
        }

        var nonce = (byte[])iv.Clone();
        for (var i = 0; i < 8; i++) nonce[^(1 + i)] ^= (byte)(pn >> (8 * i));
        var sealedLen = length - pnLen - TagLength;
        var ciphertext = p.Slice(pnOffset + pnLen, sealedLen);
        var tag = p.Slice(pnOffset + pnLen + sealedLen, TagLength);
        var plain = new byte[sealedLen];
        using (var gcm = new AesGcm(key, TagLength))
            gcm.Decrypt(nonce, ciphertext, tag, plain, header.AsSpan(0, pnOffset + pnLen));
        return CryptoStream(plain);
    }

    /// <summary>The CRYPTO frames' data from offset 0 on, as far as it is contiguous.</summary>
    private static byte[]? CryptoStream(byte[] frames)
    {
        var pieces = new SortedDictionary<long, byte[]>();
        var pos = 0;
        while (pos < frames.Length)
        {
            var type = VarInt(frames, ref pos);
            switch (type)
            {
                case 0x00: // PADDING
                case 0x01: // PING
                    break;
                case 0x02: // ACK
                case 0x03:
                    VarInt(frames, ref pos);
                    VarInt(frames, ref pos);
                    var ranges = VarInt(frames, ref pos);
                    VarInt(frames, ref pos);
                    for (long r = 0; r < ranges; r++) { VarInt(frames, ref pos); VarInt(frames, ref pos); }
                    if (type == 0x03) { VarInt(frames, ref pos); VarInt(frames, ref pos); VarInt(frames, ref pos); }
                    break;
                case 0x06: // CRYPTO
                    var offset = VarInt(frames, ref pos);
                    var len = checked((int)VarInt(frames, ref pos));
                    pieces[offset] = frames.AsSpan(pos, len).ToArray();
                    pos += len;
                    break;
                case 0x1C: // CONNECTION_CLOSE
                    VarInt(frames, ref pos);
                    VarInt(frames, ref pos);
                    pos += checked((int)VarInt(frames, ref pos));
                    break;
                default:
                    return null; // not allowed in an Initial
            }
        }
        var stream = new List<byte>();
        foreach (var (offset, data) in pieces)
        {
            if (offset > stream.Count) break;
            stream.AddRange(data.Skip((int)(stream.Count - offset)));
        }
        return stream.Count == 0 ? null : stream.ToArray();
    }

    /// <summary>server_name from a ClientHello; the hello may be cut short, as long as the name is in.</summary>
    private static string? ClientHelloServerName(ReadOnlySpan<byte> h)
    {
        if (h[0] != 0x01) return null;                 // handshake type client_hello
        var pos = 4 + 2 + 32;                          // header, legacy_version, random
        pos += 1 + h[pos];                             // legacy_session_id
        pos += 2 + BinaryPrimitives.ReadUInt16BigEndian(h[pos..]); // cipher_suites
        pos += 1 + h[pos];                             // legacy_compression_methods
        var end = Math.Min(h.Length, pos + 2 + BinaryPrimitives.ReadUInt16BigEndian(h[pos..]));
        pos += 2;
        while (pos + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(h[pos..]);
            var len = BinaryPrimitives.ReadUInt16BigEndian(h[(pos + 2)..]);
            pos += 4;
            if (type == 0x0000)
            {
                // server_name_list: list length, then name_type host_name (0), name length, name.
                if (h[pos + 2] != 0) return null;
                var nameLen = BinaryPrimitives.ReadUInt16BigEndian(h[(pos + 3)..]);
                return Encoding.ASCII.GetString(h.Slice(pos + 5, nameLen));
            }
            pos += len;
        }
        return null;
    }

    private static (byte[] Key, byte[] Iv, byte[] Hp) ClientInitialKeys(ReadOnlySpan<byte> dcid)
    {
        var initial = HKDF.Extract(HashAlgorithmName.SHA256, dcid.ToArray(), InitialSalt);
        var client = ExpandLabel(initial, "client in", 32);
        return (ExpandLabel(client, "quic key", 16), ExpandLabel(client, "quic iv", 12), ExpandLabel(client, "quic hp", 16));
    }

    /// <summary>TLS 1.3 HKDF-Expand-Label with an empty context.</summary>
    private static byte[] ExpandLabel(byte[] secret, string label, int length)
    {
        var full = Encoding.ASCII.GetBytes("tls13 " + label);
        var info = new byte[2 + 1 + full.Length + 1];
        BinaryPrimitives.WriteUInt16BigEndian(info, (ushort)length);
        info[2] = (byte)full.Length;
        full.CopyTo(info, 3);
        return HKDF.Expand(HashAlgorithmName.SHA256, secret, length, info);
    }

    /// <summary>A QUIC variable-length integer: the top two bits of the first byte give its size.</summary>
    private static long VarInt(ReadOnlySpan<byte> b, ref int pos)
    {
        var size = 1 << (b[pos] >> 6);
        long v = b[pos] & 0x3F;
        for (var i = 1; i < size; i++) v = (v << 8) | b[pos + i];
        pos += size;
        return v;
    }
}

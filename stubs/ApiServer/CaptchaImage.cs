// Stand-in for the team server: draws the captcha code as a PNG (own 5x7 digit font, no image package).
using System.IO.Compression;
using System.Security.Cryptography;

namespace ApiServer;

static class CaptchaImage
{
    // Rows of each digit, five pixels wide, '#' inked.
    static readonly string[][] Font =
    {
        new[] { " ### ", "#   #", "#  ##", "# # #", "##  #", "#   #", " ### " },
        new[] { "  #  ", " ##  ", "  #  ", "  #  ", "  #  ", "  #  ", " ### " },
        new[] { " ### ", "#   #", "    #", "   # ", "  #  ", " #   ", "#####" },
        new[] { "#####", "   # ", "  #  ", "   # ", "    #", "#   #", " ### " },
        new[] { "   # ", "  ## ", " # # ", "#  # ", "#####", "   # ", "   # " },
        new[] { "#####", "#    ", "#### ", "    #", "    #", "#   #", " ### " },
        new[] { "  ## ", " #   ", "#    ", "#### ", "#   #", "#   #", " ### " },
        new[] { "#####", "    #", "   # ", "  #  ", " #   ", " #   ", " #   " },
        new[] { " ### ", "#   #", "#   #", " ### ", "#   #", "#   #", " ### " },
        new[] { " ### ", "#   #", "#   #", " ####", "    #", "   # ", " ##  " },
    };

    const int W = 120, H = 40, Scale = 4;

    public static byte[] Png(string code)
    {
        var px = new byte[W * H];
        Array.Fill(px, (byte)245);
        // A few grey specks, so the image is not a plain font rendering.
        for (var i = 0; i < 160; i++) px[RandomNumberGenerator.GetInt32(px.Length)] = 190;
        for (var d = 0; d < code.Length; d++)
        {
            int x0 = 10 + d * 26, y0 = 4 + RandomNumberGenerator.GetInt32(4);
            var glyph = Font[code[d] - '0'];
            for (var r = 0; r < 7; r++)
                for (var c = 0; c < 5; c++)
                    if (glyph[r][c] == '#')
                        for (var dy = 0; dy < Scale; dy++)
                            for (var dx = 0; dx < Scale; dx++)
                                px[(y0 + r * Scale + dy) * W + x0 + c * Scale + dx] = 40;
        }
        return Encode(px);
    }

    /// An 8-bit greyscale PNG of W x H pixels.
    static byte[] Encode(byte[] px)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (var y = 0; y < H; y++) { z.WriteByte(0); z.Write(px, y * W, W); }
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, W); BigEndian(ihdr, 4, H); ihdr[8] = 8; // bit depth 8, colour type 0 (grey)
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        for (var i = 0; i < 4; i++) body[i] = (byte)type[i];
        data.CopyTo(body, 4);
        var head = new byte[4];
        BigEndian(head, 0, data.Length);
        s.Write(head);
        s.Write(body);
        BigEndian(head, 0, (int)Crc32(body));
        s.Write(head);
    }

    static uint Crc32(byte[] b)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var x in b)
        {
            crc ^= x;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}

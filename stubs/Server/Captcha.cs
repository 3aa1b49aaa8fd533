// Stand-in captcha of the central server: a random four-digit code drawn into a 24-bit BMP,
// written byte by byte so that the client's Image.FromStream reads it.
namespace StubServer;

public static class Captcha
{
    // 5x7 digit glyphs, one string of 35 cells a digit.
    private static readonly string[] Glyphs =
    [
        "01110100011001110101110011000101110", "00100011000010000100001000010001110",
        "01110100010000100010001000100011111", "11111000100010000010000011000101110",
        "00010001100101010010111110001000010", "11111100001111000001000011000101110",
        "00110010001000011110100011000101110", "11111000010001000100010000100001000",
        "01110100011000101110100011000101110", "01110100011000101111000010001001100",
    ];

    public static string NewCode() => Random.Shared.Next(0, 10000).ToString("D4");

    public static byte[] Bitmap(string code)
    {
        const int scale = 4, width = 120, height = 44;
        var rowSize = (width * 3 + 3) & ~3;
        var pixels = new byte[rowSize * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var on = false;
                var digit = (x - 8) / (6 * scale);
                var gx = (x - 8) % (6 * scale) / scale;
                var gy = (y - 8) / scale;
                if (x >= 8 && digit < code.Length && gx < 5 && y >= 8 && gy < 7)
                    on = Glyphs[code[digit] - '0'][gy * 5 + gx] == '1';
                var noise = (byte)Random.Shared.Next(0, 40);
                var i = (height - 1 - y) * rowSize + x * 3;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = on ? (byte)(40 + noise) : (byte)(215 + noise);
            }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + pixels.Length); w.Write(0); w.Write(54);
        w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)24);
        w.Write(0); w.Write(pixels.Length); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
        w.Write(pixels);
        return ms.ToArray();
    }
}

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FtpBuilder;

/// <summary>--make-icon: the app icon drawn with WPF, written as an .ico of PNG images.</summary>
public static class IconTool
{
    private static readonly int[] Sizes = [16, 24, 32, 48, 64, 128, 256];

    public static void Write(string path)
    {
        var images = Sizes.Select(Png).ToList();
        using var file = new BinaryWriter(File.Create(path));
        // ICONDIR: reserved, type 1 (icon), count; then one 16-byte entry per image.
        file.Write((short)0);
        file.Write((short)1);
        file.Write((short)Sizes.Length);
        var offset = 6 + 16 * Sizes.Length;
        for (var i = 0; i < Sizes.Length; i++)
        {
            // 256 is written as 0.
            file.Write((byte)(Sizes[i] % 256));
            file.Write((byte)(Sizes[i] % 256));
            file.Write((byte)0); // no palette
            file.Write((byte)0);
            file.Write((short)1); // planes
            file.Write((short)32); // bits per pixel
            file.Write(images[i].Length);
            file.Write(offset);
            offset += images[i].Length;
        }
        foreach (var image in images) file.Write(image);
    }

    /// <summary>Three rising power bars in zone colours on a dark rounded square.</summary>
    private static byte[] Png(int size)
    {
        var u = size / 16.0;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRoundedRectangle(Theme.Card, null, new Rect(0, 0, size, size), 3 * u, 3 * u);
            (double Height, int Zone)[] bars = [(5, 1), (8, 3), (11, 5)];
            for (var i = 0; i < bars.Length; i++)
                dc.DrawRoundedRectangle(Zones.Colors[bars[i].Zone], null, new Rect((2.5 + 4 * i) * u, (13.5 - bars[i].Height) * u, 3 * u, bars[i].Height * u), 0.6 * u, 0.6 * u);
        }
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}

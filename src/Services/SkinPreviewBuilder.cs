/*
 * Decodes a skin from a file, from bytes or from the packaged default, and refuses anything that
 * is not 64×64. BuildPlayerPreview converts the skin to BGRA bytes and, for each FrontView entry,
 * copies the part and then its overlay to the entry's corner in a 14×32 image. The decoded skin
 * and the preview are both frozen, so other threads can use them.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VoxelLauncher.Services;

/// <summary>
/// Reads 64×64 skins in the standard layout and draws the front view of a slim player from them.
/// </summary>
public static class SkinPreviewBuilder
{
    private const int SkinSize = 64;
    /// <summary>
    /// 14 = a 3-wide arm, an 8-wide body and a 3-wide arm. 32 = an 8-high head, a 12-high body and
    /// 12-high legs, matching the FrontView offsets.
    /// </summary>
    private const int PreviewWidth = 14;
    private const int PreviewHeight = 32;

    /// <summary>Each part, its overlay, and where the part is placed in the preview.</summary>
    private static readonly (Int32Rect Part, Int32Rect Overlay, int X, int Y)[] FrontView =
    [
        (new Int32Rect(8, 8, 8, 8), new Int32Rect(40, 8, 8, 8), 3, 0),
        (new Int32Rect(20, 20, 8, 12), new Int32Rect(20, 36, 8, 12), 3, 8),
        (new Int32Rect(44, 20, 3, 12), new Int32Rect(44, 36, 3, 12), 0, 8),
        (new Int32Rect(36, 52, 3, 12), new Int32Rect(52, 52, 3, 12), 11, 8),
        (new Int32Rect(4, 20, 4, 12), new Int32Rect(4, 36, 4, 12), 3, 20),
        (new Int32Rect(20, 52, 4, 12), new Int32Rect(4, 52, 4, 12), 7, 20),
    ];

    public static BitmapSource LoadSkin(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Decode(stream);
    }

    public static BitmapSource LoadSkin(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        return Decode(stream);
    }

    public static BitmapSource LoadDefaultSkin()
    {
        using Stream stream = Application.GetResourceStream(
            new Uri("Assets/DefaultSkin.png", UriKind.Relative)).Stream;
        return Decode(stream);
    }

    public static BitmapSource BuildPlayerPreview(BitmapSource skin)
    {
        // The buffer and the stride of 64 × 4 = 256 bytes fit only the 64×64 size that Decode
        // enforces.
        var pixels = new byte[SkinSize * SkinSize * 4];
        // Converting to Bgra32 gives 4 bytes per pixel with alpha at offset 3, whatever pixel
        // format was preserved on decoding.
        new FormatConvertedBitmap(skin, PixelFormats.Bgra32, null, 0)
            .CopyPixels(pixels, SkinSize * 4, 0);
        var preview = new byte[PreviewWidth * PreviewHeight * 4];
        foreach ((Int32Rect part, Int32Rect overlay, int x, int y) in FrontView)
        {
            // The base layer is copied whole, transparent pixels included. The overlay then
            // replaces only pixels whose alpha is not 0 and does no blending, so a
            // half-transparent overlay pixel covers the base completely.
            Draw(pixels, part, preview, x, y, skipTransparent: false);
            Draw(pixels, overlay, preview, x, y, skipTransparent: true);
        }

        BitmapSource result = BitmapSource.Create(
            PreviewWidth,
            PreviewHeight,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            preview,
            PreviewWidth * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// A file that is not an image ends in the decoder's NotSupportedException; an image of
    /// another size is refused here.
    /// </summary>
    private static BitmapSource Decode(Stream stream)
    {
        // With OnLoad the stream is read in full now, so callers can dispose their streams as soon
        // as Decode returns.
        BitmapFrame skin = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        if (skin.PixelWidth != SkinSize || skin.PixelHeight != SkinSize)
        {
            throw new InvalidDataException(
                $"A Voxel skin must be {SkinSize}×{SkinSize} pixels; this image is " +
                $"{skin.PixelWidth}×{skin.PixelHeight}.");
        }

        skin.Freeze();
        return skin;
    }

    private static void Draw(
        byte[] skin,
        Int32Rect area,
        byte[] preview,
        int left,
        int top,
        bool skipTransparent)
    {
        for (int row = 0; row < area.Height; row++)
        {
            for (int column = 0; column < area.Width; column++)
            {
                int from = ((area.Y + row) * SkinSize + area.X + column) * 4;
                if (skipTransparent && skin[from + 3] == 0)
                {
                    continue;
                }

                // Example: head pixel (8, 8) is skin byte (8×64+8)×4 = 2080. At left 3 and top 0
                // it lands at preview byte (0×14+3)×4 = 12.
                Array.Copy(skin, from, preview, ((top + row) * PreviewWidth + left + column) * 4, 4);
            }
        }
    }
}

/*
 * Turns a captured bitmap into an 8-bit grayscale copy tied to its screen position, and measures
 * brightness and edges in it. Create converts the image to Bgra32, folds each pixel into one luma
 * byte and keeps the screen origin. ToFrame and Contains map screen points into frame coordinates.
 * The score and mean methods then read row or column runs of that buffer.
 */
using System;
using System.Windows.Media.Imaging;
using QSnapCraft.Interop;

namespace QSnapCraft.Capture;

internal sealed class GrayFrame
{
    /// <summary>
    /// Row-major luma buffer with one byte per pixel, read at index fy * Width + fx.
    /// </summary>
    private readonly byte[] _gray;

    internal GrayFrame(byte[] gray, int width, int height, PixelRect origin)
    {
        _gray = gray;
        Width = width;
        Height = height;
        Origin = origin;
    }

    public int Width { get; }
    public int Height { get; }
    public PixelRect Origin { get; }

    /// <summary>
    /// Exclusive right edge in screen pixels: an origin X of 100 with width 50 gives 150.
    /// </summary>
    public int OriginRight => Origin.X + Width;
    public int OriginBottom => Origin.Y + Height;
    public PixelRect ScreenBounds => PixelRect.FromSize(Origin.X, Origin.Y, Width, Height);

    /// <summary>
    /// Any exception during conversion or copying yields null instead of a frame.
    /// </summary>
    public static GrayFrame? Create(BitmapSource frame, PixelRect origin)
    {
        try
        {
            var bgra = frame.Format == System.Windows.Media.PixelFormats.Bgra32
                ? frame
                : new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth;
            int h = bgra.PixelHeight;
            int stride = w * 4;
            var buf = new byte[stride * h];
            bgra.CopyPixels(buf, stride, 0);

            var g = new byte[w * h];
            for (int i = 0, k = 0; i < g.Length; i++, k += 4)
            {
                short b = buf[k], gr = buf[k + 1], r = buf[k + 2];
                // The weights sum to 256, so the shift divides by 256: white (255,255,255) gives
                // 255 and pure red gives 255*77>>8 = 76.
                g[i] = (byte)((r * 77 + gr * 151 + b * 28) >> 8);
            }
            return new GrayFrame(g, w, h, origin);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// No bounds check here; callers test Contains or ToFrame first.
    /// </summary>
    public byte At(int fx, int fy) => _gray[fy * Width + fx];

    public bool Contains(int fx, int fy) => fx >= 0 && fy >= 0 && fx < Width && fy < Height;

    /// <summary>
    /// fx and fy are set even when the point lies outside and false is returned.
    /// </summary>
    public bool ToFrame(int screenX, int screenY, out int fx, out int fy)
    {
        fx = screenX - Origin.X;
        fy = screenY - Origin.Y;
        return Contains(fx, fy);
    }

    /// <summary>
    /// Mean absolute difference between the pixels radius columns left and right of fx, over rows
    /// fy0 up to fy1 (exclusive). With radius 1, neighbours 10 and 200 on every row give 190.
    /// </summary>
    public double VerticalScore(int fx, int fy0, int fy1, int radius = 1)
    {
        // The row range is not clamped, so the caller keeps fy0 and fy1 within 0..Height.
        if (fy1 <= fy0 || fx < radius || fx >= Width - radius) return 0;
        long sum = 0;
        for (int y = fy0; y < fy1; y++)
        {
            int baseIdx = y * Width + fx;
            sum += Math.Abs(_gray[baseIdx + radius] - _gray[baseIdx - radius]);
        }
        return sum / (double)(fy1 - fy0);
    }

    /// <summary>
    /// Same idea turned sideways: it compares pixels radius rows above and below fy across columns
    /// fx0..fx1.
    /// </summary>
    public double HorizontalScore(int fy, int fx0, int fx1, int radius = 1)
    {
        if (fx1 <= fx0 || fy < radius || fy >= Height - radius) return 0;
        long sum = 0;
        for (int x = fx0; x < fx1; x++)
        {
            int baseIdx = fy * Width + x;
            sum += Math.Abs(_gray[baseIdx + Width * radius] - _gray[baseIdx - Width * radius]);
        }
        return sum / (double)(fx1 - fx0);
    }

    /// <summary>
    /// Returns 0 for an empty row range or a column outside the frame.
    /// </summary>
    public double ColumnMean(int fx, int fy0, int fy1)
    {
        if (fy1 <= fy0 || fx < 0 || fx >= Width) return 0;
        long sum = 0;
        for (int y = fy0; y < fy1; y++)
        {
            sum += _gray[y * Width + fx];
        }
        return sum / (double)(fy1 - fy0);
    }

    public double RowMean(int fy, int fx0, int fx1)
    {
        if (fx1 <= fx0 || fy < 0 || fy >= Height) return 0;
        long sum = 0;
        int rowBase = fy * Width;
        for (int x = fx0; x < fx1; x++)
        {
            sum += _gray[rowBase + x];
        }
        return sum / (double)(fx1 - fx0);
    }
}

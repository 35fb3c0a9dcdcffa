using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using QSnapCraft.Diagnostics;
using QSnapCraft.Interop;

namespace QSnapCraft.Capture;

/// <summary>
/// Screen pixels as frozen images, in physical pixels: a live GDI copy of a screen rectangle, or
/// a crop of the frame frozen at the start of a capture.
/// </summary>
public static class ScreenCaptureService
{
    /// <summary>Copies a screen rectangle with BitBlt; <c>null</c> on failure or an empty rectangle.</summary>
    public static BitmapSource? CaptureRegion(PixelRect region)
    {
        if (region.IsEmpty)
        {
            return null;
        }

        var screenDc = NativeMethods.GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero)
        {
            Log.Write($"CAPTURE GetDC 失败 region={region}");
            return null;
        }

        var memoryDc = NativeMethods.CreateCompatibleDC(screenDc);
        var bitmap = NativeMethods.CreateCompatibleBitmap(screenDc, region.Width, region.Height);
        try
        {
            if (memoryDc == IntPtr.Zero || bitmap == IntPtr.Zero)
            {
                Log.Write($"CAPTURE 无法创建内存位图 region={region}");
                return null;
            }

            var previous = NativeMethods.SelectObject(memoryDc, bitmap);
            var copied = NativeMethods.BitBlt(
                memoryDc, 0, 0, region.Width, region.Height,
                screenDc, region.X, region.Y,
                RasterOps.SRCCOPY | RasterOps.CAPTUREBLT);
            // The bitmap is selected out again before it is read or deleted.
            NativeMethods.SelectObject(memoryDc, previous);
            if (!copied)
            {
                Log.Write($"CAPTURE BitBlt 失败 region={region}");
                return null;
            }

            var image = Imaging.CreateBitmapSourceFromHBitmap(
                bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            Log.Write($"CAPTURE 失败 region={region}: {ex.GetType().Name} {ex.Message}");
            return null;
        }
        finally
        {
            if (bitmap != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(bitmap);
            }

            if (memoryDc != IntPtr.Zero)
            {
                NativeMethods.DeleteDC(memoryDc);
            }

            NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// Crops a screen rectangle from the frozen frame, whose pixel 0,0 is the top-left of
    /// <see cref="DisplayManager.VirtualScreenBounds"/>, clamped to the frame; <c>null</c> when
    /// nothing of it lies in the frame.
    /// </summary>
    public static BitmapSource? CropFromFrame(BitmapSource frame, PixelRect region)
    {
        try
        {
            var virtualScreen = DisplayManager.VirtualScreenBounds;
            var local = new PixelRect(region.X - virtualScreen.X, region.Y - virtualScreen.Y, region.Width, region.Height)
                .ClampTo(new PixelRect(0, 0, frame.PixelWidth, frame.PixelHeight));
            if (local.IsEmpty)
            {
                return null;
            }

            var stride = local.Width * ((frame.Format.BitsPerPixel + 7) / 8);
            var pixels = new byte[stride * local.Height];
            frame.CopyPixels(new Int32Rect(local.X, local.Y, local.Width, local.Height), pixels, stride, 0);
            var image = BitmapSource.Create(
                local.Width, local.Height, frame.DpiX, frame.DpiY, frame.Format, frame.Palette, pixels, stride);
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            Log.Write($"CAPTURE 裁剪失败 region={region}: {ex.GetType().Name} {ex.Message}");
            return null;
        }
    }
}

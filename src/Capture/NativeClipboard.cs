/*
 * Writes an image or text to the Windows clipboard from raw global memory. TrySetImage and
 * TrySetText catch ordinary exceptions, log them and return false. WriteDib and WriteText build a
 * filled, unlocked block. Publish is the shared last step that opens, optionally empties, hands
 * over the block and closes. A block that the clipboard does not accept is freed by Publish. A
 * block that fails earlier, at lock time, is freed by the writer itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QSnapCraft.Diagnostics;
using QSnapCraft.Interop;
using static QSnapCraft.Interop.NativeMethods;

namespace QSnapCraft.Capture;

/// <summary>
/// 原生剪贴板写入。
///
/// 走 Win32 经典序列：OpenClipboard(null) → EmptyClipboard → SetClipboardData(CF_DIB, 独立 GMEM_MOVEABLE 句柄) → CloseClipboard。
///
/// SetClipboardData 成功后句柄归剪贴板所有；失败时由本类释放。
/// </summary>
internal static class NativeClipboard
{
    private const int BitmapInfoHeaderSize = 40; // BITMAPINFOHEADER
    /// <summary>
    /// With 8 tries 40 ms apart, a busy clipboard is waited on for about 320 ms before giving up.
    /// </summary>
    private const int DefaultRetries = 8;
    private const int DefaultRetryDelayMs = 40;

    // 调试用的可选关闭：QSNAPCRAFT_CLIPBOARD_KEEP=1 时跳过 EmptyClipboard。
    private static bool UseEmptyClipboard =>
        !string.Equals(Environment.GetEnvironmentVariable("QSNAPCRAFT_CLIPBOARD_KEEP"), "1", StringComparison.Ordinal);

    /// <summary>
    /// Returns false instead of throwing, except for out-of-memory and stack overflow, which
    /// propagate.
    /// </summary>
    public static bool TrySetImage(BitmapSource image, int retries = DefaultRetries, int retryDelayMs = DefaultRetryDelayMs)
    {
        try
        {
            return WriteDib(image, retries, retryDelayMs);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            Log.Write($"CLIPBOARD native failed: {ex.GetType().Name} {ex.Message}");
            return false;
        }
    }

    public static bool TrySetText(string text, int retries = DefaultRetries, int retryDelayMs = DefaultRetryDelayMs)
    {
        try
        {
            return WriteText(text, retries, retryDelayMs);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            Log.Write($"CLIPBOARD native text failed: {ex.GetType().Name} {ex.Message}");
            return false;
        }
    }

    // 写入 CF_UNICODETEXT 的独立 GMEM_MOVEABLE 句柄。
    private static bool WriteText(string text, int retries, int retryDelayMs)
    {
        // Null or empty text returns false without touching the clipboard.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // 末尾 NUL 终止。
        var byteCount = (text.Length + 1) * 2;
        // Each UTF-16 unit takes 2 bytes, plus one terminator: "abc" needs 8 bytes.
        var textMem = GlobalAlloc(GMEM_MOVEABLE, new UIntPtr((uint)byteCount));
        if (textMem == nint.Zero)
        {
            Log.Write($"CLIPBOARD native text: GlobalAlloc 失败 err={Marshal.GetLastWin32Error()}");
            return false;
        }

        // Publish never sees this handle, so it has to be freed here.
        var ptr = GlobalLock(textMem);
        if (ptr == nint.Zero)
        {
            GlobalFree(textMem);
            Log.Write("CLIPBOARD native text: GlobalLock 失败");
            return false;
        }

        try
        {
            var payload = Encoding.Unicode.GetBytes(text + "\0");
            Marshal.Copy(payload, 0, ptr, Math.Min(payload.Length, byteCount));
        }
        finally
        {
            // Unlocked before Publish because the clipboard takes the handle unlocked.
            GlobalUnlock(textMem);
        }

        return Publish(textMem, CF_UNICODETEXT, retries, retryDelayMs, "text");
    }

    private static bool WriteDib(BitmapSource image, int retries, int retryDelayMs)
    {
        // A zero-size image returns false before any memory is allocated.
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
        {
            return false;
        }

        // Conversion guarantees 4 bytes per pixel, so the stride is exactly width * 4, with no
        // padding to handle.
        var bgra = image.Format == PixelFormats.Bgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var width = bgra.PixelWidth;
        var height = bgra.PixelHeight;
        var rowStride = width * 4;
        var pixelBytes = rowStride * height;
        var pixels = new byte[pixelBytes];
        bgra.CopyPixels(pixels, rowStride, 0);

        // 不透明落盘：alpha 全部置 255。
        for (var i = 3; i < pixels.Length; i += 4)
        {
            // In Bgra32 order, alpha is the byte at indices 3, 7, 11 and so on.
            pixels[i] = 255;
        }

        // A 100x50 image needs 20000 pixel bytes, so the block is 20040 bytes.
        var structBytes = BitmapInfoHeaderSize + pixelBytes;
        var hMem = GlobalAlloc(GMEM_MOVEABLE, new UIntPtr((uint)structBytes));
        if (hMem == nint.Zero)
        {
            Log.Write($"CLIPBOARD native: GlobalAlloc 失败 err={Marshal.GetLastWin32Error()}");
            return false;
        }

        var ptr = GlobalLock(hMem);
        if (ptr == nint.Zero)
        {
            GlobalFree(hMem);
            Log.Write("CLIPBOARD native: GlobalLock 失败");
            return false;
        }

        try
        {
            // BITMAPINFOHEADER（40 字节，小端）。正高度 = bottom-up，与常规 DIB 一致。
            Marshal.WriteInt32(ptr, 0, BitmapInfoHeaderSize);
            Marshal.WriteInt32(ptr, 4, width);
            Marshal.WriteInt32(ptr, 8, height);
            // planes = 1 and bitCount = 32 at offsets 12 and 14.
            Marshal.WriteInt16(ptr, 12, 1);
            Marshal.WriteInt16(ptr, 14, 32);
            Marshal.WriteInt32(ptr, 16, 0); // BI_RGB
            // biSizeImage is the pixel data size; the resolution and colour-count fields that
            // follow stay zero.
            Marshal.WriteInt32(ptr, 20, pixelBytes);
            Marshal.WriteInt32(ptr, 24, 0);
            Marshal.WriteInt32(ptr, 28, 0);
            Marshal.WriteInt32(ptr, 32, 0);
            Marshal.WriteInt32(ptr, 36, 0);

            // WPF Bgra32 第 0 行 = 屏幕顶行；bottom-up DIB 把顶行放最后一行，故逐行翻转写入。
            for (var y = 0; y < height; y++)
            {
                var src = y * rowStride;
                // The destination row is mirrored: with height 3, source row 0 lands in DIB row 2.
                var dst = ptr + BitmapInfoHeaderSize + (height - 1 - y) * rowStride;
                Marshal.Copy(pixels, src, dst, rowStride);
            }
        }
        finally
        {
            GlobalUnlock(hMem);
        }

        return Publish(hMem, CF_DIB, retries, retryDelayMs, "dib");
    }

    private static bool Publish(nint handle, uint format, int retries, int retryDelayMs, string label)
    {
        // This flag decides in the outer finally whether the handle must still be freed here.
        var ownedByClipboard = false;
        try
        {
            if (!TryOpenClipboard(retries, retryDelayMs))
            {
                Log.Write($"CLIPBOARD native {label}: OpenClipboard 失败 err={Marshal.GetLastWin32Error()}");
                return false;
            }

            try
            {
                // The environment variable is read again on each call.
                if (UseEmptyClipboard)
                {
                    if (!EmptyClipboard())
                    {
                        Log.Write($"CLIPBOARD native {label}: EmptyClipboard 失败 err={Marshal.GetLastWin32Error()}");
                        return false;
                    }

                    Log.Write($"CLIPBOARD native {label}: EmptyClipboard ok（旧内容已清）");
                }
                else
                {
                    Log.Write($"CLIPBOARD native {label}: 跳过清空（QSNAPCRAFT_CLIPBOARD_KEEP=1，旧内容可能残留）");
                }

                // A zero result means the clipboard did not take the handle, so it stays ours to
                // free.
                if (SetClipboardData(format, handle) == nint.Zero)
                {
                    Log.Write($"CLIPBOARD native {label}: SetClipboardData 失败 err={Marshal.GetLastWin32Error()}");
                    return false;
                }

                ownedByClipboard = true;
                return true;
            }
            finally
            {
                // Runs on every path after a successful open, so a failed empty or set still
                // releases the clipboard.
                CloseClipboard();
            }
        }
        finally
        {
            if (!ownedByClipboard)
            {
                GlobalFree(handle);
            }
        }
    }

    private static bool TryOpenClipboard(int retries, int retryDelayMs)
    {
        // A retry count of zero or less never attempts an open and returns false.
        for (var i = 0; i < retries; i++)
        {
            // Opening with no owner window associates the clipboard with no window.
            if (OpenClipboard(nint.Zero))
            {
                return true;
            }

            System.Threading.Thread.Sleep(retryDelayMs);
        }

        return false;
    }
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QSnapCraft.Diagnostics;

namespace QSnapCraft.Capture;

public static class ClipboardService
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Copies the image on a dedicated STA thread, trying the native clipboard
    /// path first and falling back to WPF's Clipboard. The caller waits at most
    /// the given timeout.
    /// </summary>
    public static bool TrySetImage(BitmapSource image, TimeSpan? timeout = null)
    {
        var limit = timeout ?? DefaultTimeout;
        var succeeded = false;
        Exception? failure = null;

        // The worker still signals this after a timeout returns and disposes it; Set on a disposed
        // event can throw inside the worker's finally.
        using var completed = new ManualResetEventSlim(false);
        var thread = new Thread(() =>
        {
            try
            {
                // Native first: it does not touch WPF's clipboard machinery.
                succeeded = NativeClipboard.TrySetImage(image);
                if (!succeeded)
                {
                    Log.Write("CLIPBOARD 原生通路失败，回退 WPF Clipboard");
                    Clipboard.SetImage(image);
                    succeeded = true;
                }
            }
            catch (Exception exception) when (
                exception is not OutOfMemoryException and not StackOverflowException)
            {
                failure = exception;
            }
            finally
            {
                completed.Set();
            }
        })
        {
            // A background thread so a stuck clipboard call cannot keep the process alive at exit.
            IsBackground = true,
            Name = "QSnapCraft.Clipboard"
        };

        // Clipboard access needs a single-threaded apartment, so this must precede Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        if (!WaitWithPumping(completed, limit))
        {
            Log.Write($"CLIPBOARD timeout after {limit.TotalMilliseconds:F0}ms ({image.PixelWidth}x{image.PixelHeight})");
            // On timeout the worker keeps running and may still set the clipboard afterwards.
            return false;
        }

        // Safe to read because the worker wrote it before Set.
        if (failure is not null)
        {
            var description = failure is COMException com
                ? $"COM hr=0x{com.HResult:X8}"
                : failure.GetType().Name;
            Log.Write($"CLIPBOARD failed: {description} {failure.Message}");
            return false;
        }

        Log.Write($"CLIPBOARD ok {image.PixelWidth}x{image.PixelHeight} {image.Format}");
        return succeeded;
    }

    /// <summary>
    /// Waits without freezing the calling UI thread. On a dispatcher thread we
    /// pump dispatcher frames while waiting. Non-dispatcher callers block normally.
    /// </summary>
    private static bool WaitWithPumping(ManualResetEventSlim completed, TimeSpan limit)
    {
        if (Dispatcher.FromThread(Thread.CurrentThread) is null)
        {
            return completed.Wait(limit);
        }

        // Each pass waits up to 10 ms then pumps once, so the real wait can overrun the limit by
        // one pump.
        var deadline = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < deadline)
        {
            if (completed.Wait(10))
            {
                return true;
            }

            PumpOnce();
        }

        // Catches completion that happens during the final pump.
        return completed.IsSet;
    }

    private static void PumpOnce()
    {
        var frame = new DispatcherFrame();
        var dispatcher = Dispatcher.CurrentDispatcher;

        // Exit the frame once pending work at Background priority and above has run.
        dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }
}

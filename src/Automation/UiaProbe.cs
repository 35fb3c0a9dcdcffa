using System.Windows.Automation;
using QSnapCraft.Diagnostics;
using QSnapCraft.Interop;

namespace QSnapCraft.Automation;

/// <summary>
/// Finds the UI Automation element under a screen point. Calls into other processes are slow and
/// can hang, so every one runs on this probe's own worker thread; requests coalesce, only the
/// newest waiting point is probed, and the callback runs on the worker.
/// </summary>
public sealed class UiaProbe : IDisposable
{
    /// <summary>
    /// The descent stops 32 levels down; real control trees are far shallower.
    /// </summary>
    private const int MaxDepth = 32;
    /// <summary>
    /// At most 256 children of one element are read, so a huge list cannot stall the probe.
    /// </summary>
    private const int MaxChildren = 256;

    private readonly object _gate = new();
    private readonly WindowProbe _windowProbe = new();
    private (int X, int Y, Action<UiaProbeResult?> Callback)? _pending;
    private bool _disposed;

    public UiaProbe()
    {
        var worker = new Thread(Run)
        {
            IsBackground = true,
            Name = "QSnapCraft.Uia",
        };
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
    }

    /// <summary>Queues a probe at the point, replacing any request still waiting.</summary>
    public void RequestProbe(int x, int y, Action<UiaProbeResult?> callback)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _pending = (x, y, callback);
            Monitor.Pulse(_gate);
        }
    }

    private void Run()
    {
        while (true)
        {
            (int X, int Y, Action<UiaProbeResult?> Callback) request;
            lock (_gate)
            {
                while (_pending is null && !_disposed)
                {
                    Monitor.Wait(_gate);
                }

                if (_disposed)
                {
                    return;
                }

                request = _pending!.Value;
                _pending = null;
            }

            UiaProbeResult? result = null;
            try
            {
                result = Probe(request.X, request.Y);
            }
            catch (Exception ex)
            {
                // ElementNotAvailableException, COMException, TimeoutException, …: the element
                // went away or its process did not answer.
                Log.Write($"UIA 探测失败 at={request.X},{request.Y}: {ex.GetType().Name} {ex.Message}");
            }

            try
            {
                request.Callback(result);
            }
            catch (Exception ex)
            {
                Log.Write($"UIA 回调异常：{ex.GetType().Name} {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The overlay covers the screen and belongs to this process, so the descent starts from the
    /// foreign top-level window under the point rather than from AutomationElement.FromPoint.
    /// </summary>
    private UiaProbeResult? Probe(int x, int y)
    {
        var window = _windowProbe.HitTestTopLevel(x, y);
        if (window is null)
        {
            return null;
        }

        var point = new System.Windows.Point(x, y);
        var walker = TreeWalker.ControlViewWalker;
        var path = new List<AutomationElement> { AutomationElement.FromHandle(window.Hwnd) };
        for (var depth = 0; depth < MaxDepth; depth++)
        {
            AutomationElement? next = null;
            var child = walker.GetFirstChild(path[^1]);
            for (var read = 0; child is not null && read < MaxChildren; read++)
            {
                var rect = child.Current.BoundingRectangle;
                if (!rect.IsEmpty && rect.Contains(point))
                {
                    next = child;
                    break;
                }

                child = walker.GetNextSibling(child);
            }

            if (next is null)
            {
                break;
            }

            path.Add(next);
        }

        var chain = path.Select(Describe).Reverse().ToList();
        return new UiaProbeResult(chain[0], chain.Skip(1).ToList());
    }

    private static UiaElementInfo Describe(AutomationElement element)
    {
        var current = element.Current;
        var rect = current.BoundingRectangle;
        var bounds = rect.IsEmpty
            ? default
            : PixelRect.FromLTRB(
                (int)Math.Floor(rect.Left), (int)Math.Floor(rect.Top),
                (int)Math.Ceiling(rect.Right), (int)Math.Ceiling(rect.Bottom));
        return new UiaElementInfo(
            bounds,
            current.Name ?? string.Empty,
            current.ClassName ?? string.Empty,
            new nint(current.NativeWindowHandle),
            (uint)current.ProcessId,
            (current.ControlType?.ProgrammaticName ?? string.Empty).Replace("ControlType.", string.Empty),
            current.AutomationId ?? string.Empty);
    }

    /// <summary>Stops the worker; requests after this are ignored.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _pending = null;
            Monitor.Pulse(_gate);
        }
    }
}

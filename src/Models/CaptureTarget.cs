using QSnapCraft.Interop;

namespace QSnapCraft.Models;

/// <summary>
/// 指针下方目标的识别结果：矩形 + 层级 + 名称。
/// </summary>
/// <param name="Bounds">选区矩形，全局虚拟坐标。</param>
/// <param name="Level">层级标签。</param>
/// <param name="Title">窗口标题 / 控件元素名 / 面板元素名。</param>
/// <param name="Detail">次要标识，如控件类型。</param>
/// <param name="Hwnd">窗口句柄。</param>
/// <param name="ClassName">Win32 window class。</param>
/// <param name="ProcessId">所属进程 PID。</param>
public sealed record CaptureTarget(
    PixelRect Bounds,
    CaptureLevel Level,
    string Title,
    string Detail,
    IntPtr Hwnd = 0,
    string ClassName = "",
    uint ProcessId = 0)
{
    /// <summary>空选区占位，避免返回 null。</summary>
    public static CaptureTarget Empty { get; } = new(
        default,
        CaptureLevel.Region,
        string.Empty,
        string.Empty);

    /// <summary>捕获目标是否有效。</summary>
    public bool IsValid => !Bounds.IsEmpty;

    /// <summary>信息气泡上方名称标注。</summary>
    public string DisplayLabel => Level switch
    {
        CaptureLevel.Window => string.IsNullOrWhiteSpace(Title) ? $"窗口 {Bounds.Width}×{Bounds.Height}" : Title,
        CaptureLevel.Control => string.IsNullOrWhiteSpace(Detail) ? $"控件 {Bounds.Width}×{Bounds.Height}" : Detail,
        CaptureLevel.Panel => string.IsNullOrWhiteSpace(Title) ? "面板 · 推测" : Title,
        CaptureLevel.Desktop => Title,
        _ => $"选区 {Bounds.Width}×{Bounds.Height}",
    };

    /// <summary>信息气泡下方像素标注；面板为推测结果，额外标记。</summary>
    public string SizeLabel => Level switch
    {
        CaptureLevel.Panel => $"{Bounds.Width} × {Bounds.Height} · 自动吸附",
        _ => $"{Bounds.Width} × {Bounds.Height}",
    };
}

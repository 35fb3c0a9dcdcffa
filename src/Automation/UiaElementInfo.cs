using QSnapCraft.Interop;

namespace QSnapCraft.Automation;

/// <summary>
/// What the probe read of one UI Automation element, copied out so nothing holds a live element.
/// </summary>
/// <param name="Bounds">Bounding rectangle in physical screen pixels.</param>
/// <param name="Hwnd">The element's native window handle, or 0.</param>
/// <param name="ControlType">Programmatic control type without its "ControlType." prefix.</param>
public sealed record UiaElementInfo(
    PixelRect Bounds,
    string Name,
    string ClassName,
    nint Hwnd,
    uint ProcessId,
    string ControlType,
    string AutomationId)
{
    /// <summary>Short secondary label: control type, then the automation id, else the class.</summary>
    public string Describe()
    {
        var identity = AutomationId.Length > 0 ? "#" + AutomationId : ClassName;
        return identity.Length > 0 ? $"{ControlType} · {identity}" : ControlType;
    }
}

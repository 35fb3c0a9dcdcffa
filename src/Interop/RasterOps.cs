/*
 * Win32 constants: BitBlt raster-operation codes and a PrintWindow flag.
 */
namespace QSnapCraft.Interop;

public static class RasterOps
{
    public const int SRCCOPY = 0x00CC0020;
    /// <summary>
    /// CAPTUREBLT makes BitBlt also copy layered windows over the source.
    /// </summary>
    public const int CAPTUREBLT = 0x40000000;
    public const uint PW_RENDERFULLCONTENT = 2;
}

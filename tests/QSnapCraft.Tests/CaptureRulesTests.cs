/*
 * Builds 240 by 160 gray frames whose pixel 0,0 sits at screen -300,40, draws one-pixel lines of
 * value 150 on a 240 background, and checks RegionGrower and EdgeSnapper against them. Every point
 * and rectangle passed in or expected back is in screen coordinates, so each one is written as
 * Origin plus a frame offset. Grow takes a cursor point and a container rectangle and returns a
 * panel or null. Snap takes a drag rectangle and returns it moved onto nearby lines, or unchanged.
 */
using QSnapCraft.Capture;
using QSnapCraft.Interop;
using Xunit;

namespace QSnapCraft.Tests;

/// <summary>Panel growth and edge snapping on synthetic gray frames.</summary>
public sealed class CaptureRulesTests
{
    private const byte Background = 240;
    private const byte Line = 150;

    /// <summary>A left monitor's frame: pixel 0,0 sits at screen -300,40.</summary>
    private static readonly PixelRect Origin = new(-300, 40, 240, 160);

    /// <summary>
    /// Row-major buffer of 240 × 160 = 38,400 bytes, all Background.
    /// </summary>
    private static byte[] Blank() => Enumerable.Repeat(Background, Origin.Width * Origin.Height).ToArray();

    private static void DrawRow(byte[] gray, int y, int x0, int x1)
    {
        // x1 is exclusive, and pixel x,y lives at y * 240 + x, so row 20, column 5 is index 4805.
        for (var x = x0; x < x1; x++) gray[y * Origin.Width + x] = Line;
    }

    private static void DrawColumn(byte[] gray, int x, int y0, int y1)
    {
        for (var y = y0; y < y1; y++) gray[y * Origin.Width + x] = Line;
    }

    private static GrayFrame Frame(byte[] gray) => new(gray, Origin.Width, Origin.Height, Origin);

    /// <summary>Toolbar line at row 20 across the window; sidebar line at column 60 below it.</summary>
    private static byte[] SidebarGray()
    {
        var gray = Blank();
        DrawRow(gray, 20, 0, Origin.Width);
        // Starting at row 21, the sidebar line meets the toolbar line without crossing it. This
        // leaves a left pane of columns 0-59 and a right pane of columns 61-239, both from row 21
        // down.
        DrawColumn(gray, 60, 21, Origin.Height);
        return gray;
    }

    private static GrayFrame SidebarWindow() => Frame(SidebarGray());

    [Fact]
    public void PanelGrowsToTheSidebarSplitOffByOnePixelLines()
    {
        var grower = new RegionGrower(SidebarWindow());

        var panel = grower.Grow(Origin.X + 30, Origin.Y + 90, Origin);

        Assert.NotNull(panel);
        // The bounds leave out both lines: top 21 is the row under the toolbar line at 20, width
        // 60 stops before column 60, and the height is 160 - 21 = 139.
        Assert.Equal(new PixelRect(Origin.X, Origin.Y + 21, 60, Origin.Height - 21), panel.Value.Bounds);
        Assert.Equal("上、右侧分隔线围出", panel.Value.Reason);
        Assert.True(panel.Value.EdgeScore > 0);
        // The pane holds only Background pixels, and Uniformity is expected to be exactly 1.
        Assert.Equal(1, panel.Value.Uniformity);
    }

    [Fact]
    public void TextInAPaneDoesNotStopItsGrowth()
    {
        // Rows of glyph-like text in the content pane: dark strokes 1-2 px wide and 4-10 px high,
        // a few per 8 px, with word gaps.
        var gray = SidebarGray();
        for (var row = 0; row < 6; row++)
        {
            // Text rows end at column 150, 170 or 190, so column 220 stays blank in every row.
            for (var x = 70; x < 150 + 20 * (row % 3); x++)
            {
                // Columns 24-29 of every 30 are word gaps. Elsewhere, strokes fall where x % 4 ==
                // 0 or x % 8 == 1, so 72-73 is a 2 px stroke, 76 is a 1 px stroke, then 80-81.
                if ((x / 6) % 5 == 4 || (x % 4 != 0 && x % 8 != 1)) continue;
                // Each stroke spans 4 + x % 7 rows, so 4 to 10 px, in value 30, darker than the
                // separator lines. Text row 5 ends by frame row 150, inside the frame.
                for (var y = 30 + 22 * row; y < 34 + 22 * row + x % 7; y++) gray[y * Origin.Width + x] = 30;
            }
        }
        var grower = new RegionGrower(Frame(gray));
        var pane = new PixelRect(Origin.X + 61, Origin.Y + 21, Origin.Width - 61, Origin.Height - 21);

        // Frame point 72,32 lies on the stroke at column 72, which covers rows 30-35. Yet both it
        // and the blank point 220,100 grow to the same pane.
        Assert.Equal(pane, grower.Grow(Origin.X + 72, Origin.Y + 32, Origin)?.Bounds);
        Assert.Equal(pane, grower.Grow(Origin.X + 220, Origin.Y + 100, Origin)?.Bounds);
    }

    [Fact]
    public void UniformWindowOrOneSeparatorGrowsNoPanel()
    {
        var gray = Blank();
        var uniform = new RegionGrower(Frame(gray));
        DrawColumn(gray, 60, 0, Origin.Height);
        var oneLine = new RegionGrower(Frame(gray));

        Assert.Null(uniform.Grow(Origin.X + 30, Origin.Y + 90, Origin));
        // A lone full-height column at 60, with no crossing row, is also expected to give null.
        Assert.Null(oneLine.Grow(Origin.X + 30, Origin.Y + 90, Origin));
    }

    [Fact]
    public void CursorOutsideTheContainerGrowsNoPanel()
    {
        var grower = new RegionGrower(SidebarWindow());
        // The container covers frame columns 100-239, so the cursor at column 30 lies outside it.
        var window = new PixelRect(Origin.X + 100, Origin.Y, 140, Origin.Height);

        Assert.Null(grower.Grow(Origin.X + 30, Origin.Y + 90, window));
    }

    [Fact]
    public void DragRectangleAFewPixelsOffABorderLandsOnIt()
    {
        // A drawn box: columns 50 and 170, rows 30 and 120.
        var gray = Blank();
        // An x1 of 171 and a y1 of 121 make the lines reach columns 50-170 and rows 30-120, so the
        // corners join.
        DrawRow(gray, 30, 50, 171);
        DrawRow(gray, 120, 50, 171);
        DrawColumn(gray, 50, 30, 121);
        DrawColumn(gray, 170, 30, 121);
        var snapper = new EdgeSnapper(Frame(gray));

        // The drag edges start 4 px inside the left line, 3 px above the top line, 4 px inside the
        // right line and 5 px below the bottom line.
        var snapped = snapper.Snap(PixelRect.FromLTRB(Origin.X + 54, Origin.Y + 27, Origin.X + 166, Origin.Y + 125));

        // Each edge ends on the pixel beside its line, on the side the drag came from: left 54
        // moves to 51, just inside column 50; top 27 moves to 29, just outside row 30; right 166
        // moves to 169; bottom 125 moves to 121.
        Assert.Equal(PixelRect.FromLTRB(Origin.X + 51, Origin.Y + 29, Origin.X + 169, Origin.Y + 121), snapped);
    }

    [Fact]
    public void DragRectangleWithNoStrongEdgeNearbyStaysAsItWas()
    {
        var snapper = new EdgeSnapper(Frame(Blank()));
        var drag = new PixelRect(Origin.X + 40, Origin.Y + 30, 100, 80);

        Assert.Equal(drag, snapper.Snap(drag));
    }
}

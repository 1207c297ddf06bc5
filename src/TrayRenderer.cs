/*
 * Draws a dark context menu. Colours come from the nested Colors table and Theme values, and a
 * label can take an accent colour stored in its Tag. The submenu arrow and the check mark are
 * drawn as filled triangles in place of the default glyphs.
 */
using System.Drawing.Drawing2D;

namespace CyraLor;

/// <summary>
/// Строки меню без hover-рамок, но со светлым текстом: передняя панель остаётся тёмной.
/// </summary>
internal sealed class TrayRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Square corners instead of the professional renderer's rounded ones.
    /// </summary>
    public TrayRenderer() : base(new Colors()) => RoundedEdges = false;

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // A label whose Tag is a Color draws in that colour. Other labels and disabled items use
        // Theme.Dim, and enabled non-label items use Theme.Ink.
        switch (e.Item.Tag)
        {
            case Color accent when e.Item is ToolStripLabel:
                e.TextColor = accent;
                break;
            default:
                e.TextColor = e.Item.Enabled && e.Item is not ToolStripLabel ? Theme.Ink : Theme.Dim;
                break;
        }
        base.OnRenderItemText(e);
    }

    /// <summary>
    /// Стрелка подменю: акцентная на выделенной строке, приглушённая на остальных.
    /// </summary>
    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        var r = e.ArrowRectangle;
        // The scale comes from Theme.K for the owning strip, or from Theme.Scale when there is no
        // owner.
        var s = e.Item?.Owner is { } owner ? Theme.K(owner) : Theme.Scale;
        // The triangle is laid out from 5 scaled units left of centre. At scale 1, its tip lands
        // about 6.1 px right of the rectangle centre.
        var left = r.Left + r.Width / 2f - 5f * s;
        var cy = r.Top + r.Height / 2f;
        using var brush = new SolidBrush(e.Item?.Selected == true ? Theme.Accent : Theme.Muted);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPolygon(brush,
        [
            new PointF(left + 3.75f * s, cy - 4.5f * s),
            new PointF(left + 11.09f * s, cy + 0.9f * s),
            new PointF(left + 2.84f * s, cy + 4.5f * s),
        ]);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var r = e.ImageRectangle;
        using var brush = new SolidBrush(Theme.Accent);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Insets 3 px on each side. For a 16x16 box, the triangle runs from (4.1, 3) to (13, 9) to
        // (3, 13) relative to the box corner.
        var w = r.Width - 6;
        var h = r.Height - 6;
        e.Graphics.FillPolygon(brush,
        [
            new PointF(r.Left + 3 + w * 0.11f, r.Top + 3),
            new PointF(r.Left + 3 + w, r.Top + 3 + h * 0.6f),
            new PointF(r.Left + 3, r.Top + 3 + h),
        ]);
    }

    /// <summary>Тёмная палитра выпадающего меню.</summary>
    private sealed class Colors : ProfessionalColorTable
    {
        /// <summary>
        /// Selection and check backgrounds share Bg3. The image margin is flat Bg2, so no gradient
        /// shows.
        /// </summary>
        public override Color ToolStripDropDownBackground => Theme.Bg2;
        public override Color MenuBorder => Theme.Line;
        public override Color MenuItemSelected => Theme.Bg3;
        public override Color MenuItemBorder => Theme.Bg3;
        public override Color SeparatorDark => Theme.Line;
        public override Color SeparatorLight => Theme.Bg2;
        public override Color ImageMarginGradientBegin => Theme.Bg2;
        public override Color ImageMarginGradientMiddle => Theme.Bg2;
        public override Color ImageMarginGradientEnd => Theme.Bg2;
        public override Color CheckBackground => Theme.Bg3;
        public override Color CheckSelectedBackground => Theme.Bg3;
    }
}

using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Link.Windows;

/// <summary>
/// The round power button on the connection page: lime when Connected, else an outlined card.
/// </summary>
sealed class PowerButton : Control
{
    public bool Connected { get; set; }

    public PowerButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? MainForm.Card);
        var circle = new Rectangle(4, 4, Width - 9, Height - 9);
        using (var fill = new SolidBrush(Connected ? MainForm.Lime : MainForm.Background)) g.FillEllipse(fill, circle);
        using (var ring = new Pen(Connected ? MainForm.Lime : MainForm.Muted, 3)) g.DrawEllipse(ring, circle);
        // The power symbol: an open arc with a bar through its gap.
        var size = Math.Min(Width, Height) * 0.36f;
        var symbol = new RectangleF((Width - size) / 2, (Height - size) / 2, size, size);
        using var pen = new Pen(Connected ? MainForm.Background : MainForm.Lime, 7) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawArc(pen, symbol, -60, 300);
        g.DrawLine(pen, Width / 2f, symbol.Top - size * 0.12f, Width / 2f, symbol.Top + size * 0.42f);
    }
}

using System.Drawing.Drawing2D;

namespace Evtarix;

/// <summary>A framed text row.</summary>
public class Field : Panel
{
    public readonly TextBox Box = new() { BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text };

    public Field(bool isPassword)
    {
        BackColor = Theme.Card;
        Box.UseSystemPasswordChar = isPassword;
        Box.Font = Theme.F(11f);
        Controls.Add(Box);
        Theme.Round(this, 10);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Box.SetBounds(14, (Height - Box.Height) / 2, Width - 28, Box.Height);
    }
}

/// <summary>A rounded button in the accent colour.</summary>
public class PillButton : Button
{
    public PillButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Theme.Yellow;
        ForeColor = Theme.Bg;
        Font = Theme.F(11f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        Theme.Round(this);
    }
}

/// <summary>A small rounded label: the plan.</summary>
public class Chip : Label
{
    public Chip()
    {
        BackColor = Theme.Line;
        ForeColor = Theme.Yellow;
        Font = Theme.F(9f, FontStyle.Bold);
        TextAlign = ContentAlignment.MiddleCenter;
        Theme.Round(this);
    }
}

/// <summary>A rounded panel in the card colour.</summary>
public class Card : Panel
{
    public Card()
    {
        BackColor = Theme.Card;
        Theme.Round(this, 14);
    }
}

/// <summary>The big power ring, drawn for its state.</summary>
public class PowerButton : Control
{
    public enum Mode { Off, On, Busy }

    private Mode _state;

    public Mode State
    {
        get => _state;
        set { if (_state != value) { _state = value; Invalidate(); } }
    }

    public PowerButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = Theme.Bg;
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var color = _state == Mode.On ? Theme.Yellow : _state == Mode.Busy ? Theme.Muted : Theme.Line;
        var ring = ClientRectangle;
        ring.Inflate(-20, -20);
        using (var fill = new SolidBrush(Theme.Card)) g.FillEllipse(fill, ring);
        using var pen = new Pen(color, 12);
        g.DrawEllipse(pen, ring);

        // The power symbol: an open circle with a bar through its gap.
        var icon = new Rectangle(Width / 2 - 40, Height / 2 - 36, 80, 80);
        using var mark = new Pen(_state == Mode.Off ? Theme.Muted : color, 10) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawArc(mark, icon, -60, 300);
        g.DrawLine(mark, Width / 2, Height / 2 - 52, Width / 2, Height / 2 - 6);
    }
}

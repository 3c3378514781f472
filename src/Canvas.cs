/*
 * A double-buffered control that paints itself: the rail, the top bar, the hero, the cards and
 * the small buttons. Hot is true while the pointer is over it, and a change of Hot, Text or
 * Enabled repaints it.
 */
using System;
using System.Windows.Forms;

class Canvas : Control
{
    protected bool Hot;

    public Canvas()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        MouseEnter += delegate { Hot = true; Invalidate(); };
        MouseLeave += delegate { Hot = false; Invalidate(); };
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
}

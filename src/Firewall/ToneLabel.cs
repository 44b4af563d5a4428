/*
 * A small control that paints its Text as a single chip in the colour style of Tone, and resizes
 * itself to the chip's measured size whenever the text changes. It clears behind the chip with the
 * parent's opaque background, so the area around the chip's corners blends in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Firewall; using global::App.Controls;

internal sealed class ToneLabel : Control {
  private Level tone;
  public ToneLabel() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = Color.White;
    TabStop = false;
    Size = DialogFrame.MeasureChip("");
  }
  public Level Tone {
    get => tone;
    set {
      tone = value;
      Invalidate();
    }
  }
  protected override void OnTextChanged(EventArgs e) {
    base.OnTextChanged(e);
    Size = DialogFrame.MeasureChip(Text);
    Invalidate();
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(DialogFrame.OpaqueBackground(Parent ?? this));
    DialogFrame.DrawChip(g, ClientRectangle, Text, tone);
  }
}

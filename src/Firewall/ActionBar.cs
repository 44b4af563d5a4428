/*
 * A footer panel for dialogs that styles, sizes and lines up buttons and labels. Controls added
 * with AddLeft are placed left to right from the left edge. Controls added with AddRight are
 * stacked against the right edge. A stretchable label on the left takes whatever width the right
 * group leaves free. When a form is found, its accept button may be restyled as the primary
 * action. MinWidth reports how narrow the bar can get while every control stays fully visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Firewall; using global::App.Controls;

internal sealed class ActionBar : Panel {
  private static int Px(float value) {
    return Theme.ScaleToPixels(value);
  }

  private readonly List<Control> leftControls = [], rightControls = [];
  public ActionBar() {
    SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = DialogFrame.PaleFill;
    Height = Px(56);
  }
  public void AddLeft(Control control) {
    Prepare(control, true);
    leftControls.Add(control);
    Controls.Add(control);
  }
  public void AddRight(Control control) {
    Prepare(control, false);
    rightControls.Add(control);
    Controls.Add(control);
  }
  /// <summary>
  /// Buttons on the left are always restyled as Link. Buttons on the right get Plain only if
  /// nothing styled them before. Labels that are not auto-sized and not links get ellipsis, since
  /// OnLayout may shrink them.
  /// </summary>
  static void Prepare(Control control, bool left) {
    if (control is Button button) {
      if (left) DialogFrame.StyleButton(button, Phase.Link);
      else if (!DialogFrame.IsStyled(button)) DialogFrame.StyleButton(button, Phase.Plain);
      SizeButton(button, left);
    } else if (control is Label label && control is not LinkLabel && !label.AutoSize) label.AutoEllipsis = true;
  }
  static void SizeButton(Button button, bool left) {
    button.Height = Px(32);
    // A right button keeps its current width if that is wider than the width its role asks for. A
    // left button takes the role width exactly.
    button.Width = Math.Max(left ? 0 : button.Width, DialogFrame.ButtonWidth(button, DialogFrame.GetButtonRole(button)));
  }

  protected override void OnParentChanged(EventArgs e) {
    base.OnParentChanged(e);
    PromoteAcceptButton();
  }
  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    PromoteAcceptButton();
  }
  /// <summary>
  /// This runs on both parent change and handle creation because FindForm can return null until the
  /// bar sits inside a form. It only acts on an accept button that was added with AddRight, has the
  /// Standard role and passes the IsPrimaryStyled check.
  /// </summary>
  void PromoteAcceptButton() {
    if (FindForm() is not { AcceptButton: Button accept } ||
      !rightControls.Contains(accept) ||
      DialogFrame.GetButtonRole(accept) != Phase.Standard ||
      !DialogFrame.IsPrimaryStyled(accept)) return;
    DialogFrame.StyleButton(accept, Phase.Primary);
    SizeButton(accept, false);
    PerformLayout();
  }

  public int MinWidth {
    get {
      // Stretchable labels count as 120 px here, while every other control counts at its actual
      // width. For example, one such label plus two 90 px buttons at 100% scale gives
      // 40+180+120+16+16 = 372.
      int width = Px(40) + rightControls.Sum(ControlWidth) + leftControls.Sum(MinControlWidth) + Px(8) * Math.Max(0, leftControls.Count + rightControls.Count - 1) + Px(16);
      return width;
    }
  }
  private static int ControlWidth(Control control) => control.Width;
  private static int MinControlWidth(Control control) => control is Label { AutoSize: false } and not LinkLabel ? Px(120) : control.Width;
  protected override void OnLayout(LayoutEventArgs e) {
    base.OnLayout(e);
    int margin = Px(20), gap = Px(8), right = Width - margin;
    // Right controls are placed from last to first, so the first control added ends up leftmost in
    // the right group. After the loop, `right` is the free edge, with one trailing gap already
    // taken off.
    for (int i = rightControls.Count - 1; i >= 0; i--) {
      Control control = rightControls[i];
      right -= control.Width;
      control.Location = new Point(right, (Height - control.Height) / 2);
      right -= gap;
    }
    int left = margin - Px(4);
    foreach (Control control in leftControls) {
      if (control is Label { AutoSize: false } and not LinkLabel) {
        // The label fills the space up to the right group, with a floor of 40 px. For example, a
        // 400 px bar with one 80 px button gives right = 292 and a label width of 292 - 16 = 276.
        control.Width = Math.Max(Px(40), right - left);
        control.Height = Math.Min(Math.Max(control.Height, Px(18)), Height - Px(8));
      }
      control.Location = new Point(left, (Height - control.Height) / 2);
      left += control.Width + Px(4);
    }
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    using var pen = new Pen(DialogFrame.DisabledFill);
    e.Graphics.DrawLine(pen, 0, 0, Width, 0);
  }
}

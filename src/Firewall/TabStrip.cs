/*
 * Replaces the look of a WinForms TabControl's own tab headers with a custom-drawn strip of text
 * tabs. The strip underlines the selected tab and highlights the tab under the mouse. The
 * constructor shrinks the native headers to 1x1 flat buttons and repaints the strip whenever the
 * selection changes. AttachToTabs hooks each new tab control handle through HandleSuppressor. Tab
 * rectangles are re-measured on every paint and hit test, so they follow the current page texts.
 * Clicks set SelectedIndex on the tab control, which then triggers a repaint through the
 * SelectedIndexChanged handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Firewall; using global::App.Controls;

internal sealed class TabStrip : Control {
  private static int Px(float value) {
    return Theme.ScaleToPixels(value);
  }

  private readonly TabControl tabControl;
  private readonly List<Rectangle> tabBounds = [];
  private int hoverIndex = -1;

  sealed class HandleSuppressor : NativeWindow {
    private const int TcmAdjustRect = 4904;
    /// <summary>
    /// Messages with this id and a zero WParam return 1 without reaching the default handler. Every
    /// other message passes through unchanged.
    /// </summary>
    protected override void WndProc(ref Message m) {
      if (m.Msg == TcmAdjustRect && m.WParam == IntPtr.Zero) m.Result = (IntPtr)1;
      else base.WndProc(ref m);
    }
  }

  private HandleSuppressor? suppressor;
  public TabStrip(TabControl tabs) {
    tabControl = tabs;
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = Color.White;
    TabStop = false;
    Height = Px(36);
    Cursor = Cursors.Hand;
    tabs.Appearance = TabAppearance.FlatButtons;
    tabs.SizeMode = TabSizeMode.Fixed;
    tabs.ItemSize = new(1, 1);
    foreach (TabPage page in tabs.TabPages) {
      page.UseVisualStyleBackColor = false;
      page.BackColor = Color.White;
    }
    tabs.SelectedIndexChanged += (_, _) => Invalidate();
    tabs.HandleCreated += (_, _) => AttachToTabs(tabs);
    if (tabs.IsHandleCreated) AttachToTabs(tabs);
  }
  /// <summary>
  /// A new suppressor is attached every time the tab control creates a handle. The posted resize by
  /// one pixel and back forces the tab control to lay itself out again once the hook is in place.
  /// Exceptions from BeginInvoke are swallowed.
  /// </summary>
  void AttachToTabs(TabControl tabs) {
    suppressor = new();
    suppressor.AssignHandle(tabs.Handle);
    try {
      tabs.BeginInvoke(() => {
        Size size = tabs.Size;
        tabs.Size = new(size.Width, size.Height + 1);
        tabs.Size = size;
        tabs.PerformLayout();
      });
    }
    catch { }
  }
  public override Size GetPreferredSize(Size proposed) => new(Math.Max(proposed.Width, Px(100)), Px(36));
  private Font TabFont(bool selected) => selected ? DialogFrame.BodyBold : DialogFrame.Body;
  void MeasureTabs() {
    tabBounds.Clear();
    int x = Px(4);
    for (int i = 0; i < tabControl.TabPages.Count; i++) {
      string text = tabControl.TabPages[i].Text ?? "";
      // Widths are always measured with the bold font, so a tab does not change width when it
      // becomes selected. Each tab then gets 22 px of spacing after it, starting from x = 4.
      int width = TextRenderer.MeasureText(text, DialogFrame.BodyBold, new(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
      tabBounds.Add(new(x, 0, width, Height));
      x += width + Px(22);
    }
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(BackColor);
    MeasureTabs();
    using (var pen = new Pen(DialogFrame.DisabledFill)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    for (int i = 0; i < tabBounds.Count; i++) {
      bool selected = i == tabControl.SelectedIndex;
      Rectangle tab = tabBounds[i];
      Color color = selected ? DialogFrame.LinkColor : i == hoverIndex ? DialogFrame.TextColor : DialogFrame.MutedTextColor;
      // The text rectangle is 4 px wider than the measured width, and its bottom 2 px are left
      // free for the selection underline.
      TextRenderer.DrawText(g, tabControl.TabPages[i].Text ?? "", TabFont(selected), new Rectangle(tab.X, 0, tab.Width + Px(4), Height - Px(2)), color, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
      if (selected) using (var brush = new SolidBrush(DialogFrame.LinkColor)) g.FillRectangle(brush, tab.X, Height - Px(2), tab.Width, Px(2));
    }
  }
  int HitTest(Point point) {
    MeasureTabs();
    for (int i = 0; i < tabBounds.Count; i++) if (tabBounds[i].Contains(point)) return i;
    return -1;
  }
  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    int index = HitTest(e.Location);
    if (index != hoverIndex) { hoverIndex = index; Invalidate(); }
    Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
  }
  protected override void OnMouseLeave(EventArgs e) {
    base.OnMouseLeave(e);
    if (hoverIndex != -1) { hoverIndex = -1; Invalidate(); }
  }
  protected override void OnMouseDown(MouseEventArgs e) {
    base.OnMouseDown(e);
    int index = HitTest(e.Location);
    // Only a left click on a different tab changes the selection. Focus then moves to the tab
    // control itself.
    if (e.Button == MouseButtons.Left && index >= 0 && index != tabControl.SelectedIndex) { tabControl.SelectedIndex = index; tabControl.Focus(); }
  }
}

/*
 * A card that shows a rounded status icon, then a bold title and an optional muted purpose line,
 * then wrapped "chips" built from Items. The colours of the icon come from State. LayoutChips
 * drives both the height calculation and the painting, so the two always agree on how the chips
 * wrap. GetPreferredHeight adds up the same title, purpose and chip heights that OnPaint uses to
 * center the text block. The card therefore reports a height that fits its content at a given
 * width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Firewall; using global::App.Controls;


internal sealed class OptionCard : Control {
  /// <summary>
  /// Chip positions are relative to the top-left corner of the text column. A row wraps only when
  /// it already holds a chip, so a chip wider than the column stays on its own row and is clamped
  /// to the column width. For example, with a 200 px column and three 80 px chips, they land at x =
  /// 0 and x = 86, and the third wraps to a new row.
  /// </summary>
  private List<Rectangle> LayoutChips(int width) {
    List<Rectangle> rects = [];
    int x = 0, y = 0, maxWidth = TextWidth(width);
    foreach (KeyValuePair<string, Level> item in Items) {
      Size size = DialogFrame.MeasureChip(item.Key);
      if (x > 0 && x + size.Width > maxWidth) {
        x = 0;
        y += size.Height + Px(ChipRowGap);
      }
      rects.Add(new Rectangle(x, y, Math.Min(size.Width, maxWidth), size.Height));
      x += size.Width + Px(ChipGap);
    }
    return rects;
  }
  private int ChipsHeight(int width) {
    if (Items.Count == 0) return 0;
    var rects = LayoutChips(width);
    // This is the bottom of the last chip plus the gap that OnPaint leaves above the first chip
    // row.
    return Px(ChipGap) + rects[rects.Count - 1].Bottom;
  }

  private static int Px(float value) {
    return Theme.ScaleToPixels(value);
  }
  const int ChipRowGap = 4;
  const int ChipGap = 6;

  private static Font TitleF => Theme.GetCachedFont(12, FontStyle.Bold);
  const int IconLeft = 20;
  const int IconSize = 40;
  const int Spacing = 14;
  public string Glyph = "";
  public string Title = "", Purpose = "";
  public Mode2 State = Mode2.Disabled;
  public Color TitleColor = DialogFrame.TextColor, PurposeColor = DialogFrame.MutedTextColor;
  /// <summary>
  /// Items are drawn in list order, and the key is the chip text. The index of each chip rectangle
  /// matches its Items entry.
  /// </summary>
  public readonly List<KeyValuePair<string, Level>> Items = [];

  public OptionCard() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = Color.White;
    TabStop = false;
  }

  private int TextX => Px(IconLeft) + Px(IconSize) + Px(Spacing);
  /// <summary>
  /// The unscaled floor of 40 keeps the text column from going negative or zero on very narrow
  /// cards.
  /// </summary>
  private int TextWidth(int width) => Math.Max(40, width - TextX - Px(IconLeft));
  /// <summary>
  /// An empty title is measured as a space, so the title line keeps its height even when no title
  /// text is set.
  /// </summary>
  private int TitleHeight(int width) => (int)Math.Ceiling(Theme.MeasureText(Title.Length == 0 ? " " : Title, TitleF, TextWidth(width)).Height);
  const int PurposeFontSize = 9;
  private static Font PurposeF => Theme.GetCachedFont(PurposeFontSize, FontStyle.Regular);
  private int PurposeHeight(int width) => Purpose.Length == 0 ? 0 : (int)Math.Ceiling(Theme.MeasureText(Purpose, PurposeF, TextWidth(width)).Height);
  /// <summary>
  /// The preferred height never drops below 72 px. The extra 1 px leaves room for the bottom
  /// separator line.
  /// </summary>
  public int GetPreferredHeight(int width) => Math.Max(Px(72), Px(Spacing) * 2 + TitleHeight(width) + (Purpose.Length > 0 ? Px(1) + PurposeHeight(width) : 0) + ChipsHeight(width) + 1);
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    Rectangle bounds = ClientRectangle;
    g.Clear(BackColor);
    if (bounds.Width <= 0 || bounds.Height <= 0) return;
    Theme.ApplySmoothing(g);

    // Auto uses accent colours and Enabled uses warning fill with a caution glyph. Every other
    // State falls through to danger fill with a link-coloured glyph.
    Color fill = State == Mode2.Auto ? DialogFrame.AccentFill : State == Mode2.Enabled ? DialogFrame.WarningFill : DialogFrame.DangerFill;
    Color glyphColor = State == Mode2.Auto ? DialogFrame.AccentColor : State == Mode2.Enabled ? DialogFrame.CautionFill : DialogFrame.LinkColor;
    int iconSize = Px(IconSize), iconX = Px(IconLeft);
    // The icon is centered vertically, but never more than 16 px from the top. On tall cards with
    // many chips it stays aligned near the title.
    int iconY = Math.Min((bounds.Height - 1 - iconSize) / 2, Px(16));
    using (var path = Theme.CreateRoundedPath(new RectangleF(iconX, iconY, iconSize, iconSize), Px(10))) {
      using var brush = new SolidBrush(fill);
      g.FillPath(brush, path);
    }
    const int GlyphSize = 22;
    float glyphSize = Px(GlyphSize);
    IconPainter.DrawIcon(g, Glyph, new RectangleF(iconX + (iconSize - glyphSize) / 2, iconY + (iconSize - glyphSize) / 2, glyphSize, glyphSize), glyphColor);

    int textWidth = TextWidth(bounds.Width), titleHeight = TitleHeight(bounds.Width), purposeHeight = PurposeHeight(bounds.Width), chipsHeight = ChipsHeight(bounds.Width);
    // The text block is centered vertically, but kept at least 8 px below the top edge.
    int contentHeight = titleHeight + (purposeHeight > 0 ? Px(1) + purposeHeight : 0) + chipsHeight, top = Math.Max(Px(8), (bounds.Height - 1 - contentHeight) / 2);
    using (var format = new StringFormat { HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None, Trimming = StringTrimming.EllipsisCharacter }) {
      using var brush = new SolidBrush(TitleColor);
      g.DrawString(Title, TitleF, brush, new RectangleF(TextX, top, textWidth, titleHeight + 2), format);
      if (purposeHeight > 0) {
        using var purposeBrush = new SolidBrush(PurposeColor);
        g.DrawString(Purpose, PurposeF, purposeBrush, new RectangleF(TextX, top + titleHeight + Px(1), textWidth, purposeHeight + 2), format);
      }
    }
    if (chipsHeight > 0) {
      // The chip rectangles are shifted by TextX and by this top value to turn their
      // column-relative positions into positions on the card.
      int chipTop = top + titleHeight + (purposeHeight > 0 ? Px(1) + purposeHeight : 0) + Px(ChipGap);
      List<Rectangle> chips = LayoutChips(bounds.Width);
      for (int i = 0; i < chips.Count; i++) DialogFrame.DrawChip(g, new Rectangle(TextX + chips[i].X, chipTop + chips[i].Y, chips[i].Width, chips[i].Height), Items[i].Key, Items[i].Value);
    }
    using var pen = new Pen(DialogFrame.DisabledFill);
    g.DrawLine(pen, 0, bounds.Height - 1, bounds.Width, bounds.Height - 1);
  }
}

namespace CyraLor;

/// <summary>
/// First-run / link screen: one card, large code, one primary action and the rest demoted —
/// a first view that answers "what is this and what do I do" in a glance, not a settings form.
/// </summary>
internal class CardScreen : Panel
{
    /// <summary>
    /// Subclasses put their content into Card; Center resizes its labels and panels to the card's
    /// text width on every resize.
    /// </summary>
    protected readonly FlowLayoutPanel Card;
    private bool arranging; // centering moves a child, which re-fires the container's resize

    public CardScreen()
    {
        Card = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Bg2,
            Padding = new Padding(Theme.S(16)),
        };
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = Theme.Bg;
        DoubleBuffered = true;
        Controls.Add(Card);
        Card.Controls.Add(Lockup());
        // Window resizes and card size changes both lead to Center; the arranging flag keeps them
        // from re-entering each other.
        Resize += (_, _) => Center();
        Card.SizeChanged += KeepRounded;
        // Triangles field, accent frame and a rounded outline — the same in both themes.
        Card.Paint += (_, e) =>
        {
            float k = Theme.K(Card);
            // The triangle field covers only a band 96 scaled pixels tall at the top of the card.
            Theme.Triangles(e.Graphics, new Rectangle(0, 0, Card.Width, (int)(96 * k)), k);
            Theme.Frame(e.Graphics, new Rectangle(0, 0, Card.Width, Card.Height), Theme.Accent, 8, 12, k);
            using var pen = new Pen(Theme.Line);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The half-pixel offset and the minus one keep the 1px outline inside the clipped card
            // edge.
            using var path = Theme.RoundPath(new RectangleF(0.5f, 0.5f, Card.Width - 1, Card.Height - 1), 14 * k);
            e.Graphics.DrawPath(pen, path);
        };
    }

    private void Center()
    {
        // Setting MaximumSize and Location changes the card's size, which re-fires KeepRounded and
        // comes back here.
        if (arranging) return;
        arranging = true;
        try
        {
            // The screen does not dictate the card's size: the container may shrink — otherwise
            // a window wider than 640px leaves the text clumped against the left edge.
            int max = Theme.S(this, 280);            // narrower than this, versions/URLs start to break
            int cap = Theme.S(this, 640);            // the card should not drift across a wide window
            // Card width is the client width minus 32, held between 280 and 640 scaled. At 100% a
            // 1000px window gives 640, and a 250px one gives 280.
            int w = Math.Max(max, Math.Min(cap, ClientSize.Width - Theme.S(this, 32)));
            int want = Theme.S(this, 220);
            // Text width is the card width minus its padding, never below 220. At 100% a 640 card
            // with 16+16 padding gives 608.
            int text = Math.Max(want, w - Card.Padding.Horizontal);
            // A height of 0 leaves the card's height unbounded, so it grows with wrapped text.
            Card.MaximumSize = new Size(w, 0);
            foreach (Control c in Card.Controls)
            {
                // The order of the checks matters: FlowLayoutPanel derives from Panel, so it must
                // be tested first.
                if (c is Label) c.MaximumSize = new Size(text, 0);
                else if (c is FlowLayoutPanel f) { f.MaximumSize = new Size(text, 0); f.PerformLayout(); }
                else if (c is Panel panel) { panel.Width = text; foreach (Control child in panel.Controls) if (child is Label) child.Width = text; }
            }
            // The card must lay out before its Width and Height are read for centering.
            Card.PerformLayout();
            // A 16px floor keeps the card from sliding off the top-left in a small window; the
            // rest scrolls.
            Card.Location = new Point(Math.Max(Theme.S(this, 16), (ClientSize.Width - Card.Width) / 2),
                                      Math.Max(Theme.S(this, 16), (ClientSize.Height - Card.Height) / 2));
            // Width 0 allows only vertical scrolling, down to the card's bottom plus a margin.
            AutoScrollMinSize = new Size(0, Card.Bottom + Theme.S(this, 16));
        }
        finally { arranging = false; }
    }

    /// <summary>logo · vertical accent separator · "Automatic", left-aligned, as one
    /// horizontal lockup at the top of the card.</summary>
    private static Control Lockup()
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, Theme.S(12)),
            BackColor = Color.Transparent,
        };
        // The logo is optional; the separator and the name are shown either way.
        if (Theme.Logo != null)
            row.Controls.Add(new PictureBox
            {
                Image = Theme.Logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Width = Theme.S(90),
                Height = Theme.S(28),
                Margin = new Padding(0, Theme.S(7), Theme.S(12), 0)
            });
        row.Controls.Add(new Panel { Width = Theme.S(1), Height = Theme.S(26), BackColor = Theme.Accent, Margin = new Padding(0, Theme.S(7), Theme.S(10), 0) });
        row.Controls.Add(new Label
        {
            UseCompatibleTextRendering = true,
            Text = "Automatic",
            Font = Theme.Head(15),
            ForeColor = Theme.Accent,
            AutoSize = true,
            Margin = new Padding(0, Theme.S(9), 0, 0)
        });
        return row;
    }

    /// <summary>
    /// Width and bottom are unscaled pixels passed through Theme.S. Center later overrides
    /// MaximumSize for labels in the card.
    /// </summary>
    protected static Label Text(string text, Font font, Color color, int width = 520, int bottom = 10)
    {
        return new Label
        {
            // The brand letterforms live in the display grotesk — one glyph form per name.
            UseCompatibleTextRendering = font.FontFamily.Name == Theme.Display.Name,
            Text = text,
            Font = font,
            ForeColor = color,
            AutoSize = true,
            MaximumSize = new Size(Theme.S(width), 0),
            Margin = new Padding(0, 0, 0, Theme.S(bottom)),
            BackColor = Color.Transparent
        };
    }

    /// <summary>The rounded card is a Region; a Region is not DPI-aware, so the rounding has
    /// to follow the card's current pixel size and scale, or it saws off the text after a move
    /// to another monitor.</summary>
    private void KeepRounded(object? s, EventArgs e)
    {
        // A zero-sized card gets no region, but it is still centered.
        if (Card.Width > 0 && Card.Height > 0)
        {
            using var path = Theme.RoundPath(new RectangleF(0, 0, Card.Width, Card.Height), 14 * Theme.K(Card));
            // The previous region is released on every resize before it is replaced.
            Card.Region?.Dispose();
            Card.Region = new Region(path);
        }
        Center();
    }
}

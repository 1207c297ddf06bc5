/*
 * Builds a themed modal dialog whose body is a top-down flow panel: a header with an optional
 * logo, eyebrow and title, then the message label, then any checkboxes, inputs, lines, links or
 * embedded controls the caller adds, with the button row kept last. Callers construct it, add
 * content and buttons, then call ShowDialog. Add buttons set DialogResult and close the dialog,
 * while Action buttons run a callback and leave it open. Widths are recalculated by ArrangeBody
 * whenever the body resizes, and once the dialog is shown FitHeight sizes it to its content,
 * capped by the screen. Notice and About build, show and dispose a dialog in one call.
 */
namespace CyraLor {
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Text;
    using System.Runtime.InteropServices;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Windows.Forms;
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Win32;
    
    internal sealed class NorrorioDialog : Form {
        private readonly FlowLayoutPanel body;
        private readonly FlowLayoutPanel buttons;
        /// <summary>
        /// Re-entry guard: ArrangeBody changes size limits and calls PerformLayout, which can
        /// resize the body and raise SizeChanged again. While this flag is set, that nested call
        /// returns at once.
        /// </summary>
        private bool arranging;
        /// <summary>
        /// The width is in unscaled units and is passed through Theme.S wherever it sets a size.
        /// The message label's wrap width is the same figure less 60.
        /// </summary>
        public NorrorioDialog(string title, string eyebrow, string text, int width = 520) {
            Text = title; Icon = Program.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg2; ForeColor = Theme.Ink;
            AutoScaleMode = AutoScaleMode.Dpi;
            Theme.DarkTitle(this);
            body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true,
                Padding = new Padding(Theme.S(16)), BackColor = Theme.Bg2 };
            // Шапка – один блок: логотип и eyebrow+заголовок.
            FlowLayoutPanel head = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Margin = new Padding(0, 0, 0, Theme.S(12)), BackColor = Color.Transparent };
            if (Theme.Logo != null) head.Controls.Add(new PictureBox { Image = Theme.Logo, SizeMode = PictureBoxSizeMode.Zoom,
                Width = Theme.S(40), Height = Theme.S(40),
                Margin = new Padding(0, 0, Theme.S(12), 0) });
            FlowLayoutPanel titles = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = Color.Transparent, Margin = new Padding(0, Theme.S(2), 0, 0) };
            titles.Controls.Add(Theme.Eyebrow(eyebrow));
            titles.Controls.Add(new Label { UseCompatibleTextRendering = true, Text = title, Font = Theme.Head(15), ForeColor = Theme.Ink,
                AutoSize = true, Margin = new Padding(0, Theme.S(4), 0, 0) });
            head.Controls.Add(titles); body.Controls.Add(head);
            body.Controls.Add(new Label { Text = text, Font = Theme.Body(10.5f), ForeColor = Theme.Muted, AutoSize = true,
                MaximumSize = new Size(Theme.S(width - 60), 0), Margin = new Padding(0, 0, 0, Theme.S(10)) });
            buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, Theme.S(12), 0, 0), BackColor = Color.Transparent };
            body.Controls.Add(buttons);
            Controls.Add(body);
            // Draws the triangle decoration across the top band of the body, 96 units tall scaled
            // by the factor Theme.K returns for the body.
            body.Paint += (_, e) => { float k = Theme.K(body); Theme.Triangles(e.Graphics, new Rectangle(0, 0, body.Width, (int)(96 * k)), k); };
            // Высота по умолчанию фиксирована и режет длинный текст. Подбираем её
            // по содержимому, но не выше экрана: иначе на ноутбуке окно с кнопками
            // уйдёт за нижний край.
            ClientSize = new Size(Math.Min(Theme.S(width), Math.Max(320, Screen.FromControl(this).WorkingArea.Width - Theme.S(32))),
                                  Math.Min(Theme.S(200), Screen.FromControl(this).WorkingArea.Height - Theme.S(32)));
            // This is attached after the first ClientSize assignment, so that initial resize does
            // not run an arrange pass. Every later resize of the body recalculates widths.
            body.SizeChanged += (_, _) => ArrangeBody();
            // Runs on Shown rather than in the constructor, because content is added by the caller
            // after construction and must be present before its height can be measured.
            Shown += (_, _) => FitHeight();
        }
        // ---- Единая вёрстка окна ---------------------------------------
        /// Пересчитывает ширину всего, что внутри. Кнопки переносятся на новую
        /// строку, когда в окно не помещаются. Вызывается каждый раз, когда окно
        /// меняет размер, поэтому растянутое окно подгоняет вёрстку под себя.
        private void ArrangeBody() {
            if (arranging) return;
            arranging = true;
            try {
                // The scroll bar width is always reserved, so widths do not jump when the scroll
                // bar appears. For example, a 520 px body with 16 px padding on each side and a 17
                // px scroll bar gives 520 − 32 − 17 = 471. The result never drops below 180.
                int avail = Math.Max(180, body.ClientSize.Width - body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                buttons.MaximumSize = new Size(avail, 0);
                buttons.WrapContents = true;
                foreach (Control c in body.Controls) {
                    // A MaximumSize height of 0 leaves height unlimited, so auto-sized labels,
                    // checkboxes and links wrap to the available width instead of being clipped.
                    if (c is Label || c is CheckBox || c is LinkLabel) c.MaximumSize = new Size(avail, 0);
                    else if (c is TextBox) c.Width = avail;
                    else if (c is FlowLayoutPanel f && f != buttons) {
                        // The header panel also takes this branch. Its nested panels, such as the
                        // title stack, are then capped by the loop below.
                        f.MaximumSize = new Size(avail, 0); f.WrapContents = true;
                        // Строки форм (подпись + поле, подпись + подсказка) переносят
                        // внутренние элементы: иначе поле, подсказка и кнопка «Показать»
                        // вылезали бы за правый край, как только окно перестаёт
                        // подгонять ширину под текст.
                        foreach (object o in f.Controls) {
                            // Nested rows get the available width minus a scaled 62, with a floor
                            // of 120. At 100% scaling, 471 − 62 = 409. Every control inside a row
                            // gets the same cap as the row.
                            if (o is FlowLayoutPanel row) { row.MaximumSize = new Size(Math.Max(120, avail - Theme.S(this, 62)), 0);
                                foreach (Control p in row.Controls) p.MaximumSize = row.MaximumSize; }
                        }
                    }
                }
                // Forces the flow panel to lay out again with the new limits straight away.
                body.PerformLayout();
            } finally { arranging = false; }
        }
        /// Высота окна по содержимому, но не выше экрана. Если всё не влезает,
        /// панель уходит в прокрутку – это лучше, чем кнопки за нижним краем.
        private void FitHeight() {
            ArrangeBody();
            // The panel stacks its children top-down without wrapping, so the content height is
            // the body padding plus each child's height and vertical margins.
            int content = body.Padding.Vertical + body.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical);
            int top = Screen.FromControl(this).WorkingArea.Height - SystemInformation.CaptionHeight - Theme.S(this, 48);
            // Adds 8 px of slack and limits the height to the usable screen height, but never
            // below a scaled 180. For example, 300 px of content on a 900 px limit gives 308.
            // Taller content scrolls inside the body.
            ClientSize = new Size(ClientSize.Width, Math.Min(content + 8, Math.Max(Theme.S(180), top)));
            // A second pass applies widths again against the final window size.
            ArrangeBody();
        }
        public CheckBox Check(string text, bool on) {
            CheckBox c = new CheckBox { Text = text, Checked = on, AutoSize = true, ForeColor = Theme.Ink,
                Font = Theme.Body(10.5f), Margin = new Padding(0, Theme.S(4), 0, Theme.S(4)), BackColor = Color.Transparent };
            // Moving the button panel back to the last index keeps each new control above the
            // buttons. Input, Embed, Line and Link repeat this step for the same reason.
            body.Controls.Add(c); body.Controls.SetChildIndex(buttons, body.Controls.Count - 1);
            return c;
        }
        public TextBox Input(string placeholder) {
            // The initial width comes from the client width at the time of the call; ArrangeBody
            // later replaces it with the available width.
            TextBox t = new TextBox { PlaceholderText = placeholder, Width = ClientSize.Width - Theme.S(60),
                Font = Theme.Body(10.5f), BackColor = Theme.Bg3, ForeColor = Theme.Ink,
                BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, Theme.S(4), 0, Theme.S(6)) };
            body.Controls.Add(t); body.Controls.SetChildIndex(buttons, body.Controls.Count - 1);
            return t;
        }
        /// Посторонний элемент внутри диалога (встроенный журнал, например). Нужен
        /// тот же порядок, что у подписей: иначе кнопки уезжают вверх от него.
        public void Embed(Control c) {
            body.Controls.Add(c); body.Controls.SetChildIndex(buttons, body.Controls.Count - 1);
        }
        /// Текстовая строка в шрифте окна, над кнопками.
        public void Line(string text, Color? color = null) {
            // With no colour given, the line uses Theme.Dim.
            body.Controls.Add(new Label { Text = text, Font = Theme.Body(10), ForeColor = color ?? Theme.Dim,
                AutoSize = true, MaximumSize = new Size(ClientSize.Width - Theme.S(60), 0),
                Margin = new Padding(0, Theme.S(2), 0, Theme.S(2)) });
            body.Controls.SetChildIndex(buttons, body.Controls.Count - 1);
        }
        public NorrorioButton Add(string text, DialogResult result, bool primary = false) {
            NorrorioButton b = Theme.Button(text, primary);
            b.Margin = new Padding(0, 0, Theme.S(10), 0);
            // Setting DialogResult before Close makes ShowDialog return this result to the caller.
            b.Click += (_, _) => { DialogResult = result; Close(); };
            buttons.Controls.Add(b);
            // A primary button is triggered by Enter. If several primary buttons are added, the
            // last one wins.
            if (primary) AcceptButton = b;
            // A Cancel or No button is triggered by Esc, and again the last one added wins.
            if (result == DialogResult.Cancel || result == DialogResult.No) CancelButton = b;
            return b;
        }
        /// Кнопка, которая не закрывает окно: проверить, обновить, скопировать.
        public NorrorioButton Action(string text, Action<NorrorioButton> run) {
            NorrorioButton b = Theme.Button(text, false);
            b.Margin = new Padding(0, 0, Theme.S(10), 0);
            // The callback receives the button itself, so it can change the button's text to
            // report its outcome.
            b.Click += (_, _) => run(b);
            buttons.Controls.Add(b);
            return b;
        }
        /// Одна подпись с кнопкой «Понятно». Замена MessageBox-инфо в новом
        /// стиле: подпись выше кнопок, ничего не наезжает на текст.
        public static void Notice(IWin32Window owner, string title, string eyebrow, string text, string detail = null) {
            // The dialog is disposed as soon as ShowDialog returns.
            using (NorrorioDialog d = new NorrorioDialog(title, eyebrow, text)) {
                if (!string.IsNullOrWhiteSpace(detail)) d.Line(detail);
                d.Add(L.T("Понятно", "OK"), DialogResult.OK, true);
                // The dialog is centred on the owner only when an owner is given. Otherwise it
                // keeps the screen centring set in the constructor.
                if (owner != null) d.StartPosition = FormStartPosition.CenterParent;
                d.ShowDialog(owner);
            }
        }
        /// <summary>Ссылка, открываемая в браузере.</summary>
        public void Link(string text, string url) {
            LinkLabel l = new LinkLabel { Text = text, AutoSize = true, LinkColor = Theme.Accent, ActiveLinkColor = Theme.Ink,
                Font = Theme.Body(10f), Margin = new Padding(0, Theme.S(4), 0, Theme.S(4)) };
            // The address is not opened here; it is handed to Program.OpenInBrowser when the link
            // is clicked.
            l.LinkClicked += (_, _) => Program.OpenInBrowser(url);
            body.Controls.Add(l); body.Controls.SetChildIndex(buttons, body.Controls.Count - 1);
        }
        public static void About(Uri server, string user, System.Func<string> diagnostics = null) {
            using (NorrorioDialog d = new NorrorioDialog("CyraLor", L.T("О программе", "About"), L.T("Кабинет компании и сигналы о подключениях в трее.", "Your company dashboard and connection alerts in the tray.")))
            {
                d.Line(L.T("Версия ", "Version ") + Program.Version + " · " + RuntimeInfo());
                d.Line(L.T("Кабинет: ", "Dashboard: ") + server.GetLeftPart(UriPartial.Authority));
                d.Line(L.T("Компьютер: ", "Computer: ") + Environment.MachineName +
                       (user != null ? L.T(" · привязан: ", " · linked: ") + user : L.T(" · не привязан", " · not linked")));
                d.Line("Example Works® ©2026");
                d.Link("norrorio.example/automatic", "https://norrorio.example/automatic");
                d.Add(L.T("Закрыть", "Close"), DialogResult.OK, true);
                // The support button is added only when the caller supplies a diagnostics source.
                if (diagnostics != null)
                    d.Action(L.T("Сведения для поддержки", "Copy support info"), b => {
                        // Буфер обмена иногда занят другой программой и бросает
                        // исключение.
                        try {
                            // The diagnostics text is produced at click time, so it reflects the
                            // state at that moment rather than when the dialog opened.
                            Clipboard.SetText(diagnostics());
                            b.Text = L.T("Скопировано", "Copied").ToUpperInvariant();
                        } catch { b.Text = L.T("Не скопировалось", "Copy failed").ToUpperInvariant(); }
                        // Repaints the custom button so its new text is shown.
                        b.Invalidate();
                    });
                // Shown without an owner, so the dialog stays centred on the screen.
                d.ShowDialog();
            }
        }
        /// <summary>Платформа процесса для строки версии.</summary>
        private static string RuntimeInfo() {
            // Reports "Windows x64" only for a 64-bit process; otherwise it reports plain
            // "Windows".
            return Environment.Is64BitProcess ? "Windows x64" : "Windows";
        }
    }
}

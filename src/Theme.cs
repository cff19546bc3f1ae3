/*
 * Supplies the shared palette and the builders from which windows are assembled. Apply styles a
 * form and returns a padded fill panel, and Attach docks one content control into that panel, so
 * Apply must come first. The smaller factories create inputs, labels, buttons, button rows and
 * equal-width tables for that content. Info, Error and Confirm show a modal NoticeWindow owned by
 * the given window. BrandCard, BrandButton and BrandProgress paint themselves: a border, a text
 * face that can wrap and turns grey when disabled, and a segment moved by a timer while busy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RiftConduit
{
    /// <summary>
    /// The brand's colours and the factory for the controls every window is built from.
    /// </summary>
    internal static class Theme
    {
        internal static readonly Color Background = Color.FromArgb(238, 242, 247);
        internal static readonly Color Card = Color.White;
        internal static readonly Color Text = Color.FromArgb(22, 34, 56);
        internal static readonly Color Muted = Color.FromArgb(96, 108, 128);
        internal static readonly Color Warning = Color.FromArgb(190, 70, 20);
        internal static readonly Color NavyButton = Color.FromArgb(20, 45, 95);

        /// <summary>
        /// Styles the form and returns its padded surface for Attach. Only the main window gets
        /// the header with the product's name.
        /// </summary>
        internal static Panel Apply(Form form, int width, int height, bool main)
        {
            form.Text = "CynoVan RiftConduit 2.1.0";
            form.Font = new Font("Segoe UI", 10F);
            form.BackColor = Background;
            form.ForeColor = Text;
            form.ClientSize = new Size(width, height);
            form.StartPosition = FormStartPosition.CenterScreen;
            // Docked Fill, the surface takes whatever space the header leaves, and its 18-pixel
            // padding keeps attached content away from the window edges.
            Panel surface = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18), BackColor = Background };
            form.Controls.Add(surface);
            if (main)
            {
                // Added after the surface, so docking gives the header the top edge first.
                Label header = new Label { Text = "CynoVan RiftConduit", Dock = DockStyle.Top, Height = 46, Padding = new Padding(18, 12, 18, 0) };
                header.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
                header.ForeColor = NavyButton;
                form.Controls.Add(header);
            }
            return surface;
        }

        /// <summary>
        /// Fill docking makes the content cover the surface's padded area. Content already on the
        /// surface is left in place.
        /// </summary>
        internal static void Attach(Panel surface, Control content)
        {
            content.Dock = DockStyle.Fill;
            surface.Controls.Add(content);
        }

        internal static TextBox Input()
        {
            return new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10.5F), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 3, 0, 3) };
        }

        internal static Label Label(string text)
        {
            // With AutoSize off and Fill docking, the label takes the size of its table cell and
            // starts its text at the top left. The transparent background lets the card or surface
            // behind it show.
            return new Label { Text = text, Dock = DockStyle.Fill, AutoSize = false, ForeColor = Text, BackColor = Color.Transparent, TextAlign = ContentAlignment.TopLeft };
        }

        internal static Label Heading(string text)
        {
            // Reuses Label and changes only the font and colour, so headings keep the same docking
            // and alignment.
            Label heading = Label(text);
            heading.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            heading.ForeColor = NavyButton;
            return heading;
        }

        internal static Button Button(string text, int width)
        {
            // The object is a BrandButton typed as Button, so a caller that wants WrapText must
            // cast it.
            return new BrandButton { Text = text, Width = width, Height = 38, Margin = new Padding(0, 4, 10, 4) };
        }

        internal static FlowLayoutPanel Buttons(params Button[] buttons)
        {
            // With WrapContents off, every button stays on one line, and buttons that do not fit
            // run past the right edge instead of starting a new row.
            FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
            row.Controls.AddRange(buttons);
            return row;
        }

        /// <summary>
        /// The column styles are already in place, so callers may replace ColumnStyles[i].
        /// </summary>
        internal static TableLayoutPanel Table(int columns)
        {
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, BackColor = Card, Margin = Padding.Empty, Padding = Padding.Empty };
            // Each column gets an equal share: columns = 4 gives four styles of 25 percent. With
            // columns = 0 the loop adds nothing and the division is never evaluated.
            for (int i = 0; i < columns; i++)
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
            return table;
        }

        internal static void Info(IWin32Window owner, string title, string message)
        {
            // A form shown with ShowDialog is only hidden when it closes, so the using block
            // disposes it after the dialog returns.
            using (NoticeWindow notice = new NoticeWindow(title, message, false))
                notice.ShowDialog(owner);
        }

        internal static void Error(IWin32Window owner, Exception error)
        {
            // Only the exception's Message is shown, under a fixed title. Its type and stack trace
            // are not displayed.
            Info(owner, "Action needed", error.Message);
        }

        /// <summary>
        /// True only when the user chose the confirming button.
        /// </summary>
        internal static bool Confirm(IWin32Window owner, string title, string message)
        {
            // Any dialog result other than Yes reads as false.
            using (NoticeWindow notice = new NoticeWindow(title, message, true))
                return notice.ShowDialog(owner) == DialogResult.Yes;
        }
    }

    /// <summary>
    /// A white card with a thin border.
    /// </summary>
    internal sealed class BrandCard : Panel
    {
        internal BrandCard()
        {
            BackColor = Theme.Card;
            Padding = new Padding(12);
            Margin = Padding.Empty;
            // Double buffering together with ResizeRedraw repaints the whole card on every resize,
            // so the edge border never leaves stale lines when the card changes size.
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(Color.FromArgb(210, 218, 230)))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// A flat navy button. With WrapText set, a long text wraps onto several lines instead of
    /// being cut off.
    /// </summary>
    internal sealed class BrandButton : Button
    {
        private bool wrapText;

        internal BrandButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Theme.NavyButton;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            Cursor = Cursors.Hand;
            // Turning UseVisualStyleBackColor off lets BackColor take effect. OnPaint repaints the
            // whole face in any case.
            UseVisualStyleBackColor = false;
        }

        internal bool WrapText
        {
            get { return wrapText; }
            // Invalidate makes a change of wrapping show on the next paint, without waiting for
            // another redraw.
            set { wrapText = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing the whole face replaces the base button drawing. A disabled button gets a
            // fixed grey instead of its BackColor, and its text stays in ForeColor.
            e.Graphics.Clear(Enabled ? BackColor : Color.FromArgb(170, 180, 196));
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                (wrapText ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            // Keeps 8 pixels clear at each side and 2 at top and bottom. For a 140 by 38 button,
            // the text area is 124 by 34.
            Rectangle area = Rectangle.Inflate(ClientRectangle, -8, -2);
            TextRenderer.DrawText(e.Graphics, Text, Font, area, ForeColor, flags);
            // The focus rectangle sits 3 pixels inside the edge. It is drawn only while the button
            // has focus and Windows asks for focus cues, for example after keyboard navigation.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3), ForeColor, BackColor);
        }
    }

    internal sealed class BrandCheckBox : CheckBox
    {
        internal BrandCheckBox()
        {
            ForeColor = Theme.Text;
            BackColor = Color.Transparent;
            Font = new Font("Segoe UI", 10F);
        }
    }

    /// <summary>
    /// A thin bar; while Busy is set a segment runs across it.
    /// </summary>
    internal sealed class BrandProgress : Control
    {
        /// <summary>
        /// A 40 ms interval gives about 25 animation steps per second.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 40 };
        private bool busy;
        private int offset;

        internal BrandProgress()
        {
            DoubleBuffered = true;
            BackColor = Theme.Card;
            Height = 4;
            // Each tick moves the segment 8 pixels, and the offset wraps at Width + Width / 3 + 1.
            // The segment ends at offset, so it slides in from the left and leaves the right edge
            // completely before starting again. For Width 300, the segment is 100 pixels and the
            // offset wraps at 401.
            timer.Tick += delegate { offset = (offset + 8) % (Width + Width / 3 + 1); Invalidate(); };
        }

        internal bool Busy
        {
            get { return busy; }
            // Setting Busy always resets the offset to 0 and starts or stops the timer. Clearing
            // it gives an empty bar on the next paint.
            set { busy = value; offset = 0; timer.Enabled = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!busy) return;
            // Math.Max stops a bar narrower than 3 pixels from getting a zero-width segment.
            int segment = Math.Max(Width / 3, 1);
            using (SolidBrush brush = new SolidBrush(Theme.NavyButton))
                e.Graphics.FillRectangle(brush, offset - segment, 0, segment, Height);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to this control and is disposed with it, which also stops further
            // ticks.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}

/*
 * Shows a modal dialog with a title, a read-only scrollable message and either one OK button or,
 * in confirmation mode, a choice between "Disable backup" (DialogResult.Yes) and "Keep enabled"
 * (DialogResult.No), which the caller reads after ShowDialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RiftConduit
{
    internal sealed class NoticeWindow : Form
    {
        internal NoticeWindow(string title, string message, bool confirmation)
        {
            Panel page = Theme.Apply(this, 760, 470, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "CynoVan RiftConduit 2.1.0 - " + title;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BrandCard card = new BrandCard();
            card.Dock = DockStyle.Fill;
            card.MinimumSize = new Size(0, 245);
            TableLayoutPanel layout = Theme.Table(1);
            layout.RowCount = 3;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            layout.Controls.Add(Theme.Heading(title), 0, 0);
            TextBox body = Theme.Input();
            body.Multiline = true;
            body.ReadOnly = true;
            body.WordWrap = true;
            body.Text = message;
            body.BackColor = Theme.Card;
            body.BorderStyle = BorderStyle.None;
            body.Font = new Font("Segoe UI", 10.5F);
            body.ScrollBars = ScrollBars.Vertical;
            body.AccessibleName = title;
            body.TabIndex = 0;
            // The message box is left out of tab order so keyboard focus starts on a button.
            body.TabStop = false;
            layout.Controls.Add(body, 0, 1);
            Button ok = Theme.Button(confirmation ? "Disable backup" : "OK", 190);
            ok.DialogResult = confirmation ? DialogResult.Yes : DialogResult.OK;
            FlowLayoutPanel buttons = Theme.Buttons();
            buttons.TabIndex = 1;
            if (confirmation)
            {
                Button keep = Theme.Button("Keep enabled", 190);
                keep.DialogResult = DialogResult.No;
                buttons.Controls.Add(keep);
                buttons.Controls.Add(ok);
                // In confirmation mode Enter and Escape both choose "Keep enabled", so disabling
                // needs a deliberate click.
                AcceptButton = keep; CancelButton = keep;
            }
            else { buttons.Controls.Add(ok); AcceptButton = ok; CancelButton = ok; }
            layout.Controls.Add(buttons, 0, 2);
            card.Controls.Add(layout);
            Theme.Attach(page, card);
            ActiveControl = (Control)AcceptButton;
            // Focus is set again once the form is shown so the accept button holds it.
            Shown += delegate { ActiveControl = (Control)AcceptButton; };
        }
    }
}

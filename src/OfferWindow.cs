/*
 * Holds three dialogs for the first administrator account. OfferWindow closes with OK when the
 * user chooses to create one and Cancel for later; its third button opens connection help without
 * closing. AccountWindow reads a name and a password typed twice, then checks the license and
 * creates the account on a worker thread. If licensing still allows running, it then shows
 * AccountCreatedWindow with the saved file path, and it closes with OK. AccountCreatedWindow shows
 * that path, a plain-text password warning, a help link and the instructions file name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RiftConduit
{
    internal sealed class OfferWindow : Form
    {
        internal OfferWindow()
        {
            Panel page = Theme.Apply(this, 760, 480, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BrandCard card = new BrandCard();
            card.Dock = DockStyle.Fill;
            card.MinimumSize = new Size(0, 276);
            TableLayoutPanel layout = Theme.Table(1);
            layout.RowCount = 4;
            // Absolute pixel heights for heading, message, create button and choice row, in that
            // order.
            foreach (int height in new int[] { 38, 100, 54, 60 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(Theme.Heading("Your SFTP server is ready"), 0, 0);
            layout.Controls.Add(Theme.Label("SFTP is on and listening on port 22.\r\n\r\nCreate an administrator account for your SFTP client.\r\nYour new connection details will be saved to your Desktop."), 0, 1);
            Button create = Theme.Button("Create your administrative user account now", 600);
            // DialogResult alone closes the modal form with OK; no click handler is needed.
            create.DialogResult = DialogResult.OK; create.Dock = DockStyle.Fill;
            create.Margin = new Padding(0, 4, 0, 8);
            layout.Controls.Add(create, 0, 2);
            TableLayoutPanel choiceRow = Theme.Table(2);
            choiceRow.RowCount = 1;
            choiceRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            choiceRow.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, 180F);
            choiceRow.ColumnStyles[1] = new ColumnStyle(SizeType.Percent, 100F);
            Button later = Theme.Button("I'll do this later", 180);
            later.DialogResult = DialogResult.Cancel;
            Button existing = Theme.Button("Do you already have an administrator account? Click here.", 480);
            // A Click handler with no DialogResult, so the offer stays open behind the help.
            existing.Click += delegate { ConnectionHelp.Open(this, "existing-account"); };
            later.Dock = existing.Dock = DockStyle.Fill; later.Margin = new Padding(0, 4, 12, 4); existing.Margin = new Padding(0, 4, 0, 4);
            ((BrandButton)existing).WrapText = true;
            later.TabIndex = 0;
            existing.TabIndex = 1;
            choiceRow.Controls.Add(later, 0, 0);
            choiceRow.Controls.Add(existing, 1, 0);
            layout.Controls.Add(choiceRow, 0, 3);
            card.Controls.Add(layout);
            Theme.Attach(page, card);
            // Enter creates the account; Escape means later.
            AcceptButton = create;
            CancelButton = later;
        }
    }

    internal sealed class AccountWindow : Form
    {
        private readonly TextBox user;
        private readonly TextBox password;
        private readonly TextBox confirm;
        private readonly Button create;
        /// <summary>
        /// True while the worker task runs; it blocks repeat clicks and any attempt to close the
        /// form.
        /// </summary>
        private bool busy;

        internal AccountWindow(Action<string> report)
        {
            Panel page = Theme.Apply(this, 760, 680, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BrandCard card = new BrandCard();
            card.Dock = DockStyle.Fill;
            card.MinimumSize = new Size(0, 462);
            TableLayoutPanel layout = Theme.Table(1);
            layout.RowCount = 11;
            // Eleven fixed heights: heading, note, three label and input pairs, generate row,
            // warning and buttons.
            foreach (int height in new int[] { 32, 38, 26, 38, 26, 38, 26, 38, 54, 60, 54 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(Theme.Heading("Create an administrative account"), 0, 0);
            layout.Controls.Add(Theme.Label("Use these credentials to connect through RaiDrive or WinSCP."), 0, 1);
            user = Theme.Input(); password = Theme.Input(); confirm = Theme.Input();
            create = Theme.Button("Create account and save details", 330);
            user.Text = "RiftConduitAdmin";
            user.MaxLength = 20;
            user.AccessibleName = "Account name";
            user.TabIndex = 0;
            password.UseSystemPasswordChar = confirm.UseSystemPasswordChar = true;
            // MaxLength caps typed input at 127, the label's upper bound.
            password.MaxLength = confirm.MaxLength = 127;
            password.AccessibleName = "Password"; confirm.AccessibleName = "Confirm password";
            password.TabIndex = 1; confirm.TabIndex = 2;
            layout.Controls.Add(Theme.Label("Account name"), 0, 2);
            layout.Controls.Add(user, 0, 3);
            layout.Controls.Add(Theme.Label("Password (12-127 characters)"), 0, 4);
            layout.Controls.Add(password, 0, 5);
            layout.Controls.Add(Theme.Label("Confirm password"), 0, 6);
            layout.Controls.Add(confirm, 0, 7);
            Button generate = Theme.Button("Generate password", 220);
            FlowLayoutPanel generateLayout = Theme.Buttons(generate);
            generateLayout.TabIndex = 3;
            BrandCheckBox show = new BrandCheckBox();
            // TabIndex 1 orders it after the generate button inside generateLayout.
            show.Text = "Show password"; show.Width = 230; show.Height = 42; show.Margin = new Padding(12, 4, 0, 4); show.TabIndex = 1;
            show.CheckedChanged += delegate { password.UseSystemPasswordChar = confirm.UseSystemPasswordChar = !show.Checked; };
            generate.Click += delegate {
                // Both fields get the same generated value so the match check passes.
                try { password.Text = confirm.Text = Accounts.GeneratePassword(); }
                catch (Exception error) { Theme.Error(this, error); }
            };
            generateLayout.Controls.Add(show);
            layout.Controls.Add(generateLayout, 0, 8);
            Label warning = Theme.Label("A new local Windows administrator will be created.\r\nThe Desktop text file contains the password in plain text.\r\nA synchronized Desktop may upload that file.");
            warning.Font = new Font("Segoe UI", 9.5F);
            warning.ForeColor = Theme.Muted;
            layout.Controls.Add(warning, 0, 9);
            Button cancel = Theme.Button("Cancel", 130);
            cancel.DialogResult = DialogResult.Cancel;
            FlowLayoutPanel buttons = Theme.Buttons(create, cancel);
            buttons.TabIndex = 4; create.TabIndex = 0; cancel.TabIndex = 1;
            layout.Controls.Add(buttons, 0, 10);
            card.Controls.Add(layout);
            Theme.Attach(page, card);
            create.Click += async delegate {
                if (busy) return;
                // Only equality is checked here, before anything is disabled.
                if (password.Text != confirm.Text) { Theme.Info(this, "Passwords do not match", "Enter the same password in both password fields."); return; }
                // Text is read on the UI thread because the controls must not be touched from the
                // worker task.
                string name = user.Text;
                string secret = password.Text;
                busy = true; layout.Enabled = false;
                try
                {
                    // The license demand and account creation run off the UI thread; an exception
                    // from either comes back through await into the catch below.
                    string path = await System.Threading.Tasks.Task.Run<string>(delegate {
                        LicenseSession.DemandAccess();
                        return Accounts.CreateAdmin(name, secret, report);
                    });
                    password.Clear(); confirm.Clear();
                    // Licensing is checked again; if it no longer allows running, the success
                    // dialog is skipped but the form still closes with OK.
                    if (LicensingService.CheckAccess().CanRun)
                    {
                        using (AccountCreatedWindow created = new AccountCreatedWindow(path))
                            created.ShowDialog(this);
                    }
                    // Cleared before Close, otherwise FormClosing would cancel the close.
                    busy = false;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception error) { Theme.Error(this, error); }
                finally { secret = null; busy = false; layout.Enabled = true; }
            };
            // Every close attempt is refused while busy; otherwise both password boxes are
            // cleared.
            FormClosing += delegate (object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; return; } password.Clear(); confirm.Clear(); };
            AcceptButton = create; CancelButton = cancel;
        }
    }

    internal sealed class AccountCreatedWindow : Form
    {
        internal AccountCreatedWindow(string path)
        {
            Panel page = Theme.Apply(this, 760, 510, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "CynoVan RiftConduit 2.1.0 - Account created";
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BrandCard card = new BrandCard();
            card.Dock = DockStyle.Fill;
            card.MinimumSize = new Size(0, 316);
            TableLayoutPanel layout = Theme.Table(1);
            layout.RowCount = 7;
            // Seven fixed row heights matching the seven controls added below.
            foreach (int height in new int[] { 32, 24, 48, 28, 58, 56, 46 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(Theme.Heading("Account created"), 0, 0);
            layout.Controls.Add(Theme.Label("Connection details were saved to:"), 0, 1);
            TextBox location = Theme.Input();
            location.Multiline = true; location.ReadOnly = true; location.WordWrap = true;
            // A read-only text box lets the user select and copy the full path.
            location.Text = path; location.BackColor = Theme.Card; location.BorderStyle = BorderStyle.None;
            location.Font = new Font("Segoe UI", 10.5F); location.ScrollBars = ScrollBars.Vertical;
            location.AccessibleName = "Desktop connection details file";
            location.TabIndex = 0;
            location.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(location, 0, 2);
            layout.Controls.Add(Theme.Label("This file contains the password in plain text."), 0, 3);
            LinkLabel help = new LinkLabel();
            help.Text = "Do you want to know how you can connect to this server or computer remotely? Click here, we'll show you options.";
            help.AutoSize = false; help.Dock = DockStyle.Fill; help.TextAlign = ContentAlignment.TopLeft;
            help.BackColor = Theme.Card;
            help.ForeColor = Theme.NavyButton;
            help.LinkColor = Theme.NavyButton;
            help.ActiveLinkColor = Theme.Warning;
            help.VisitedLinkColor = Theme.NavyButton;
            help.LinkBehavior = LinkBehavior.AlwaysUnderline;
            help.Margin = new Padding(0, 8, 0, 0);
            help.TabIndex = 1;
            help.AccessibleName = "Show remote connection options";
            // Opens help while this dialog stays open.
            help.LinkClicked += delegate { ConnectionHelp.Open(this, "quick-start"); };
            layout.Controls.Add(help, 0, 4);
            // Only the file name from InstructionsPath is shown, not its folder.
            Label instructions = Theme.Label("Separate Desktop login instructions:\r\n" + System.IO.Path.GetFileName(Accounts.InstructionsPath(path)));
            instructions.Font = new Font("Segoe UI", 9.5F); instructions.ForeColor = Theme.Muted;
            instructions.TextAlign = ContentAlignment.TopLeft;
            instructions.Margin = new Padding(0, 4, 0, 0);
            instructions.AccessibleName = "Desktop login instructions file";
            layout.Controls.Add(instructions, 0, 5);
            Button okay = Theme.Button("OK", 190); okay.DialogResult = DialogResult.OK;
            okay.TabIndex = 0; okay.Height = 38; okay.Margin = new Padding(0, 4, 0, 4);
            FlowLayoutPanel buttons = Theme.Buttons(okay); buttons.TabIndex = 2; layout.Controls.Add(buttons, 0, 6);
            card.Controls.Add(layout);
            Theme.Attach(page, card);
            // Enter and Escape both close the dialog with OK.
            AcceptButton = okay; CancelButton = okay;
            Shown += delegate { ActiveControl = okay; };
        }
    }
}

/*
 * Builds the window for switching SFTP access on TCP port 22 on or off for one allowed IPv4
 * address, with an optional Tailscale range, and shows status and an activity log. The constructor
 * lays out cards in a table and wires the events. A 5-second timer polls Engine.GetStatus through
 * RefreshStatus. StartAction runs Engine.TurnOn or Engine.TurnOff on a worker thread and passes it
 * Append, which moves log lines back to the UI thread. The shared busy flag locks the controls,
 * pauses polling and blocks closing, and filling stops code-driven checkbox changes from prompting
 * the user.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RiftConduit
{
    internal sealed class MainWindow : Form
    {
        private readonly TextBox ip;
        private readonly TextBox log;
        private readonly CheckBox tail;
        private readonly Button on;
        private readonly Button off;
        private readonly Button account;
        private readonly Button exit;
        private readonly Label status;
        private readonly Label details;
        private readonly BrandProgress progress;
        private readonly Timer timer;
        /// <summary>
        /// True while a turn on or turn off runs; it disables controls, makes the timer skip
        /// polling and cancels closing.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set while code, not the user, changes tail.Checked, so the CheckedChanged handler skips
        /// its confirmation prompt.
        /// </summary>
        private bool filling;
        /// <summary>
        /// Set by CloseForLicenseExpiry; it blocks new actions, hides the "in progress" message on
        /// close and skips the account offer after turning on.
        /// </summary>
        private bool licenseExpired;

        internal MainWindow()
        {
            ip = Theme.Input(); log = Theme.Input(); tail = new BrandCheckBox { Text = "Allow full Tailscale range", Checked = true, AutoSize=false, Dock=DockStyle.Fill, Margin=new Padding(0,4,0,4) };
            on = Theme.Button("Turn On", 135); off = Theme.Button("Turn Off", 135); account = Theme.Button("Create your administrative user account now", 440); exit = Theme.Button("Exit Application", 170);
            status = Theme.Label("Checking status..."); details = Theme.Label(""); progress = new BrandProgress { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // The timer is created stopped and only starts in the Shown handler, after the first
            // status load. The shell returned here receives the layout table at the end of the
            // constructor.
            timer = new Timer { Interval = 5000 }; var shell = Theme.Apply(this, 700, 600, true); MinimumSize = new Size(650,550);

            foreach (Button b in new[] { on, off, account, exit }) { b.Height = 34; b.Margin = new Padding(0,3,10,3); }
            // Rows are config 148, spacer 8, status 76, spacer 8, activity (percent), spacer 8,
            // bottom 64 and footer 22. The fixed rows total 334, so the 454 minimum height leaves
            // the activity row at least 120.
            var table = Theme.Table(1); table.BackColor = Theme.Background; table.MinimumSize = new Size(0, 454); table.RowCount = 8;
            foreach (int h in new[] { 148, 8, 76, 8 }) table.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // activity fills remaining space
            foreach (int h in new[] { 8, 64, 22 }) table.RowStyles.Add(new RowStyle(SizeType.Absolute, h));

            var config = new BrandCard { Dock=DockStyle.Fill, Padding=new Padding(12,10,12,10) };
            // The row heights 24+32+30+42 = 128, plus 20 of vertical padding, fill the 148 config
            // row exactly.
            var configTable = Theme.Table(1); configTable.RowCount=4; foreach (int h in new[] { 24, 32, 30, 42 }) configTable.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            configTable.Controls.Add(Theme.Heading("Allowed IP address"),0,0);
            // A limit of 15 characters fits the longest dotted IPv4 form, such as 255.255.255.255.
            ip.MaxLength=15; ip.AccessibleName="Allowed IP address"; ip.TabIndex=0; configTable.Controls.Add(ip,0,1);
            tail.Text="Allow full Tailscale range  (100.64.0.0/10)"; tail.TabIndex=1; configTable.Controls.Add(tail,0,2);
            on.TabIndex=0; off.TabIndex=1; var buttonRow = Theme.Buttons(on,off); buttonRow.TabIndex=2; var port = Theme.Label("SFTP  /  TCP 22"); port.Dock=DockStyle.None; port.AutoSize=true; port.Font=new Font("Segoe UI",9f); port.Margin=new Padding(8,11,0,0); port.ForeColor=Theme.Muted; buttonRow.Controls.Add(port); configTable.Controls.Add(buttonRow,0,3);
            config.Controls.Add(configTable); table.Controls.Add(config,0,0);

            var state = new BrandCard { Dock=DockStyle.Fill, Padding=new Padding(12,8,12,8) };
            var stateTable = Theme.Table(1); stateTable.RowCount=2; stateTable.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); stateTable.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            status.Font = new Font("Segoe UI", 11F, FontStyle.Bold); stateTable.Controls.Add(status,0,0); details.ForeColor=Theme.Muted; details.Font = new Font("Segoe UI", 9F); stateTable.Controls.Add(details,0,1); state.Controls.Add(stateTable); table.Controls.Add(state,0,2);

            var activity = new BrandCard { Dock=DockStyle.Fill, Padding=new Padding(12,8,12,8) };
            var activityTable = Theme.Table(1); activityTable.RowCount=3; activityTable.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); activityTable.RowStyles.Add(new RowStyle(SizeType.Absolute,4)); activityTable.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            activityTable.Controls.Add(Theme.Heading("Activity"),0,0); activityTable.Controls.Add(progress,0,1); log.Multiline=true; log.ReadOnly=true; log.ScrollBars=ScrollBars.Vertical; log.Font=new Font("Segoe UI",9f); log.WordWrap=true; log.AccessibleName="Activity log"; log.TabIndex=3; log.Margin=new Padding(0,6,0,0); activityTable.Controls.Add(log,0,2); activity.Controls.Add(activityTable); table.Controls.Add(activity,0,4);

            var bottom = new BrandCard { Dock=DockStyle.Fill, Padding=new Padding(12,8,12,8) };
            var bottomTable = Theme.Table(2);
            bottomTable.RowCount = 1; bottomTable.TabIndex = 4;
            bottomTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            bottomTable.ColumnStyles[0] = new ColumnStyle(SizeType.Percent, 100);
            bottomTable.ColumnStyles[1] = new ColumnStyle(SizeType.Absolute, 170);
            account.Dock = exit.Dock = DockStyle.Fill;
            ((BrandButton)account).WrapText = true; account.TabIndex = 0;
            exit.TabIndex = 1; exit.Margin = new Padding(0, 3, 0, 3);
            bottomTable.Controls.Add(account,0,0); bottomTable.Controls.Add(exit,1,0); bottom.Controls.Add(bottomTable); table.Controls.Add(bottom,0,6);

            var footer = Theme.Table(2); footer.BackColor = Theme.Background; footer.RowCount = 1;
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            footer.ColumnStyles[0] = new ColumnStyle(SizeType.Percent, 100);
            footer.ColumnStyles[1] = new ColumnStyle(SizeType.Absolute, 110);
            Label left = Theme.Label("Windows file permissions apply");
            left.Font = new Font("Segoe UI", 8.5f); left.ForeColor = Theme.Muted; left.BackColor = Theme.Background;
            Label right = Theme.Label("v2.1.0  |  x64");
            right.TextAlign = ContentAlignment.MiddleRight; right.Font = left.Font; right.ForeColor = Theme.Muted; right.BackColor = Theme.Background;
            footer.Controls.Add(left, 0, 0); footer.Controls.Add(right, 1, 0);
            table.Controls.Add(footer, 0, 7);
            Theme.Attach(shell, table);

            on.Click += async (sender, e) => await StartAction(true);
            off.Click += async (sender, e) => await StartAction(false);
            account.Click += (sender, e) =>
            {
                // Access is demanded before the dialog opens, and any exception is shown as an
                // error. The account window gets Append so it can write to this log.
                try { LicenseSession.DemandAccess(); using (var f = new AccountWindow(Append)) f.ShowDialog(this); }
                catch (Exception error) { Theme.Error(this, error); }
            };
            exit.Click += delegate { Close(); };
            tail.CheckedChanged += delegate
            {
                // If the user unchecks the box and declines, the box is re-checked. Setting
                // filling around the revert keeps the nested CheckedChanged event from reaching
                // the prompt.
                if (!filling && !tail.Checked && !Theme.Confirm(this, "Disable Tailscale backup?",
                    "Are you sure? You're going to lose your backup method.\r\n\r\nThis app will add only your Allowed IP rule. Existing firewall rules remain active."))
                { filling=true; tail.Checked=true; filling=false; }
            };
            // Polling is skipped while busy, because StartAction refreshes the status itself when
            // it finishes.
            timer.Tick += delegate { if (!busy) RefreshStatus(false); };
            // This first refresh uses fill=true, so the saved address and Tailscale choice load
            // into the inputs. Later timer polls never overwrite what the user types.
            Shown += delegate { RefreshStatus(true); Append("Ready. Only TCP port 22 is controlled.");
                // A failed administrator lookup is only logged; the window still opens and polling
                // still starts.
                try { var admins = Accounts.ExistingAdministrators(); if (admins.Count > 0) Append("Existing SFTP administrator: " + string.Join(", ", admins) + ". Keep using the same account."); }
                catch (Exception error) { Append("Account lookup: " + error.Message); }
                timer.Start(); };
            FormClosing += delegate (object sender, FormClosingEventArgs e)
            { if (busy) { e.Cancel = true; if (!licenseExpired) Theme.Info(this, "Operation in progress", "Please let the current operation finish before closing RiftConduit."); } };
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };
        }

        /// <summary>
        /// Disables this form, closes every owned window with its own owned windows closed first,
        /// then closes this form. If an operation is running, FormClosing cancels this final close.
        /// </summary>
        internal void CloseForLicenseExpiry()
        {
            licenseExpired = true;
            Enabled = false;
            CloseOwnedWindows(this);
            Close();
        }

        private static void CloseOwnedWindows(Form parent)
        {
            foreach (Form owned in parent.OwnedForms)
            {
                // Recursing before closing means the deepest dialogs close before their owners.
                CloseOwnedWindows(owned);
                owned.Enabled = false;
                owned.Close();
            }
        }

        private void Append(string text)
        {
            // Append is called from the worker thread through the Engine callbacks. BeginInvoke
            // posts the call to the UI thread without waiting.
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action<string>(Append), text); return; }
            // Once the log passes 45000 characters, the whole history is cleared rather than
            // trimmed, and the new line starts a fresh log.
            if (log.TextLength > 45000) log.Clear();
            log.AppendText(text + Environment.NewLine);
        }

        private void RefreshStatus(bool fill)
        {
            try
            {
                AppStatus value = Engine.GetStatus();
                status.Text = value.Text; status.ForeColor = value.Recovery ? Theme.Warning : Theme.Text;
                // With fill set, the checkbox shows the saved Tailscale choice only while access
                // is running or in recovery; otherwise it resets to checked. An empty saved
                // address leaves the IP box as it is.
                if (fill) { filling = true; try { if (!string.IsNullOrEmpty(value.State.Primary)) ip.Text = value.State.Primary; tail.Checked = (value.Running || value.Recovery) ? value.State.Tailscale : true; } finally { filling = false; } }
                bool active = value.Running || value.Recovery;
                // For example, with Running and Recovery both false and not busy, On is enabled,
                // the IP box is editable and account is disabled, because creating an account
                // requires Running without Recovery.
                on.Enabled = !busy && !active; off.Enabled = exit.Enabled = !busy; ip.ReadOnly = busy || active; tail.Enabled = !busy && !active; account.Enabled = !busy && value.Running && !value.Recovery;
                details.Text = "IPv4 only - TCP 22. Tailscale range: 100.64.0.0/10\r\n" + (value.Running ? "Access stays on when this window closes. Use Turn Off to stop it." : "Existing firewall rules remain active and can allow other IP addresses.");
            }
            catch (Exception error)
            { status.Text = "Status error - see the log / recovery instructions"; on.Enabled = account.Enabled = false; off.Enabled = exit.Enabled = !busy; if (fill) Append(error.Message); }
        }

        private async Task StartAction(bool turnOn)
        {
            // Ignores repeat clicks while an action runs and any click after license expiry.
            if (busy || licenseExpired) return;
            // The input values are read here on the UI thread because the worker thread must not
            // touch the controls.
            string primary = ip.Text; bool includeTail = tail.Checked;
            // Only turning on validates the address; Turn Off ignores the IP box.
            try { if (turnOn) Core.ParseAddress(primary); } catch (Exception error) { Theme.Error(this, error); return; }
            busy = true; on.Enabled = off.Enabled = tail.Enabled = account.Enabled = exit.Enabled = false; ip.ReadOnly = true;
            progress.Busy = true;
            status.Text = turnOn ? "Turning on - please wait..." : "Turning off - stopping SFTP...";
            bool completed = false;
            // completed becomes true only if the engine call returns without throwing. A failure
            // is written to the Windows log, added to the activity log and shown to the user.
            try { await Task.Run(delegate { if (turnOn) Engine.TurnOn(primary, includeTail, Append); else Engine.TurnOff(Append); }); completed = true; }
            catch (Exception error) { WindowsSupport.Log("Operation error: " + error.ToString()); Append(error.Message); Theme.Error(this, error); }
            finally { busy = false; progress.Busy = false; RefreshStatus(true); }

            // The account offer follows only a successful turn-on while the license still allows
            // running. If an administrator already exists, or the lookup fails, the method only
            // logs and returns.
            if (completed && turnOn && !licenseExpired && LicensingService.CheckAccess().CanRun)
            {
                try
                {
                    var admins = Accounts.ExistingAdministrators();
                    if (admins.Count > 0) { Append("Use your existing SFTP administrator: " + string.Join(", ", admins)); return; }
                }
                catch (Exception error) { Append("Could not check existing accounts: " + error.Message); return; }
                // The account window opens only when the user accepts the offer with OK.
                using (OfferWindow offer = new OfferWindow()) if (offer.ShowDialog(this) == DialogResult.OK) using (AccountWindow f = new AccountWindow(Append)) f.ShowDialog(this);
            }
        }
    }
}

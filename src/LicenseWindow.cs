/*
 * Builds the modal licence dialog from a LicenseCheck. It shows the status message, an activation
 * code box, Activate, a trial button only when a trial can start or continue, and Exit. Activation
 * runs on a worker thread while a busy flag disables the layout and blocks closing. A Registered
 * answer or a successful trial click sets DialogResult to OK, which is the caller's signal to go
 * on.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RiftConduit
{
    /// <summary>
    /// Shown before the main window unless RiftConduit is activated. Closes with OK once the trial
    /// runs or the code is accepted; Exit or closing ends the program.
    /// </summary>
    internal sealed class LicenseWindow : Form
    {
        /// <summary>
        /// True while an activation request is in progress. It stops a second click and cancels any
        /// attempt to close the window.
        /// </summary>
        private bool busy;

        internal LicenseWindow(LicenseCheck check)
        {
            Panel page = Theme.Apply(this, 760, 470, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "CynoVan RiftConduit 2.1.0 - License";
            MaximizeBox = MinimizeBox = false;
            BrandCard card = new BrandCard();
            card.Dock = DockStyle.Fill;
            card.MinimumSize = new Size(0, 300);
            TableLayoutPanel layout = Theme.Table(1);
            layout.RowCount = 5;
            // Absolute heights for the heading, status message, code label, code box and button
            // row, in that order.
            foreach (int height in new int[] { 38, 96, 26, 38, 60 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(Theme.Heading("License"), 0, 0);
            Label status = Theme.Label(check.Message);
            layout.Controls.Add(status, 0, 1);
            layout.Controls.Add(Theme.Label("Activation code"), 0, 2);
            TextBox code = Theme.Input();
            code.AccessibleName = "Activation code";
            code.TabIndex = 0;
            layout.Controls.Add(code, 0, 3);
            Button activate = Theme.Button("Activate", 150);
            Button exit = Theme.Button("Exit", 130);
            exit.DialogResult = DialogResult.Cancel;
            FlowLayoutPanel buttons = Theme.Buttons(activate);
            buttons.TabIndex = 1;
            // Only a trial that has not started can be started, and only a running one continued.
            if (check.Status == LicenseStatus.NotStarted || check.Status == LicenseStatus.TrialActive)
            {
                Button trial = Theme.Button(check.Status == LicenseStatus.NotStarted ? "Start trial" : "Continue", 170);
                trial.Click += delegate {
                    try
                    {
                        // StartTrial throws when a trial was already recorded; the error is shown
                        // and the dialog stays open. Continue only closes with OK.
                        if (check.Status == LicenseStatus.NotStarted) LicensingService.StartTrial();
                        DialogResult = DialogResult.OK;
                    }
                    catch (Exception error) { Theme.Error(this, error); }
                };
                buttons.Controls.Add(trial);
            }
            buttons.Controls.Add(exit);
            layout.Controls.Add(buttons, 0, 4);
            card.Controls.Add(layout);
            Theme.Attach(page, card);
            activate.Click += async delegate {
                if (busy) return;
                // The text is read here on the window's thread, before the worker thread starts.
                string value = code.Text;
                busy = true; layout.Enabled = false;
                try
                {
                    // The server is asked on a worker thread so the window keeps painting.
                    LicenseCheck result = await Task.Run(() => LicensingService.Activate(value));
                    // busy is cleared before DialogResult is set, because setting it closes the
                    // form and the FormClosing handler would otherwise cancel that close.
                    if (result.Status == LicenseStatus.Registered) { busy = false; DialogResult = DialogResult.OK; return; }
                    // Any other status keeps the dialog open and shows the server's or the
                    // transport's message in the status label.
                    status.Text = result.Message;
                    Theme.Info(this, "Activation", result.Message);
                }
                catch (Exception error) { Theme.Error(this, error); }
                finally { busy = false; layout.Enabled = true; }
            };
            FormClosing += delegate (object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            // Enter presses Activate and Escape presses Exit.
            AcceptButton = activate; CancelButton = exit;
        }
    }
}

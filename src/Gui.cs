/*
 * Runs a cleanup of the previous setup in a window and offers helpers for the connection guide.
 * The window starts Engine.TurnOff on a worker thread once it is shown. It streams progress into a
 * read-only log and stays open until the work ends. ResultCode reports success to the caller.
 * ConnectionHelp reads the guide text embedded in the assembly, and it opens the installed HTML
 * guide at one of three named sections.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RiftConduit {
internal sealed class CleanupWindow : Form {
    private readonly TextBox log;
    private readonly Label status;
    private readonly Button close;
    /// <summary>
    /// Starts true, so the FormClosing handler refuses to close until the Shown handler's finally
    /// block clears it.
    /// </summary>
    private bool busy = true;
    /// <summary>
    /// Stays 1 unless TurnOff returns without throwing, in which case the Shown handler sets it to
    /// 0.
    /// </summary>
    internal int ResultCode = 1;
    internal CleanupWindow() {
        log = Theme.Input();
        status = Theme.Label("Cleaning up the previous RiftConduit setup...");
        close = Theme.Button("Close", 150);
        Panel surface = Theme.Apply(this, 920, 680, false);
        Text = "RiftConduit - Clean up broken install";
        MinimumSize = new Size(800, 580);
        BrandCard card = new BrandCard{Dock=DockStyle.Fill,MinimumSize=new Size(0,370)};
        // Four rows: a 42 px heading, a 56 px scope note, the log filling the remaining height,
        // and a 54 px button bar.
        TableLayoutPanel table=Theme.Table(1); table.RowCount=4;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute,56));
        table.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute,54));
        status.Font=new Font("Segoe UI",12,FontStyle.Bold);
        table.Controls.Add(status,0,0);
        table.Controls.Add(Theme.Label("Scope: this app's SFTP service and firewall entries for TCP 22.\r\nYour other firewall rules and global firewall settings are left unchanged."),0,1);
        log.Multiline=true; log.ReadOnly=true; log.ScrollBars=ScrollBars.Vertical;
        table.Controls.Add(log,0,2);
        close.Enabled=false; close.Click+=delegate{Close();};
        table.Controls.Add(Theme.Buttons(close),0,3);
        card.Controls.Add(table); Theme.Attach(surface,card);
        // Cancels every close attempt while cleanup runs, including the title-bar button, so
        // TurnOff is not abandoned halfway.
        FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(busy) e.Cancel=true; };
        // Work starts on Shown so the window is visible before progress arrives. TurnOff runs
        // through Task.Run to keep the UI responsive, and the await resumes on the UI thread for
        // the status and button updates.
        Shown+=async delegate{
            try{ await Task.Run(delegate{Engine.TurnOff(Append);}); ResultCode=0; status.Text="Cleanup completed. You can now close this window.";}
            catch(Exception error){ WindowsSupport.Log("Cleanup error: "+error.ToString()); Append(error.Message); status.Text="Cleanup incomplete - see the details below.";}
            finally{
                // Runs after success and failure alike, so the activity log path is always the
                // last log line.
                Append("Log: "+Path.Combine(WindowsSupport.DataDir,"activity.log"));
                busy=false; close.Enabled=true; ActiveControl=close;
            }
        };
    }
    private void Append(string message) {
        // TurnOff calls Append from the worker thread. BeginInvoke re-queues the call on the UI
        // thread without blocking the worker.
        if(InvokeRequired){BeginInvoke(new Action<string>(Append),message);return;}
        log.AppendText(message+Environment.NewLine);
    }
}
internal static class ConnectionHelp {
    internal static string PlainText() {
        using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("RiftConduit.Connect.txt")) {
            // A null stream means no resource with this manifest name is embedded.
            if(stream==null) throw new IOException("The connection guide is missing from this build. Reinstall RiftConduit.");
            // Passing true lets a byte-order mark override the UTF-8 default, and Trim drops
            // surrounding whitespace.
            using(StreamReader reader=new StreamReader(stream,System.Text.Encoding.UTF8,true)) return reader.ReadToEnd().Trim();
        }
    }
    internal static string GuideUri(string applicationDirectory,string section) {
        // Only these three fragment names are accepted, so the section can be appended to the URI
        // unescaped.
        if(section!="existing-account"&&section!="quick-start"&&section!="clients") throw new ArgumentException("Unknown connection guide section.");
        string file=Path.GetFullPath(Path.Combine(applicationDirectory,"Help","Connect.html"));
        return new Uri(file).AbsoluteUri+"#"+section;
    }
    internal static void Open(IWin32Window owner,string section) {
        // The existence check gives a clear reinstall message for a missing Help folder. Any
        // failure, including the shell launch, goes to Theme.Error instead of propagating.
        try{string app=AppDomain.CurrentDomain.BaseDirectory;string file=Path.Combine(app,"Help","Connect.html");if(!File.Exists(file))throw new FileNotFoundException("The installed connection guide could not be found. Reinstall RiftConduit to restore its Help folder.",file);Process.Start(new ProcessStartInfo(GuideUri(app,section)){UseShellExecute=true});}
        catch(Exception error){Theme.Error(owner,error);}
    }
}
}

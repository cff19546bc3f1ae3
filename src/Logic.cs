/*
 * Switches a managed OpenSSH SFTP service on and off. It validates input, keeps a binary recovery
 * journal, and writes host keys, sshd_config and firewall allow rules. TurnOn and TurnOff take a
 * shared operation lock and save a Phase before changing anything. Phase 0 means off, 1 setup in
 * progress, 2 on and 3 teardown in progress. An interrupted run therefore leaves a journal that
 * GetStatus reports as needing recovery and that TurnOff can undo. If setup fails, TurnOff is
 * invoked as its rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;

namespace RiftConduit {
internal static class Core {
    internal const string Product="Bluefield Software RiftConduit"; internal const string Version="2.1.0";
    internal const string GroupComment="SFTP access managed by Bluefield Software RiftConduit";
    internal static string ServiceName { get { return Identity.ServiceName; } }
    internal static string GroupName { get { return Identity.GroupName; } }
    /// <summary>
    /// Quotes one argument so the standard Windows argument parser gets back the original string.
    /// Backslashes stay literal unless a quote follows. Before a quote, n backslashes become 2n+1
    /// and the quote is escaped. Trailing backslashes are doubled because the closing quote
    /// follows. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    internal static string QuoteArg(string value) {
        StringBuilder b=new StringBuilder("\"");int slashes=0;
        for(int i=0;i<value.Length;i++){
            char c=value[i]; if(c=='\\'){slashes++;continue;}
            if(c=='"'){b.Append('\\',2*slashes+1);b.Append(c);slashes=0;continue;}
            b.Append('\\',slashes);slashes=0;b.Append(c);
        }
        b.Append('\\',2*slashes);b.Append('"');return b.ToString();
    }
    internal const int Port=22;internal const string TailscaleRange="100.64.0.0/10";
    internal static IPAddress ParseAddress(string input) {
        // Null is treated as empty text, which fails TryParse.
        string text=(input??"").Trim();IPAddress ip;
        if(!IPAddress.TryParse(text,out ip)||ip.AddressFamily!=AddressFamily.InterNetwork)throw new ArgumentException("Enter one IPv4 address, without a port or subnet.");
        string[] p=text.Split('.');
        if(p.Length!=4||p.Any(x=>x.Length==0||x.Length>3||(x.Length>1&&x[0]=='0')||x.Any(c=>c<'0'||c>'9')))throw new ArgumentException("Use a full dotted-decimal IPv4 address, for example 203.0.113.25.");
        byte[] b=ip.GetAddressBytes();
        // Refuses a first octet of 0, 127 (loopback), or 224 and above.
        if(b[0]==0||b[0]==127||b[0]>=224)throw new ArgumentException("Use a remote unicast IPv4 address.");
        return ip;
    }
    internal static bool ValidUsername(string name) {
        // Requires 1–20 characters, each an ASCII letter, digit, underscore or hyphen.
        return name!=null&&name.Length>=1&&name.Length<=20&&name.All(c=>(c>='a'&&c<='z')||(c>='A'&&c<='Z')||(c>='0'&&c<='9')||c=='_'||c=='-');
    }
}
internal sealed class State {
    /// <summary>
    /// No byte-order mark, and invalid bytes throw, so a corrupted journal string fails decoding
    /// instead of being silently replaced.
    /// </summary>
    private static readonly Encoding Utf8=new UTF8Encoding(false,true);
    /// <summary>
    /// Encode never writes Legacy. Only Decode sets it, from the header value, and saving again
    /// writes the current header.
    /// </summary>
    internal uint Phase;internal bool Tailscale=true;internal string Primary="";internal bool Installing;internal bool HadDefaultService;internal bool Legacy;
    internal List<string> FirewallNames=new List<string>();
    /// <summary>
    /// Layout: a header uint, then Phase and three flags as uint 0/1, then Primary, then the name
    /// count and each name. Strings are a byte-length uint followed by UTF-8 bytes.
    /// </summary>
    internal byte[] Encode() {
        using(MemoryStream stream=new MemoryStream())using(BinaryWriter writer=new BinaryWriter(stream,Utf8)){
            writer.Write(0x324E4341u); writer.Write(Phase);writer.Write(Tailscale?1u:0u);writer.Write(Installing?1u:0u);writer.Write(HadDefaultService?1u:0u);WriteString(writer,Primary);
            writer.Write((uint)FirewallNames.Count);foreach(string s in FirewallNames)WriteString(writer,s);writer.Flush();return stream.ToArray();
        }
    }
    internal static State Decode(byte[] bytes) {
        // A 4 MiB cap is applied before any parsing.
        if(bytes.Length>4*1024*1024)throw new IOException("Recovery journal is too large.");
        using(MemoryStream stream=new MemoryStream(bytes,false))using(BinaryReader reader=new BinaryReader(stream,Utf8)){
            // Two header values are accepted, and the first of them marks the journal as legacy.
            uint magic=reader.ReadUInt32();if(magic!=0x314E4341u&&magic!=0x324E4341u)throw new IOException("Unrecognized recovery journal.");
            bool legacy=magic==0x314E4341u;
            // Phases above 3 are outside the 0–3 lifecycle and rejected.
            State s=new State{Legacy=legacy};s.Phase=reader.ReadUInt32();if(s.Phase>3)throw new IOException("Invalid recovery journal state.");
            s.Tailscale=ReadBool(reader);s.Installing=ReadBool(reader);s.HadDefaultService=ReadBool(reader);s.Primary=ReadString(reader);
            // The count is capped before the loop, so a corrupted count cannot drive a huge read.
            uint count=reader.ReadUInt32();if(count>20000)throw new IOException("Invalid firewall snapshot size.");
            for(uint i=0;i<count;i++)s.FirewallNames.Add(ReadString(reader));
            // Trailing bytes are rejected, so the journal must be exactly what Encode produced.
            if(stream.Position!=stream.Length)throw new IOException("Unexpected recovery journal data.");return s;
        }
    }
    /// <summary>
    /// A flag must be exactly 0 or 1; any other value means corruption.
    /// </summary>
    private static bool ReadBool(BinaryReader reader){uint value=reader.ReadUInt32();if(value>1)throw new IOException("Invalid recovery journal flag.");return value!=0;}
    private static void WriteString(BinaryWriter writer,string text) {
        byte[] bytes=Utf8.GetBytes(text);writer.Write((uint)bytes.Length);writer.Write(bytes);
    }
    private static string ReadString(BinaryReader reader) {
        uint length=reader.ReadUInt32();
        // Checking the remaining length keeps ReadBytes from returning a short array. The 64 KiB
        // cap also keeps the cast to int in range.
        if(length>65536||length>reader.BaseStream.Length-reader.BaseStream.Position)throw new IOException("Incomplete recovery journal string.");
        return Utf8.GetString(reader.ReadBytes((int)length));
    }
}
internal sealed class RuleView {
    internal string Name="";internal string Group="";internal int Protocol,Direction,Action,Profiles;internal string Ports="*";internal string Remote="*";internal bool Enabled;internal string Program="";internal string Service="";
}
internal sealed class AppStatus { internal bool Running,Recovery;internal State State;internal string Text=""; }
internal static class Engine {
    /// <summary>
    /// Handles ed25519 and rsa keys in turn. An existing key is reused and protected again. A
    /// missing one comes from ssh-keygen: quiet, empty passphrase, 3072 bits for RSA, 60 s timeout.
    /// A nonzero exit aborts. RejectReparse is called on the path before any existence check or
    /// write.
    /// </summary>
    private static void EnsureKeys(Action<string> report) {foreach(string type in new[]{"ed25519","rsa"}){string key=Path.Combine(WindowsSupport.DataDir,"ssh_host_"+type+"_key");WindowsSupport.RejectReparse(key);if(File.Exists(key)){WindowsSupport.ProtectFile(key);if(File.Exists(key+".pub"))WindowsSupport.ProtectFile(key+".pub");WindowsSupport.Say(report,"Verified "+type+" host key: Administrators ownership and SYSTEM access.");continue;}WindowsSupport.Say(report,"Generating this server's "+type+" identity key...");var parameters=new List<string>{"-q","-t",type};if(type=="rsa"){parameters.Add("-b");parameters.Add("3072");}parameters.AddRange(new[]{"-f",key,"-N",""});ProcessResult result=WindowsSupport.Run(WindowsSupport.SystemFile(@"OpenSSH\ssh-keygen.exe"),parameters.ToArray(),60000,null);if(result.Code!=0)throw new IOException("Generate SSH server key failed (code "+result.Code+").");WindowsSupport.ProtectFile(key);WindowsSupport.ProtectFile(key+".pub");}}
    internal static string Configuration(string directory) {
        // Backslashes become forward slashes for the config file. A quote or line break would end
        // the quoted HostKey value or add a directive, so such paths are refused.
        string safe=directory.Replace('\\','/');if(safe.IndexOfAny(new[]{'"','\r','\n'})>=0)throw new IOException("Unsupported application data path.");
        // Password-only login for members of the lowercased group, with forwarding and TTY off.
        // Every session is forced into the internal SFTP server starting at C:/.
        return "# Managed by Bluefield Software RiftConduit 2.1.0\nPort 22\nAddressFamily inet\nListenAddress 0.0.0.0\nHostKey \""+safe+"/ssh_host_ed25519_key\"\nHostKey \""+safe+"/ssh_host_rsa_key\"\nPasswordAuthentication yes\nPermitEmptyPasswords no\nPubkeyAuthentication no\nAuthenticationMethods password\nAllowGroups "+Core.GroupName.ToLowerInvariant()+"\nAllowTcpForwarding no\nAllowAgentForwarding no\nPermitTTY no\nGatewayPorts no\nLoginGraceTime 30\nMaxAuthTries 3\nMaxStartups 10:30:30\nClientAliveInterval 60\nClientAliveCountMax 3\nLogLevel INFO\nSubsystem sftp internal-sftp\nForceCommand internal-sftp -d C:/\n";
    }
    internal static void TurnOn(string input,bool tailscale,Action<string> report) {
        // Waits up to 600000 ms (10 minutes) for the shared operation lock.
        using(LicenseGuard.OperationLock.Acquire(600000)) TurnOnCore(input,tailscale,report);
    }
    private static void TurnOnCore(string input,bool tailscale,Action<string> report) {
        LicenseGuard.RequireAccess();
        IPAddress ip=Core.ParseAddress(input);string primary=ip.ToString();WindowsSupport.EnsureDataDir();OpenSshRestart.FinishPending(report);OfflineOpenSSH.VerifyInstalled();
        // Refuses to start unless the journal is at Phase 0, the managed service is stopped and
        // nothing listens on port 22.
        var previous=WindowsSupport.LoadState();WindowsSupport.VerifyManagedService();WindowsSupport.RejectDomainController();if(previous.Phase!=0||WindowsSupport.Status(Core.ServiceName).CurrentState!=WindowsSupport.ServiceStopped)throw new InvalidOperationException("Use Turn Off first to finish the previous session or recover interrupted setup.");if(WindowsSupport.ListenerPids().Count!=0)throw new InvalidOperationException("TCP port 22 is already in use. The existing listener was not changed.");
        // An existing sshd service blocks setup if it is running or set to start automatically.
        if(WindowsSupport.ServiceExists("sshd"))if(WindowsSupport.Status("sshd").CurrentState!=WindowsSupport.ServiceStopped||WindowsSupport.StartType("sshd")==WindowsSupport.ServiceAutoStart)throw new InvalidOperationException("A pre-existing OpenSSH service is running or starts automatically. Resolve that service before continuing.");
        Firewall.Check();
        // Phase 1 is saved before any system change, so a crash from here on leaves a journal that
        // GetStatus flags as needing recovery.
        var state=new State{Phase=1,Primary=primary,Tailscale=tailscale};WindowsSupport.SaveState(state);
        // step names the current stage for the failure log and the exception text.
        string step="Remove previous-build filters";
        // Any failure runs TurnOff as a rollback. The thrown IOException wraps the original error
        // and says whether the rollback also failed.
        try{
            LegacyCleanup.Remove(message=>WindowsSupport.Say(report,message));
            step="Prepare SFTP account group and host keys";
            Accounts.EnsureGroup();EnsureKeys(report);string config=Path.Combine(WindowsSupport.DataDir,"sshd_config");WindowsSupport.WriteText(config,Configuration(WindowsSupport.DataDir));
            // The full sshd -t output goes to a file, and the exception carries at most its first
            // 2000 characters.
            step="Validate SFTP configuration";WindowsSupport.Say(report,"Validating SFTP configuration...");ProcessResult test=WindowsSupport.Run(WindowsSupport.SystemFile(@"OpenSSH\sshd.exe"),new[]{"-t","-f",config},30000,null);if(test.Code!=0){WindowsSupport.WriteText(Path.Combine(WindowsSupport.DataDir,"configuration-error.log"),test.Output);throw new IOException("OpenSSH rejected the configuration (exit "+test.Code+").\r\n"+test.Output.Substring(0,Math.Min(test.Output.Length,2000))+"\r\nSee configuration-error.log.");}
            step="Create IPv4 firewall rules";Firewall.Check();Firewall.AddAllows(primary,tailscale);WindowsSupport.Say(report,"App rule allows primary IPv4: "+primary);if(tailscale)WindowsSupport.Say(report,"App rule allows Tailscale IPv4 range: "+Core.TailscaleRange);
            step="Start license protection";LicenseGuard.EnsureReady();
            // Access is checked again right before the service starts, after the slower
            // preparation steps.
            step="Start SFTP service";WindowsSupport.EnsureManagedService();WindowsSupport.Say(report,"Starting SFTP and checking the TCP 22 listener...");LicenseGuard.RequireAccess();WindowsSupport.StartManaged();
            // Phase 2 is saved only after StartManaged returns.
            state.Phase=2;state.Installing=false;state.FirewallNames.Clear();WindowsSupport.SaveState(state);
            WindowsSupport.Say(report,"ON - SFTP is listening on TCP 22. This app's rules allow: "+primary+(tailscale?" plus 100.64.0.0/10.":". This app's Tailscale rule is disabled."));
            WindowsSupport.Say(report,"Existing firewall rules remain active. They can allow additional sources or block a connection.");WindowsSupport.Say(report,"Use your existing SFTP account, or create an administrative account with the button.");
        }catch(Exception error){WindowsSupport.Log("Setup failure at "+step+": "+error.ToString());WindowsSupport.Say(report,"Setup failed at: "+step+". Removing the app's changes...");try{TurnOff(report);}catch(Exception cleanupError){throw new IOException("Step: "+step+"\r\n"+error.Message+"\r\n\r\nRecovery is incomplete: "+cleanupError.Message+"\r\nReopen the app and press Turn Off. Keep its ProgramData folder.",error);}throw new IOException("Step: "+step+"\r\n"+error.Message+"\r\n\r\nRollback completed; SFTP is off.",error);}
    }
    internal static void TurnOff(Action<string> report) {
        using(LicenseGuard.OperationLock.Acquire(600000)) TurnOffCore(report);
    }
    internal static bool TryTurnOff(Action<string> report) {
        // TryAcquire yields null when another operation holds the lock. The method then returns
        // false without doing anything.
        using(LicenseGuard.OperationLock operation=LicenseGuard.OperationLock.TryAcquire()) {if(operation==null)return false;TurnOffCore(report);return true;}
    }
    private static void TurnOffCore(Action<string> report) {
        WindowsSupport.EnsureDataDir();
        // A pending restart is reported without stopping cleanup.
        try{OpenSshRestart.FinishPending(report);}
        catch(RestartRequiredException rebootRequired){WindowsSupport.Say(report,rebootRequired.Message+" The restart recovery record is retained.");}
        State state=WindowsSupport.LoadState();WindowsSupport.VerifyManagedService();
        // Phase 3 is saved before teardown, so an interrupted or failed teardown still shows
        // recovery.
        state.Phase=3;WindowsSupport.SaveState(state);
        List<string> failures=new List<string>();
        Action<string> say=message=>WindowsSupport.Say(report,message);
        say("Removing only this app's inbound TCP 22 rules...");
        // Each teardown step records its failure instead of throwing, so the later steps still
        // run.
        try{Firewall.RemoveAllows(say);}catch(Exception error){failures.Add("Remove app rules: "+error.Message);}
        bool serviceStopped=false;
        try{WindowsSupport.StopManaged(report);Installer.StopNewDefault(state);if(WindowsSupport.Status(Core.ServiceName).CurrentState!=WindowsSupport.ServiceStopped)throw new IOException("The managed SFTP service is not stopped.");serviceStopped=true;}
        catch(Exception error){failures.Add("Stop managed SFTP: "+error.Message);}
        // Installer-added rules and older-build filters are removed only once the service is
        // confirmed stopped.
        if(serviceStopped){
            try{Firewall.RemoveInstallRules(state,say);}
            catch(Exception error){failures.Add("Clean installer-added rules: "+error.Message);}
            try{LegacyCleanup.Remove(say);}catch(Exception error){failures.Add("Clean previous-build filters: "+error.Message);}
        }
        // On any failure the journal stays at Phase 3 and the collected messages are thrown
        // together.
        if(failures.Count!=0)throw new IOException("Cleanup is incomplete. Recovery information was retained.\r\n"+string.Join("\r\n",failures));
        // Another process on port 22 is only reported, never stopped.
        if(WindowsSupport.ListenerPids().Count!=0||WindowsSupport.HasActiveConnections())say("Another process has TCP 22 activity. It was left untouched. Only this app's SFTP service was stopped.");
        state.Phase=0;state.Installing=false;state.Legacy=false;state.FirewallNames.Clear();WindowsSupport.SaveState(state);
        say("OFF - this app's SFTP service is stopped and its firewall entries are removed.");
        say("Other firewall rules are unchanged. Installed software, host keys and accounts remain.");
    }
    internal static AppStatus GetStatus() {
        // The journal alone flags recovery at Phase 1 or 3, or for a legacy journal at any nonzero
        // phase.
        State state=WindowsSupport.LoadState();var service=WindowsSupport.Status(Core.ServiceName);AppStatus info=new AppStatus{State=state,Running=service.CurrentState==WindowsSupport.ServiceRunning,Recovery=state.Phase==1||state.Phase==3||(state.Legacy&&state.Phase!=0)};
        // While the service runs, a healthy state needs all of these: a non-legacy Phase 2, at
        // least one listener, and every listener PID equal to the service's process. The firewall
        // allow rules must then verify, and any exception there also means recovery.
        if(info.Running){List<uint> listeners=WindowsSupport.ListenerPids();if(!(state.Phase==2&&!state.Legacy&&listeners.Count!=0&&!listeners.Any(p=>p!=service.ProcessId))){info.Recovery=true;}if(!info.Recovery){try{Firewall.Check();Firewall.VerifyAllows(state.Primary,state.Tailscale);}catch{info.Recovery=true;}}info.Text=info.Recovery?"ATTENTION - use Turn Off to recover.":"ON - listening on TCP 22";}
        else {if(state.Phase!=0)info.Recovery=true;info.Text=info.Recovery?"RECOVERY NEEDED - press Turn Off":"OFF - SFTP is not listening";}
        return info;
    }
}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Belrario.Driver.AiSupport
{
    /// <summary>
    /// Makes this PC reachable by the support side for one session, with Windows' own OpenSSH: a
    /// temporary administrator account, a per-session sshd service on 127.0.0.1 and an ssh.exe
    /// reverse tunnel to the service's relay. Cleanup removes all of it again.
    /// </summary>
    internal sealed class WindowsConnection
    {
        private static readonly string OpenSsh = Path.Combine(Environment.SystemDirectory, "OpenSSH");
        private readonly object sync = new object();
        private readonly string sessionId, folder;
        private int port;
        private Process? tunnel;
        private Timer? watch;

        /// <summary>
        /// Raised off the UI thread when the service or the tunnel stops on its own after Start.
        /// </summary>
        internal event Action? PreparationFailed;
        internal bool Prepared { get; private set; }
        internal string Username { get; }
        internal string HostPublicKey { get; private set; } = "";
        internal string RelayPublicKey { get; private set; } = "";
        internal bool Connected { get { Process? process = tunnel; return process != null && !process.HasExited && ServiceRunning(Username); } }

        internal static bool ComponentsAvailable =>
            File.Exists(Path.Combine(OpenSsh, "ssh.exe")) && File.Exists(Path.Combine(OpenSsh, "sshd.exe")) && File.Exists(Path.Combine(OpenSsh, "ssh-keygen.exe"));

        /// <summary>
        /// The account, the service and the folder are named from the session id, so that
        /// --cleanup-session finds them again; an id that is not valid is replaced by a fresh one.
        /// </summary>
        internal WindowsConnection(string? sessionId)
        {
            this.sessionId = sessionId != null && ValidId(sessionId) ? sessionId : Guid.NewGuid().ToString("N");
            Username = AccountName(this.sessionId);
            folder = Folder(Username);
        }

        internal Task Prepare(IProgress<string> progress) => Task.Run(() =>
        {
            // Windows 10 1809 (build 17763) is the first with OpenSSH built in.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || WindowsBuild() < 17763) throw new PlatformNotSupportedException();
            // Whatever an earlier try under this session id left goes first, so a retry starts afresh.
            Remove(Username);
            if (!ComponentsAvailable)
            {
                progress.Report("InstallingComponents");
                foreach (string capability in new[] { "OpenSSH.Client~~~~0.0.1.0", "OpenSSH.Server~~~~0.0.1.0" })
                    Run(Path.Combine(Environment.SystemDirectory, "dism.exe"), "/Online /Add-Capability /CapabilityName:" + capability + " /NoRestart /Quiet", 3010);
                if (!ComponentsAvailable) throw new InvalidOperationException("OpenSSH could not be installed.");
            }
            progress.Report("CreatingAccount");
            // Only SYSTEM and the administrators may read the folder: it holds the private keys.
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(folder, security);
            CreateAccount();
            progress.Report("CreatingKeys");
            HostPublicKey = NewKey("host_key");
            RelayPublicKey = NewKey("relay_key");
            port = FreePort();
            string config = Path.Combine(folder, "sshd_config"), slashed = folder.Replace('\\', '/');
            File.WriteAllText(config, string.Join("\n", "Port " + port, "ListenAddress 127.0.0.1",
                "HostKey \"" + slashed + "/host_key\"", "AuthorizedKeysFile \"" + slashed + "/authorized_keys\"", "AllowUsers " + Username,
                "PubkeyAuthentication yes", "PasswordAuthentication no", "ChallengeResponseAuthentication no") + "\n");
            // sshd has to run as LocalSystem to log the account on.
            Run(Path.Combine(Environment.SystemDirectory, "sc.exe"), "create " + Username + " binPath= \"\\\"" + Path.Combine(OpenSsh, "sshd.exe") +
                "\\\" -f \\\"" + config + "\\\"\" start= demand obj= LocalSystem");
            Prepared = true;
        });

        internal void TracePreparation(string stage) { Trace.WriteLine("ObviLix.AiSupport session " + sessionId + ": " + stage); }

        /// <summary>
        /// Lets the support side in by the relay's authorized_key, starts the service and a reverse
        /// tunnel from remote_port on the relay to the local sshd; both end at expires.
        /// </summary>
        internal Task Start(Dictionary<string, object?> relay, DateTimeOffset expires) => Task.Run(() =>
        {
            string host = Json.Text(relay, "host");
            int relayPort = int.Parse(Json.Text(relay, "port", "22"), System.Globalization.CultureInfo.InvariantCulture);
            int remotePort = int.Parse(Json.Text(relay, "remote_port"), System.Globalization.CultureInfo.InvariantCulture);
            File.WriteAllText(Path.Combine(folder, "authorized_keys"), Json.Text(relay, "authorized_key").Trim() + "\n");
            File.WriteAllText(Path.Combine(folder, "known_hosts"),
                (relayPort == 22 ? host : "[" + host + "]:" + relayPort) + " " + Json.Text(relay, "host_key").Trim() + "\n");
            using (var service = new ServiceController(Username))
            { service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
            // ssh -v reports on standard error when the relay accepted the remote forward.
            var up = new TaskCompletionSource<bool>();
            var process = new Process { StartInfo = new ProcessStartInfo(Path.Combine(OpenSsh, "ssh.exe"),
                "-N -v -i \"" + Path.Combine(folder, "relay_key") + "\" -o IdentitiesOnly=yes -o BatchMode=yes -o StrictHostKeyChecking=yes" +
                " -o \"UserKnownHostsFile=" + folder.Replace('\\', '/') + "/known_hosts\" -o ExitOnForwardFailure=yes -o ServerAliveInterval=15" +
                " -p " + relayPort + " -R " + remotePort + ":127.0.0.1:" + port +
                " -- \"" + Json.Text(relay, "user") + "@" + host + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true } };
            process.ErrorDataReceived += (_, line) =>
            {
                if (line.Data == null) up.TrySetResult(false);
                else if (line.Data.Contains("remote forward success")) up.TrySetResult(true);
            };
            process.Start();
            process.BeginErrorReadLine();
            tunnel = process;
            if (!up.Task.Wait(TimeSpan.FromSeconds(30)) || !up.Task.Result) throw new InvalidOperationException("The relay tunnel did not come up.");
            lock (sync) watch = new Timer(_ => Watch(expires), null, 2000, 2000);
        });

        private void Watch(DateTimeOffset expires)
        {
            bool expired = DateTimeOffset.UtcNow >= expires;
            if (!expired && Connected) return;
            lock (sync) { if (watch == null) return; watch.Dispose(); watch = null; }
            if (!expired) { PreparationFailed?.Invoke(); return; }
            try { End(Username, folder); } catch { }
        }

        private void StopWatch() { lock (sync) { watch?.Dispose(); watch = null; } }

        /// <summary>
        /// Succeeds when everything is gone, also when nothing was prepared; throws when something
        /// could not be removed.
        /// </summary>
        internal Task Cleanup()
        {
            StopWatch();
            return Task.Run(() => Remove(Username));
        }

        internal void ResetForNextSession()
        {
            StopWatch();
            tunnel?.Dispose();
            tunnel = null;
            port = 0;
            HostPublicKey = RelayPublicKey = "";
            Prepared = false;
        }

        internal static void CleanupOrphan(string sessionId)
        {
            if (!ValidId(sessionId)) throw new ArgumentException("Not a valid session id.", nameof(sessionId));
            Remove(AccountName(sessionId));
        }

        internal static string RandomToken()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Hex(bytes);
        }

        /// <summary>
        /// A value that can't be read is left out; never throws.
        /// </summary>
        internal static Dictionary<string, object?> Metadata(Dictionary<string, object?> context, string language)
        {
            var result = new Dictionary<string, object?>();
            foreach (string key in new[] { "obvilix_version", "activation_status" })
                if (context.TryGetValue(key, out object? value) && value != null) result[key] = value;
            string license = Json.Text(context, "license_key");
            if (!string.IsNullOrWhiteSpace(license)) result["license_key"] = license;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
                    foreach (ManagementBaseObject system in searcher.Get())
                        using (system)
                        {
                            string caption = Convert.ToString(system["Caption"]).Trim(), build = Convert.ToString(system["BuildNumber"]);
                            if (caption.Length > 0) result["windows_version"] = caption;
                            if (build.Length > 0) result["windows_build"] = build;
                        }
            }
            catch { }
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X64: result["architecture"] = "x64"; break;
                case Architecture.X86: result["architecture"] = "x86"; break;
                case Architecture.Arm64: result["architecture"] = "arm64"; break;
            }
            result["user_language"] = language;
            return result;
        }

        private static bool ValidId(string id) => Regex.IsMatch(id, @"^[A-Za-z0-9-]{1,64}\z");

        /// <summary>
        /// At most 20 characters, the limit of a Windows account name.
        /// </summary>
        private static string AccountName(string sessionId)
        {
            using (SHA256 sha = SHA256.Create()) return "aisupport-" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(sessionId))).Substring(0, 10);
        }

        private static string Folder(string name) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObviLix.AiSupport", name);

        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

        private static int WindowsBuild()
        {
            int build;
            return int.TryParse(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null) as string, out build) ? build : 0;
        }

        /// <summary>
        /// A local administrator with a random password that nobody learns: it logs on by key only.
        /// </summary>
        private void CreateAccount()
        {
            using (var machine = new PrincipalContext(ContextType.Machine))
            using (var user = new UserPrincipal(machine, Username, "A!" + RandomToken(), true))
            {
                user.Save();
                // The Administrators group is found by its well-known SID, since its name is localised.
                using (GroupPrincipal administrators = GroupPrincipal.FindByIdentity(machine, IdentityType.Sid, "S-1-5-32-544"))
                { administrators.Members.Add(user); administrators.Save(); }
            }
        }

        private string NewKey(string file)
        {
            string path = Path.Combine(folder, file);
            Run(Path.Combine(OpenSsh, "ssh-keygen.exe"), "-q -t ed25519 -N \"\" -C \"\" -f \"" + path + "\"");
            return File.ReadAllText(path + ".pub").Trim();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        private static void Run(string file, string arguments, params int[] accepted)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0 && Array.IndexOf(accepted, process.ExitCode) < 0)
                    throw new InvalidOperationException(Path.GetFileName(file) + " exited with " + process.ExitCode + ".");
            }
        }

        private static bool ServiceRunning(string name)
        {
            try { using (var service = new ServiceController(name)) return service.Status == ServiceControllerStatus.Running; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Stops the service, then ends what still runs: a service that did not stop in time too.
        /// </summary>
        private static void End(string name, string folder)
        {
            try { StopService(name); } catch { }
            EndProcesses(name, folder);
        }

        private static void StopService(string name)
        {
            using (var service = new ServiceController(name))
            {
                ServiceControllerStatus status;
                try { status = service.Status; } catch (InvalidOperationException) { return; } // no such service
                if (status == ServiceControllerStatus.Stopped) return;
                if (status != ServiceControllerStatus.StopPending) service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Ends the tunnel, the service's sshd and its sessions (their command lines name the
        /// folder), and whatever still runs under the account.
        /// </summary>
        private static void EndProcesses(string name, string folder)
        {
            // Ending the processes that run as LocalSystem takes the debug privilege of an administrator.
            try { Process.EnterDebugMode(); } catch { }
            using (var searcher = new ManagementObjectSearcher("SELECT Handle, ProcessId, CommandLine FROM Win32_Process"))
                foreach (ManagementObject process in searcher.Get())
                    using (process)
                    {
                        var owner = new object[2];
                        try
                        {
                            if ((Convert.ToString(process["CommandLine"]) ?? "").IndexOf(folder, StringComparison.OrdinalIgnoreCase) < 0 &&
                                !(Convert.ToUInt32(process.InvokeMethod("GetOwner", owner)) == 0 && string.Equals(owner[0] as string, name, StringComparison.OrdinalIgnoreCase))) continue;
                        }
                        catch (ManagementException) { continue; } // ended meanwhile
                        try { using (Process running = Process.GetProcessById(Convert.ToInt32(process["ProcessId"]))) { running.Kill(); running.WaitForExit(10000); } }
                        catch (ArgumentException) { } // already gone
                        catch (InvalidOperationException) { }
                    }
        }

        /// <summary>
        /// Removes what a session under this account name leaves behind; what is already gone is
        /// fine. Every step is tried, and the failures are thrown together.
        /// </summary>
        private static void Remove(string name)
        {
            string folder = Folder(name);
            var failures = new List<Exception>();
            foreach (Action step in new Action[] {
                () => End(name, folder),
                // 1060: no such service; 1072: already marked for deletion.
                () => Run(Path.Combine(Environment.SystemDirectory, "sc.exe"), "delete " + name, 1060, 1072),
                () => DeleteAccount(name),
                () => { if (Directory.Exists(folder)) Directory.Delete(folder, true); } })
            {
                try { step(); }
                catch (Exception error) { failures.Add(error); }
            }
            if (failures.Count > 0) throw new AggregateException(failures);
        }

        private static void DeleteAccount(string name)
        {
            using (var machine = new PrincipalContext(ContextType.Machine))
            using (UserPrincipal user = UserPrincipal.FindByIdentity(machine, IdentityType.SamAccountName, name))
            {
                if (user == null) return;
                // The profile goes first: it is found by the account's SID.
                using (var profiles = new ManagementObjectSearcher("SELECT * FROM Win32_UserProfile WHERE SID = '" + user.Sid.Value + "'"))
                    foreach (ManagementObject profile in profiles.Get())
                        using (profile)
                            for (int attempt = 1; ; attempt++)
                                try { profile.Delete(); break; }
                                // The profile stays loaded for a moment after the account's processes end.
                                catch (ManagementException) when (attempt < 5) { Thread.Sleep(2000); }
                user.Delete();
            }
        }
    }
}

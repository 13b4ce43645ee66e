/*
 * Reads a launch context that the parent process sends over a named pipe, on a background task.
 * The pipe name and parent process id come from the arguments. The pipe's server must be that
 * parent, and the parent must run a set executable from this application's base directory. Up to
 * 8192 bytes are then read and decoded as JSON. Any failed check, timeout or exception yields an
 * empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Belrario.Driver.AiSupport
{
    internal static class LaunchContext
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);

        internal static Task<Dictionary<string, object>> Read(string[] args)
        {
            return Task.Run<Dictionary<string, object>>(delegate()
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                try
                {
                    string pipeName = null;
                    int parentPid = 0;
                    // The bound i + 1 < args.Length makes sure each flag has a value after it, so
                    // a flag in last place is ignored. A repeated flag overwrites the earlier
                    // value.
                    for (int i = 0; i + 1 < args.Length; i++)
                    {
                        if (args[i] == "--context-pipe") pipeName = args[++i];
                        else if (args[i] == "--parent-pid") int.TryParse(args[++i], out parentPid);
                    }
                    if (pipeName == null || !System.Text.RegularExpressions.Regex.IsMatch(pipeName, "^de-ai-support-[a-f0-9]{48}$") || parentPid <= 0) return result;
                    using (System.IO.Pipes.NamedPipeClientStream pipe = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.In, System.IO.Pipes.PipeOptions.Asynchronous))
                    {
                        pipe.Connect(30000);
                        uint serverPid;
                        // The pipe's server must be the given parent, so a pipe with the same name
                        // created by any other process is rejected.
                        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverPid) || serverPid != (uint)parentPid) return result;
                        using (System.Diagnostics.Process parent = System.Diagnostics.Process.GetProcessById(parentPid))
                        {
                            // The parent's executable path is compared case-insensitively with the
                            // expected file in this application's base directory.
                            if (!string.Equals(parent.MainModule.FileName, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverEasy.exe"), StringComparison.OrdinalIgnoreCase)) return result;
                        }
                        // The buffer is one byte larger than the 8192-byte limit, so an oversized
                        // message fills it and the size check below rejects it.
                        byte[] buffer = new byte[8193];
                        int total = 0;
                        // One 30-second deadline covers all reads together, so several slow
                        // partial reads can't add up to more than 30 seconds.
                        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                        while (total < buffer.Length)
                        {
                            Task<int> read = pipe.ReadAsync(buffer, total, buffer.Length - total);
                            TimeSpan remaining = deadline - DateTime.UtcNow;
                            if (remaining <= TimeSpan.Zero || !read.Wait(remaining)) return result;
                            // A read of zero bytes means the server closed the pipe, so the
                            // message is complete.
                            if (read.Result == 0) break;
                            total += read.Result;
                        }
                        if (total > 8192) return result;
                        return Json.Decode(Encoding.UTF8.GetString(buffer, 0, total));
                    }
                }
                catch { return result; }
            });
        }
    }
}

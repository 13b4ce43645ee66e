// Stand-in for the program that launches ObviLix.AiSupport (see README.md): it creates the context
// pipe, starts ObviLix.AiSupport.exe from its own folder, writes a context file into the pipe, and
// exits with the program's exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Launcher
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2) { Console.Error.WriteLine("usage: Launcher.exe CONTEXT.json [SESSION-ID]"); return 1; }
            byte[] context = File.ReadAllBytes(args[0]);
            byte[] random = new byte[24];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            // The name that LaunchContext accepts: the prefix and 48 lowercase hex characters.
            string pipeName = "de-ai-support-" + BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
            string sessionId = args.Length == 2 ? args[1] : Guid.NewGuid().ToString("N");
            Process helper;
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                helper = Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObviLix.AiSupport.exe"),
                    "--context-pipe " + pipeName + " --parent-pid " + Process.GetCurrentProcess().Id + " --session-id " + sessionId);
                // The program connects once its window has loaded; it may also exit before that.
                Task connected = pipe.WaitForConnectionAsync();
                while (!connected.Wait(500) && !helper.HasExited) { }
                if (connected.Status == TaskStatus.RanToCompletion)
                {
                    pipe.Write(context, 0, context.Length);
                    pipe.WaitForPipeDrain();
                }
            }
            // Closing the pipe ends the program's read.
            using (helper)
            {
                helper.WaitForExit();
                return helper.ExitCode;
            }
        }
    }
}

// Test helper: starts a server stand-in (stubs/AccountServer, stubs/NakamaServer) as a child process on a free loopback port.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Game.Tests
{
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        public int Port { get; }

        /// <summary>The lines the stand-in has written so far (its log of what it holds and decides).</summary>
        public string[] Output => _output.ToArray();
        public string Url => "http://127.0.0.1:" + Port;

        private StandInServer(string project, string[] args)
        {
            Port = FreePort();
            var configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            var dll = Path.Combine(RepoRoot(), "stubs", project, "bin", configuration, "net10.0", project + ".dll");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(dll);
            info.ArgumentList.Add("--urls");
            info.ArgumentList.Add(Url);
            foreach (var a in args) info.ArgumentList.Add(a);
            _process = Process.Start(info);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _output.Enqueue(e.Data); };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            WaitListening();
        }

        public static StandInServer Account(params string[] args) => new StandInServer("AccountServer", args);
        public static StandInServer Nakama(params string[] args) => new StandInServer("NakamaServer", args);

        private void WaitListening()
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                if (_process.HasExited) throw new InvalidOperationException("the stand-in exited with " + _process.ExitCode);
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, Port);
                    return;
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("the stand-in did not start listening");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string RepoRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Game.csproj"))) return dir.FullName;
            throw new DirectoryNotFoundException("Game.csproj not found above the test folder");
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}

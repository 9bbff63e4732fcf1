// Test helper: starts a server stand-in (stubs/AccountServer, stubs/NakamaServer) or the dedicated game server (the player with
// -batchmode) as a child process on a free loopback port, or a player copy on the scene "Lan" driven by typed commands.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Game.Tests
{
    /// <summary>
    /// Starts a dotnet child process on a loopback port and gathers its stdout and stderr lines in
    /// a thread-safe queue for tests to read. Factory methods build the assembly path from the
    /// repository root and the build configuration, and build the arguments from the chosen port.
    /// Server variants block in the constructor until a TCP connect to that port succeeds. The
    /// command-driven variant writes its commands to standard input instead and does not wait.
    /// RecordMatch posts a result to the running process, and Dispose kills the process tree.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        public int Port { get; }

        /// <summary>The lines the stand-in has written so far (its log of what it holds and decides).</summary>
        public string[] Output => _output.ToArray();
        public string Url => "http://127.0.0.1:" + Port;

        /// <summary>
        /// The arguments come from a function of the port because the port is only known once
        /// FreePort runs here.
        /// </summary>
        private StandInServer(string dll, Func<int, string[]> args, string dataHome = null, string[] commands = null)
        {
            Port = FreePort();
            // Standard input is redirected only when commands are given. Shell execution must be
            // off for any redirection to work.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = commands != null, UseShellExecute = false };
            info.ArgumentList.Add(dll);
            foreach (var a in args(Port)) info.ArgumentList.Add(a);
            if (dataHome != null) info.Environment["XDG_DATA_HOME"] = dataHome;
            _process = Process.Start(info);
            // A null line marks the end of a stream and is skipped. Both streams feed one queue,
            // so the order between stdout and stderr lines is not kept.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _output.Enqueue(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _output.Enqueue(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // The trailing newline ends the last command too, so {"a","b"} writes "a\nb\n".
            // Standard input is left open afterwards.
            if (commands != null) _process.StandardInput.Write(string.Join("\n", commands) + "\n");
            else WaitListening();
        }

        /// <summary>
        /// Uses Release only when the test binary's path contains "/Release/". Otherwise it uses
        /// Debug.
        /// </summary>
        private static string Configuration => AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

        private static StandInServer Stub(string project, string[] args) =>
            new StandInServer(Path.Combine(RepoRoot(), "stubs", project, "bin", Configuration, "net10.0", project + ".dll"),
                port => new[] { "--urls", "http://127.0.0.1:" + port }.Concat(args).ToArray());

        public static StandInServer Account(params string[] args) => Stub("AccountServer", args);
        public static StandInServer Nakama(params string[] args) => Stub("NakamaServer", args);

        /// <summary>The dedicated game server (README's command), registering with <paramref name="nakama"/>; PlayerPrefs under dataHome.</summary>
        public static StandInServer GameServer(StandInServer nakama, string dataHome) =>
            new StandInServer(Path.Combine(RepoRoot(), "player", "bin", Configuration, "net10.0", "Player.dll"),
                port => new[] { "-batchmode", "-public-host", "127.0.0.1", "-port", port.ToString(), "-nakama-url", nakama.Url,
                                "-http-key", "defaulthttpkey", "-gs-secret", "jd_dev_gs_secret_change_me" }, dataHome);

        /// <summary>The player on the scene "Lan", given typed <paramref name="commands"/> (its output tells what it does).</summary>
        public static StandInServer LanCopy(string dataHome, params string[] commands) =>
            new StandInServer(Path.Combine(RepoRoot(), "player", "bin", Configuration, "net10.0", "Player.dll"), _ => new[] { "--scene", "Lan" }, dataHome, commands);

        private void WaitListening()
        {
            var clock = Stopwatch.StartNew();
            // Polls about every 100 ms for up to 30 seconds.
            while (clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                // Checked each round, so a process that crashes fails at once with its exit code
                // instead of waiting out the timeout.
                if (_process.HasExited) throw new InvalidOperationException("the stand-in exited with " + _process.ExitCode);
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, Port);
                    // A completed connect is the only sign of readiness, and the probe client is
                    // closed at once.
                    return;
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("the stand-in did not start listening");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped so the child process
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string RepoRoot()
        {
            // Walks up from the test binary's folder to the nearest ancestor that holds
            // Game.csproj.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Game.csproj"))) return dir.FullName;
            throw new DirectoryNotFoundException("Game.csproj not found above the test folder");
        }

        /// <summary>The account stand-in records a ranked match of the account behind <paramref name="customId"/> (lv_N), as Nakama
        /// hands on a game server's result.</summary>
        public void RecordMatch(string customId, bool won, string matchId = null)
        {
            // Without a matchId, a 32-hex-digit GUID with no dashes is used, so each such call is
            // a new match. Winners holds customId only when won is true.
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, $"{Url}/api/server/match/{matchId ?? Guid.NewGuid().ToString("N")}/result")
            {
                Content = System.Net.Http.Json.JsonContent.Create(new { mode = "1v1", players = new[] { customId }, winners = won ? new[] { customId } : new string[0] }),
            };
            // Sends the fixed server key in the X-Server-Key header.
            request.Headers.Add("X-Server-Key", "jd_dev_account_server_key");
            using var http = new System.Net.Http.HttpClient();
            // The send is synchronous, and a non-success status throws HttpRequestException.
            http.Send(request).EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            // Kill(true) also ends the process's children. An InvalidOperationException from the
            // check or the kill is ignored, so disposing after the process has ended does not
            // throw.
            try { if (!_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}

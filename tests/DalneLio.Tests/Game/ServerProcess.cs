using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace DalneLio.Tests.Game
{
    /// <summary>The stand-in game server (stubs/GameServer) as a child process on a free loopback port.</summary>
    public sealed class ServerProcess : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();
        public int Port { get; }
        /// <summary>The address the game takes with -fc-server.</summary>
        public string Url => "http://127.0.0.1:" + Port;

        private ServerProcess(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
            info.ArgumentList.Add("--port");
            info.ArgumentList.Add(Port.ToString());
            foreach (string a in args) info.ArgumentList.Add(a);
            process = Process.Start(info);
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            while (true)
            {
                string line = process.StandardOutput.ReadLine();
                Assert.True(line != null, "the server did not start\n" + Log);
                lock (log) log.AppendLine(line);
                if (line.StartsWith("listening on")) break;
            }
            // The first lines were read synchronously, so the rest is read the same way (the two kinds cannot mix).
            new System.Threading.Thread(() => { string l; while ((l = process.StandardOutput.ReadLine()) != null) lock (log) log.AppendLine(l); }) { IsBackground = true }.Start();
        }

        /// <summary>Starts the server with extra options (e.g. "--liveops", file).</summary>
        public static ServerProcess Start(params string[] args) => new ServerProcess(args);

        public string Log { get { lock (log) return log.ToString(); } }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }
}

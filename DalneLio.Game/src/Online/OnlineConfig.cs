using System;
using DalneLio.Core.Net;
using UnityEngine;

namespace DalneLio.Game.Online
{
    // オンライン対戦の設定。接続先は URL 1 つで決まる。
    public static class OnlineConfig
    {
        public const string DefaultServer = "ws://127.0.0.1:5080";
        public const string ServerArg = "-fc-server";

        // ビルドに URL が入っていればそれを、無ければ既定の URL を使う
        public static string BuiltInServer
        {
            get
            {
                if (!string.IsNullOrEmpty(BuildInfo.Server)) return BuildInfo.Server;
                return DefaultServer;
            }
        }

        public static bool HasConfiguredServer
        {
            get { return !string.IsNullOrEmpty(BuildInfo.Server)
                             || !string.IsNullOrEmpty(GetArg(ServerArg)); }
        }

        public static string ServerFromArgs()
        {
            string a = GetArg(ServerArg);
            return NormalizeServer(string.IsNullOrEmpty(a) ? BuiltInServer : a);
        }

        public static string GetArg(string name)
        {
            string[] args;
            try { args = Environment.GetCommandLineArgs(); }
            catch (Exception) { return null; }
            // Only a switch followed by another argument counts, and the first occurrence wins. A
            // switch given as the last argument yields null, as does a failure to read the
            // arguments.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == name) return args[i + 1];
            }
            return null;
        }

        // 入力された URL を正規化。http(s) は ws(s) に直し、末尾の / と /ws を落とす
        public static string NormalizeServer(string url)
        {
            string u = (url ?? "").Trim();
            // Blank input falls back to the built-in URL, not to the command-line value.
            if (u.Length == 0) u = BuiltInServer;
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) u = "ws://" + u.Substring(7);
            else if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) u = "wss://" + u.Substring(8);
            else if (!u.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
                     && !u.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) u = "ws://" + u;
            while (u.EndsWith("/")) u = u.Substring(0, u.Length - 1);
            // Runs after the slashes are stripped and removes only one "/ws".
            if (u.EndsWith("/ws", StringComparison.OrdinalIgnoreCase)) u = u.Substring(0, u.Length - 3);
            return u;
        }

        // REST 用の基底 URL（ws → http）
        public static string HttpBase(string server)
        {
            string u = NormalizeServer(server);
            if (u.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) return "https://" + u.Substring(6);
            return "http://" + u.Substring(5);
        }

        // WebSocket の接続先。トークンと版を付ける
        public static Uri SocketUri(string server, string token, int protocol = NetProtocol.Version)
        {
            // Puts back the "/ws" path that NormalizeServer strips; a null token is sent as an
            // empty, escaped value.
            return new Uri(NormalizeServer(server) + "/ws?token="
                + Uri.EscapeDataString(token ?? "") + "&v=" + protocol);
        }
    }
}

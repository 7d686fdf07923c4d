/*
 * Reads the build metadata text resource once, parses it as JSON into Data, and reuses that object
 * for every later property read. A missing or unparsable resource still yields a Data whose
 * version falls back to the application version and whose commit, server and manifest fields are
 * empty strings.
 */
using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// 配信物に焼き込まれたビルド情報（<c>Resources/BuildInfo.json</c>）の読み出し口。
    /// <para>
    /// 読めない・欠けている項目は空文字で埋め、版番号が無いときは <c>Application.version</c> を使う。
    /// 一度読んだ内容は使い回す。
    /// </para>
    /// </summary>
    public static class BuildInfo
    {
        public const string ResourceName = "BuildInfo";

        [System.Serializable]
        public class Data
        {
            public string version;
            public string commit;
            public string server;
            public string builtAt;
            public string updateManifest;
            public string artManifest;
        }

        private static Data cached;

        private static Data Load()
        {
            if (cached != null) return cached;
            var d = new Data();
            try
            {
                var t = Resources.Load<TextAsset>(ResourceName);
                // A missing resource leaves d as a fresh Data, a null parse result is replaced the
                // same way, and malformed JSON throws into the catch below.
                if (t != null) d = JsonUtility.FromJson<Data>(t.text) ?? new Data();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[BuildInfo] 読めませんでした: " + e.Message);
                d = new Data();
            }
            // Version also falls back when it is empty, while the other fields are only replaced
            // when null; builtAt is left as read.
            if (string.IsNullOrEmpty(d.version)) d.version = Application.version;
            if (d.commit == null) d.commit = "";
            if (d.server == null) d.server = "";
            if (d.updateManifest == null) d.updateManifest = "";
            if (d.artManifest == null) d.artManifest = "";
            cached = d;
            return cached;
        }

        public static string Version => Load().version;
        public static string Label => "v" + Version;
        public static string Commit
        {
            get
            {
                var c = Load().commit;
                // A 40-character hash yields its first 7 characters; shorter values, including
                // empty, are returned as they are.
                return c.Length > 7 ? c.Substring(0, 7) : c;
            }
        }
        public static string Server => Load().server;
        /// <summary>アプリ更新の配信マニフェスト URL（無ければ空文字）。</summary>
        public static string UpdateManifest => Load().updateManifest;
        /// <summary>立ち絵の配信マニフェスト URL（無ければ空文字）。</summary>
        public static string ArtManifest => Load().artManifest;
    }
}

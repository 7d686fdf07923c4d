/*
 * Version information received at startup: the server's protocol number, the minimum protocol it
 * accepts, and a version string.
 */
using System;

namespace DalneLio.Core.Net
{
    /// <summary>起動時に受け取る版の情報。</summary>
    [Serializable]
    public sealed class VersionDto
    {
        /// <summary>サーバーのプロトコル版。</summary>
        public int    protocol;
        /// <summary>サーバーが受け入れる最小の版。</summary>
        public int    minProtocol;
        public string version = "";
    }
}

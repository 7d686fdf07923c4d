/*
 * Keeps, per server, the signed-in account session and per-account cloud-save sync marks in one
 * JSON file under the app's persistent data path. All state lives in a static AccountSaveData that
 * is loaded lazily on first access and rewritten after each change, except in temporary mode,
 * where nothing is read from or written to disk. Init picks the server that scopes Current,
 * CurrentMark and every login call, and resets the cached data so the next access reloads it.
 * Login and logout also update OnlineAccountStore for the same server, keeping the anonymous
 * credentials from before login so that logout can hand them back, and Changed fires after session
 * changes.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Core.Net;
using DalneLio.Game.Online;
using UnityEngine;

namespace DalneLio.Game.Account
{
    [Serializable]
    public sealed class AccountSession
    {
        /// <summary>
        /// Unix time in milliseconds, taken from UTC when the session is created.
        /// </summary>
        public long loginAtMs;
        public string server = "";
        public string userId = "";
        public string token = "";
        public string name = "";
        public string code = "";
        public string email = "";
        /// <summary>
        /// Anonymous credentials that were active on this server before the login; ClearLogin puts
        /// them back into OnlineAccountStore.
        /// </summary>
        public string anonUserId = "";
        public string anonToken = "";
        public string anonCode = "";
        public string anonName = "";
    }

    [Serializable]
    public sealed class CloudSaveMark
    {
        public int rev;
        /// <summary>
        /// MarkLocalChanged sets this on every stored mark, while SetMark writes the given value
        /// for the current account only.
        /// </summary>
        public bool dirty;
        public string server = "";
        public string userId = "";
    }

    [Serializable]
    public sealed class AccountSaveData
    {
        public int version = 1;
        public List<AccountSession> sessions = new List<AccountSession>();
        public List<CloudSaveMark> cloud = new List<CloudSaveMark>();
    }

    /// <summary>
    /// ログイン中のアカウントとクラウドセーブの同期印を端末に保存する。
    /// </summary>
    public static class AccountStore
    {
        public const string FileName = "account.json";

        /// <summary>
        /// Null until first access through Data; Init clears it so the next read loads the file
        /// again.
        /// </summary>
        static AccountSaveData data;
        /// <summary>
        /// When true, Load starts from empty data and Save writes nothing, so changes last only in
        /// memory.
        /// </summary>
        static bool temporary;
        /// <summary>
        /// Held in normalized form and compared case-insensitively against the server of each
        /// session and mark.
        /// </summary>
        static string server = "ws://127.0.0.1:5080";

        /// <summary>
        /// Raised through Raise after login, user update, logout and the debug helpers; mark
        /// changes do not raise it.
        /// </summary>
        public static event Action Changed;

        public static string Path => System.IO.Path.Combine(Application.persistentDataPath, FileName);

        public static void Init(string serverUrl, bool useTemporary)
        {
            // Normalized here so that OnTokenRejected, which normalizes its argument the same way,
            // can compare against it.
            server = OnlineConfig.NormalizeServer(serverUrl);
            temporary = useTemporary;
            // Dropping the cache makes a new server or mode take effect on the next access.
            data = null;
        }

        static AccountSaveData Data
        {
            get
            {
                // Every member reaches the data through this getter, so no caller needs an
                // explicit load call first.
                if (data == null) Load();
                return data;
            }
        }

        public static void UseTemporary()
        {
            temporary = true;
            // Replaces any loaded data with an empty set; later saves are skipped, so the file on
            // disk stays as it was.
            data = new AccountSaveData();
        }

        static void Load()
        {
            if (temporary)
            {
                data = new AccountSaveData();
                return;
            }

            AccountSaveData loaded = null;
            string json = SaveStore.ReadTextOrNull(Path);
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    loaded = JsonUtility.FromJson<AccountSaveData>(json);
                }
                catch (Exception e)
                {
                    // A malformed file is treated as logged out rather than failing; the file
                    // itself is only replaced on the next Save.
                    Debug.LogWarning("[Account] account.json を読めないのでログアウトした扱いにします: " + e.Message);
                }
            }
            // A missing file, blank text or failed parse all fall back to empty data, and null
            // lists from the JSON are replaced too.
            if (loaded == null) loaded = new AccountSaveData();
            if (loaded.sessions == null) loaded.sessions = new List<AccountSession>();
            // Entries without a server or token can never be matched or used, so they are dropped
            // at load.
            loaded.sessions.RemoveAll(s => s == null || string.IsNullOrEmpty(s.server) || string.IsNullOrEmpty(s.token));
            if (loaded.cloud == null) loaded.cloud = new List<CloudSaveMark>();
            loaded.cloud.RemoveAll(m => m == null || string.IsNullOrEmpty(m.server) || string.IsNullOrEmpty(m.userId));
            data = loaded;
        }

        static void Save()
        {
            // Before the first load there is nothing to write, and skipping avoids replacing the
            // file with empty data.
            if (temporary || data == null) return;
            SaveStore.WriteTextAtomic(Path, JsonUtility.ToJson(data, true));
        }

        public static AccountSession Current
        {
            get
            {
                // Returns the first session for this server; SetLogin removes all earlier ones for
                // the server before adding its own.
                foreach (var session in Data.sessions)
                {
                    if (string.Equals(session.server, server, StringComparison.OrdinalIgnoreCase)) return session;
                }
                return null;
            }
        }

        public static bool IsLoggedIn => Current != null;

        public static AccountSession SetLogin(AuthResponse r, string maskedEmail)
        {
            // A response without a user or token is ignored and returns null with nothing changed.
            if (r == null || r.user == null || string.IsNullOrEmpty(r.token)) return null;

            // Read before SetAccount below overwrites the online account with the logged-in
            // credentials.
            OnlineAccount anon = OnlineAccountStore.Find(server);
            AccountSession previous = Current;
            var session = new AccountSession
            {
                server = server,
                userId = r.user.userId ?? "",
                token = r.token,
                name = NetText.SanitizeName(r.user.name, NetText.MaxNameLength),
                code = r.user.code ?? "",
                email = maskedEmail ?? "",
                loginAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // A re-login carries over the anonymous credentials kept by the earlier session, since
            // the online account now holds the logged-in user instead.
            if (previous != null)
            {
                session.anonUserId = previous.anonUserId;
                session.anonToken = previous.anonToken;
                session.anonCode = previous.anonCode;
                session.anonName = previous.anonName;
            }
            else if (anon != null && anon.userId != session.userId)
            {
                // Copied only when the anonymous user id differs from the id that just logged in.
                session.anonUserId = anon.userId;
                session.anonToken = anon.token;
                session.anonCode = anon.code;
                session.anonName = anon.name;
            }

            // Removes every session for this server, including duplicates from the file, so
            // Current finds the new one.
            Data.sessions.RemoveAll(x => string.Equals(x.server, server, StringComparison.OrdinalIgnoreCase));
            Data.sessions.Add(session);
            Save();
            // Makes the logged-in credentials the online account for this server.
            OnlineAccountStore.SetAccount(server, new RegisterResponse
            {
                userId = session.userId,
                token = session.token,
                code = session.code,
                name = session.name
            });
            Raise();
            return session;
        }

        public static void UpdateUser(UserDto u, string maskedEmail = null)
        {
            AccountSession session = Current;
            if (session == null || u == null) return;

            bool changed = false;
            // An empty sanitized name is ignored, so the stored name is never blanked; a null or
            // empty code is skipped the same way.
            string name = NetText.SanitizeName(u.name, NetText.MaxNameLength);
            if (name.Length > 0 && name != session.name)
            {
                session.name = name;
                changed = true;
            }
            if (!string.IsNullOrEmpty(u.code) && u.code != session.code)
            {
                session.code = u.code;
                changed = true;
            }
            // Null leaves the email unchanged, while an empty string clears it.
            if (maskedEmail != null && maskedEmail != session.email)
            {
                session.email = maskedEmail;
                changed = true;
            }
            // No write and no event when nothing differs.
            if (!changed) return;
            Save();
            Raise();
        }

        public static void ClearLogin(bool deleted = false)
        {
            AccountSession session = Current;
            if (session == null) return;

            Data.sessions.Remove(session);
            Save();
            OnlineAccount online = OnlineAccountStore.Find(server);
            // The online account is cleared only if it still holds this session's token, so a
            // different account set there meanwhile is left alone.
            if (online != null && online.token == session.token)
                OnlineAccountStore.ClearAccount(server, true);
            // For a deleted account whose anonymous id equals the logged-in id, no credentials are
            // restored, and the online account is cleared even if the token check above did not
            // match.
            if (deleted && session.anonUserId == session.userId)
            {
                OnlineAccountStore.ClearAccount(server, true);
            }
            else if (!string.IsNullOrEmpty(session.anonToken))
            {
                // Otherwise the kept anonymous credentials become the online account again, when
                // any were stored.
                OnlineAccountStore.SetAccount(server, new RegisterResponse
                {
                    userId = session.anonUserId,
                    token = session.anonToken,
                    code = session.anonCode,
                    name = session.anonName
                });
            }
            // Raised even when no anonymous account was restored.
            Raise();
        }

        public static void OnTokenRejected(string serverUrl, string token)
        {
            AccountSession session = Current;
            // Only a rejection of the exact current token logs out; a stale token from an earlier
            // login is ignored.
            if (session == null || string.IsNullOrEmpty(token) || session.token != token) return;
            // The URL goes through the same normalization as Init before the case-insensitive
            // comparison.
            if (!string.Equals(OnlineConfig.NormalizeServer(serverUrl), server, StringComparison.OrdinalIgnoreCase)) return;
            Debug.LogWarning("[Account] セッションの期限が切れたのでログアウトした扱いにします");
            ClearLogin(false);
        }

        public static CloudSaveMark CurrentMark
        {
            get
            {
                AccountSession session = Current;
                // Null with no session or no user id, which makes SetMark a no-op.
                if (session == null || string.IsNullOrEmpty(session.userId)) return null;
                foreach (var mark in Data.cloud)
                {
                    if (mark.userId == session.userId && string.Equals(mark.server, server, StringComparison.OrdinalIgnoreCase))
                        return mark;
                }
                // The getter creates and appends a missing mark without saving it; it reaches disk
                // with the next Save.
                var created = new CloudSaveMark { server = server, userId = session.userId };
                Data.cloud.Add(created);
                return created;
            }
        }

        public static void MarkLocalChanged()
        {
            if (temporary) return;
            // Flags every stored mark, for all accounts and servers, and saves only if at least
            // one flag actually changed.
            bool changed = false;
            foreach (var mark in Data.cloud)
            {
                if (!mark.dirty)
                {
                    mark.dirty = true;
                    changed = true;
                }
            }
            if (changed) Save();
        }

        public static void SetMark(int rev, bool dirty)
        {
            CloudSaveMark mark = CurrentMark;
            if (mark == null) return;
            // Unchanged values skip the write.
            if (mark.rev == rev && mark.dirty == dirty) return;
            mark.rev = rev;
            mark.dirty = dirty;
            Save();
        }

        public static void ForgetCurrentMark()
        {
            AccountSession s = Current;
            if (s == null) return;
            // Removes the current account's mark on this server and saves only if something was
            // removed.
            if (Data.cloud.RemoveAll(m => m.userId == s.userId
                    && string.Equals(m.server, server, StringComparison.OrdinalIgnoreCase)) > 0)
                Save();
        }

        public static void ForgetOtherMarks()
        {
            if (temporary) return;
            AccountSession s = Current;
            // Keeps only the current account's mark on this server; with no session every mark is
            // removed.
            if (Data.cloud.RemoveAll(m => s == null || m.userId != s.userId
                    || !string.Equals(m.server, server, StringComparison.OrdinalIgnoreCase)) > 0)
                Save();
        }

        public static string AnonTokenForRegister()
        {
            // Empty when logged in, and also when this server has no online account or its token
            // is null.
            if (IsLoggedIn) return "";
            OnlineAccount online = OnlineAccountStore.Find(server);
            if (online == null) return "";
            return online.token ?? "";
        }

        public static void DebugSetLogin(string name, string maskedEmail)
        {
            // Works only in temporary mode, so this fixed session never reaches the file.
            if (!temporary) return;
            Data.sessions.RemoveAll(x => string.Equals(x.server, server, StringComparison.OrdinalIgnoreCase));
            Data.sessions.Add(new AccountSession
            {
                server = server,
                userId = "u_capture",
                token = "capture",
                name = name,
                code = "FC-0000",
                email = maskedEmail,
                loginAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            Raise();
        }

        public static void DebugClear()
        {
            if (!temporary) return;
            // Clears sessions for every server, not only the current one.
            Data.sessions.Clear();
            Raise();
        }

        static void Raise()
        {
            // A throwing subscriber is logged instead of escaping into the call that raised the
            // event; subscribers after it in the invocation list are not called.
            try
            {
                Changed?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}

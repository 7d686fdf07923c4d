/*
 * AccountClient is a MonoBehaviour singleton that speaks HTTP with JSON to the account server. It
 * covers email sign-up, login and password reset through emailed codes, session listing and
 * closing, account deletion, and storing the play record on the server. Init must run first: it
 * sets Instance, the network flag and the base URL. Each public call builds a request object,
 * serializes it with JsonUtility and goes through SendAuthed, which attaches the AccountStore
 * session token, or straight to Send. Send issues a UnityWebRequest, and ToResult turns the reply
 * into an AccountResult holding the status, body, parsed value or a message for the screen.
 */
using System;
using DalneLio.Core;
using DalneLio.Core.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace DalneLio.Game.Account
{
    /// <summary>アカウント（メアドログイン・端末間の遊びの記録の預かり）のHTTP窓口。</summary>
    public sealed class AccountClient : MonoBehaviour
    {
        /// <summary>待ちへの答えがこれより長く途切れたら、つながっていないと見る。</summary>
        public const int TimeoutSeconds = 20;
        /// <summary>通信の手段がないときの書きものです。</summary>
        public const string NoConnectionMessage = "サーバーにつながりません。通信を確かめてから、もう一度押してください";

        public static AccountClient Instance { get; private set; }
        /// <summary>
        /// False until Init has run with allowNetwork true, and false again once the registered
        /// instance is destroyed.
        /// </summary>
        public static bool Available => Instance != null && Instance.network;

        /// <summary>サーバーの運営データがアカウントを受け付けているときだけ、登録を出します。</summary>
        public static bool CanRegister
        {
            get
            {
                // If LiveOpsClient has no instance or has not loaded its data yet, registration
                // stays hidden even when the network is up.
                if (!Available) return false;
                var data = LiveOpsClient.Instance != null ? LiveOpsClient.Instance.Data : null;
                return data != null && data.accounts;
            }
        }

        /// <summary>初回のお祝いのコインを渡せたときに、渡した枚数を知らせます。</summary>
        public static event Action<int> WelcomeGranted;

        private bool network;
        private string httpBase;
        private bool refreshing;

        public void Init(bool allowNetwork, string server)
        {
            // A later Init replaces the registered instance. Trailing slashes are trimmed because
            // every path starts with "/", so a base ending in "/" would otherwise produce
            // "//api/...".
            Instance = this;
            network = allowNetwork;
            httpBase = Online.OnlineConfig.HttpBase(server).TrimEnd('/');
        }

        private void OnDestroy()
        {
            // Clears only when this object is still the registered one, so destroying an older
            // instance does not unregister a newer one.
            if (Instance == this) Instance = null;
        }

        public static string Platform
        {
            get
            {
                // Web builds report "web" whatever the host OS is. The editors map the same as
                // their players, and every other platform becomes "other".
                if (GameRoot.IsWebBuild) return "web";
                switch (Application.platform)
                {
                    case RuntimePlatform.OSXPlayer: case RuntimePlatform.OSXEditor: return "mac";
                    case RuntimePlatform.WindowsPlayer: case RuntimePlatform.WindowsEditor: return "win";
                    default: return "other";
                }
            }
        }

        // ---------- 登録とログイン ----------

        /// <summary>登録の案内。確認のコードをメールへ送ります。</summary>
        public void Register(string email, string password, string name, bool newsletter,
            Action<AccountResult<CodeSentResponse>> done)
        {
            // The name is sanitized and cut to NetText.MaxNameLength before sending. The terms and
            // privacy versions are fixed at 1.
            var body = new EmailRegisterRequest
            {
                email = email,
                password = password,
                name = NetText.SanitizeName(name, NetText.MaxNameLength),
                termsVersion = 1,
                privacyVersion = 1,
                newsletter = newsletter,
                platform = Platform,
                anonToken = AccountStore.AnonTokenForRegister(),
            };
            // Sent without a token. Success only means a code was mailed; the session itself comes
            // later from Verify.
            Send<CodeSentResponse>("POST", "/api/auth/email/register", JsonUtility.ToJson(body), null, done);
        }

        public void Login(string email, string password, Action<AccountResult<CodeSentResponse>> done)
        {
            var body = new EmailLoginRequest { email = email, password = password, platform = Platform };
            Send<CodeSentResponse>("POST", "/api/auth/email/login", JsonUtility.ToJson(body), null, done);
        }

        /// <summary>コードの確かめ。purposeは verify / login / delete の三つ。</summary>
        public void Verify(string email, string code, string purpose,
            Action<AccountResult<AuthResponse>> done)
        {
            var body = new EmailVerifyRequest { email = email, code = code, purpose = purpose, platform = Platform };
            // The masked address is built from the email the user typed, normalized first, not
            // from the server's answer. OnLoggedIn stores it with the session.
            Send<AuthResponse>("POST", "/api/auth/email/verify", JsonUtility.ToJson(body), null,
                r => OnLoggedIn(r, AuthRules.MaskEmail(AuthRules.NormalizeEmail(email)), done));
        }

        /// <summary>パスワードを忘れたときの案内。</summary>
        public void Reset(string email, Action<AccountResult<CodeSentResponse>> done)
        {
            Send<CodeSentResponse>("POST", "/api/auth/email/reset",
                JsonUtility.ToJson(new EmailResetRequest { email = email }), null, done);
        }

        public void ResetConfirm(string email, string code, string password,
            Action<AccountResult<AuthResponse>> done)
        {
            var body = new EmailResetConfirmRequest
            {
                email = email, code = code, password = password, platform = Platform,
            };
            Send<AuthResponse>("POST", "/api/auth/email/reset/confirm", JsonUtility.ToJson(body), null,
                r => OnLoggedIn(r, AuthRules.MaskEmail(AuthRules.NormalizeEmail(email)), done));
        }

        /// <summary>ログインできたあとの席の用意。初回のお祝いを渡してから、画面へ返します。</summary>
        private void OnLoggedIn(AccountResult<AuthResponse> r, string maskedEmail,
            Action<AccountResult<AuthResponse>> done)
        {
            // A 2xx reply without a token is turned into a failure, so callers never get Ok
            // without a usable session. Failures from the server pass through with their own
            // message.
            if (!r.Ok || r.Value == null || string.IsNullOrEmpty(r.Value.token))
            {
                if (r.Ok)
                {
                    r.Ok = false;
                    r.Message = "返事を読めませんでした。もう一度お試しください";
                }
                done?.Invoke(r);
                return;
            }
            var session = AccountStore.SetLogin(r.Value, maskedEmail);
            GameRoot.Instance?.OnAccountChanged(true);
            var welcome = r.Value.welcomeBonusCoins;
            // Zeroing it first means the caller sees 0 when there is no session or no bonus.
            // Otherwise it is overwritten with what ClaimWelcome actually paid. For example, if
            // the server offers 100 but Rewards.GrantWelcome pays 0, the caller sees 0.
            r.Value.welcomeBonusCoins = 0;     // お祝いは、下の渡しが一度だけ立ち上げます
            if (session == null || welcome <= 0)
            {
                done?.Invoke(r);
                return;
            }
            r.Value.welcomeBonusCoins = ClaimWelcome(session.userId, welcome);
            done?.Invoke(r);
        }

        public void Logout(Action<AccountResult<string>> done)
        {
            // Already logged out: the call succeeds at once without a request.
            var session = AccountStore.Current;
            if (session == null)
            {
                done?.Invoke(new AccountResult<string> { Ok = true });
                return;
            }
            Send<string>("POST", "/api/auth/logout", "{}", session.token, r =>
            {
                // The local login is cleared whatever the server answered, even with status 0. The
                // result is always Ok and carries the server's status.
                AccountStore.ClearLogin(false);
                GameRoot.Instance?.OnAccountChanged(true);
                done?.Invoke(new AccountResult<string> { Ok = true, Status = r.Status });
            });
        }

        /// <summary>
        /// Like the other SendAuthed calls, this fails locally with status 401 when no one is
        /// logged in, without touching the network.
        /// </summary>
        public void GetAccount(Action<AccountResult<AccountDto>> done)
            => SendAuthed<AccountDto>("GET", "/api/account", null, done);

        public void GetSessions(Action<AccountResult<SessionListDto>> done)
            => SendAuthed<SessionListDto>("GET", "/api/auth/sessions", null, done);

        /// <summary>今の機器のほかの席を、すべて閉じます。</summary>
        public void LogoutOthers(Action<AccountResult<string>> done)
            => SendAuthed<string>("DELETE", "/api/auth/sessions", null, done);

        /// <summary>消去の確かめのコードをメールへ送ります。</summary>
        public void SendDeleteCode(Action<AccountResult<CodeSentResponse>> done)
            => SendAuthed<CodeSentResponse>("POST", "/api/account/delete/code", "{}", done);

        /// <summary>アカウントを消します。うまくいけば手もとのログインも消します。</summary>
        public void DeleteAccount(string code, Action<AccountResult<string>> done)
        {
            SendAuthed<string>("POST", "/api/account/delete",
                JsonUtility.ToJson(new AccountDeleteRequest { code = code }), resultOfDelete =>
                {
                    // Only on success is the local state changed: the mark is forgotten, the login
                    // cleared and GameRoot told. On failure, local state is left as it was.
                    if (resultOfDelete.Ok) { AccountStore.ForgetCurrentMark(); AccountStore.ClearLogin(true); GameRoot.Instance?.OnAccountChanged(true); }
                    done?.Invoke(resultOfDelete);
                });
        }

        // ---------- 遊びの記録の預かり ----------

        /// <summary>サーバーに預けた遊びの記録を取ります。</summary>
        public void GetSave(Action<AccountResult<SaveDto>> done)
            => SendAuthed<SaveDto>("GET", "/api/save", null, done);

        /// <summary>
        /// baseRev is the revision the local data was built on. If the server holds a different
        /// one, it can answer 409, which ReadConflict decodes. Null data is sent as an empty
        /// string.
        /// </summary>
        public void PutSave(int baseRev, string data, bool backupPrevious, Action<AccountResult<SaveDto>> done)
        {
            var body = new SavePutRequest
            {
                baseRev = baseRev, data = data ?? "", platform = Platform, backupPrevious = backupPrevious,
            };
            SendAuthed<SaveDto>("PUT", "/api/save", JsonUtility.ToJson(body), done);
        }

        public void PutSaveBackup(string data, Action<AccountResult<string>> done)
        {
            var body = new SaveBackupRequest { data = data ?? "", platform = Platform };
            SendAuthed<string>("PUT", "/api/save/backup", JsonUtility.ToJson(body), done);
        }

        public void GetSaveBackup(Action<AccountResult<SaveBackupDto>> done)
            => SendAuthed<SaveBackupDto>("GET", "/api/save/backup", null, done);

        /// <summary>食い違い（409）の答えから、サーバー側の記録を読み出します。読めなければ null。</summary>
        public static SaveDto ReadConflict<T>(AccountResult<T> r)
        {
            // Only a 409 whose JSON body carries code "save_conflict" yields the server's save.
            // Any other status, an empty body or a parse failure gives null.
            if (r == null || r.Status != 409 || string.IsNullOrWhiteSpace(r.Body)) return null;
            try
            {
                var conflict = JsonUtility.FromJson<SaveConflictDto>(r.Body);
                return conflict != null && conflict.code == "save_conflict" ? conflict.server : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>アカウントの中身をサーバーから取り直します。席が切れていればログインを外します。</summary>
        public void Refresh()
        {
            // The refreshing flag stops overlapping refreshes. The token is captured so that a
            // reply arriving after a logout or a different login is dropped.
            if (!network || refreshing || !AccountStore.IsLoggedIn) return;
            refreshing = true;
            var token = AccountStore.Current.token;
            GetAccount(r =>
            {
                refreshing = false;
                var session = AccountStore.Current;
                if (session == null || session.token != token) return;
                // A 401 means the server rejected the session, so the local login is cleared.
                // Other failures leave the login in place.
                if (r.Status == 401)
                {
                    AccountStore.ClearLogin(false);
                    GameRoot.Instance?.OnAccountChanged(true);
                    return;
                }
                if (!r.Ok || r.Value == null) return;
                AccountStore.UpdateUser(r.Value.user, r.Value.email ?? "");
                // A bonus reported by a refresh goes through the same ClaimWelcome path as the one
                // reported at login.
                if (r.Value.welcomeBonusCoins > 0) ClaimWelcome(session.userId, r.Value.welcomeBonusCoins);
            });
        }

        /// <summary>初回のお祝いのコインを渡し、受け取ったことをサーバーへ知らせます。渡した枚数を返します。</summary>
        public int ClaimWelcome(string userId, int coins)
        {
            if (string.IsNullOrEmpty(userId) || coins <= 0) return 0;
            // The profile is saved and the metric tracked only when coins were actually paid.
            int paid = Rewards.GrantWelcome(SaveStore.Profile, userId, coins);
            if (paid > 0)
            {
                SaveStore.Save();
                MetricsClient.Track("claim", "welcome", value: paid);
            }
            var session = AccountStore.Current;
            // The server is told of the claim whenever the current session belongs to userId, even
            // when nothing was paid. Its reply is ignored.
            if (session != null && session.userId == userId)
                Send<WelcomeBonusClaimResponse>("POST", "/api/account/welcome-bonus", "{}", session.token, _ => { });
            if (paid > 0)
            {
                // A listener's exception is logged so it cannot stop the paid count from being
                // returned.
                try { WelcomeGranted?.Invoke(paid); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return paid;
        }

        private void SendAuthed<T>(string method, string path, string body, Action<AccountResult<T>> done)
        {
            var session = AccountStore.Current;
            if (session == null) { done?.Invoke(new AccountResult<T> { Status = 401, Message = "ログインしていません" }); return; }
            Send(method, path, body, session.token, done);
        }

        // ---------- 送る手足 ----------

        private void Send<T>(string method, string path, string body, string token, Action<AccountResult<T>> done)
        {
            // With networking off, the callback runs at once, before Send returns, with status 0.
            if (!network) { done?.Invoke(new AccountResult<T> { Status = 0, Message = NoConnectionMessage }); return; }
            UnityWebRequest req;
            try
            {
                req = new UnityWebRequest(httpBase + path, method)
                {
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = TimeoutSeconds,
                };
                // GET calls pass a null body and get no upload handler. POSTs with no fields send
                // "{}" instead.
                if (body != null)
                {
                    req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body))
                    { contentType = "application/json" };
                    req.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                }
                // The token goes in as a Bearer Authorization header. Registration, login, verify
                // and reset pass null and go without it.
                if (!string.IsNullOrEmpty(token)) req.SetRequestHeader("Authorization", "Bearer " + token);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Account] 送れませんでした: " + e.Message);
                done?.Invoke(new AccountResult<T> { Status = 0, Message = NoConnectionMessage });
                return;
            }
            // The request is disposed before the callback runs. The this == null check uses
            // Unity's destroyed-object comparison, so no callback fires after the client is
            // destroyed. Exceptions in conversion or in the callback are logged and not rethrown.
            req.SendWebRequest().completed += _ =>
            {
                AccountResult<T> result;
                try { result = ToResult<T>(req); }
                catch (Exception e) { Debug.LogException(e); result = new AccountResult<T> { Status = 0, Message = NoConnectionMessage }; }
                req.Dispose();
                if (this == null) return;
                try { done?.Invoke(result); }
                catch (Exception e) { Debug.LogException(e); }
            };
        }

        private static AccountResult<T> ToResult<T>(UnityWebRequest req)
        {
            var r = new AccountResult<T>();
            // Both a connection error and a missing response code count as no connection (status
            // 0). HTTP error statuses continue below with their code.
            if (req.result == UnityWebRequest.Result.ConnectionError || req.responseCode <= 0)
            {
                r.Status = 0;
                r.Message = NoConnectionMessage;
                return r;
            }
            r.Status = (int)req.responseCode;
            var body = req.downloadHandler == null ? "" : (req.downloadHandler.text ?? "");
            r.Body = body;
            if (r.Status >= 200 && r.Status < 300)
            {
                r.Ok = true;
                // For string results the raw body is the value. For other types, an empty body or
                // a JSON parse failure leaves Value at its default while Ok stays true, which is
                // why OnLoggedIn checks Value for null.
                if (typeof(T) == typeof(string)) r.Value = (T)(object)body;
                else if (!string.IsNullOrWhiteSpace(body))
                {
                    try { r.Value = JsonUtility.FromJson<T>(body); }
                    catch (Exception) { r.Value = default(T); }
                }
                return r;
            }
            HttpErrorDto err = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try { err = JsonUtility.FromJson<HttpErrorDto>(body); }
                catch (Exception) { err = null; }
            }
            // Code is empty when the error body is missing or is not JSON.
            r.Code = err?.code ?? "";
            r.Message = MessageFor(r.Status, r.Code, err?.message);
            return r;
        }

        /// <summary>サーバーの答えを、画面に出す書きものに直します。</summary>
        private static string MessageFor(int status, string code, string serverMessage)
        {
            // These two codes always get fixed wording, even if the server sent a message.
            if (code == "invalid_credentials") return "メールアドレスかパスワードが違います";
            if (code == "code_invalid") return "コードが違うか、期限が切れています。メールのコードを確かめてください";
            if (!string.IsNullOrEmpty(serverMessage))
                return serverMessage.Replace("<", "").Replace(">", "");
            // Fallbacks by status: 429 means too many attempts, 500 and above means a server
            // error, and anything else shows the number, for example "（404）".
            if (status == 429) return "回数の上限です。しばらく待ってからやり直してください";
            if (status >= 500) return "サーバーでエラーが起きました。しばらくしてからやり直してください";
            return "うまくいきませんでした（" + status + "）";
        }
    }
}

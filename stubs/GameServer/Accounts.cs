// Stand-in for the game's server (DalneLio): not the real server. Users, tokens, follows, e-mail accounts and
// cloud saves, all in memory. E-mail codes are not mailed; they come back as devCode (the game shows it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DalneLio.Core;
using DalneLio.Core.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DalneLio.GameServer
{
    /// <summary>
    /// 利用者・ログインの席（トークン）・フォロー・メールのアカウント・預かりセーブ。
    /// 匿名の登録もメールのログインも同じ席の表に入るので、一つのトークンで /api/me・/ws・/api/save が通る。
    /// </summary>
    public static class Accounts
    {
        /// <summary>控えのセーブを残す日数。</summary>
        private const int BackupDays = 30;

        public sealed class User
        {
            public string Id, Name, Code;
            public int Wins, Losses;
            public readonly HashSet<string> Following = new HashSet<string>();
            /// <summary>正規化したメールアドレス。匿名なら空。</summary>
            public string Email = "";
            public byte[] Salt, PasswordHash;
            public bool Newsletter;
            public int Terms, Privacy, WelcomeCoins;
            public SaveDto Save = new SaveDto();
            public SaveBackupDto Backup = new SaveBackupDto();
        }

        private sealed class Session
        {
            public string Id, Token, UserId, Platform;
            public long CreatedAtMs, LastUsedAtMs;
        }

        private sealed class PendingCode
        {
            public string Code;
            public long ExpiresAtMs;
            public int Attempts;
            public EmailRegisterRequest Register;
        }

        private static readonly Dictionary<string, User> users = new Dictionary<string, User>();
        private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        /// <summary>「目的:メール」ごとの送ったコード。</summary>
        private static readonly Dictionary<string, PendingCode> codes = new Dictionary<string, PendingCode>();

        // ---------------- ほかから使う（錠の中で） ----------------

        public static User Find(string userId)
        {
            return userId != null && users.TryGetValue(userId, out User u) ? u : null;
        }

        /// <summary>トークンの利用者。知らない・期限切れなら null。</summary>
        public static User UserOfToken(string token)
        {
            Session s = SessionOf(token);
            return s != null ? Find(s.UserId) : null;
        }

        public static UserDto ToDto(User u)
        {
            return new UserDto
            {
                userId = u.Id, name = u.Name, code = u.Code, status = MatchHub.StatusOf(u.Id),
                wins = u.Wins, losses = u.Losses,
            };
        }

        // ---------------- 道筋 ----------------

        public static void Map(WebApplication app)
        {
            Route<NameRequest>(app, "POST", "/api/register", false, (s, req, ctx) =>
            {
                if (!NetText.IsValidName(req.name)) return Program.Error(400, "bad_name", "名前を入れてください");
                User u = NewUser(NetText.SanitizeName(req.name));
                Session ns = NewSession(u, "");
                Console.WriteLine("register: " + u.Name + " " + u.Code);
                return Program.Ok(new RegisterResponse { userId = u.Id, token = ns.Token, code = u.Code, name = u.Name });
            });
            Route<object>(app, "GET", "/api/me", true, (s, _, ctx) => Program.Ok(ToDto(Find(s.UserId))));
            Route<NameRequest>(app, "PUT", "/api/me", true, (s, req, ctx) =>
            {
                if (!NetText.IsValidName(req.name)) return Program.Error(400, "bad_name", "名前を入れてください");
                User u = Find(s.UserId);
                u.Name = NetText.SanitizeName(req.name);
                return Program.Ok(ToDto(u));
            });
            Route<FollowRequest>(app, "POST", "/api/follow", true, (s, req, ctx) =>
            {
                string code = NetText.NormalizeUserCode(req.code);
                if (code == null) return Program.Error(400, "bad_code", "コードの形が違います（FC- と 8 文字）");
                User target = users.Values.FirstOrDefault(x => x.Code == code);
                if (target == null) return Program.Error(404, "not_found", "そのコードの人は見つかりません");
                if (target.Id == s.UserId) return Program.Error(400, "bad_code", "自分はフォローできません");
                Find(s.UserId).Following.Add(target.Id);
                return Program.Ok(ToDto(target));
            });
            Route<object>(app, "DELETE", "/api/follow/{userId}", true, (s, _, ctx) =>
            {
                Find(s.UserId).Following.Remove((string)ctx.Request.RouteValues["userId"]);
                return Program.Ok(new { });
            });
            Route<object>(app, "GET", "/api/following", true, (s, _, ctx) => Program.Ok(new UserListDto
            {
                users = Find(s.UserId).Following.Select(Find).Where(u => u != null).Select(ToDto).ToList(),
            }));
            Route<object>(app, "GET", "/api/followers", true, (s, _, ctx) => Program.Ok(new UserListDto
            {
                users = users.Values.Where(u => u.Following.Contains(s.UserId)).Select(ToDto).ToList(),
            }));

            // ---- メールのアカウント ----
            Route<EmailRegisterRequest>(app, "POST", "/api/auth/email/register", false, (s, req, ctx) =>
            {
                string email = AuthRules.NormalizeEmail(req.email);
                if (email == null) return Program.Error(400, "bad_email", "メールアドレスの形が違います");
                string problem = AuthRules.PasswordProblem(req.password, email);
                if (problem != null) return Program.Error(400, "bad_password", problem);
                if (!AuthRules.HasConsent(req.termsVersion, req.privacyVersion))
                    return Program.Error(400, "consent_required", "利用規約とプライバシーポリシーへの同意が必要です");
                if (ByEmail(email) != null) return Program.Error(409, "email_taken", "このメールアドレスはもう登録されています");
                return SendCode("register", email, req);
            });
            Route<EmailLoginRequest>(app, "POST", "/api/auth/email/login", false, (s, req, ctx) =>
            {
                string email = AuthRules.NormalizeEmail(req.email);
                User u = ByEmail(email);
                if (u == null || !PasswordMatches(u, req.password))
                    return Program.Error(401, "invalid_credentials", "メールアドレスかパスワードが違います");
                return SendCode("login", email, null);
            });
            Route<EmailVerifyRequest>(app, "POST", "/api/auth/email/verify", false, (s, req, ctx) =>
            {
                string email = AuthRules.NormalizeEmail(req.email);
                PendingCode p = TakeCode(req.purpose, email, req.code);
                if (p == null) return CodeInvalid();
                if (req.purpose != "register") return LoggedIn(ByEmail(email), req.platform, false);
                if (ByEmail(email) != null) return Program.Error(409, "email_taken", "このメールアドレスはもう登録されています");

                // 匿名で遊んでいた利用者があれば、そのままメールのアカウントにする（コード・フォロー・勝敗が残る）。
                EmailRegisterRequest r = p.Register;
                User u = UserOfToken(r.anonToken);
                if (u != null && u.Email.Length > 0) u = null;
                string name = NetText.SanitizeName(r.name);
                if (u == null) u = NewUser(name.Length > 0 ? name : "プレイヤー");
                else if (name.Length > 0) u.Name = name;
                u.Email = email;
                SetPassword(u, r.password);
                u.Newsletter = r.newsletter;
                u.Terms = r.termsVersion;
                u.Privacy = r.privacyVersion;
                int bonus = Program.LiveOps.welcomeBonusCoins;
                u.WelcomeCoins = Math.Clamp(bonus < 0 ? AuthRules.WelcomeBonusDefault : bonus, 0, AuthRules.WelcomeBonusMax);
                Console.WriteLine("account: " + AuthRules.MaskEmail(email) + " registered as " + u.Code);
                return LoggedIn(u, req.platform, true);
            });
            Route<EmailResetRequest>(app, "POST", "/api/auth/email/reset", false, (s, req, ctx) =>
            {
                string email = AuthRules.NormalizeEmail(req.email);
                if (email == null) return Program.Error(400, "bad_email", "メールアドレスの形が違います");
                // 登録のないアドレスにも同じ返事（コードは出さない）。
                if (ByEmail(email) == null) return Program.Ok(new CodeSentResponse
                {
                    expiresInSec = AuthRules.CodeTtlSeconds, resendAfterSec = AuthRules.ResendAfterSeconds,
                });
                return SendCode("reset", email, null);
            });
            Route<EmailResetConfirmRequest>(app, "POST", "/api/auth/email/reset/confirm", false, (s, req, ctx) =>
            {
                string email = AuthRules.NormalizeEmail(req.email);
                string problem = AuthRules.PasswordProblem(req.password, email);
                if (problem != null) return Program.Error(400, "bad_password", problem);
                User u = ByEmail(email);
                if (u == null || TakeCode("reset", email, req.code) == null) return CodeInvalid();
                SetPassword(u, req.password);
                // ゲームの画面のとおり、変えるとほかの端末はすべてログアウトする。
                foreach (Session x in sessions.Values.Where(x => x.UserId == u.Id).ToList()) sessions.Remove(x.Token);
                return LoggedIn(u, req.platform, false);
            });
            Route<object>(app, "POST", "/api/auth/logout", true, (s, _, ctx) =>
            {
                sessions.Remove(s.Token);
                return Program.Ok(new { });
            });
            Route<object>(app, "GET", "/api/auth/sessions", true, (s, _, ctx) => Program.Ok(new SessionListDto
            {
                sessions = sessions.Values.Where(x => x.UserId == s.UserId).Select(x => new SessionDto
                {
                    id = x.Id, platform = x.Platform, createdAtMs = x.CreatedAtMs, lastUsedAtMs = x.LastUsedAtMs,
                    current = x == s,
                }).ToList(),
            }));
            Route<object>(app, "DELETE", "/api/auth/sessions", true, (s, _, ctx) =>
            {
                foreach (Session x in sessions.Values.Where(x => x.UserId == s.UserId && x != s).ToList())
                    sessions.Remove(x.Token);
                return Program.Ok(new { });
            });
            Route<object>(app, "GET", "/api/account", true, (s, _, ctx) =>
            {
                User u = Find(s.UserId);
                return Program.Ok(new AccountDto
                {
                    user = ToDto(u), email = AuthRules.MaskEmail(u.Email), hasPassword = u.PasswordHash != null,
                    termsVersion = u.Terms, privacyVersion = u.Privacy, newsletter = u.Newsletter,
                    welcomeBonusCoins = u.WelcomeCoins,
                });
            });
            Route<object>(app, "POST", "/api/account/delete/code", true, (s, _, ctx) =>
            {
                User u = Find(s.UserId);
                if (u.Email.Length == 0) return Program.Error(400, "no_email", "メールアドレスのないアカウントです");
                return SendCode("delete", u.Email, null);
            });
            Route<object>(app, "POST", "/api/account/welcome-bonus", true, (s, _, ctx) =>
            {
                User u = Find(s.UserId);
                int coins = u.WelcomeCoins;
                u.WelcomeCoins = 0;
                return Program.Ok(new WelcomeBonusClaimResponse { coins = coins });
            });
            Route<AccountDeleteRequest>(app, "POST", "/api/account/delete", true, (s, req, ctx) =>
            {
                User u = Find(s.UserId);
                if (u.Email.Length == 0 || TakeCode("delete", u.Email, req.code) == null) return CodeInvalid();
                users.Remove(u.Id);
                foreach (Session x in sessions.Values.Where(x => x.UserId == u.Id).ToList()) sessions.Remove(x.Token);
                foreach (User other in users.Values) other.Following.Remove(u.Id);
                MatchHub.Kick(u.Id);
                Console.WriteLine("account: " + u.Code + " deleted");
                return Program.Ok(new { });
            });

            // ---- 預かりセーブ ----
            Route<object>(app, "GET", "/api/save", true, (s, _, ctx) => Program.Ok(Find(s.UserId).Save));
            Route<SavePutRequest>(app, "PUT", "/api/save", true, (s, req, ctx) =>
            {
                User u = Find(s.UserId);
                if (TooLarge(req.data)) return Program.Error(413, "too_large", "セーブが大きすぎます");
                if (req.baseRev != u.Save.rev)
                    return Results.Json(new SaveConflictDto { message = "ほかの端末が先にセーブを書きました", server = u.Save },
                                        Program.Json, null, 409);
                long now = Program.NowMs();
                if (req.backupPrevious && u.Save.rev > 0) u.Backup = NewBackup(u.Save.data, u.Save.platform, now);
                u.Save = new SaveDto
                {
                    data = req.data ?? "", rev = u.Save.rev + 1, updatedAtMs = now, platform = AuthPlatform.Normalize(req.platform),
                };
                return Program.Ok(u.Save);
            });
            Route<object>(app, "GET", "/api/save/backup", true, (s, _, ctx) =>
            {
                User u = Find(s.UserId);
                return Program.Ok(u.Backup.exists && u.Backup.expiresAtMs > Program.NowMs() ? u.Backup : new SaveBackupDto());
            });
            Route<SaveBackupRequest>(app, "PUT", "/api/save/backup", true, (s, req, ctx) =>
            {
                if (TooLarge(req.data)) return Program.Error(413, "too_large", "セーブが大きすぎます");
                Find(s.UserId).Backup = NewBackup(req.data, AuthPlatform.Normalize(req.platform), Program.NowMs());
                return Program.Ok(new { });
            });
        }

        /// <summary>
        /// 道筋を一つ足す。本文（T が object なら読まない）を読んでから錠の中で work を呼ぶ。
        /// auth なら Bearer のトークンが要り、なければ 401 unauthorized（ゲームは匿名なら登録し直す）。
        /// </summary>
        private static void Route<T>(WebApplication app, string method, string path, bool auth,
                                     Func<Session, T, HttpContext, IResult> work) where T : class
        {
            app.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
            {
                T body = null;
                if (typeof(T) != typeof(object))
                {
                    body = await Program.ReadAsync<T>(ctx);
                    if (body == null) return Program.Error(400, "bad_request", "本文を読めませんでした");
                }
                lock (Program.Gate)
                {
                    Session s = null;
                    if (auth)
                    {
                        string header = ctx.Request.Headers.Authorization.ToString();
                        s = header.StartsWith("Bearer ", StringComparison.Ordinal) ? SessionOf(header.Substring(7).Trim()) : null;
                        if (s == null) return Program.Error(401, "unauthorized", "ログインが切れています。もう一度ログインしてください");
                    }
                    return work(s, body, ctx);
                }
            });
        }

        // ---------------- 中身 ----------------

        private static Session SessionOf(string token)
        {
            if (string.IsNullOrEmpty(token) || !sessions.TryGetValue(token, out Session s)) return null;
            long now = Program.NowMs();
            if (now - s.CreatedAtMs > AuthRules.SessionDays * GameDay.DayMs || Find(s.UserId) == null)
            {
                sessions.Remove(token);
                return null;
            }
            s.LastUsedAtMs = now;
            return s;
        }

        private static User NewUser(string name)
        {
            string code;
            do code = NetText.CreateUserCode(RandomNumberGenerator.GetInt32);
            while (users.Values.Any(x => x.Code == code));
            var u = new User { Id = Guid.NewGuid().ToString("N"), Name = name, Code = code };
            users[u.Id] = u;
            return u;
        }

        private static Session NewSession(User u, string platform)
        {
            long now = Program.NowMs();
            var s = new Session
            {
                Id = Guid.NewGuid().ToString("N"), Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
                UserId = u.Id, Platform = platform, CreatedAtMs = now, LastUsedAtMs = now,
            };
            sessions[s.Token] = s;
            return s;
        }

        private static IResult LoggedIn(User u, string platform, bool isNew)
        {
            if (u == null) return CodeInvalid();
            Session s = NewSession(u, AuthPlatform.Normalize(platform));
            return Program.Ok(new AuthResponse
            {
                token = s.Token, user = ToDto(u), isNew = isNew, welcomeBonusCoins = u.WelcomeCoins,
            });
        }

        private static User ByEmail(string email)
        {
            return email == null ? null : users.Values.FirstOrDefault(u => u.Email == email);
        }

        /// <summary>6 けたのコードを作り、メールの代わりに devCode で返す。</summary>
        private static IResult SendCode(string purpose, string email, EmailRegisterRequest register)
        {
            string code = RandomNumberGenerator.GetInt32(1000000).ToString("D" + AuthRules.CodeLength);
            codes[purpose + ":" + email] = new PendingCode
            {
                Code = code, ExpiresAtMs = Program.NowMs() + AuthRules.CodeTtlSeconds * 1000L, Register = register,
            };
            Console.WriteLine("code: " + purpose + " " + AuthRules.MaskEmail(email) + " " + code);
            return Program.Ok(new CodeSentResponse
            {
                expiresInSec = AuthRules.CodeTtlSeconds, resendAfterSec = AuthRules.ResendAfterSeconds, devCode = code,
            });
        }

        /// <summary>コードが合えば取り去って返す。違えば試した回数を数え、上限か期限切れで捨てる。</summary>
        private static PendingCode TakeCode(string purpose, string email, string code)
        {
            string key = purpose + ":" + email;
            if (email == null || !codes.TryGetValue(key, out PendingCode p)) return null;
            if (p.ExpiresAtMs < Program.NowMs() || p.Attempts >= AuthRules.CodeMaxAttempts)
            {
                codes.Remove(key);
                return null;
            }
            if (AuthRules.NormalizeCode(code) != p.Code)
            {
                p.Attempts++;
                return null;
            }
            codes.Remove(key);
            return p;
        }

        private static IResult CodeInvalid()
        {
            return Program.Error(400, "code_invalid", "コードが違うか、期限が切れています");
        }

        private static void SetPassword(User u, string password)
        {
            u.Salt = RandomNumberGenerator.GetBytes(16);
            u.PasswordHash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", u.Salt, 10000, HashAlgorithmName.SHA256, 32);
        }

        private static bool PasswordMatches(User u, string password)
        {
            return u.PasswordHash != null && CryptographicOperations.FixedTimeEquals(u.PasswordHash,
                Rfc2898DeriveBytes.Pbkdf2(password ?? "", u.Salt, 10000, HashAlgorithmName.SHA256, 32));
        }

        private static bool TooLarge(string data)
        {
            return Encoding.UTF8.GetByteCount(data ?? "") > AuthRules.SaveMaxBytes;
        }

        private static SaveBackupDto NewBackup(string data, string platform, long now)
        {
            return new SaveBackupDto
            {
                exists = true, data = data ?? "", savedAtMs = now, expiresAtMs = now + BackupDays * GameDay.DayMs, platform = platform,
            };
        }
    }
}

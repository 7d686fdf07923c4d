using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DalneLio.Tests.Game
{
    /// <summary>
    /// The e-mail account jobs against the stand-in server (no --liveops file, so accounts are on): register, log in
    /// and reset the password; manage the account; the cloud save between two devices (two data folders).
    /// </summary>
    public class AccountJobTests
    {
        /// <summary>The stand-in mails no code; the code screen shows it as 「開発用のサーバーのコード」.</summary>
        private static string ShownCode(GameProcess game)
        {
            game.WaitFor("開発用のサーバーのコード");
            return Regex.Match(game.Screen(), @"開発用のサーバーのコード: (\d{6})").Groups[1].Value;
        }

        /// <summary>
        /// New saves past the tutorial, with today's login bonus taken; the title then suggests an account by
        /// itself (the sheet slides in). Several devices go side by side.
        /// </summary>
        private static void ToAccountPrompt(params GameProcess[] games)
        {
            Task.WaitAll(games.Select(game => Task.Run(() =>
            {
                game.SkipTutorialToTitle();
                game.WaitFor("受け取る");
                game.Click("受け取る");
                game.Click("閉じる");
                game.WaitFor("アカウントをお持ちの方はログイン");
                game.Do("wait 0.3");
            })).ToArray());
        }

        /// <summary>The title's account button; the sheet slides in (0.22 s).</summary>
        private static void OpenAccount(GameProcess game)
        {
            game.Click("AccountButton");
            game.Do("wait 0.3");
        }

        private static void Register(GameProcess game, string email, string password)
        {
            game.Click("メールアドレスで登録");
            game.Do("type EmailField " + email);
            game.Do("type PasswordField " + password);
            game.Click("利用規約とプライバシーポリシーに同意します");
            game.Click("確認コードを送る");
            game.Do("type CodeInput " + ShownCode(game));
            game.WaitFor("登録できました");
        }

        private static void LogIn(GameProcess game, string email, string password)
        {
            game.Click("アカウントをお持ちの方はログイン");
            game.Do("type EmailField " + email);
            game.Do("type PasswordField " + password);
            game.Click("確認コードを送る");
            game.Do("type CodeInput " + ShownCode(game));
            game.WaitFor("ログインしました");
        }

        [Fact]
        public void Account_RegisterWithWelcomeBonus_ThenResetThePasswordOnAnotherDevice()
        {
            using var server = ServerProcess.Start();
            using var first = GameProcess.Start(null, "-fc-server", server.Url);
            using var second = GameProcess.Start(null, "-fc-server", server.Url);
            ToAccountPrompt(first, second);
            int before = first.Coins;

            // Mistakes: the form names them and keeps the send button off.
            first.Click("メールアドレスで登録");
            first.Do("type EmailField abc");
            first.Do("type PasswordField short");
            first.Click("利用規約とプライバシーポリシーに同意します");
            string form = first.Screen();
            Assert.Contains("text: メールアドレスの形を確かめてください", form);
            Assert.Contains("text: パスワードは 8 文字以上にしてください", form);
            Assert.Contains("button: 確認コードを送る [disabled]", form);

            first.Do("type EmailField rin@example.com");
            first.Do("type PasswordField flipcrest1");
            first.Click("確認コードを送る");
            first.Do("type CodeInput " + ShownCode(first));
            first.WaitFor("登録できました");
            Assert.Contains("+500 コイン", first.Screen());
            first.Click("OK");
            string userId = first.ReadJson("account.json").GetProperty("sessions")[0].GetProperty("userId").GetString();
            Assert.Equal(before + 500, first.Coins);
            Assert.Contains("welcome:" + userId,
                first.ReadJson("save.json").GetProperty("ClaimedCampaigns").EnumerateArray().Select(e => e.GetString()));

            // Another device: a wrong password, then 「パスワードを忘れた」 with the code from the mail (the server console).
            int secondCoins = second.Coins;
            second.Click("アカウントをお持ちの方はログイン");
            second.Do("type EmailField rin@example.com");
            second.Do("type PasswordField wrongpass1");
            second.Click("確認コードを送る");
            second.WaitFor("メールアドレスかパスワードが違います");
            second.Click("パスワードを忘れた");
            second.Click("コードを送る");
            second.WaitFor("コードを送りました");
            const string mailed = @"code: reset \S+ (\d{6})";
            Assert.True(SpinWait.SpinUntil(() => Regex.IsMatch(server.Log, mailed), 5000));
            string code = Regex.Match(server.Log, mailed).Groups[1].Value;
            second.Do("type CodeInput " + code);
            second.Do("type PasswordField newcrest22");
            second.Click("パスワードを変えてログイン");
            second.WaitFor("ログインしました");

            // The same account on the second device, and its welcome bonus is not paid a second time.
            var session = second.ReadJson("account.json").GetProperty("sessions")[0];
            Assert.Equal(userId, session.GetProperty("userId").GetString());
            Assert.Equal("r***@example.com", session.GetProperty("email").GetString());
            Assert.Equal(secondCoins, second.Coins);
        }

        [Fact]
        public async Task AccountManage_ListsDevices_LogsOutOthers_DeletesWithTheCode()
        {
            using var server = ServerProcess.Start();
            using var game = GameProcess.Start(null, "-fc-server", server.Url);
            ToAccountPrompt(game);
            Register(game, "kai@example.com", "flipcrest1");
            game.Click("OK");
            game.ReadTips();

            // Another device logs in to the same account (through the server's API).
            using var http = new HttpClient();
            async Task<JsonElement> Post(string path, string body)
            {
                var reply = await http.PostAsync(server.Url + path, new StringContent(body, Encoding.UTF8, "application/json"));
                return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;
            }
            var sent = await Post("/api/auth/email/login", "{\"email\":\"kai@example.com\",\"password\":\"flipcrest1\",\"platform\":\"win\"}");
            await Post("/api/auth/email/verify", "{\"email\":\"kai@example.com\",\"purpose\":\"login\",\"platform\":\"win\",\"code\":\""
                       + sent.GetProperty("devCode").GetString() + "\"}");

            OpenAccount(game);
            game.WaitFor("最後に使った日");
            string manage = game.Screen();
            Assert.Contains("text: Windows", manage);
            Assert.Contains("text: k***@example.com", manage);

            // Mistake: nothing to restore yet.
            game.Click("控えから戻す");
            game.WaitFor("戻せる控えはありません（ぶつかった時に選ばなかったデータを 30 日残します）");

            game.Click("ほかの端末をログアウト");
            game.WaitFor("ほかの端末をログアウトしました");
            game.WaitFor("最後に使った日");
            Assert.DoesNotContain("text: Windows", game.Screen());

            // Delete: a wrong code is refused, the mailed one deletes the account and this device's data.
            game.Click("アカウントを削除");
            game.Click("コードを送る");
            string code = ShownCode(game);
            game.Do("type CodeInput " + (code == "000000" ? "111111" : "000000"));
            game.Click("削除する");
            game.WaitFor("コードが違うか、期限が切れています");
            game.Do("type CodeInput " + code);
            game.Click("削除する");
            game.WaitFor("アカウントを削除しました。この端末のデータも消しました");
            Assert.Equal(0, game.ReadJson("account.json").GetProperty("sessions").GetArrayLength());
            Assert.Equal(0, game.ReadJson("save.json").GetProperty("TotalPulls").GetInt32());
        }

        [Fact]
        public void CloudSave_PushesAfterASave_ConflictOnAnotherDevice_TakesTheAccount_RestoresTheBackup_LogsOut()
        {
            using var server = ServerProcess.Start();
            using var first = GameProcess.Start(null, "-fc-server", server.Url);
            using var second = GameProcess.Start(null, "-fc-server", server.Url);
            ToAccountPrompt(first, second);
            Register(first, "sora@example.com", "flipcrest1");
            first.Click("OK");
            first.ReadTips();

            // A save on the first device (today's free pull) goes up a few seconds later.
            first.Click("ガチャ");
            first.Click("今日の無料 1 回");
            first.Click("スキップ ▶▶");
            first.Click("閉じる");
            first.Click("← 戻る");
            Assert.Contains("text: セーブ: 同期しています…", first.Screen());
            first.WaitFor("セーブ: 同期済み");
            var firstSave = first.ReadJson("save.json");
            Assert.Equal(11, firstSave.GetProperty("TotalPulls").GetInt32());

            // The second device played on its own (10 pulls), so logging in asks which data to use.
            int secondCoins = second.Coins;
            LogIn(second, "sora@example.com", "flipcrest1");
            second.Click("OK");
            second.WaitFor("どちらのデータを使いますか？");
            second.Do("wait 0.1");   // Rin's tip steps back behind the question on the next frame
            Assert.Contains("text: 11 回", second.Screen());

            // Mistake: 「あとで決める」 leaves it undecided; the question comes back on the next title.
            second.Click("あとで決める");
            second.ReadTips();
            second.WaitFor("セーブ: どちらを使うか未選択");
            second.Click("ガチャ");
            second.Click("← 戻る");
            second.WaitFor("どちらのデータを使いますか？");
            second.Do("wait 0.1");
            second.Click("こちらを使う");   // the topmost one: the account's card
            second.Click("使う");
            second.WaitFor("アカウントのデータを読み込みました");
            Assert.Equal(11, second.ReadJson("save.json").GetProperty("TotalPulls").GetInt32());
            Assert.Equal(firstSave.GetProperty("Coins").GetInt32(), second.Coins);

            // The device's own data went to the backup; 「控えから戻す」 brings it back.
            OpenAccount(second);
            second.Click("控えから戻す");
            second.WaitFor("控えのデータに戻しますか？");
            second.Click("戻す");
            second.WaitFor("控えのデータに戻しました");
            Assert.Equal(10, second.ReadJson("save.json").GetProperty("TotalPulls").GetInt32());
            Assert.Equal(secondCoins, second.Coins);

            // Logging out leaves the data with the account and clears this device.
            OpenAccount(second);
            second.Click("ログアウト");
            second.Click("ログアウト");
            second.WaitFor("ログアウトしました。この端末のデータを消しました");
            Assert.Equal(0, second.ReadJson("account.json").GetProperty("sessions").GetArrayLength());
            Assert.Equal(0, second.ReadJson("save.json").GetProperty("TotalPulls").GetInt32());
        }
    }
}

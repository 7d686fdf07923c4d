/*
 * Runs one modal sheet for email sign-up, login, password reset, account management and account
 * deletion. SetMode rebuilds the sheet's body for each Mode, while the frame, title, step label
 * and status text stay in place. Requests go out through AccountClient, and each callback checks
 * that the sheet still exists and is not closed before it touches the UI. Partly typed values are
 * kept in static draft fields for ten minutes of real time after the sheet is destroyed, and Show
 * can reopen straight at the code step from them. Close picks between the logged-in and closed
 * callbacks, while logout, restore and delete hand off to CloudSaveSync, SaveStore and GameRoot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalneLio.Core;
using DalneLio.Core.Net;
using DalneLio.Game.Battle;
using DalneLio.Game.Online;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Account
{
    /// 登録・ログイン・アカウント管理のシート。
    ///
    /// - 入力を始めた途中で閉じても、入っていた内容は少しの間だけ覚えておく（場面単位）
    /// - 6 けたのコードは入れ終えたら送る
    public sealed class AccountSheet : MonoBehaviour
    {
        /// <summary>
        /// Screens the sheet can show. SetMode maps each one to exactly one Build method, and
        /// Update uses the current mode to decide whether the resend countdown or the cloud-save
        /// label needs refreshing each frame.
        /// </summary>
        public enum Mode { Choice, Register, Login, Code, ResetEmail, ResetConfirm, Done, Manage, DeleteCode }

        /// <summary>
        /// Most recently created sheet. Show and ShowForCapture silently close it before building a
        /// new one, and OnDestroy clears it only if it still points at the instance being
        /// destroyed.
        /// </summary>
        public static AccountSheet Current { get; private set; }

        /// <summary>
        /// Both policy pages are opened through LinkButton, which skips opening them when the sheet
        /// is in capture mode.
        /// </summary>
        public const string TermsUrl = "https://docs.example/dalnelio/terms.html";
        public const string PrivacyUrl = "https://docs.example/dalnelio/privacy.html";
        /// <summary>
        /// Lifetime of the static draft in seconds of realtimeSinceStartup (600 s, so ten minutes).
        /// RestoreDraft discards older drafts, and Show resumes the code step only inside this
        /// window.
        /// </summary>
        public const float DraftSeconds = 600f;
        /// <summary>
        /// Panel size and resting height. ApplySlide moves the panel from -1100 up to PanelY, and
        /// most child positions are offsets from half of PanelW or PanelH.
        /// </summary>
        const float PanelW = 1040f, PanelH = 900f, PanelY = -40f;
        const float FieldW = 760f;

        RectTransform root;
        RectTransform panel;
        RectTransform body;
        Text titleText;
        Text stepText;
        Text statusText;
        Text syncText;
        /// <summary>
        /// Last status written to syncText. It starts as -1 cast to the enum, so the first
        /// RefreshSync writes a label unless the live status has that same value.
        /// </summary>
        CloudSaveStatus shownSync = (CloudSaveStatus)(-1);
        /// <summary>
        /// Every control on the current screen that SetBusy disables while a request runs. SetMode
        /// clears this list together with the children of body.
        /// </summary>
        readonly List<Selectable> inputs = new List<Selectable>();
        /// <summary>
        /// Why the sheet was opened. It picks the prompt text and the metric value, and decides
        /// whether Close records a postponed prompt.
        /// </summary>
        AccountReason reason;
        Action onLoggedIn;
        Action onClosed;
        /// <summary>
        /// True for screenshot sheets, whether set by ShowForCapture or by the game's capture mode.
        /// It suppresses the slide animation, link opening, code-field focus, drafts, the skip
        /// metric, the real session list, and the restore and delete calls.
        /// </summary>
        bool capture;
        /// <summary>
        /// Set only by OnVerified. It makes Close invoke onLoggedIn instead of onClosed, and makes
        /// SaveDraft keep nothing.
        /// </summary>
        bool loggedInHere;
        /// <summary>
        /// Stops Close from running twice and tells pending server callbacks that the sheet is
        /// gone, so they return without touching destroyed UI.
        /// </summary>
        bool closed;
        Mode mode;
        /// <summary>
        /// True while a request is in flight. The dimmer, the close button and each submit handler
        /// return early while it is set.
        /// </summary>
        bool busy;
        /// <summary>
        /// Progress of the entrance animation from 0 to 1. Update advances it until it reaches 1.
        /// </summary>
        float slide;

        // 下書き（場面単位。アプリの再起動では消える）
        static string draftEmail = "";
        static string draftName = "";
        static bool draftNewsletter;
        static bool draftConsent;
        static string draftPurpose = "";
        /// <summary>
        /// When true, Show reopens at the code step. SendCodeRequest sets it once a code has been
        /// sent, and each Back button, the empty-password resend path and ClearDraft reset it.
        /// </summary>
        static bool draftInCode;
        /// <summary>
        /// Real time the draft was saved. The starting value of -1000 makes realtimeSinceStartup
        /// minus draftAt at least 1000, which is past DraftSeconds, so a fresh launch has no draft.
        /// </summary>
        static float draftAt = -1000f;
        /// <summary>
        /// Stored as an absolute realtimeSinceStartup time, so it only means something within the
        /// same run, which is also the only lifetime the static draft has.
        /// </summary>
        static float draftResendAt;
        static string draftDevCode = "";

        // 入力中の値
        string email = "";
        /// <summary>
        /// Never copied into the draft, so a resumed code step has no password; the resend handler
        /// sends the user back to the input screen in that case.
        /// </summary>
        string password = "";
        string nickname = "";
        bool newsletter;
        bool consent;
        /// <summary>
        /// Which request the code belongs to: "register", "login", "reset" or "delete". It picks
        /// the client call in SendCodeRequest, the Verify purpose, the titles and where Back leads.
        /// </summary>
        string purpose = "register";
        string devCode = "";
        /// <summary>
        /// Coins reported by the server on verification. BuildDone shows the reward lines only when
        /// this is above zero.
        /// </summary>
        int bonusGranted;
        /// <summary>
        /// Chooses the Done title. It is true when the server says the account is new or when the
        /// flow was a registration.
        /// </summary>
        bool doneIsNew;
        InputField codeField;
        Button resendButton;
        /// <summary>
        /// Real time after which resending is allowed. RefreshResend counts down to it, and the
        /// resend handler ignores clicks before it.
        /// </summary>
        float resendAt;
        Text helpText;
        InputField emailField, passwordField, nameField;
        // InputField は打った値を持ち、このマス列は見せるだけの表。
        readonly List<Text> codeDigits = new List<Text>();
        readonly List<Image> codeBoxes = new List<Image>();
        Text emailProblem, passwordProblem, nameProblem;
        Button submitButton;
        /// <summary>
        /// Check-row buttons. Their on/off state lives in CheckRow's closure, and consent and
        /// newsletter are mirrored into fields through the change callbacks.
        /// </summary>
        Button consentBox, newsletterBox;
        RectTransform sessionList;

        /// <summary>
        /// A logged-in user goes straight to Manage. Otherwise the draft is restored, and the code
        /// step is resumed only when the draft says a code was sent less than DraftSeconds ago; in
        /// every other case the Choice screen is shown.
        /// </summary>
        public static AccountSheet Show(Transform overlayRoot, AccountReason reason, Action onLoggedIn = null, Action onClosed = null)
        {
            // The previous sheet is destroyed without firing its callbacks or the skip metric.
            if (Current != null) Current.CloseSilently();
            var sheet = Create(overlayRoot, reason, onLoggedIn, onClosed, false);
            if (AccountStore.IsLoggedIn)
            {
                sheet.SetMode(Mode.Manage);
                return sheet;
            }
            // The prompt metric is sent only when a reason was given, and never for a logged-in
            // user, since that path has already returned.
            if (reason != AccountReason.None) MetricsClient.Track("funnel", "register_prompt", "", 0, 0, AccountPrompt.MetricValue(reason));
            // RestoreDraft also wipes an expired draft, which resets draftInCode before the check
            // below.
            sheet.RestoreDraft();
            if (draftInCode && Time.realtimeSinceStartup - draftAt < DraftSeconds)
            {
                // The password is not part of the draft, so the resumed code step can verify, but
                // its resend button redirects to the input screen.
                sheet.purpose = draftPurpose;
                sheet.devCode = draftDevCode;
                sheet.resendAt = draftResendAt;
                sheet.SetMode(Mode.Code);
            }
            else sheet.SetMode(Mode.Choice);
            return sheet;
        }

        /// 撮影用: 指定した画面をそのまま出す
        public static AccountSheet ShowForCapture(Transform overlayRoot, Mode mode)
        {
            // Builds a screenshot sheet directly at the given mode with sample values instead of
            // user input. Capture is forced on, so no link, focus, restore or delete call happens.
            if (Current != null) Current.CloseSilently();
            var sheet = Create(overlayRoot, AccountReason.Gacha, null, null, true);
            sheet.email = "rin.flip@example.com";
            sheet.nickname = "プレイヤー482";
            // Consent is left unchecked only on the Register screen, so that screen shows its
            // submit button disabled, because RegisterValid requires consent.
            sheet.consent = mode != Mode.Register;
            sheet.purpose = "register";
            sheet.devCode = "";
            sheet.bonusGranted = WelcomeBonusAmount();
            sheet.doneIsNew = true;
            // A resend time 42 s ahead makes the resend button show a countdown starting at 42
            // seconds.
            sheet.resendAt = Time.realtimeSinceStartup + 42f;
            if (mode == Mode.DeleteCode)
            {
                sheet.purpose = "delete";
                // The delete screen shows the stored account email when one exists, and a masked
                // sample otherwise.
                sheet.email = AccountStore.Current != null ? AccountStore.Current.email : "r***@example.com";
            }
            sheet.SetMode(mode);
            // Must run after SetMode, because SetMode rebuilds the password field this fills.
            if (mode == Mode.Register) sheet.ShowCaptureRegisterSample();
            if (mode == Mode.Code || mode == Mode.DeleteCode)
            {
                // Fills four digits without notification, so auto-submit cannot fire and the boxes
                // show a partly entered code once RefreshCodeBoxes runs below.
                if (sheet.codeField != null) sheet.codeField.SetTextWithoutNotify("4821");
            }
            sheet.RefreshCodeBoxes();
            return sheet;
        }

        public static int WelcomeBonusAmount()
        {
            // Uses the live-ops value when the client and its data exist and the value is not
            // negative, capped at AuthRules.WelcomeBonusMax. A missing client, missing data or
            // negative value falls back to the default below.
            var data = LiveOpsClient.Instance != null ? LiveOpsClient.Instance.Data : null;
            if (data != null && data.welcomeBonusCoins >= 0) return Math.Min(data.welcomeBonusCoins, AuthRules.WelcomeBonusMax);
            // 体験サーバの値が無い時は、初期値 500 を使う。
            return AuthRules.WelcomeBonusDefault;
        }

        /// <summary>
        /// Creates the sheet object stretched over the whole overlay, stores the callbacks and
        /// publishes it as Current. Callers must still call SetMode, because Build only makes the
        /// frame and leaves the body empty.
        /// </summary>
        static AccountSheet Create(Transform overlayRoot, AccountReason reason, Action onLoggedIn, Action onClosed, bool capture)
        {
            var go = UIKit.CreateRect("AccountSheet", overlayRoot);
            UIKit.Stretch(go, 0, 0, 0, 0);
            var sheet = go.gameObject.AddComponent<AccountSheet>();
            sheet.root = go;
            sheet.reason = reason;
            sheet.onLoggedIn = onLoggedIn;
            sheet.onClosed = onClosed;
            sheet.capture = capture || (GameRoot.Instance != null && GameRoot.Instance.IsCaptureMode);
            sheet.Build();
            Current = sheet;
            return sheet;
        }

        void Build()
        {
            // Builds the parts that survive mode changes: the dimmer, the bordered panel, the
            // title, the step label, the close button and the status text.
            var dim = UIKit.CreateDimmer(root, 0.72f);
            var dimBtn = dim.gameObject.AddComponent<Button>();
            dimBtn.transition = Selectable.Transition.None;
            // Clicking outside the panel closes the sheet, except while a request is running.
            dimBtn.onClick.AddListener(() => { if (!busy) Close(); });

            var border = UIKit.CreatePanel("Border", root, new Vector2(0, PanelY), new Vector2(PanelW + 8f, PanelH + 8f), Theme.PanelBorder);
            var body = UIKit.CreatePanel("Panel", border.transform, Vector2.zero, new Vector2(PanelW, PanelH), Theme.Panel, true);
            // panel is the outer border, so ApplySlide moves the whole frame, inner panel
            // included.
            panel = (RectTransform)border.transform;

            // 見出し帯
            titleText = UIKit.CreateText("Title", body.transform, "", 42, Theme.Accent, new Vector2(0, PanelH * 0.5f - 58f), new Vector2(760, 60), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.AddShadow(titleText, new Color(0, 0, 0, 0.5f), 3f);
            stepText = UIKit.CreateText("Step", body.transform, "", 20, Theme.SubText, new Vector2(-PanelW * 0.5f + 120f, PanelH * 0.5f - 58f), new Vector2(200, 30), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.CreateButton("CloseX", body.transform, "×", new Vector2(PanelW * 0.5f - 50f, PanelH * 0.5f - 50f), new Vector2(64, 64), Theme.Button, () => { if (!busy) Close(); }, 34);

            // The local body is the inner panel, while this.body is a separate full-size rect
            // inside it. Because SetMode clears only this.body, the title, step, close button and
            // status survive every screen change.
            this.body = UIKit.CreateRect("Body", body.transform);
            UIKit.Place(this.body, new Vector2(0, 0), new Vector2(PanelW, PanelH));

            statusText = UIKit.CreateText("Status", body.transform, "", 21, Theme.Danger, new Vector2(0, -PanelH * 0.5f + 118f), new Vector2(PanelW - 140f, 56f), TextAnchor.MiddleCenter, FontStyle.Bold);
            // The status line can carry server messages, which are shown literally instead of
            // being parsed as rich text.
            statusText.supportRichText = false;

            // 撮影のときは最初から出す（アニメーションを待たない）
            slide = capture ? 1f : 0f;
            ApplySlide();
        }

        void Update()
        {
            // Advances the slide over 0.22 s of unscaled time, so it still runs when timeScale is
            // 0. At 60 fps each frame adds about 0.076, so the slide finishes in about 14 frames.
            if (slide < 1f)
            {
                slide = Mathf.Min(1f, slide + Time.unscaledDeltaTime / 0.22f);
                ApplySlide();
            }
            // Only the three screens that have a resend row need the countdown refreshed.
            if (mode == Mode.Code || mode == Mode.ResetConfirm || mode == Mode.DeleteCode) RefreshResend();
            if (mode == Mode.Manage) RefreshSync();
        }

        /// クラウドのセーブの状態（しているか・送れていないか・調停待ちか）
        void RefreshSync()
        {
            if (syncText == null) return;
            // The label is rewritten only when the status differs from the last one shown. Synced
            // is green; Offline, Conflict and Blocked are red; any other status uses the sub-text
            // colour.
            var s = CloudSaveSync.Status;
            if (s == shownSync) return;
            shownSync = s;
            syncText.text = CloudSaveSync.StatusLabel(s);
            syncText.color = (s == CloudSaveStatus.Synced) ? Theme.HealGreen
                           : (s == CloudSaveStatus.Offline || s == CloudSaveStatus.Conflict || s == CloudSaveStatus.Blocked) ? Theme.Danger
                           : Theme.SubText;
        }

        void ApplySlide()
        {
            if (panel == null) return;
            // Cubic ease-out. At slide 0.5, eased is 1 − 0.5³ = 0.875, so y = -1100 + (-40 + 1100)
            // × 0.875 = -172.5.
            var eased = 1f - Mathf.Pow(1f - slide, 3f);
            panel.anchoredPosition = new Vector2(0, Mathf.Lerp(-1100f, PanelY, eased));
        }

        void OnDestroy()
        {
            // Runs however the sheet disappears, including Close, CloseSilently and the object
            // simply being destroyed, so the draft is saved here rather than in Close.
            if (Current == this) Current = null;
            SaveDraft();
        }

        /// <summary>
        /// Runs once. For Gacha or Claim prompts that ended without a login, it records the
        /// postponement in the profile, saves and sends the skip metric. It then destroys the sheet
        /// and calls onLoggedIn if a login completed here, otherwise onClosed, logging any
        /// exception the callback throws instead of letting it escape.
        /// </summary>
        public void Close() { if (!closed) { closed = true; if (!capture && !loggedInHere && !AccountStore.IsLoggedIn && (reason == AccountReason.Gacha || reason == AccountReason.Claim)) { AccountPrompt.NoteLater(SaveStore.Profile); SaveStore.Save(); MetricsClient.Track("funnel", "register_skip", "", 0, 0, AccountPrompt.MetricValue(reason)); } Destroy(gameObject); if (loggedInHere) { try { onLoggedIn?.Invoke(); } catch (Exception exception) { Debug.LogException(exception); } } else { try { onClosed?.Invoke(); } catch (Exception exception) { Debug.LogException(exception); } } } }
        /// <summary>
        /// Marks the sheet closed so pending callbacks stop, but sends no metrics and calls neither
        /// callback.
        /// </summary>
        void CloseSilently() { closed = true; Destroy(gameObject); }

        // ------------------------------------------------------------------
        // 画面の組み立て
        // ------------------------------------------------------------------

        void SetMode(Mode m)
        {
            // 入力中の値を、作り直す前に受け取っておく（やり直させない）
            if (mode == Mode.Register || mode == Mode.Login) ReadInputsBeforeLeave();
            // Order matters: the inputs above are read before the body is cleared below, otherwise
            // the fields would already be gone. Every per-screen reference is reset so the new
            // Build method starts from nothing and stale code boxes are never refreshed.
            mode = m;
            // A screen change always starts out not busy, even while a request from the previous
            // screen is still in flight.
            busy = false;
            UIKit.ClearChildrenNow(body);
            inputs.Clear();
            codeField = null;
            codeDigits.Clear();
            codeBoxes.Clear();
            resendButton = null;
            helpText = null;
            // Clears the status line, so any message meant for the new screen must be set after
            // SetMode returns.
            SetStatus("", false);
            stepText.text = "";
            switch (m)
            {
                case Mode.Choice: BuildChoice(); break;
                case Mode.Register: BuildRegister(); break;
                case Mode.Login: BuildLogin(); break;
                case Mode.Code: BuildCode(); break;
                case Mode.ResetEmail: BuildResetEmail(); break;
                case Mode.ResetConfirm: BuildResetConfirm(); break;
                case Mode.Done: BuildDone(); break;
                case Mode.Manage: BuildManage(); break;
                case Mode.DeleteCode: BuildDeleteCode(); break;
            }
        }

        void SetStatus(string message, bool ok)
        {
            if (statusText == null) return;
            // ok picks the sub-text colour for progress or success, and the danger colour for
            // errors.
            statusText.color = ok ? Theme.SubText : Theme.Danger;
            UIKit.FitWrappedText(statusText, message ?? "", 16, 21);
        }

        void SetBusy(bool on, string message = null)
        {
            // Turning busy on disables every registered input. Turning it off re-enables them all,
            // then RefreshSubmit switches submit off again if the current form is still invalid.
            busy = on;
            foreach (var s in inputs) if (s != null) s.interactable = !on;
            if (on) SetStatus(message ?? "送っています…", true);
            else RefreshSubmit();
        }

        // --- 段 1: 選ぶ -------------------------------------------------
        void BuildChoice()
        {
            // First screen: the reason text, an optional bonus badge, a disabled Google button,
            // and buttons for register, login and later. The later button calls Close, so it also
            // records a skip for Gacha or Claim prompts.
            titleText.text = "アカウント";
            UIKit.FitWrappedText(UIKit.CreateText("Reason", body, "", 26, Theme.Text, new Vector2(0, 300f), new Vector2(PanelW - 140f, 80f), TextAnchor.MiddleCenter, FontStyle.Bold), AccountPrompt.ReasonText(reason), 20, 26);

            var bonus = WelcomeBonusAmount();
            // The badge is left out entirely when the bonus is zero.
            if (bonus > 0)
            {
                var badge = UIKit.CreatePanel("Bonus", body, new Vector2(0, 222f), new Vector2(700, 56f), Theme.WithAlpha(RarityStyle.SSR, 0.18f));
                UIKit.AddOutline(badge, Theme.WithAlpha(RarityStyle.SSR, 0.7f), 2f);
                UIKit.Stretch(UIKit.CreateText("Text", badge.transform, "登録すると " + bonus + " コイン（登録ボーナス・1 回だけ）", 24, RarityStyle.SSR, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 12, 2, 12, 2);
            }

            // Google ボタン: 準備中のため押せない
            var google = UIKit.CreateButton("Google", body, "Google で続ける（準備中）", new Vector2(0, 110f), new Vector2(640, 92f), Theme.Hex("#F2F2F2"), null, 30);
            UIKit.GetButtonLabel(google).color = Theme.Hex("#3C4043");
            // It has no click handler and is not added to inputs, so SetBusy never re-enables it.
            google.interactable = false;

            // The open metric is sent before the switch, so every tap on the register button is
            // counted.
            var register = UIKit.CreateButton("Register", body, "メールアドレスで登録", new Vector2(0, -4f), new Vector2(640, 92f), Theme.ButtonPrimary, () => { MetricsClient.Track("funnel", "register_open", "", 0, 0, AccountPrompt.MetricValue(reason)); SetMode(Mode.Register); }, 32);
            UIKit.AddOutline(register.targetGraphic, Theme.WithAlpha(Theme.Accent, 0.9f), 3f);
            inputs.Add(register);
            var login = UIKit.CreateButton("Login", body, "アカウントをお持ちの方はログイン", new Vector2(0, -110f), new Vector2(520, 64f), Theme.Button, () => SetMode(Mode.Login), 25);
            inputs.Add(login);
            var later = UIKit.CreateButton("Later", body, "あとで", new Vector2(0, -230f), new Vector2(260, 60f), Theme.WithAlpha(Theme.Button, 0.6f), Close, 24);
            inputs.Add(later);

            BuildLegalLinks(-380f);
        }

        void BuildLegalLinks(float y)
        {
            // The note is right-aligned to end at x 80, just left of the two links placed at x 180
            // and 370 on the same row.
            var label = UIKit.CreateText("LegalNote", body, "登録すると、次の内容に同意したことになります", 18, Theme.SubText, new Vector2(-150f, y), new Vector2(460, 30), TextAnchor.MiddleRight, FontStyle.Normal);
            label.raycastTarget = false;
            LinkButton("Terms", "利用規約", new Vector2(180f, y), TermsUrl);
            LinkButton("Privacy", "プライバシーポリシー", new Vector2(370f, y), PrivacyUrl);
        }

        Button LinkButton(string name, string label, Vector2 center, string url)
        {
            // Width grows with the label at 20 units per character plus 40 padding, so a
            // four-character label gets a 120-wide button and an 84-wide underline. The background
            // is fully transparent, so only the text and underline show.
            var b = UIKit.CreateButton(name, body, label, center, new Vector2(label.Length * 20f + 40f, 40f), Theme.WithAlpha(Theme.Button, 0), () => { if (!capture) Application.OpenURL(url); }, 20);
            var text = UIKit.GetButtonLabel(b);
            text.color = Theme.Accent;
            text.fontStyle = FontStyle.Normal;
            var line = UIKit.CreateImage("Underline", b.transform, Theme.WithAlpha(Theme.Accent, 0.7f));
            UIKit.Place(line.rectTransform, new Vector2(0, -14f), new Vector2(label.Length * 20f + 4f, 2f));
            return b;
        }

        // --- 段 2: 入力 -------------------------------------------------
        void BuildRegister()
        {
            titleText.text = "メールアドレスで登録";
            stepText.text = "1/2 入力";
            // Only an empty nickname is replaced by GuestName, so a name typed earlier or restored
            // from the draft is kept.
            if (string.IsNullOrEmpty(nickname)) nickname = GuestName();

            // The password field is prefilled from password, which only ReadInputs sets. It
            // therefore comes back after a submit, but not after a plain mode switch.
            emailField = Field("Email", "メールアドレス", 290f, "you@example.com", AuthRules.EmailMaxLength, email, false, out emailProblem);
            emailField.contentType = InputField.ContentType.EmailAddress;
            passwordField = Field("Password", "パスワード（8 文字以上）", 160f, "", AuthRules.PasswordMaxLength, password, true, out passwordProblem);
            nameField = Field("Name", "ニックネーム（あとで変えられます）", 16f, "", NetText.MaxNameLength, nickname, false, out nameProblem);

            // Consent updates the submit button at once. The newsletter row below does not,
            // because newsletter is not part of the validity check.
            consentBox = CheckRow("Consent", -76f, "利用規約とプライバシーポリシーに同意します", consent, v => { consent = v; RefreshSubmit(); });
            LinkButton("Terms", "利用規約", new Vector2(-150f, -126f), TermsUrl);
            LinkButton("Privacy", "プライバシーポリシー", new Vector2(70f, -126f), PrivacyUrl);
            newsletterBox = CheckRow("Newsletter", -182f, "おしらせをメールで受け取る（任意）", newsletter, v => newsletter = v);

            submitButton = UIKit.CreateButton("Submit", body, "確認コードを送る", new Vector2(0, -262f), new Vector2(520, 84f), Theme.ButtonPrimary, () => SubmitRegister(), 30);
            inputs.Add(submitButton);
            var back = UIKit.CreateButton("Back", body, "戻る", new Vector2(-420f, -400f), new Vector2(150, 56f), Theme.Button, () => SetMode(Mode.Choice), 24);
            inputs.Add(back);
            var toLogin = UIKit.CreateButton("ToLogin", body, "ログインはこちら", new Vector2(360f, -400f), new Vector2(240f, 56f), Theme.Button, () => SetMode(Mode.Login), 22);
            inputs.Add(toLogin);

            // Every edit re-runs RefreshSubmit, which updates the problem lines and enables or
            // disables submit.
            emailField.onValueChanged.AddListener(_ => RefreshSubmit());
            passwordField.onValueChanged.AddListener(_ => RefreshSubmit());
            nameField.onValueChanged.AddListener(_ => RefreshSubmit());
            RefreshSubmit();
        }

        void ShowCaptureRegisterSample()
        {
            // Only used for capture. SetTextWithoutNotify skips the change listener, so
            // RefreshSubmit is called by hand.
            if (passwordField != null) passwordField.SetTextWithoutNotify("flip12");
            password = "flip12";
            RefreshSubmit();
        }

        void SubmitRegister()
        {
            // Re-checks busy and validity itself instead of relying on the button state, then
            // stores the trimmed email and sanitized name through ReadInputs before sending.
            if (busy || !RegisterValid()) return;
            ReadInputs();
            MetricsClient.Track("funnel", "register_submit", "", 0, 0, AccountPrompt.MetricValue(reason));
            purpose = "register";
            SendCodeRequest();
        }

        void SendCodeRequest()
        {
            // Shared sender for register, login and reset codes, chosen by purpose. All three use
            // the same callback, which stores the dev code and resend time, marks the draft as at
            // the code step, and switches to ResetConfirm for reset or to Code otherwise.
            var client = AccountClient.Instance;
            // Without a client or a connection nothing is sent, and the sheet stays on the current
            // screen with an error.
            if (client == null || !AccountClient.Available) { SetStatus("サーバーにつながりません。通信を確かめてから、もう一度押してください", false); return; }
            SetBusy(true);
            Action<AccountResult<CodeSentResponse>> done = r =>
            {
                // this == null uses Unity's destroyed-object check, so a reply that arrives after
                // the sheet is gone is dropped.
                if (this == null || closed) return;
                SetBusy(false);
                if (!r.Ok) { SetStatus(r.Message, false); return; }
                MetricsClient.Track("funnel", "code_sent", "", 0, 0, AccountPrompt.MetricValue(reason));
                // devCode はサーバの開発モードだけ返す
                devCode = r.Value != null ? r.Value.devCode ?? "" : "";
                // A server value of zero or less falls back to AuthRules.ResendAfterSeconds. For
                // example, a reply with 30 gives resendAt = now + 30.
                var after = r.Value != null && r.Value.resendAfterSec > 0 ? r.Value.resendAfterSec : AuthRules.ResendAfterSeconds;
                resendAt = Time.realtimeSinceStartup + after;
                draftInCode = true;
                SetMode(purpose == "reset" ? Mode.ResetConfirm : Mode.Code);
            };
            if (purpose == "register") client.Register(email, password, nickname, newsletter, done);
            else if (purpose == "login") client.Login(email, password, done);
            else client.Reset(email, done);
        }

        bool RegisterValid()
        {
            // Valid means the email normalizes, PasswordProblem returns null for this password and
            // email, the sanitized name is not empty, and consent is checked. A missing field
            // makes it false.
            if (emailField == null || passwordField == null || nameField == null) return false;
            return AuthRules.NormalizeEmail(emailField.text) != null && AuthRules.PasswordProblem(passwordField.text, emailField.text) == null
                && NetText.SanitizeName(nameField.text, NetText.MaxNameLength).Length > 0 && consent;
        }

        void RefreshSubmit()
        {
            // Rules for the submit button on each screen: Register uses RegisterValid, Login needs
            // a valid email and any password, ResetEmail needs only a valid email, DeleteCode
            // needs a normalized code, and ResetConfirm needs a code plus an acceptable new
            // password. Code has no button because it submits itself.
            if (mode == Mode.Register)
            {
                SetProblem(emailProblem, emailField, AuthRules.NormalizeEmail(emailField.text) == null ? "メールアドレスの形を確かめてください" : null);
                SetProblem(passwordProblem, passwordField, AuthRules.PasswordProblem(passwordField.text, emailField.text));
                SetProblem(nameProblem, nameField, NetText.SanitizeName(nameField.text, NetText.MaxNameLength).Length == 0 ? "ニックネームを入れてください" : null);
                if (submitButton != null) submitButton.interactable = !busy && RegisterValid();
                return;
            }
            if (mode == Mode.Login)
            {
                SetProblem(emailProblem, emailField, AuthRules.NormalizeEmail(emailField.text) == null ? "メールアドレスの形を確かめてください" : null);
                if (submitButton != null) submitButton.interactable = !busy && AuthRules.NormalizeEmail(emailField.text) != null && passwordField.text.Length > 0;
                return;
            }
            if (mode == Mode.ResetEmail)
            {
                SetProblem(emailProblem, emailField, AuthRules.NormalizeEmail(emailField.text) == null ? "メールアドレスの形を確かめてください" : null);
                if (submitButton != null) submitButton.interactable = !busy && AuthRules.NormalizeEmail(emailField.text) != null;
            }
            else if (mode == Mode.DeleteCode)
            {
                // The delete screen has no password, so a normalized code is enough.
                if (submitButton != null) submitButton.interactable = !busy && AuthRules.NormalizeCode(codeField != null ? codeField.text : "") != null;
            }
            else if (mode == Mode.ResetConfirm)
            {
                var codeOk = AuthRules.NormalizeCode(codeField != null ? codeField.text : "") != null;
                // Without a password field passProblem is non-null, which keeps submit disabled.
                var passProblem = passwordField != null ? AuthRules.PasswordProblem(passwordField.text, email) : "x";
                SetProblem(passwordProblem, passwordField, passProblem);
                if (submitButton != null) submitButton.interactable = !busy && codeOk && passProblem == null;
            }
        }

        static void SetProblem(Text t, InputField f, string problem)
        {
            // A null label makes this a no-op, so screens without a problem line can still share
            // the call.
            if (t == null) return;
            // 入れている時だけ赤くする。入れる前から注意欄を見せない。
            var show = problem != null && f != null && f.text.Length > 0;
            t.text = show ? problem : "";
        }

        // --- ログイン -----------------------------------------------------
        void BuildLogin()
        {
            // Login always starts with an empty password field; the email comes from the last
            // value read.
            titleText.text = "ログイン";
            stepText.text = "1/2 入力";
            emailField = Field("Email", "メールアドレス", 230f, "you@example.com", AuthRules.EmailMaxLength, email, false, out emailProblem);
            emailField.contentType = InputField.ContentType.EmailAddress;
            passwordField = Field("Password", "パスワード", 100f, "", AuthRules.PasswordMaxLength, "", true, out passwordProblem);
            submitButton = UIKit.CreateButton("Submit", body, "確認コードを送る", new Vector2(0, -40f), new Vector2(520, 84f), Theme.ButtonPrimary, () =>
            {
                // Sends the trimmed email and the password with purpose "login". It does not check
                // validity itself; only RefreshSubmit's disabled button stands in front of it.
                if (busy) return; ReadInputs(); purpose = "login"; SendCodeRequest();
            }, 30);
            inputs.Add(submitButton);
            var forgot = UIKit.CreateButton("Forgot", body, "パスワードを忘れた", new Vector2(0, -150f), new Vector2(320, 56f), Theme.Button, () => SetMode(Mode.ResetEmail), 23);
            inputs.Add(forgot);
            var back = UIKit.CreateButton("Back", body, "戻る", new Vector2(-420f, -400f), new Vector2(150, 56f), Theme.Button, () => SetMode(Mode.Choice), 24);
            inputs.Add(back);
            var toRegister = UIKit.CreateButton("ToRegister", body, "新しく登録する", new Vector2(360f, -400f), new Vector2(240f, 56f), Theme.Button, () => SetMode(Mode.Register), 22);
            inputs.Add(toRegister);
            emailField.onValueChanged.AddListener(_ => RefreshSubmit());
            passwordField.onValueChanged.AddListener(_ => RefreshSubmit());
            // Pressing Return or keypad Enter while leaving the password field submits, but only
            // when the button is enabled. GetKeyDown is true only in the frame the key went down.
            passwordField.onEndEdit.AddListener(_ => { if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter)) if (submitButton != null && submitButton.interactable) submitButton.onClick.Invoke(); });
            RefreshSubmit();
        }

        // --- パスワード再設定 ---------------------------------------------
        void BuildResetEmail()
        {
            // Step one of the reset: only the email is asked for, and the submit reads it
            // directly, trimmed, without going through ReadInputs.
            titleText.text = "パスワードの再設定";
            stepText.text = "1/2 メール";
            var note = UIKit.CreateText("Note", body, "", 23, Theme.Text, new Vector2(0, 300f), new Vector2(PanelW - 180f, 70f), TextAnchor.MiddleCenter, FontStyle.Normal);
            UIKit.FitWrappedText(note, "登録したメールアドレスに、再設定のコードを送ります。", 18, 23);
            emailField = Field("Email", "メールアドレス", 190f, "you@example.com", AuthRules.EmailMaxLength, email, false, out emailProblem);
            emailField.contentType = InputField.ContentType.EmailAddress;
            submitButton = UIKit.CreateButton("Submit", body, "コードを送る", new Vector2(0, 40f), new Vector2(520, 84f), Theme.ButtonPrimary, () =>
            {
                if (busy) return; email = emailField.text.Trim(); purpose = "reset"; SendCodeRequest();
            }, 30);
            inputs.Add(submitButton);
            // Back leads to Login rather than Choice, because the reset is reached from the login
            // screen.
            var back = UIKit.CreateButton("Back", body, "戻る", new Vector2(-420f, -400f), new Vector2(150, 56f), Theme.Button, () => SetMode(Mode.Login), 24);
            inputs.Add(back);
            emailField.onValueChanged.AddListener(_ => RefreshSubmit());
            RefreshSubmit();
        }

        void BuildResetConfirm()
        {
            // Step two of the reset: the code is typed into the boxes without auto-submit, because
            // a new password must be entered too, and submit sends both together.
            titleText.text = "パスワードの再設定";
            stepText.text = "2/2 コード";
            var sent = UIKit.CreateText("Sent", body, "", 22, Theme.Text, new Vector2(0, 318f), new Vector2(PanelW - 140f, 40f), TextAnchor.MiddleCenter, FontStyle.Normal);
            sent.supportRichText = false;
            // Masks the normalized address when the email normalizes, and the raw text otherwise.
            UIKit.FitWrappedText(sent, $"{AuthRules.MaskEmail(AuthRules.NormalizeEmail(email) ?? email)} にコードを送りました", 16, 22);
            BuildCodeBoxes(200f, false);
            passwordField = Field("Password", "新しいパスワード（8 文字以上）", 50f, "", AuthRules.PasswordMaxLength, "", true, out passwordProblem);
            passwordField.onValueChanged.AddListener(_ => RefreshSubmit());
            submitButton = UIKit.CreateButton("Submit", body, "パスワードを変えてログイン", new Vector2(0, -100f), new Vector2(560, 84f), Theme.ButtonPrimary, () => SubmitResetConfirm(), 28);
            inputs.Add(submitButton);
            var note = UIKit.CreateText("Note", body, "", 18, Theme.SubText, new Vector2(0, -180f), new Vector2(PanelW - 180f, 56f), TextAnchor.MiddleCenter, FontStyle.Normal);
            UIKit.FitWrappedText(note, "変えると、ほかの端末はすべてログアウトします。", 15, 18);
            BuildResendRow(-260f);
            // Leaving clears draftInCode, so a later Show does not resume at a code step.
            var back = UIKit.CreateButton("Back", body, "戻る", new Vector2(-420f, -400f), new Vector2(150, 56f), Theme.Button, () => { draftInCode = false; SetMode(Mode.ResetEmail); }, 24);
            inputs.Add(back);
            RefreshSubmit();
        }

        void SubmitResetConfirm()
        {
            // Sends the email, the normalized code and the new password. Success goes through
            // OnVerified as a non-registration, so the reset ends logged in on the Done screen.
            if (busy) return;
            var code = AuthRules.NormalizeCode(codeField != null ? codeField.text : "");
            if (code == null || passwordField == null) return;
            var client = AccountClient.Instance;
            if (client == null || !AccountClient.Available) { SetStatus("サーバーにつながりません。通信を確かめてから、もう一度押してください", false); return; }
            SetBusy(true, "確かめています…");
            client.ResetConfirm(email, code, passwordField.text, r => OnVerified(r, false));
        }

        // --- 確認コード（登録・ログインの共通）-------------------------------
        void BuildCode()
        {
            // Code step shared by register and login; the title and the Back target follow
            // purpose.
            titleText.text = purpose == "login" ? "ログイン" : "メールアドレスで登録";
            stepText.text = "2/2 コード";
            var sent = UIKit.CreateText("Sent", body, "", 24, Theme.Text, new Vector2(0, 300f), new Vector2(PanelW - 140f, 80f), TextAnchor.MiddleCenter, FontStyle.Normal);
            sent.supportRichText = false;
            sent.lineSpacing = 1.1f;
            UIKit.FitWrappedText(sent, $"{AuthRules.MaskEmail(AuthRules.NormalizeEmail(email) ?? email)} に 6 けたのコードを送りました。\n10 分のうちに入れてください", 18, 24);

            // autoSubmit is on here, so the last digit sends the code without a button.
            BuildCodeBoxes(150f, true);

            // The dev code line exists only when the server returned one.
            if (!string.IsNullOrEmpty(devCode))
                UIKit.CreateText("DevCode", body, $"開発用のサーバーのコード: {devCode}", 20, Theme.SubText, new Vector2(0, 52f), new Vector2(700, 30), TextAnchor.MiddleCenter, FontStyle.Normal).supportRichText = false;

            BuildResendRow(-30f);

            // 「届かない時」の案内は、開くまで出さない
            var help = UIKit.CreateButton("Help", body, "メールが届かない時", new Vector2(0, -116f), new Vector2(320, 52f), Theme.Button, () =>
            {
                if (helpText != null) helpText.gameObject.SetActive(!helpText.gameObject.activeSelf);
            }, 22);
            inputs.Add(help);
            helpText = UIKit.CreateText("HelpText", body, "", 20, Theme.SubText, new Vector2(80f, -224f), new Vector2(560, 130), TextAnchor.UpperLeft, FontStyle.Normal);
            helpText.lineSpacing = 1.2f;
            UIKit.SetWrappedText(helpText, "・迷惑メールのフォルダも見てください\n・送り直しは 60 秒たつとできます\n・アドレスが違う時は「戻る」で直せます");
            helpText.gameObject.SetActive(capture); // 撮影では開いた状態で見せる

            // Back returns to the input screen for the same purpose and clears draftInCode.
            var back = UIKit.CreateButton("Back", body, "戻る", new Vector2(-420f, -400f), new Vector2(150, 56f), Theme.Button, () => { draftInCode = false; SetMode(purpose == "login" ? Mode.Login : Mode.Register); }, 24);
            inputs.Add(back);
        }

        /// 6 マスの見た目 ＋ 裏の入力欄
        void BuildCodeBoxes(float y, bool autoSubmit)
        {
            // Boxes sit 118 apart starting at -295. With six boxes the centres run from -295 to
            // +295 and the row spans -345 to +345, inside the 708-wide input laid over them that
            // receives the taps.
            var start = -295f;
            for (var i = 0; i < AuthRules.CodeLength; i++)
            {
                var box = UIKit.CreatePanel("Box" + i, body, new Vector2(start + i * 118f, y), new Vector2(100f, 116f), Theme.Background);
                // 次に打つ場所は枠線の太さと色を変える
                UIKit.AddOutline(box, Theme.PanelBorder, 2f);
                codeBoxes.Add(box);
                var d = UIKit.CreateText("Digit", box.transform, "", 60, Theme.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.Stretch(d.rectTransform, 0, 0, 0, 0);
                codeDigits.Add(d);
            }
            // InputField は欄の中だけ表示して受け取る。見た目（下線・選択の網）は出さない。
            var inputGo = UIKit.CreatePanel("CodeInput", body, new Vector2(0, y), new Vector2(708f, 120f), new Color(0, 0, 0, 0), true);
            var codeText = UIKit.CreateText("Text", inputGo.transform, "", 20, new Color(0, 0, 0, 0), TextAnchor.MiddleCenter, FontStyle.Normal);
            UIKit.Stretch(codeText.rectTransform, 0, 0, 0, 0);
            codeText.supportRichText = false;
            // 打った値は InputField が持つ。
            codeField = inputGo.gameObject.AddComponent<InputField>();
            codeField.targetGraphic = inputGo;
            codeField.transition = Selectable.Transition.None;
            codeField.textComponent = codeText;
            codeField.characterLimit = 16; // 貼り付けの途中を受け取り、数字だけ残す
            codeField.lineType = InputField.LineType.SingleLine;
            codeField.keyboardType = TouchScreenKeyboardType.NumberPad;
            // 文字と選択の網は見せない（6 マスと二重になる）。
            codeField.customCaretColor = true;
            codeField.caretColor = new Color(0, 0, 0, 0);
            codeField.selectionColor = new Color(0, 0, 0, 0);
            // Registered in inputs so SetBusy locks code entry while a verify is running.
            inputs.Add(codeField);
            codeField.onValueChanged.AddListener(value =>
            {
                // 数字だけ残す（全角も半角にする）。6 けたそろった時だけ送る。
                var digits = DigitsOnly(value);
                // Writing back without notify avoids re-entering this listener. For example,
                // pasting "１２-34" leaves "1234" in the field.
                if (digits != value) codeField.SetTextWithoutNotify(digits);
                RefreshCodeBoxes();
                if (mode == Mode.ResetConfirm || mode == Mode.DeleteCode) RefreshSubmit();
                // Auto-submit fires once the filtered value reaches CodeLength. A failed verify
                // empties the field, so the next full code triggers a fresh send.
                if (autoSubmit && digits.Length == AuthRules.CodeLength) SubmitCode(digits);
            });
            // Outside capture, focusing opens the keyboard straight away.
            if (!capture) codeField.ActivateInputField();
            RefreshCodeBoxes();
        }

        /// 数字だけをけたの順に残す。全角の数字は半角にする。
        public static string DigitsOnly(string s)
        {
            // Null or empty input gives an empty string. Scanning stops once CodeLength digits are
            // kept, so with a length of six, "12a345678" gives "123456".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(AuthRules.CodeLength);
            foreach (var c in s)
            {
                if (sb.Length >= AuthRules.CodeLength) break;
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= '０' && c <= '９') sb.Append((char)('0' + (c - '０'))); // 全角
            }
            return sb.ToString();
        }

        /// 入力済みは数字を出し、次の場所は枠線を強める（欄を作り直さない）
        void RefreshCodeBoxes()
        {
            // Box i shows the i-th digit, and the box at min(length, 5) gets the thicker accent
            // outline. For "48", box 2 is highlighted; with five or six digits, box 5 stays
            // highlighted.
            if (codeField == null) return;
            var value = codeField.text ?? "";
            for (var i = 0; i < codeDigits.Count; i++)
            {
                codeDigits[i].text = i < value.Length ? value[i].ToString() : "";
                // Boxes without an Outline component keep their frame as it is; only their digit
                // changes.
                var frame = codeBoxes[i].GetComponent<Outline>();
                var current = i == Mathf.Min(value.Length, 5);
                if (frame != null)
                {
                    frame.effectColor = current ? Theme.Accent : Theme.PanelBorder;
                    frame.effectDistance = current ? new Vector2(3, -3) : new Vector2(2, -2);
                }
            }
        }

        void SubmitCode(string code)
        {
            // purpose is read inside the reply lambda, so whether this counts as a registration is
            // judged when the answer arrives.
            if (busy) return;
            var client = AccountClient.Instance;
            if (client == null || !AccountClient.Available) { SetStatus("サーバーにつながりません。通信を確かめてから、もう一度押してください", false); return; }
            SetBusy(true, "確かめています…");
            client.Verify(email, code, purpose, r => OnVerified(r, purpose == "register"));
        }

        void OnVerified(AccountResult<AuthResponse> r, bool registering)
        {
            // Shared end of Verify and ResetConfirm. A failure shows the server message, empties
            // the code and refocuses the field. Success sets loggedInHere, wipes the draft, stores
            // the bonus and moves to Done.
            if (this == null || closed) return;
            SetBusy(false);
            if (!r.Ok)
            {
                SetStatus(r.Message, false);
                if (codeField != null) { codeField.SetTextWithoutNotify(""); RefreshCodeBoxes(); if (!capture) codeField.ActivateInputField(); }
                return;
            }
            var isNew = r.Value != null && r.Value.isNew;
            // The metric name depends only on the server's isNew flag, while the Done title also
            // treats a registration flow as new.
            MetricsClient.Track("funnel", isNew ? "code_ok" : "login_ok", "", 0, 0, AccountPrompt.MetricValue(reason));
            loggedInHere = true;
            ClearDraft();
            bonusGranted = r.Value != null ? r.Value.welcomeBonusCoins : 0;
            doneIsNew = isNew || registering;
            SetMode(Mode.Done);
        }

        void BuildResendRow(float y)
        {
            // Resend button shared by the code, reset-confirm and delete screens; RefreshResend
            // sets its label and enabled state each frame.
            resendButton = UIKit.CreateButton("Resend", body, "コードを送り直す", new Vector2(0, y), new Vector2(360, 60f), Theme.Button, () =>
            {
                if (busy || Time.realtimeSinceStartup < resendAt) return;
                // Deletion codes need no password, so they skip the check below.
                if (mode == Mode.DeleteCode) { RequestDeleteCode(); return; }
                // 下書きから戻した時はパスワードを覚えていない。
                // 空のパスワードで送らず、入力へ戻す（再設定は除く）。
                if (string.IsNullOrEmpty(password) && purpose != "reset")
                {
                    draftInCode = false;
                    SetMode(purpose == "login" ? Mode.Login : Mode.Register);
                    // Set after SetMode, which would otherwise clear this message.
                    SetStatus("パスワードを入れて、もう一度送ってください", true);
                    return;
                }
                SendCodeRequest();
            }, 23);
            inputs.Add(resendButton);
            RefreshResend();
        }

        void RefreshResend()
        {
            if (resendButton == null) return;
            // The label counts down in whole seconds rounded up, so 41.2 s left shows 42. The text
            // is reassigned only when it changes, and while busy the enabled state is left to
            // SetBusy.
            var left = resendAt - Time.realtimeSinceStartup;
            var ready = left <= 0f;
            var label = ready ? "コードを送り直す" : $"送り直す（{Mathf.CeilToInt(left)} 秒）";
            var text = UIKit.GetButtonLabel(resendButton);
            if (text.text != label) text.text = label;
            if (!busy) resendButton.interactable = ready;
        }

        // --- できました ---------------------------------------------------
        void BuildDone()
        {
            titleText.text = doneIsNew ? "登録できました" : "ログインしました";
            var finished = AccountStore.Current;
            // The greeting uses the stored account's name when an account exists and the typed
            // nickname otherwise, sanitized either way.
            var name = finished != null ? finished.name : nickname;
            var hello = UIKit.CreateText("Hello", body, "", 30, Theme.Text, new Vector2(0, 250f), new Vector2(PanelW - 160f, 90f), TextAnchor.MiddleCenter, FontStyle.Bold);
            hello.supportRichText = false;
            UIKit.FitWrappedText(hello, "ようこそ、" + NetText.SanitizeName(name, NetText.MaxNameLength) + " さん！", 22, 30);
            // The coin lines appear only when the server granted a bonus.
            if (bonusGranted > 0)
            {
                var rin = UIKit.CreateText("Rin", body, "", 24, Theme.SubText, new Vector2(0, 160f), new Vector2(PanelW - 160f, 50f), TextAnchor.MiddleCenter, FontStyle.Normal);
                UIKit.FitWrappedText(rin, "リン「これは登録のお祝い。大事に使ってね！」", 18, 24);
                var coins = UIKit.CreateText("Coins", body, "+" + bonusGranted + " コイン", 76, RarityStyle.SSR, new Vector2(0, 30f), new Vector2(PanelW - 240f, 110f), TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.AddOutline(coins, new Color(0, 0, 0, 0.6f), 3f);
            }
            var note = UIKit.CreateText("Note", body, "", 22, Theme.SubText, new Vector2(0, -110f), new Vector2(PanelW - 180f, 80f), TextAnchor.MiddleCenter, FontStyle.Normal);
            UIKit.FitWrappedText(note, "この端末では、ログインしたままになります（180 日使わないとログアウト）。", 16, 22);
            // OK goes through Close, which invokes onLoggedIn because loggedInHere is set.
            var ok = UIKit.CreateButton("Ok", body, "OK", new Vector2(0, -230f), new Vector2(420, 88f), Theme.ButtonPrimary, Close, 34);
            inputs.Add(ok);
        }

        // --- アカウント管理 -------------------------------------------------
        void BuildManage()
        {
            // Screen for a logged-in user: a card with name and email, the sync label, the device
            // list, the logout buttons, restore, delete and close.
            titleText.text = "アカウント";
            var account = AccountStore.Current;
            var card = UIKit.CreatePanel("Card", body, new Vector2(0, 268f), new Vector2(PanelW - 160f, 120f), Theme.PanelLight);
            var name = UIKit.CreateText("Name", card.transform, NetText.SanitizeName(account != null ? account.name : "", NetText.MaxNameLength), 32, Theme.Text, new Vector2(-110f, 22f), new Vector2(620, 46), TextAnchor.MiddleLeft, FontStyle.Bold);
            name.supportRichText = false;
            // This local email is a Text and hides the email field for the rest of the method. An
            // empty account email shows a fixed no-address text instead.
            var email = UIKit.CreateText("Email", card.transform, account != null && account.email.Length > 0 ? account.email : "メールアドレスなし", 22, Theme.SubText, new Vector2(-110f, -24f), new Vector2(620, 34), TextAnchor.MiddleLeft, FontStyle.Normal);
            email.supportRichText = false;
            var stateBox = UIKit.CreatePanel("State", card.transform, new Vector2(330f, 0), new Vector2(170f, 44f), Theme.WithAlpha(Theme.HealGreen, 0.25f));
            UIKit.Stretch(UIKit.CreateText("Text", stateBox.transform, "ログイン中", 20, Theme.HealGreen, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, 0, 0, 0);

            UIKit.CreateText("SessionsTitle", body, "ログイン中の端末", 24, Theme.Accent, new Vector2(-300f, 172f), new Vector2(300, 36), TextAnchor.MiddleLeft, FontStyle.Bold);
            // セーブの状態（どこに送って、送れているか）
            syncText = UIKit.CreateText("Sync", body, "", 20, Theme.SubText, new Vector2(200f, 172f), new Vector2(480, 36), TextAnchor.MiddleRight, FontStyle.Normal);
            // Resetting to -1 forces RefreshSync to write the label into this freshly built text.
            shownSync = (CloudSaveStatus)(-1);
            RefreshSync();
            sessionList = UIKit.CreateRect("Sessions", body);
            UIKit.Place(sessionList, new Vector2(0, 40f), new Vector2(PanelW - 160f, 220f));

            var logoutOthers = UIKit.CreateButton("LogoutOthers", body, "ほかの端末をログアウト", new Vector2(-210f, -126f), new Vector2(400, 64f), Theme.Button, LogoutOthers, 24);
            inputs.Add(logoutOthers);
            var logout = UIKit.CreateButton("Logout", body, "ログアウト", new Vector2(240f, -126f), new Vector2(300, 64f), Theme.Danger, ConfirmLogout, 26);
            inputs.Add(logout);
            var noteText = UIKit.CreateText("Note", body, "", 19, Theme.SubText, new Vector2(0, -224f), new Vector2(PanelW - 160f, 70f), TextAnchor.MiddleCenter, FontStyle.Normal);
            noteText.lineSpacing = 1.1f;
            UIKit.FitWrappedText(noteText, "ログアウトすると、この端末のデータは消えます。アカウントにはすべて残っています。\nGoogle でのログインの追加は、次の版で足します。", 15, 19);

            // 控えへの戻し口（戻したら、今のデータを新しい控えにして差し替える）
            var restore = UIKit.CreateButton("Restore", body, "控えから戻す", new Vector2(-170f, -312f), new Vector2(300, 56f), Theme.Button, LoadBackup, 22);
            inputs.Add(restore);
            var delete = UIKit.CreateButton("Delete", body, "アカウントを削除", new Vector2(170f, -312f), new Vector2(300, 56f), Theme.Button, ConfirmDelete, 22);
            UIKit.GetButtonLabel(delete).color = Theme.Danger;
            inputs.Add(delete);
            var closeBtn = UIKit.CreateButton("Close", body, "閉じる", new Vector2(0, -400f), new Vector2(260, 60f), Theme.ButtonPrimary, Close, 26);
            inputs.Add(closeBtn);

            // Sessions load after the layout exists, because LoadSessions fills sessionList.
            LoadSessions();
        }

        void LoadSessions()
        {
            if (sessionList == null) return;
            UIKit.ClearChildrenNow(sessionList);
            // Capture shows two sample devices: this one, used now, and a web one used 3 days
            // earlier (3 × 24 × 60 × 60 × 1000 = 259,200,000 ms). Otherwise a loading note is
            // shown and the server is asked.
            if (capture)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                ShowSessions(new SessionListDto { sessions = new List<SessionDto>
                {
                    new SessionDto { id = "a", platform = "mac", lastUsedAtMs = now, current = true },
                    new SessionDto { id = "b", platform = "web", lastUsedAtMs = now - 3 * 24 * 60 * 60 * 1000L },
                } });
                return;
            }
            var client = AccountClient.Instance;
            if (client == null || !AccountClient.Available) { SessionNote("通信できる時に見られます"); return; }
            SessionNote("読み込んでいます…");
            client.GetSessions(r =>
            {
                // The list belongs to the Manage screen, so a reply that arrives after a mode
                // switch is also dropped.
                if (this == null || closed || mode != Mode.Manage) return;
                // A 401 gets its own expired-login note; any other failure or a null value gets a
                // generic one.
                if (!r.Ok || r.Value == null) SessionNote(r.Status == 401 ? "ログインの期限が切れました" : "読み込めませんでした（通信を確かめてください）");
                else ShowSessions(r.Value);
            });
        }

        void SessionNote(string message)
        {
            // Replaces the whole list with one centred note.
            UIKit.ClearChildrenNow(sessionList);
            UIKit.CreateText("Note", sessionList, message, 22, Theme.SubText, new Vector2(0, 60f), new Vector2(PanelW - 180f, 40f), TextAnchor.MiddleCenter, FontStyle.Normal);
        }

        void ShowSessions(SessionListDto list)
        {
            UIKit.ClearChildrenNow(sessionList);
            // A null session list counts as empty, leaving the area blank.
            var rows = list.sessions ?? new List<SessionDto>();
            const int shown = 3;
            // At most three rows are drawn, at y 80, 10 and -60, with the current device marked.
            // Five sessions, for example, show three rows plus a line for 2 more at y 80 − 210 +
            // 10 = -120.
            var count = Mathf.Min(rows.Count, shown);
            for (var i = 0; i < count; i++)
            {
                var s = rows[i];
                var row = UIKit.CreatePanel("Row" + i, sessionList, new Vector2(0, 80f - i * 70f), new Vector2(PanelW - 160f, 60f), Theme.Background);
                UIKit.CreateText("Platform", row.transform, PlatformLabel(s.platform), 24, Theme.Text, new Vector2(-250f, 0), new Vector2(340, 40), TextAnchor.MiddleLeft, FontStyle.Bold);
                UIKit.CreateText("Last", row.transform, "最後に使った日 " + DateLabel(s.lastUsedAtMs), 20, Theme.SubText, new Vector2(110f, 0), new Vector2(380, 40), TextAnchor.MiddleLeft, FontStyle.Normal);
                if (s.current)
                {
                    var badge = UIKit.CreatePanel("Current", row.transform, new Vector2(370f, 0), new Vector2(130f, 38f), Theme.WithAlpha(Theme.Accent, 0.25f));
                    UIKit.Stretch(UIKit.CreateText("Text", badge.transform, "この端末", 18, Theme.Accent, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, 0, 0, 0);
                }
            }
            if (rows.Count > shown)
                UIKit.CreateText("More", sessionList, "ほか " + (rows.Count - shown) + " 台", 20, Theme.SubText, new Vector2(0, 80f - shown * 70f + 10), new Vector2(PanelW - 180f, 30f), TextAnchor.MiddleCenter, FontStyle.Normal);
        }

        static string PlatformLabel(string p)
        {
            // Known platform codes are mac, win and web; anything else, null included, gets the
            // generic label.
            return p == "mac" ? "Mac" : p == "win" ? "Windows"
                : p == "web" ? "ブラウザ（Web 版）" : "そのほか";
        }

        static string DateLabel(long ms)
        {
            // Zero or negative times show a dash. Others become month/day at a fixed UTC+9 offset,
            // not the device's local zone.
            if (ms <= 0) return "—";
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(TimeSpan.FromHours(9));
            return dt.Month + "/" + dt.Day;
        }

        void LogoutOthers()
        {
            // On success the device list is reloaded so only the remaining sessions show; a
            // failure shows the server message.
            if (busy) return;
            var client = AccountClient.Instance;
            if (client == null || !AccountClient.Available) { SetStatus("サーバーにつながりません。通信を確かめてから、もう一度押してください", false); return; }
            SetBusy(true);
            client.LogoutOthers(r =>
            {
                if (this == null || closed) return;
                SetBusy(false);
                SetStatus(r.Ok ? "ほかの端末をログアウトしました" : r.Message, r.Ok);
                if (r.Ok) LoadSessions();
            });
        }

        /// 控えを取り出して確かめてから戻す（今のデータは新しい控えにして差し替える）
        void LoadBackup()
        {
            var client = AccountClient.Instance;
            // Does nothing in capture. Otherwise it fetches the backup, checks that it exists and
            // can be summarized, then asks for confirmation with its time, platform, coins, owned
            // count, story progress and expiry before Restore runs.
            if (busy || client == null || capture) return;
            SetBusy(true, "控えを確かめています…");
            client.GetSaveBackup(r =>
            {
                if (this == null || closed) return;
                SetBusy(false);
                // For a 401 the server's message is shown; other failures get a generic network
                // text.
                if (!r.Ok || r.Value == null) { SetStatus(r.Status == 401 ? r.Message : "控えを確かめられませんでした。通信を確かめてください", false); return; }
                var backup = r.Value;
                if (!backup.exists) { SetStatus("戻せる控えはありません（ぶつかった時に選ばなかったデータを 30 日残します）", true); return; }
                var before = CloudSaveSync.SummarizeBackup(backup);
                if (before == null) { SetStatus("控えを読めませんでした", false); return; }
                var kind = SaveSummary.PlatformName(before.Platform);
                // An unknown time shows a fixed label, and the platform name is appended only when
                // SaveSummary returns one.
                var updated = before.UpdatedAtMs <= 0 ? "日時不明"
                    : DateTimeOffset.FromUnixTimeMilliseconds(before.UpdatedAtMs).ToLocalTime().ToString("M/d HH:mm") + (kind.Length > 0 ? "・" + kind : "");
                // The expiry part is dropped when the server gives no time.
                var expires = backup.expiresAtMs <= 0 ? ""
                    : DateTimeOffset.FromUnixTimeMilliseconds(backup.expiresAtMs).ToLocalTime().ToString("M/d") + " まで";
                var message = $"控えのデータに戻しますか？\n控え（{updated}）: コイン {before.Coins:N0}・キャラ {before.Owned} 体・ストーリー {before.StoryCleared} / {StoryData.Stages.Count}\n今のデータは控えに移ります" + (expires.Length > 0 ? $"（{expires}）" : "") + "。";
                // The dialog is parented to root so it covers the whole sheet, and Restore runs
                // only on confirm.
                ConfirmDialog.Show(root, message, "戻す", "やめる", () => Restore(backup));
            });
        }

        void Restore(SaveBackupDto backup)
        {
            var sync = CloudSaveSync.Instance;
            // A null problem means success, and the sheet closes while still marked busy; a
            // problem string re-enables input and is shown as an error.
            if (busy || sync == null) return;
            SetBusy(true, "控えのデータに戻しています…");
            sync.RestoreBackup(backup, problem =>
            {
                if (this == null || closed) return;
                if (problem == null) { Close(); return; }
                SetBusy(false);
                SetStatus(problem, false);
            });
        }

        void ConfirmDelete()
        {
            if (busy) return;
            var account = AccountStore.Current;
            // Deletion is confirmed with an emailed code, so accounts without an email stop here
            // with an explanation.
            if (account == null || account.email.Length == 0) { SetStatus("このアカウントは、メールのコードで確かめられません。Google でのログイン（次の版）で削除できるようにします", false); return; }
            // The code is requested only from the dialog's confirm button.
            ConfirmDialog.Show(root, "アカウントを削除しますか？\nアカウントと預けたセーブ（コイン・キャラ・ストーリー）がすべて消え、元に戻せません。この端末のデータも、はじめの状態に戻ります。", "コードを送る", "やめる", RequestDeleteCode);
        }

        void RequestDeleteCode()
        {
            var client = AccountClient.Instance;
            // Serves both the first code, from the confirm dialog, and resends. Only the first
            // switches to DeleteCode; later ones just report that the code was sent again.
            if (busy || client == null) return;
            if (!AccountClient.Available) { SetStatus("サーバーにつながりません。通信を確かめてから、もう一度押してください", false); return; }
            purpose = "delete";
            // The address comes from the stored account, not from anything typed earlier in this
            // sheet.
            email = AccountStore.Current != null ? AccountStore.Current.email : "";
            SetBusy(true, "コードを送っています…");
            client.SendDeleteCode(r =>
            {
                if (this == null || closed) return;
                SetBusy(false);
                if (!r.Ok) { SetStatus(r.Message, false); return; }
                devCode = r.Value != null ? r.Value.devCode ?? "" : "";
                var after = r.Value != null && r.Value.resendAfterSec > 0 ? r.Value.resendAfterSec : AuthRules.ResendAfterSeconds;
                resendAt = Time.realtimeSinceStartup + after;
                if (mode != Mode.DeleteCode) SetMode(Mode.DeleteCode);
                else SetStatus("コードを送り直しました", true);
            });
        }

        /// アカウントを削除する前の確認コード
        void BuildDeleteCode()
        {
            // Delete step with no auto-submit, so the user must press the danger button. Back
            // returns to Manage without sending anything.
            titleText.text = "アカウントの削除";
            var sent = UIKit.CreateText("Sent", body, "", 24, Theme.Text, new Vector2(0, 300f), new Vector2(PanelW - 140f, 80f), TextAnchor.MiddleCenter, FontStyle.Normal);
            sent.supportRichText = false;
            sent.lineSpacing = 1.1f;
            // Unlike the other code screens, the address is shown as stored, without MaskEmail.
            UIKit.FitWrappedText(sent, $"{email} に 6 けたのコードを送りました。\n入れて「削除する」を押すと、元に戻せません", 18, 24);
            BuildCodeBoxes(150f, false);
            if (!string.IsNullOrEmpty(devCode))
                UIKit.CreateText("DevCode", body, $"開発用のサーバーのコード: {devCode}", 20, Theme.SubText, new Vector2(0, 52f), new Vector2(700, 30), TextAnchor.MiddleCenter, FontStyle.Normal).supportRichText = false;
            submitButton = UIKit.CreateButton("Submit", body, "削除する", new Vector2(0, -50f), new Vector2(420, 80f), Theme.Danger, SubmitDelete, 28);
            inputs.Add(submitButton);
            BuildResendRow(-160f);
            var back = UIKit.CreateButton("Back", body, "やめる", new Vector2(-420f, -400f), new Vector2(150, 56f), Theme.Button, () => SetMode(Mode.Manage), 24);
            inputs.Add(back);
            RefreshSubmit();
        }

        void SubmitDelete()
        {
            // On failure the code boxes are emptied and refocused. On success,
            // SaveStore.ResetAfterLogout and the reload run whether or not the sheet is still
            // open.
            if (busy || capture) return;
            var code = AuthRules.NormalizeCode(codeField != null ? codeField.text : "");
            var client = AccountClient.Instance;
            if (code == null || client == null) return;
            if (!AccountClient.Available) { SetStatus("サーバーにつながりません。通信を確かめてから、もう一度押してください", false); return; }
            SetBusy(true, "削除しています…");
            client.DeleteAccount(code, r =>
            {
                if (r.Ok)
                {
                    // Close comes first, so onClosed fires before local data is reset.
                    if (this != null && !closed) Close();
                    SaveStore.ResetAfterLogout();
                    GameRoot.Instance?.ReloadAfterSaveReplaced("アカウントを削除しました。この端末のデータも消しました");
                    return;
                }
                if (this == null || closed) return;
                SetBusy(false);
                SetStatus(r.Message, false);
                if (codeField != null) { codeField.SetTextWithoutNotify(""); RefreshCodeBoxes(); if (!capture) codeField.ActivateInputField(); }
            });
        }

        void ConfirmLogout()
        {
            // After confirmation the save is pushed first. Local data is wiped only when the push
            // succeeded; otherwise the user is still logged out, but the data is kept and a notice
            // is shown.
            if (busy) return;
            ConfirmDialog.Show(root, "ログアウトしますか？\nこの端末のデータは消えます。アカウントにはすべて残っています。もう一度ログインすれば、続きから遊べます。", "ログアウト", "やめる", () =>
            {
                var client = AccountClient.Instance;
                var sync = CloudSaveSync.Instance;
                // Without a client or sync service, the login is cleared locally, the game is told
                // the account changed, and the sheet closes with no server call.
                if (client == null || sync == null) { AccountStore.ClearLogin(false); GameRoot.Instance?.OnAccountChanged(true); Close(); return; }
                SetBusy(true, "データを送っています…");
                sync.PushBeforeLogout(synced =>
                {
                    // 送り切れた時だけ、この端末のデータを消す。送れなかった時はデータを残してログアウトする。
                    if (this == null || closed) return;
                    // Reaching here means the sheet was still open when the push finished; a sheet
                    // closed during the push stops above and sends no logout.
                    if (synced) AccountStore.ForgetCurrentMark();
                    SetBusy(true, "ログアウトしています…");
                    // The logout reply is ignored: the sheet closes and the local handling goes
                    // ahead whatever the server answered.
                    client.Logout(_ =>
                    {
                        if (this != null && !closed) Close();
                        // This local root is the GameRoot and hides the sheet's root RectTransform
                        // inside this lambda.
                        var root = GameRoot.Instance;
                        if (synced)
                        {
                            SaveStore.ResetAfterLogout();
                            root?.ReloadAfterSaveReplaced("ログアウトしました。この端末のデータを消しました");
                        }
                        else
                        {
                            // 送れずに残した: タイトル画面なら、その場で 1 回だけ出す
                            if (root != null && root.CurrentScreen is TitleScreen title && !title.HasNotice)
                                title.ShowNoticeNow("ログアウトしました。アカウントに送れていない変更があるので、この端末のデータは残しています");
                            else root?.PostNotice("ログアウトしました。アカウントに送れていない変更があるので、この端末のデータは残しています");
                        }
                    });
                });
            });
        }

        // ------------------------------------------------------------------
        // 共通の部品
        // ------------------------------------------------------------------

        InputField Field(string name, string label, float y, string placeholder, int limit, string value, bool isPassword, out Text problem)
        {
            UIKit.CreateText(name + "Label", body, label, 22, Theme.SubText, new Vector2(0, y + 50f), new Vector2(FieldW, 30), TextAnchor.MiddleLeft, FontStyle.Bold);
            var fieldWidth = isPassword ? 630f : FieldW;
            var field = OnlineDialogs.CreateInputField(body, new Vector2(isPassword ? -65 : 0, y), new Vector2(fieldWidth, 64), placeholder, limit, 26);
            field.name = name + "Field";
            if (isPassword)
            {
                field.contentType = InputField.ContentType.Password;
                field.asteriskChar = '●';
                // Declared before it is assigned so the click lambda can reach its own button to
                // relabel it.
                Button eye = null;
                eye = UIKit.CreateButton(name + "Eye", body, "表示", new Vector2(325f, y), new Vector2(110, 64), Theme.Button, () =>
                {
                    var hidden = field.contentType == InputField.ContentType.Password;
                    field.contentType = hidden ? InputField.ContentType.Standard : InputField.ContentType.Password;
                    // ForceLabelUpdate redraws the existing text under the new content type.
                    field.ForceLabelUpdate();
                    UIKit.GetButtonLabel(eye).text = hidden ? "隠す" : "表示";
                }, 22);
                inputs.Add(eye);
            }
            // Fills the earlier value without firing change events.
            field.SetTextWithoutNotify(value ?? "");
            inputs.Add(field);
            problem = UIKit.CreateText(name + "Problem", body, "", 18, Theme.Danger, new Vector2(0, y - 46f), new Vector2(FieldW, 24), TextAnchor.MiddleLeft, FontStyle.Normal);
            problem.supportRichText = false;
            return field;
        }

        /// チェック行（行のどこを押しても切り替わる）
        Button CheckRow(string name, float y, string label, bool initial, Action<bool> changed)
        {
            // The state is kept in this captured local and never read back from the caller, who
            // learns of each toggle only through changed.
            var on = initial;
            var row = UIKit.CreateButton(name, body, "", new Vector2(0f, y), new Vector2(FieldW, 52f), Theme.WithAlpha(Theme.PanelLight, 0.9f), null, 22);
            var box = UIKit.CreatePanel("Box", row.transform, new Vector2(-348f, 0f), new Vector2(36f, 36f), Theme.Background);
            UIKit.AddOutline(box, Theme.Accent, 2f);
            var mark = UIKit.CreateText("Mark", box.transform, "✓", 28, Theme.Accent, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(mark.rectTransform, 0, 0, 0, 0);
            var labelText = UIKit.GetButtonLabel(row);
            labelText.text = label;
            labelText.alignment = TextAnchor.MiddleLeft;
            labelText.fontStyle = FontStyle.Normal;
            UIKit.Stretch(labelText.rectTransform, 68, 4, 12, 4);
            mark.enabled = on;
            row.onClick.AddListener(() =>
            {
                on = !on;
                mark.enabled = on;
                changed?.Invoke(on);
            });
            inputs.Add(row);
            return row;
        }

        /// ニックネームの初期値（前に使った名前、なければ番号つきの名前）
        string GuestName()
        {
            var saved = NetText.SanitizeName(OnlineAccountStore.Data.lastName, NetText.MaxNameLength);
            // Random.Range with ints excludes the upper bound, giving 100 to 999, so the number
            // always has three digits.
            return saved.Length > 0 ? saved : "プレイヤー" + UnityEngine.Random.Range(100, 1000);
        }

        void ReadInputs()
        {
            // Final read before sending: trims the email, keeps the password exactly as typed, and
            // sanitizes the nickname. Fields that do not exist on the current screen leave the old
            // values in place.
            if (emailField != null) email = emailField.text.Trim();
            if (passwordField != null) password = passwordField.text;
            if (nameField != null) nickname = NetText.SanitizeName(nameField.text, NetText.MaxNameLength);
        }

        /// 場面を作り直す前に、入力中の値を受け取っておく（やり直させない・作る前に行う）
        void ReadInputsBeforeLeave()
        {
            // Unlike ReadInputs, this leaves password alone and keeps the nickname unsanitized. It
            // then drops the field and submit references, so RegisterValid and later calls treat
            // them as absent.
            if (emailField != null) email = emailField.text.Trim();
            if (nameField != null) nickname = nameField.text; // 戻ったときに入力を残す。確定値は登録の送信で整える
            emailField = passwordField = nameField = null;
            submitButton = null;
        }

        void RestoreDraft()
        {
            // Expired drafts are wiped rather than loaded. A valid draft restores the email, the
            // nickname and both check states, but never a password.
            if (Time.realtimeSinceStartup - draftAt >= DraftSeconds) { ClearDraft(); return; }
            email = draftEmail;
            nickname = draftName;
            newsletter = draftNewsletter;
            consent = draftConsent;
        }

        void SaveDraft()
        {
            // 下書きに残さないもの: ログイン済みの内容・管理の画面
            if (capture || loggedInHere || mode == Mode.Manage) return;
            // Pulls in the latest field values, because the sheet is being destroyed and its
            // fields go with it.
            ReadInputsBeforeLeave();
            draftEmail = email ?? "";
            draftName = nickname ?? "";
            draftNewsletter = newsletter;
            draftConsent = consent;
            // The code step is remembered only when a code was sent, the sheet was on a code
            // screen, and the purpose is not reset; any other screen turns it off.
            draftInCode = draftInCode && (mode == Mode.Code || mode == Mode.ResetConfirm) && purpose != "reset";
            draftPurpose = purpose;
            draftResendAt = resendAt;
            draftDevCode = devCode;
            // This timestamp is what RestoreDraft and Show compare against DraftSeconds.
            draftAt = Time.realtimeSinceStartup;
        }

        static void ClearDraft()
        {
            // Resets every draft value. draftAt goes back to -1000, so the age check treats the
            // draft as expired.
            draftEmail = draftName = draftPurpose = draftDevCode = "";
            draftInCode = draftConsent = draftNewsletter = false;
            draftAt = -1000f;
        }
    }
}

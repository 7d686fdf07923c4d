/*
 * Builds the online modal windows from UIKit pieces. Each window starts from CreateFrame, which
 * stretches a dimmer over the parent and centres a bordered panel, and destroying the returned
 * root closes everything. The name dialog keeps its state in closure variables and hands a
 * sanitized name to a callback. The waiting and invite windows attach a MonoBehaviour to the root
 * so they can spin or count down each frame. In each window a one-shot answered or closed flag
 * stops a second click or a late timer from acting again. The invite window declines by itself
 * when its deadline passes, while its Close removes it without calling either callback.
 */
using System;
using DalneLio.Core.Net;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DalneLio.Game.Online
{
    // オンライン用の窓（UIKit で作る）。
    //   名前を変える／待ち画面のお知らせ／申し込みの受け答え（残り時間つき）
    public static class OnlineDialogs
    {
        // 枠つきの入力欄を作る
        public static InputField CreateInputField(Transform parent, Vector2 center, Vector2 size,
            string placeholderText, int characterLimit, int fontSize = 26)
        {
            // The frame image doubles as the field's target graphic, and both texts are inset 16
            // units horizontally and 4 vertically inside it.
            Image frame = UIKit.CreatePanel("InputField", parent, center, size,
                Theme.Background, true);
            UIKit.AddOutline(frame, Theme.PanelBorder, 2f);
            Text value = UIKit.CreateText("Text", frame.transform, "", fontSize, Theme.Text,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.Stretch(value.rectTransform, 16f, 4f, 16f, 4f);
            // Rich text is off so typed tags such as <b> are shown literally rather than styling
            // the name.
            value.supportRichText = false;
            // Overflow keeps a long single line from wrapping inside the fixed-height field.
            value.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The placeholder is two points smaller than the value and faded to 70% alpha.
            Text placeholder = UIKit.CreateText("Placeholder", frame.transform,
                placeholderText ?? "", fontSize - 2, Theme.WithAlpha(Theme.SubText, 0.7f),
                TextAnchor.MiddleLeft, FontStyle.Normal);
            UIKit.Stretch(placeholder.rectTransform, 16f, 4f, 16f, 4f);
            InputField f = frame.gameObject.AddComponent<InputField>();
            f.targetGraphic = frame;
            f.textComponent = value;
            f.placeholder = placeholder;
            f.characterLimit = characterLimit;
            f.lineType = InputField.LineType.SingleLine;
            f.caretColor = Theme.Accent;
            f.selectionColor = Theme.WithAlpha(Theme.Accent, 0.35f);
            return f;
        }

        // 半透明の幕と中央の枠を作る（窓は中央に置く）
        internal static Image CreateFrame(Transform parent, string name, Vector2 size, out RectTransform root)
        {
            root = UIKit.CreateRect(name, parent);
            UIKit.Stretch(root, 0f, 0f, 0f, 0f);
            // Created before the panel, so the panel is the later sibling and draws on top of the
            // dimmer.
            UIKit.CreateDimmer(root, 0.6f);
            Image panel = UIKit.CreatePanel("Panel", root, Vector2.zero, size, Theme.Panel, true);
            UIKit.AddOutline(panel, Theme.PanelBorder, 2f);
            return panel;
        }

        public static GameObject ShowNameDialog(Transform parent, string currentName, Action<string> onOk)
        {
            RectTransform root;
            Image panel = CreateFrame(parent, "NameDialog", new Vector2(680f, 360f), out root);
            GameObject go = root.gameObject;

            UIKit.CreateText("Title", panel.transform, "名前を変える", 34, Theme.Accent,
                new Vector2(0f, 125f), new Vector2(600f, 50f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.CreateText("Note", panel.transform, "対戦相手に見える名前です（12 文字まで）",
                20, Theme.SubText, new Vector2(0f, 78f), new Vector2(600f, 30f),
                TextAnchor.MiddleCenter, FontStyle.Normal);
            InputField field = CreateInputField(panel.transform, new Vector2(0f, 10f),
                new Vector2(520f, 66f), "名前を入れる", NetText.MaxNameLength, 28);
            field.text = currentName ?? "";
            Text message = UIKit.CreateText("Message", panel.transform, "",
                20, Theme.Danger, new Vector2(0f, -48f), new Vector2(600f, 30f),
                TextAnchor.MiddleCenter, FontStyle.Normal);

            // Shared by both button closures; once set, later clicks are ignored, even those
            // arriving before Destroy takes effect at the end of the frame.
            bool answered = false;
            UIKit.CreateButton("Ok", panel.transform, "決める", new Vector2(-130f, -120f),
                new Vector2(220f, 72f), Theme.ButtonPrimary, delegate
                {
                    if (answered) return;
                    // Validation uses the sanitized text, so input that sanitizes to nothing shows
                    // the message and keeps the window open, and onOk receives the sanitized name
                    // rather than the raw field.
                    string n = NetText.SanitizeName(field.text, NetText.MaxNameLength);
                    if (n.Length == 0)
                    {
                        message.text = "名前を入れてください";
                        return;
                    }
                    answered = true;
                    UnityEngine.Object.Destroy(go);
                    if (onOk != null) onOk(n);
                }, 28);
            // Cancel closes the window without calling back.
            UIKit.CreateButton("Cancel", panel.transform, "やめる", new Vector2(130f, -120f),
                new Vector2(220f, 72f), Theme.Button, delegate
                {
                    if (answered) return;
                    answered = true;
                    UnityEngine.Object.Destroy(go);
                }, 28);
            return go;
        }

        // 進行中の画面に重ねる待ち窓
        public static WaitingDialog ShowWaiting(Transform parent, string message)
        {
            RectTransform root;
            Image panel = CreateFrame(parent, "WaitingDialog", new Vector2(680f, 260f), out root);
            // The component sits on the root, so destroying its gameObject in Close also removes
            // the dimmer and the panel.
            WaitingDialog d = root.gameObject.AddComponent<WaitingDialog>();
            d.Build(panel.transform, message);
            return d;
        }

        public static InviteDialog ShowInvite(Transform parent, InviteReceivedMsg invite, string deckName,
            Action onAccept, Action onDecline)
        {
            RectTransform root;
            Image panel = CreateFrame(parent, "InviteDialog", new Vector2(760f, 420f), out root);
            InviteDialog d = root.gameObject.AddComponent<InviteDialog>();
            d.Build(panel.transform, invite, deckName, onAccept, onDecline);
            return d;
        }
    }

    // 待ち窓。Close を呼ぶまで出しておく。
    public sealed class WaitingDialog : MonoBehaviour
    {
        private Text messageText;
        private RectTransform spinner;
        private bool closed;

        /// <summary>
        /// this == null uses Unity's overloaded comparison, which is true once the object has been
        /// destroyed by any path, such as its parent being destroyed.
        /// </summary>
        public bool IsClosed { get { return closed || this == null; } }

        internal void Build(Transform panel, string message)
        {
            // 回る輪と、その上の点
            Image spin = UIKit.CreateImage("Spinner", panel, Theme.Accent,
                Sprites.Ring, false, false);
            spinner = spin.rectTransform;
            UIKit.Place(spinner, new Vector2(0f, 62f), new Vector2(64f, 64f));
            Image dot = UIKit.CreateImage("Dot", spinner, Theme.Background,
                Sprites.Circle, false, false);
            UIKit.Place(dot.rectTransform, new Vector2(0f, 28f), new Vector2(18f, 18f));
            messageText = UIKit.CreateText("Message", panel, "", 26, Theme.Text,
                new Vector2(0f, -45f), new Vector2(620f, 120f), TextAnchor.MiddleCenter, FontStyle.Bold);
            SetMessage(message);
        }

        public void SetMessage(string message)
        {
            // Wraps the text and sizes the font between 18 and 26 to fit the box; null is shown as
            // empty.
            if (messageText != null) UIKit.FitWrappedText(messageText, message ?? "", 18, 26);
        }

        public void Close()
        {
            // Repeated Close calls do nothing.
            if (closed) return;
            closed = true;
            if (this != null) UnityEngine.Object.Destroy(gameObject);
        }

        private void Update()
        {
            // Unscaled time keeps the spinner turning while timeScale is 0; at -240 degrees per
            // second it makes one clockwise turn every 1.5 seconds.
            if (spinner != null)
                spinner.localRotation = Quaternion.Euler(0f, 0f, -Time.unscaledTime * 240f);
        }
    }

    // 申し込みの窓（受ける／ことわる／残り時間）。タイムアウト前に答えをもらう。
    public sealed class InviteDialog : MonoBehaviour
    {
        public string InviteId { get; private set; } = "";

        private Action onAccept;
        private Action onDecline;
        private Text countdownText;
        private float deadline;
        private bool answered;

        public bool IsAnswered { get { return answered; } }

        internal void Build(Transform panel, InviteReceivedMsg invite, string deckName,
            Action accept, Action decline)
        {
            onAccept = accept;
            onDecline = decline;
            // A null invite still builds a usable window, with an empty id, a placeholder name and
            // the default timeout.
            InviteId = invite != null ? (invite.inviteId ?? "") : "";
            UserDto from = invite != null && invite.from != null ? invite.from : new UserDto();
            string name = NetText.SanitizeName(from.name, NetText.MaxNameLength);
            if (name.Length == 0) name = "だれか";
            string code = NetText.SanitizeName(from.code, 16);
            // A missing or non-positive timeout falls back to 30 seconds, measured in real time so
            // a paused game still counts down.
            int timeout = invite != null && invite.timeoutSeconds > 0 ? invite.timeoutSeconds : 30;
            deadline = Time.realtimeSinceStartup + timeout;

            UIKit.CreateText("Title", panel, "対戦の申し込み", 36, Theme.Accent,
                new Vector2(0f, 160f), new Vector2(680f, 50f), TextAnchor.MiddleCenter, FontStyle.Bold);
            // 長い名前は縮めて収める
            UIKit.BestFit(UIKit.CreateText("From", panel, name, 40, Theme.Text,
                new Vector2(0f, 96f), new Vector2(680f, 56f), TextAnchor.MiddleCenter, FontStyle.Bold), 24, 40);
            UIKit.CreateText("Code", panel, code + "　" + from.wins + "勝 " + from.losses + "敗",
                22, Theme.SubText, new Vector2(0f, 52f), new Vector2(680f, 30f),
                TextAnchor.MiddleCenter, FontStyle.Normal);
            UIKit.FitWrappedText(UIKit.CreateText("Body", panel, "", 24, Theme.Text,
                new Vector2(0f, -2f), new Vector2(660f, 66f), TextAnchor.MiddleCenter, FontStyle.Normal),
                "から対戦を申し込まれました。\n" +
                "使うデッキ：" + NetText.SanitizeName(deckName, NetDeck.MaxDeckNameLength), 18, 24);
            countdownText = UIKit.CreateText("Countdown", panel, "", 22, Theme.SubText,
                new Vector2(0f, -62f), new Vector2(660f, 30f), TextAnchor.MiddleCenter, FontStyle.Normal);

            UIKit.CreateButton("Accept", panel, "受ける", new Vector2(-150f, -140f),
                new Vector2(260f, 80f), Theme.ButtonPrimary, delegate { Answer(true); }, 32);
            UIKit.CreateButton("Decline", panel, "ことわる", new Vector2(150f, -140f),
                new Vector2(260f, 80f), Theme.Button, delegate { Answer(false); }, 32);
            // Fills the countdown at once so the first frame does not show an empty line.
            UpdateCountdown();
        }

        // 別の場面に替わって閉じるとき（ことわるとは送らない）
        public void Close()
        {
            // Setting answered stops Update from auto-declining after the window is closed this
            // way.
            answered = true;
            if (this != null) UnityEngine.Object.Destroy(gameObject);
        }

        private void Answer(bool accept)
        {
            if (answered) return;
            // The flag is set before Destroy and the callback, so a callback that leads back here
            // does nothing.
            answered = true;
            UnityEngine.Object.Destroy(gameObject);
            if (accept)
            {
                if (onAccept != null) onAccept();
            }
            else
            {
                if (onDecline != null) onDecline();
            }
        }

        private void UpdateCountdown()
        {
            // CeilToInt rounds up, so 9.1 seconds left shows 10, which already uses the danger
            // colour, and 0.2 shows 1. Max keeps it from going below 0.
            int left = Mathf.Max(0, Mathf.CeilToInt(deadline - Time.realtimeSinceStartup));
            countdownText.text = "あと " + left + " 秒で自動でことわります";
            countdownText.color = left <= 10 ? Theme.Danger : Theme.SubText;
        }

        private void Update()
        {
            if (answered) return;
            UpdateCountdown();
            // 期限が来たらことわる
            if (Time.realtimeSinceStartup >= deadline) Answer(false);
        }
    }
}

/*
 * Full-screen modal that sets the device's save and the account's save side by side and lets the
 * player pick one after a confirmation, or put the choice off. Show creates the rect, attaches the
 * component and builds the dimmer, panel, two cards and the Later button. Picking a card opens
 * ConfirmDialog and, on confirm, calls onChoose with true for the device and false for the
 * account; the overlay stays up and the caller drives it through SetBusy. Later calls onLater and
 * then destroys the overlay itself.
 */
using System;
using DalneLio.Core;
using DalneLio.Game.Battle;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Account
{
    /// <summary>
    /// この端末とアカウントの両方に記録があるとき「どちらを使いますか？」を挟む重なり。
    /// 選ばなかった側は控えにして 30 日で消す。
    /// </summary>
    public sealed class CloudSaveChoiceOverlay : MonoBehaviour
    {
        /// <summary>
        /// The overlay's own rect; parent of the confirm dialog and the object Later destroys.
        /// </summary>
        RectTransform root;
        Button deviceButton;
        Button accountButton;
        Button laterButton;
        Text status;

        public static GameObject Show(Transform overlayRoot, SaveSummary device, SaveSummary account,
            Action<bool> onChoose, Action onLater)
        {
            // Stretched with zero insets so it covers the whole overlay root.
            var go = UIKit.CreateRect("CloudSaveChoiceOverlay", overlayRoot);
            UIKit.Stretch(go, 0f, 0f, 0f, 0f);
            var overlay = go.gameObject.AddComponent<CloudSaveChoiceOverlay>();
            overlay.Build(go, device, account, onChoose, onLater);
            return go.gameObject;
        }

        void Build(RectTransform rt, SaveSummary device, SaveSummary account,
            Action<bool> onChoose, Action onLater)
        {
            root = rt;

            var dimmer = UIKit.CreateDimmer(root, 0.78f);
            // The dimmer catches clicks so nothing behind the overlay can be pressed.
            dimmer.raycastTarget = true;
            // The border is 8 units larger than the panel and created first, so it shows as a
            // 4-unit edge around it.
            UIKit.CreatePanel("Border", root, Vector2.zero, new Vector2(1228f, 808f), Theme.PanelBorder, false);
            var panel = UIKit.CreatePanel("Panel", root, Vector2.zero, new Vector2(1220f, 800f), Theme.Panel, true).transform;

            UIKit.AddShadow(UIKit.CreateText("Title", panel, "どちらのデータを使いますか？", 44,
                Theme.Accent, new Vector2(0f, 334f), new Vector2(1000f, 60f), align: TextAnchor.MiddleCenter,
                style: FontStyle.Bold), new Color(0f, 0f, 0f, 0.5f), 3f);
            UIKit.FitWrappedText(
                UIKit.CreateText("Lead", panel,
                    "この端末とアカウントの両方に、別々に遊んだ記録があります。選ばなかった方は、30 日のあいだサーバーに控えを残します。",
                    22, Theme.SubText, new Vector2(0f, 262f), new Vector2(1080f, 70f), align: TextAnchor.MiddleCenter),
                "この端末とアカウントの両方に、別々に遊んだ記録があります。選ばなかった方は、30 日のあいだサーバーに控えを残します。",
                18, 22);

            // Each card is built against the other summary for highlighting; the device card sits
            // at -296 and the account card at 296.
            deviceButton = Card(panel, "Device", -296f, "この端末", device, account, () => Confirm(true, onChoose));
            accountButton = Card(panel, "Account", 296f, "アカウント", account, device, () => Confirm(false, onChoose));

            status = UIKit.CreateText("Status", panel, "", 22, Theme.SubText, new Vector2(0f, -298f), new Vector2(1080f, 36f));
            laterButton = UIKit.CreateButton("Later", panel, "あとで決める", new Vector2(0f, -350f), new Vector2(280f, 56f), Theme.Button,
                () =>
                {
                    onLater?.Invoke();
                    // Later is the only path in this class that removes the overlay.
                    Destroy(root.gameObject);
                }, fontSize: 24);
        }

        Button Card(Transform panel, string name, float x, string heading, SaveSummary s, SaveSummary other, Action onUse)
        {
            // Null summaries become empty ones so the row comparisons and formatting still work.
            s = s ?? new SaveSummary();
            other = other ?? new SaveSummary();
            UIKit.CreatePanel(name + "Border", panel, new Vector2(x, -10f), new Vector2(548f, 500f), Theme.PanelBorder, false);
            var card = UIKit.CreatePanel(name + "Card", panel, new Vector2(x, -10f), new Vector2(540f, 492f), Theme.PanelLight, false).transform;

            UIKit.CreateText("Heading", card, heading, 34, Theme.Text, new Vector2(0f, 200f), new Vector2(480f, 50f),
                align: TextAnchor.MiddleCenter, style: FontStyle.Bold);
            // Rows step down by 56 from 136: 136, 80, 24, -32, -88, all above the button at -190.
            float y = 136f;
            // Each row highlights the larger value; on a tie neither card is highlighted.
            Row(card, "コイン", s.Coins.ToString("N0"), s.Coins > other.Coins, ref y);
            Row(card, "キャラ", s.Owned + " 体", s.Owned > other.Owned, ref y);
            Row(card, "ストーリー", s.StoryCleared + " / " + StoryData.Stages.Count, s.StoryCleared > other.StoryCleared, ref y);
            Row(card, "ガチャ", s.TotalPulls + " 回", s.TotalPulls > other.TotalPulls, ref y);
            Row(card, "最後に遊んだ", When(s), s.UpdatedAtMs > other.UpdatedAtMs, ref y);

            return UIKit.CreateButton("Use", card, "こちらを使う", new Vector2(0f, -190f), new Vector2(320f, 68f), Theme.ButtonPrimary,
                onUse, fontSize: 28);
        }

        static void Row(Transform card, string label, string value, bool more, ref float y)
        {
            UIKit.CreateText("Label", card, label, 24, Theme.SubText, new Vector2(-170f, y), new Vector2(160f, 40f),
                align: TextAnchor.MiddleLeft);
            UIKit.CreateText("Value", card, value, 26, more ? Theme.Accent : Theme.Text, new Vector2(50f, y),
                new Vector2(400f, 40f), align: TextAnchor.MiddleRight, style: more ? FontStyle.Bold : FontStyle.Normal);
            y -= 56f;
        }

        static string When(SaveSummary s)
        {
            // Zero or a negative time means no recorded play and shows a dash.
            if (s.UpdatedAtMs <= 0L) return "—";
            DateTimeOffset at = DateTimeOffset.FromUnixTimeMilliseconds(s.UpdatedAtMs).ToLocalTime();
            string platform = SaveSummary.PlatformName(s.Platform);
            // Local time as month/day and 24-hour hours:minutes, with the platform name in
            // full-width parentheses only when it is non-empty.
            return at.ToString("M/d HH:mm") + (platform.Length > 0 ? "（" + platform + "）" : "");
        }

        void Confirm(bool useDevice, Action<bool> onChoose)
        {
            string body = useDevice
                ? "この端末のデータを使いますか？\nアカウントのデータは控えに移り、30 日で消えます。"
                : "アカウントのデータを使いますか？\nこの端末のデータは控えに移り、30 日で消えます。";
            // Buttons stay disabled while the dialog is open; cancelling re-enables them, but
            // confirming leaves them off until SetBusy(false, ...).
            SetButtons(false);
            ConfirmDialog.Show(root, body, "使う", "やめる", () => onChoose?.Invoke(useDevice), () => SetButtons(true));
        }

        public void SetBusy(bool busy, string message)
        {
            // With busy false the buttons come back and the message is shown in the danger color,
            // so it reads as an error; with busy true it uses the subdued color.
            SetButtons(!busy);
            if (status != null) status.text = message ?? "";
            if (status != null) status.color = busy ? Theme.SubText : Theme.Danger;
        }

        void SetButtons(bool on)
        {
            if (deviceButton != null) deviceButton.interactable = on;
            if (accountButton != null) accountButton.interactable = on;
            if (laterButton != null) laterButton.interactable = on;
        }
    }
}

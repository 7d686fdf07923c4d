/*
 * Builds the login bonus dialog under overlayRoot: a dimmer, a framed panel, one cell per day of
 * the cycle, a status line and a single button. The preview result drives the layout (which days
 * are done, which is today, the current streak). Pressing the button calls claim and shows its
 * result. A second press destroys the overlay, and the Closer component then runs onClosed.
 * Because onClosed is tied to destruction, it also runs when something else destroys the overlay.
 */
using System;
using DalneLio.Core;
using DalneLio.Game.Audio;
using UnityEngine;
using UnityEngine.UI;
using static DalneLio.Core.LoginBonus;
using static DalneLio.Game.UIKit;

namespace DalneLio.Game
{
    /// <summary>ログインボーナスの案内。</summary>
    public static class LoginBonusOverlay
    {
        public static GameObject Show(
            Transform overlayRoot,
            Result preview,
            Func<Result> claim,
            Action onClosed)
        {
            RectTransform root = CreateRect("LoginBonusOverlay", overlayRoot);
            Stretch(root);
            // onClosed runs from Closer.OnDestroy, not from the button, so any destruction of root
            // triggers it.
            root.gameObject.AddComponent<Closer>().OnClosed = onClosed;

            CreateDimmer(root, 0.78f);

            float width = 1240f;
            float height = 680f;
            // A panel 8 units larger drawn behind the main one shows as a 4-unit border.
            CreatePanel("Border", root, Vector2.zero, new Vector2(width + 8f, height + 8f), Theme.PanelBorder, false);
            Transform panel = CreatePanel("Panel", root, Vector2.zero, new Vector2(width, height), Theme.Panel, true).transform;

            Text title = CreateText("Title", panel, "ログインボーナス", 52, Theme.Accent,
                new Vector2(0f, 268f), new Vector2(800f, 70f), TextAnchor.MiddleCenter, FontStyle.Bold);
            AddShadow(title, new Color(0f, 0f, 0f, 0.5f));

            CreateText("Sub", panel, "1 日 1 回、コインを受け取れます（日本時間の 4:00 に切り替わります）",
                24, Theme.SubText, new Vector2(0f, 205f), new Vector2(1100f, 36f), TextAnchor.MiddleCenter);

            // 7 マス
            float cellWidth = 168f;
            float cellHeight = 196f;
            // Centers the row. With a 7-day cycle, startX = −6 × 168 / 2 = −504, so the cells sit
            // from −504 to 504.
            float startX = -(LoginBonus.CycleLength - 1) * cellWidth / 2f;
            for (int i = 0; i < LoginBonus.CycleLength; i++)
            {
                int day = i + 1;
                // DayInCycle is 1-based, like day. Earlier days count as claimed and later ones as
                // upcoming.
                bool isToday = day == preview.DayInCycle;
                bool isDone = day < preview.DayInCycle;
                bool isBig = day == LoginBonus.CycleLength;

                Vector2 position = new Vector2(startX + i * cellWidth, 40f);
                if (isToday)
                {
                    // Created before the cell so the cell draws on top, leaving a 6-unit glow
                    // around it.
                    CreatePanel($"TodayGlow{day}", panel, position, new Vector2(cellWidth - 6f, cellHeight + 12f), Theme.Accent, false);
                }

                // A done day is greyed even when it is the big final day.
                Transform cell = CreatePanel($"Day{day}", panel, position, new Vector2(cellWidth - 18f, cellHeight),
                    isDone
                        ? Theme.ButtonDisabled
                        : isBig
                            ? Theme.WithAlpha(Theme.ButtonPrimary, 0.55f)
                            : Theme.PanelLight, false).transform;

                CreateText("Label", cell, $"{day} 日目", 24, isToday ? Theme.Accent : Theme.SubText,
                    new Vector2(0f, 70f), new Vector2(cellWidth - 18f, 34f), TextAnchor.MiddleCenter, FontStyle.Bold);
                // Table is indexed from 0, so day d shows Table[d − 1].
                CreateText("Coins", cell, LoginBonus.Table[i].ToString(), isBig ? 48 : 42,
                    isDone ? Theme.SubText : Theme.Text,
                    new Vector2(0f, 8f), new Vector2(cellWidth - 18f, 60f), TextAnchor.MiddleCenter, FontStyle.Bold);
                CreateText("Unit", cell, "コイン", 20, Theme.SubText,
                    new Vector2(0f, -36f), new Vector2(cellWidth - 18f, 28f), TextAnchor.MiddleCenter);

                if (isDone)
                {
                    CreateText("Done", cell, "受取済み", 20, Theme.HealGreen,
                        new Vector2(0f, -72f), new Vector2(cellWidth - 18f, 28f), TextAnchor.MiddleCenter, FontStyle.Bold);
                }
                else if (isToday)
                {
                    CreateText("Today", cell, "今日", 22, Theme.Accent,
                        new Vector2(0f, -72f), new Vector2(cellWidth - 18f, 28f), TextAnchor.MiddleCenter, FontStyle.Bold);
                }
            }

            Text status = CreateText("Status", panel, $"連続ログイン {preview.Streak} 日目",
                28, Theme.Text, new Vector2(0f, -128f), new Vector2(1000f, 40f),
                TextAnchor.MiddleCenter, FontStyle.Bold);

            // Declared before assignment so the click handler can refer to the button it belongs
            // to.
            Button button = null;
            bool claimed = false;
            button = CreateButton("ClaimButton", panel, "受け取る", new Vector2(0f, -238f), new Vector2(320f, 76f),
                Theme.ButtonPrimary, () =>
                {
                    if (claimed)
                    {
                        // Second press: destroying root fires Closer and so onClosed.
                        UnityEngine.Object.Destroy(root.gameObject);
                        return;
                    }

                    claimed = true;
                    // The flag is set and the button disabled before claim() runs, so a repeated
                    // press during the call cannot claim twice.
                    button.interactable = false;
                    Result result = claim();
                    if (result != null && result.Claimable)
                    {
                        Sfx.Play(SfxId.GachaSR, 1f);
                        status.text = $"+{result.Coins} コインを受け取りました（連続 {result.Streak} 日）";
                        status.color = Theme.Accent;
                    }
                    else
                    {
                        // A non-empty Reason from the claim is shown instead of the generic
                        // failure text.
                        status.text = result != null && result.Reason.Length > 0 ? result.Reason : "受け取れませんでした";
                        status.color = Theme.Danger;
                    }

                    GetButtonLabel(button).text = "閉じる";
                    SetButtonColor(button, Theme.Button);
                    // Re-enabled with a new label and color, so the button now closes the overlay.
                    button.interactable = true;
                });

            return root.gameObject;
        }

        /// <summary>表示が消えた（閉じるボタンでもホームに戻る操作でも同じ）ときに渡す。</summary>
        private sealed class Closer : MonoBehaviour
        {
            public Action OnClosed;

            private void OnDestroy()
            {
                OnClosed?.Invoke();
            }
        }
    }
}

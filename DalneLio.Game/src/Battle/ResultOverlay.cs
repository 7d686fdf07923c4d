/*
 * Builds end-of-battle result screens over a parent: a full-screen dimmer, a panel with the
 * outcome title, a reason line, a six-row stat table for both players, a coin reward band and two
 * buttons. Show serves local battles: it picks the reason from whether either player died and gets
 * coins from GameRoot by calling SettleBattle. ShowOnline takes the winner and reason from the
 * server message when there is one, and displays coins and a no-reward note supplied by the
 * caller. Both share BuildPanel and BuildRewardBand and return the overlay root for the caller to
 * remove.
 */
using System;
using DalneLio.Core;
using DalneLio.Core.Net;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    public static class ResultOverlay
    {
        public static GameObject Show(Transform parent, GameState s, Action onRetry, Action onTitle,
                                      string titleLabel = "タイトルへ")
        {
            // If neither player is dead, the game ended because neither could place a piece, and
            // s.Winner decides by HP.
            bool hpZero = s.Players[0].IsDead || s.Players[1].IsDead;
            var overlay = BuildPanel(parent, s, s.Winner,
                hpZero ? "HPが0になり決着しました" : "両者とも置けなくなり、HPの多い方の勝ちです",
                s.Players[0].Name, s.Players[1].Name, out var panel);

            // The band at y -186 sits between the last stat row (y -124) and the buttons at y
            // -282.
            BuildReward(panel, s, new Vector2(0f, -186f));

            UIKit.CreateButton("Retry", panel, "もう一度", new Vector2(-170f, -282f), new Vector2(280f, 80f),
                Theme.ButtonPrimary, onRetry);
            // A null or empty label falls back to the default title-screen label.
            UIKit.CreateButton("Title", panel, string.IsNullOrEmpty(titleLabel) ? "タイトルへ" : titleLabel,
                new Vector2(170f, -282f), new Vector2(280f, 80f), Theme.Button, onTitle);
            return overlay.gameObject;
        }

        // オンライン対戦の結果。相手は切断すると戻ってこられないので「もう一度」は出さず遊びへ戻す
        public static GameObject ShowOnline(Transform parent, GameState s, GameOverMsg result,
                                            string opponentName, int coins, string noRewardText,
                                            Action onOnline, Action onTitle)
        {
            // 決着データがまだ届いていなくても、まず自分視点の結果だけは出す
            int winner = result?.winner ?? s.Winner;
            // A missing message or reason becomes "", which maps to the generic ending text.
            var overlay = BuildPanel(parent, s, winner, OnlineReasonText(result?.reason ?? "", winner),
                "あなた", opponentName, out var panel);

            // A non-empty noRewardText replaces the coin display entirely.
            BuildRewardBand(panel, new Vector2(0f, -186f), coins, noRewardText);

            UIKit.CreateButton("Online", panel, "オンラインへ", new Vector2(-170f, -282f), new Vector2(280f, 80f),
                Theme.ButtonPrimary, onOnline);
            UIKit.CreateButton("Title", panel, "タイトルへ", new Vector2(170f, -282f), new Vector2(280f, 80f),
                Theme.Button, onTitle);
            return overlay.gameObject;
        }

        // 対戦終了の理由を、視点に合わせた日本語にする
        public static string OnlineReasonText(string reason, int winner)
        {
            // Winner 0 is the local player. Any other winner value, including a draw, gets the
            // "you" phrasing for resign, timeout and disconnect.
            switch (reason)
            {
                case "hp": return "HPが0になり決着しました";
                case "end": return "両者とも置けなくなり、HPの多い方の勝ちです";
                case "resign": return winner == 0 ? "相手が降参しました" : "あなたが降参しました";
                case "timeout": return winner == 0
                    ? "相手が 3 回続けて時間切れになりました"
                    : "3 回続けて時間切れになりました";
                case "disconnect": return winner == 0 ? "相手の接続が切れたまま戻りませんでした" : "接続が切れたまま戻れませんでした";
                default: return "対戦が終わりました";
            }
        }

        // 共通のパネル部分。勝敗・理由・ステータス表を作り、中身を置く箱を返す
        private static RectTransform BuildPanel(Transform parent, GameState s, int winner, string reasonText,
                                                string name0, string name1, out Transform panelTransform)
        {
            var overlay = UIKit.CreateRect("ResultOverlay", parent);
            UIKit.Stretch(overlay, 0f, 0f, 0f, 0f);
            UIKit.CreateDimmer(overlay, 0.72f);

            var panel = UIKit.CreatePanel("Panel", overlay, Vector2.zero, new Vector2(860f, 700f), Theme.Panel, true);
            UIKit.AddOutline(panel, Theme.PanelBorder, 2f);
            // The out parameter hands callers the panel to fill with buttons, while the return
            // value stays the full-screen root.
            panelTransform = panel.transform;

            string title; Color titleColor;
            // Winner 0 means victory and 1 means defeat; any other value is shown as a draw.
            if (winner == 0) { title = "勝利！"; titleColor = Theme.Accent; }
            else if (winner == 1) { title = "敗北…"; titleColor = Theme.Danger; }
            else { title = "引き分け"; titleColor = Theme.SubText; }

            UIKit.Place(UIKit.CreateImage("Glow", panel.transform, Theme.WithAlpha(titleColor, 0.25f),
                Sprites.SoftCircle).rectTransform, new Vector2(0f, 260f), new Vector2(620f, 220f));
            var titleText = UIKit.CreateText("Title", panel.transform, title, 84, titleColor,
                new Vector2(0f, 262f), new Vector2(800f, 110f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.AddOutline(titleText, new Color(0f, 0f, 0f, 0.6f), 3f);

            UIKit.CreateText("Reason", panel.transform, reasonText, 22, Theme.SubText,
                new Vector2(0f, 190f), new Vector2(800f, 34f), TextAnchor.MiddleCenter);

            var p0 = s.Players[0]; var p1 = s.Players[1];
            // labels, v0 and v1 are indexed together in the loop below, so they must keep the same
            // length and row order.
            string[] labels = { "残りHP", "与えたダメージ合計", "1手の最大ダメージ", "回復量", "盤上の駒", "手数" };
            string[] v0 =
            {
                p0.Hp + " / " + p0.MaxHp, p0.TotalDamageDealt.ToString(), p0.BestMoveDamage.ToString(),
                p0.TotalHealed.ToString(), s.Board.Count(0).ToString(), p0.MovesMade.ToString()
            };
            string[] v1 =
            {
                p1.Hp + " / " + p1.MaxHp, p1.TotalDamageDealt.ToString(), p1.BestMoveDamage.ToString(),
                p1.TotalHealed.ToString(), s.Board.Count(1).ToString(), p1.MovesMade.ToString()
            };

            // Row i sits at 140 - 44×(i+1): row 0 at y 96 and row 5 at y -124.
            float headY = 140f, rowH = 44f;
            var head0 = UIKit.CreateText("H0", panel.transform, name0, 24, Theme.Text, new Vector2(110f, headY), new Vector2(190f, 36f), TextAnchor.MiddleCenter, FontStyle.Bold);
            var head1 = UIKit.CreateText("H1", panel.transform, name1, 24, Theme.Text, new Vector2(310f, headY), new Vector2(190f, 36f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.BestFit(head0, 14, 24);
            UIKit.BestFit(head1, 14, 24);

            for (int i = 0; i < labels.Length; i++)
            {
                float y = headY - rowH * (i + 1);
                // A faint background on every even row makes the table easier to read across.
                if (i % 2 == 0)
                    UIKit.Place(UIKit.CreateImage("Row" + i, panel.transform, new Color(1f, 1f, 1f, 0.04f)).rectTransform,
                        new Vector2(0f, y), new Vector2(780f, rowH - 4f));
                UIKit.CreateText("L" + i, panel.transform, labels[i], 22, Theme.SubText, new Vector2(-220f, y),
                    new Vector2(320f, rowH), TextAnchor.MiddleLeft);
                UIKit.CreateText("A" + i, panel.transform, v0[i], 24, Theme.Text, new Vector2(110f, y),
                    new Vector2(240f, rowH), TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.CreateText("B" + i, panel.transform, v1[i], 24, Theme.Text, new Vector2(310f, y),
                    new Vector2(240f, rowH), TextAnchor.MiddleCenter, FontStyle.Bold);
            }
            return overlay;
        }

        private static void BuildReward(Transform panel, GameState s, Vector2 center)
        {
            var root = GameRoot.Instance;
            // Without a GameRoot there is no capture mode, the no-reward text is shown and coins
            // are 0.
            bool capture = root != null && root.IsCaptureMode;
            // Capture mode always shows the coin band, even for battles that would otherwise give
            // no reward.
            bool noReward = root == null || (!capture && root.IsNoRewardBattle(s)); // 自動対戦・練習は無し
            // SettleBattle is called whenever a GameRoot exists, even when the band will show the
            // no-reward text instead.
            int coins = root != null ? root.SettleBattle(s, false) : 0;
            // In capture mode the shown amount is recomputed from difficulty and player 0's
            // outcome, replacing SettleBattle's result.
            if (capture) coins = Rewards.Calculate(root.LastSetup.Difficulty, Rewards.OutcomeOf(s, 0));
            // Tutorial replays get the practice wording; every other no-reward case gets the
            // auto-battle wording.
            string noRewardText = root != null && root.LastSetup != null && root.LastSetup.TutorialReplay
                ? "練習のため報酬はありません"
                : "自動対戦のため報酬はありません";
            BuildRewardBand(panel, center, coins, noReward ? noRewardText : null);
        }

        // 獲得コインの帯。noRewardText があれば報酬無しの案内に差し替える
        private static Image BuildRewardBand(Transform panel, Vector2 center, int coins, string noRewardText)
        {
            bool noReward = !string.IsNullOrEmpty(noRewardText);
            var band = UIKit.CreatePanel("Reward", panel, center, new Vector2(780f, 62f),
                Theme.WithAlpha(RarityStyle.Coin, noReward ? 0.06f : 0.14f), false);
            UIKit.AddOutline(band, Theme.WithAlpha(RarityStyle.Coin, noReward ? 0.2f : 0.55f), 2f);
            if (noReward)
            {
                UIKit.Stretch(UIKit.CreateText("Label", band.transform, noRewardText, 24, Theme.SubText,
                    TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0f, 0f, 0f, 0f);
                // Null is returned for the note-only band; a band object comes back only when
                // coins are shown.
                return null;
            }
            RarityStyle.CreateCoinIcon(band.transform, new Vector2(-250f, 0f), 40f);
            // With no GameRoot the rate counts as 100, which is never boosted. For example, 150
            // percent with 30 coins turns the label red and shows the campaign rate.
            int percent = GameRoot.Instance != null ? GameRoot.Instance.LastCoinPercent : 100;
            bool boosted = percent > 100 && coins > 0;
            UIKit.FitWrappedText(UIKit.CreateText("Label", band.transform, "", 24,
                boosted ? Theme.Danger : Theme.SubText, new Vector2(-140f, 0f), new Vector2(160f, 50f),
                TextAnchor.MiddleLeft, FontStyle.Bold),
                boosted ? "コイン " + Campaigns.PercentText(percent) + " 倍！" : "獲得コイン", 16, 24);
            UIKit.AddShadow(UIKit.CreateText("Value", band.transform, "+" + RarityStyle.Number(coins), 36,
                RarityStyle.Coin, new Vector2(30f, 0f), new Vector2(180f, 56f),
                TextAnchor.MiddleCenter, FontStyle.Bold), new Color(0f, 0f, 0f, 0.5f), 2f);
            // The owned total is read from the saved profile when the band is built.
            UIKit.CreateText("Total", band.transform, "所持 " + RarityStyle.Number(SaveStore.Profile.Coins), 22,
                Theme.Text, new Vector2(260f, 0f), new Vector2(220f, 50f),
                TextAnchor.MiddleRight);
            return band;
        }
    }
}

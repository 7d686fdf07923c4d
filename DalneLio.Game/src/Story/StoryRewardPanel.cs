using System;
using DalneLio.Core;
using DalneLio.Game.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Story
{
    /// <summary>ストーリーの報酬。手に入れたコイン・仲間になったキャラ（すでにいればかけら）・所持コインを見せる。</summary>
    public sealed class StoryRewardPanel : MonoBehaviour
    {
        /// <summary>
        /// Length of the fade-in and scale-up in seconds, counted in unscaled time.
        /// </summary>
        private const float OpenSeconds = 0.3f;

        private Action onClose;
        /// <summary>
        /// Set once by Close. It stops the open animation and makes later Close calls do nothing.
        /// </summary>
        private bool finished;
        private float time;
        private CanvasGroup group;
        private RectTransform panel;

        /// <summary>onClose は閉じるボタンで呼ぶ（ストーリー画面へ）。coinsAfter は受け取った後の所持コイン。</summary>
        public static StoryRewardPanel Show(Transform parent, StoryStage stage, StoryRewardResult reward, Action onClose, int coinsAfter)
        {
            var rt = UIKit.CreateRect("StoryRewardPanel", parent);
            UIKit.Stretch(rt);
            // onClose is stored before Build so the close button wired inside Build already has
            // its target.
            var view = rt.gameObject.AddComponent<StoryRewardPanel>();
            view.onClose = onClose;
            view.Build(rt, stage, reward, coinsAfter);
            return view;
        }

        private void Build(RectTransform rt, StoryStage stage, StoryRewardResult reward, int coinsAfter)
        {
            group = gameObject.AddComponent<CanvasGroup>();
            // The panel starts invisible, and Update raises the alpha over OpenSeconds.
            group.alpha = 0f;
            UIKit.CreateDimmer(rt, 0.78f);

            var image = UIKit.CreatePanel("Panel", rt, Vector2.zero, new Vector2(980f, 640f), Theme.Panel, true);
            UIKit.AddOutline(image, Theme.PanelBorder, 2f);
            panel = image.rectTransform;

            UIKit.Place(UIKit.CreateImage("Glow", panel, Theme.WithAlpha(Theme.Accent, 0.22f), Sprites.SoftCircle).rectTransform,
                new Vector2(0f, 250f), new Vector2(640f, 200f));
            var title = UIKit.CreateText("Title", panel, reward.FirstClear ? "はじめてのクリア！" : "ステージクリア！", 60,
                Theme.Accent, new Vector2(0f, 250f), new Vector2(900f, 84f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.AddOutline(title, new Color(0f, 0f, 0f, 0.6f), 3f);
            UIKit.CreateText("Stage", panel, StoryFlow.Caption(stage), 26, Theme.SubText,
                new Vector2(0f, 186f), new Vector2(900f, 36f), TextAnchor.MiddleCenter, FontStyle.Bold);

            CardDefinition gift = null;
            // The gift layout is used only when the card id resolves. An unknown id falls back to
            // the centred coin layout with no card.
            bool hasGift = reward.HasGift && CardDatabase.TryGet(reward.GiftCardId, out gift);
            // 仲間がいれば左にコイン、右にカード。いなければコインを中央に。
            float x = hasGift ? -210f : 0f;

            UIKit.CreateText("CoinLabel", panel, reward.FirstClear ? "はじめてのクリア報酬" : "獲得コイン", 24, Theme.Accent,
                new Vector2(x, 96f), new Vector2(420f, 34f), TextAnchor.MiddleCenter, FontStyle.Bold);
            RarityStyle.CreateCoinIcon(panel, new Vector2(x - 110f, 30f), 56f);
            UIKit.AddShadow(UIKit.CreateText("Coins", panel, "+" + RarityStyle.Number(reward.Coins), 56, RarityStyle.Coin,
                new Vector2(x + 40f, 30f), new Vector2(240f, 70f), TextAnchor.MiddleLeft, FontStyle.Bold),
                new Color(0f, 0f, 0f, 0.5f), 2f);
            UIKit.CreateText("Total", panel, "所持 " + RarityStyle.Number(coinsAfter) + " コイン", 26, Theme.Text,
                new Vector2(x, -40f), new Vector2(420f, 36f), TextAnchor.MiddleCenter);

            if (hasGift)
            {
                UIKit.CreateText("GiftLabel", panel, "＋ 仲間が1人", 24, Theme.Text,
                    new Vector2(240f, 150f), new Vector2(300f, 34f), TextAnchor.MiddleCenter, FontStyle.Bold);
                var card = CardView.Create(panel, new Vector2(240f, 10f), 0.9f);
                card.SetCard(gift);
                // A new card shows the NEW badge. A card already owned shows the shard count it
                // was turned into.
                if (reward.GiftIsNew)
                {
                    var badge = UIKit.CreatePanel("New", panel, new Vector2(175f, 118f), new Vector2(92f, 36f), Theme.Danger);
                    UIKit.AddOutline(badge, new Color(1f, 1f, 1f, 0.8f), 2f);
                    UIKit.Stretch(UIKit.CreateText("Text", badge.transform, "NEW", 24, Color.white,
                        TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0f, 0f, 0f, 0f);
                }
                else
                {
                    var shard = UIKit.CreatePanel("Shards", panel, new Vector2(240f, -142f), new Vector2(190f, 38f),
                        Theme.WithAlpha(Theme.Background, 0.92f));
                    UIKit.AddOutline(shard, Theme.WithAlpha(RarityStyle.Shard, 0.7f), 2f);
                    RarityStyle.CreateShardIcon(shard.transform, new Vector2(-66f, 0f), 28f);
                    UIKit.CreateText("Text", shard.transform, "かけら +" + reward.GiftShards, 21, RarityStyle.Shard,
                        new Vector2(14f, 0f), new Vector2(150f, 34f), TextAnchor.MiddleCenter, FontStyle.Bold);
                }
            }

            UIKit.CreateButton("Close", panel, "ストーリーへ", new Vector2(0f, -248f), new Vector2(320f, 80f),
                Theme.ButtonPrimary, Close);
        }

        private void Update()
        {
            // Once time reaches OpenSeconds the last Apply has already clamped k to 1, so further
            // frames do no work.
            if (finished || time >= OpenSeconds) return;
            // Unscaled time keeps the panel opening while the time scale is zero.
            time += Time.unscaledDeltaTime;
            Apply();
        }

        private void Apply()
        {
            // Example: at time 0.15, k is 0.5, alpha is 0.5 and scale is 0.96.
            float k = Mathf.Clamp01(time / OpenSeconds);
            group.alpha = k;
            float s = Mathf.Lerp(0.92f, 1f, k);
            panel.localScale = new Vector3(s, s, 1f);
        }

        /// <summary>開く動きを飛ばして、すぐ表示しきった状態にする（撮影用）。</summary>
        public void SetVisibleImmediately()
        {
            // Setting time to OpenSeconds also makes Update stop on the next frame.
            time = OpenSeconds;
            Apply();
        }

        private void Close()
        {
            if (finished) return;
            finished = true;
            // The callback is taken and cleared before Destroy so it can run only once. Destroy in
            // Unity takes effect at the end of the frame, so the callback still runs with this
            // object present.
            var done = onClose;
            onClose = null;
            Destroy(gameObject);
            done?.Invoke();
        }
    }
}

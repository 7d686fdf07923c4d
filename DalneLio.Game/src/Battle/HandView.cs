/*
 * Builds a fixed row of card slots and relays each slot's click, hover and long press as the
 * slot's index through the view's three callbacks. The owner fills the row with SetHand, can hide
 * used slots one by one, and can ask which slots still show a card. A separate bordered panel over
 * the row shows a waiting message.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    public sealed class HandView : MonoBehaviour
    {
        /// <summary>
        /// All slots are created once in Create and afterwards only shown, hidden or refilled.
        /// </summary>
        readonly CardView[] slots = new CardView[GameEngine.HandSize];

        public Action<int> CardClicked;   // 手札スロットが左クリック
        public Action<int, bool> CardHovered;   // スロット index, 入退場
        public Action<int> CardLongPressed;     // スロットを長押し

        GameObject waitingRoot;
        Text waitingText;

        // 手札カードの描画スケールと、スロット間のピッチ(px)。
        public const float Scale = 0.9f;
        public const float Spacing = 213f;

        public static HandView Create(Transform parent, Vector2 center)
        {
            float pitch = Spacing;
            var root = UIKit.CreateRect("Hand", parent);
            UIKit.Place(root, center, new Vector2(852f, 225f));
            var view = root.gameObject.AddComponent<HandView>();
            for (int i = 0; i < GameEngine.HandSize; i++)
            {
                // A for-loop variable is shared by every closure, so each slot captures its own
                // copy here; without it every slot would report the final index.
                int index = i;
                // Offsetting by 1.5 pitches centres four slots at -319.5, -106.5, 106.5 and 319.5.
                var x = (i - 1.5f) * pitch;
                var card = CardView.Create(root, new Vector2(x, 0f), Scale);
                // The callbacks are read when the event fires, so handlers assigned after Create
                // still receive it and an unassigned one is skipped.
                card.OnClick = () => view.CardClicked?.Invoke(index);
                card.OnHover = (on) => view.CardHovered?.Invoke(index, on);
                LongPress.Attach(card.gameObject, () => view.CardLongPressed?.Invoke(index));
                card.gameObject.SetActive(false);
                view.slots[i] = card;
            }

            var waiting = UIKit.CreatePanel("Waiting", root, new Vector2(0f, 0f), new Vector2(444f, 70f), Theme.WithAlpha(Theme.CpuText, 0.8f));
            // The fill is inset 3 px inside the tinted panel, leaving the tint visible as a
            // border.
            UIKit.Stretch(UIKit.CreateImage("Fill", waiting.transform, new Color(0.05f, 0.07f, 0.12f, 0.92f), Sprites.RoundedRect).rectTransform, 3f, 3f, 3f, 3f);
            view.waitingText = UIKit.CreateText("Text", waiting.transform, "", 26, Theme.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(view.waitingText.rectTransform, 12f, 4f, 12f, 4f);
            view.waitingRoot = waiting.gameObject;
            view.waitingRoot.SetActive(false);
            return view;
        }

        public void SetHand(IReadOnlyList<string> hand, bool interactable, int selected)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                // Slots past the end of the hand are hidden, cards beyond the slot count are
                // ignored, and a selected index of -1 highlights none.
                if (i < hand.Count)
                {
                    slot.gameObject.SetActive(true);
                    slot.SetCard(CardDatabase.Get(hand[i]), false);
                    slot.SetInteractable(interactable);
                    slot.SetSelected(i == selected);
                }
                else
                {
                    slot.gameObject.SetActive(false);
                }
            }
        }

        public void SetSelected(int selected)
        {
            for (int i = 0; i < slots.Length; i++) slots[i].SetSelected(i == selected);
        }

        public void SetWaitingMessage(string message)
        {
            bool show = !string.IsNullOrEmpty(message);
            waitingRoot.SetActive(show);
            // A null or empty message hides the panel and leaves the old text in place.
            if (show) waitingText.text = message;
        }

        // 使用済みスロットを消す。
        public void HideSlot(int index)
        {
            if (index < 0 || index >= slots.Length) return;
            slots[index].gameObject.SetActive(false);
        }

        // 飛行カード(再配置)の着地点。
        public RectTransform SlotRect(int index)
        {
            return index >= 0 && index < slots.Length && slots[index] != null
                ? (RectTransform)slots[index].transform : null;
        }

        // カードを表示中の最初のスロット。なければ -1。
        public int FirstShownSlot()
        {
            for (int i = 0; i < slots.Length; i++)
                if (ShownCardId(i) != null) return i;
            return -1;
        }

        // このスロットに現在表示中のカードのid。表示がなければ null。
        public string ShownCardId(int index)
        {
            if (index < 0 || index >= slots.Length) return null;
            var slot = slots[index];
            // A slot hidden by HideSlot reports null even though it still holds its card, so
            // FirstShownSlot skips it.
            return slot != null && slot.gameObject.activeSelf && slot.Card != null
                ? slot.Card.Id : null;
        }
    }
}

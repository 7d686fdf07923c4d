/*
 * Keeps a rolling log of the latest lines, each wrapped in a rich-text colour tag, and shows them
 * in a clipped panel with the newest line at the bottom. Create lays out the title, the owner
 * legend and the body. The owner form of Add puts the owner's mark in front, then passes the line
 * to the plain Add.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    public sealed class LogView : MonoBehaviour
    {
        public const int MaxLines = 12;
        readonly Queue<string> lines = new Queue<string>();
        Text body;

        public static LogView Create(Transform parent, Vector2 center, Vector2 size, string enemyLabel = "CPU")
        {
            var panel = UIKit.CreatePanel("Log", parent, center, size, Theme.Panel);
            var view = panel.gameObject.AddComponent<LogView>();
            UIKit.CreateText("Title", panel.transform, "バトルログ", 20, Theme.SubText,
                new Vector2(0f, size.y / 2f - 24f), new Vector2(size.x - 30f, 30f), TextAnchor.MiddleLeft, FontStyle.Bold);
            // Title and legend share one row, aligned to opposite sides; a null or empty label
            // falls back to "CPU".
            UIKit.CreateText("Legend", panel.transform, Mark(0) + " あなた　" + Mark(1) + " " + (string.IsNullOrEmpty(enemyLabel) ? "CPU" : enemyLabel), 17, Theme.SubText,
                new Vector2(0f, size.y / 2f - 24f), new Vector2(size.x - 30f, 30f), TextAnchor.MiddleRight);
            var viewport = UIKit.CreateRect("Viewport", panel.transform);
            UIKit.Stretch(viewport, 14f, 12f, 14f, 46f);
            viewport.gameObject.AddComponent<RectMask2D>();
            // Bottom-anchored, lower-left aligned and free to overflow upward, so older lines push
            // off the top and the RectMask2D clips them.
            view.body = UIKit.CreateText("Body", viewport, "", 17, Theme.Text, TextAnchor.LowerLeft);
            view.body.verticalOverflow = VerticalWrapMode.Overflow;
            view.body.lineSpacing = 1.1f;
            var bodyRect = view.body.rectTransform;
            bodyRect.anchorMin = new Vector2(0f, 0f);
            bodyRect.anchorMax = new Vector2(1f, 0f);
            bodyRect.pivot = new Vector2(0.5f, 0f);
            bodyRect.offsetMin = Vector2.zero;
            // Height is size.y - 58, matching the viewport after its 12 px bottom and 46 px top
            // insets.
            bodyRect.offsetMax = new Vector2(0f, size.y - 58f);
            return view;
        }

        static string Mark(int owner)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.OwnerTextColor(owner)) + ">" + Theme.OwnerMark(owner) + "</color>";
        }

        // owner: 0=味方, 1=CPU。呼び出し側は本文を渡し、
        // ログ表示だけプレフィックスを付ける。
        public void Add(int owner, string message, Color color)
        {
            if (string.IsNullOrEmpty(message)) return;
            string mark = Theme.OwnerMark(owner);
            Add(string.IsNullOrEmpty(mark) ? message : mark + " " + message, color);
        }

        public void Add(string message, Color color)
        {
            if (string.IsNullOrEmpty(message)) return;
            lines.Enqueue("<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + message + "</color>");
            while (lines.Count > MaxLines) lines.Dequeue();
            body.text = string.Join("\n", lines);
        }
    }
}

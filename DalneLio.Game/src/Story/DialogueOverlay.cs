using System.Collections.Generic;
using System.Text;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Story
{
    /// <summary>
    /// 会話オーバーレイ。画面下の帯に立ち絵・名前が付いたウィンドウ。
    /// 1行目から順に流れ、全文表示 → 次行、末尾でもう一度クリックして閉じる。
    /// </summary>
    public sealed class DialogueOverlay : MonoBehaviour
    {
        /// <summary>
        /// Stays at -1 until the first ShowLine; from then on it is always a valid index into
        /// lines.
        /// </summary>
        public int Index { get; private set; } = -1;
        public int LineCount => lines == null ? 0 : lines.Count;
        /// <summary>
        /// Compares revealed characters with visibleTotal, which does not count newlines.
        /// </summary>
        public bool IsTyping => !finished && Index >= 0 && Mathf.FloorToInt(shown) < visibleTotal;
        public bool IsFinished => finished;

        public const float CharsPerSecond = 32f;
        private const float BoxY = -352f, BoxW = 1640f, BoxH = 290f;
        private const float NamePlateMinW = 300f;
        private const float PortraitSize = 240f;

        private static readonly Vector2 PortraitPos = new Vector2(-660f, -300f);
        private static readonly Vector2 SpeakerTextPos = new Vector2(150f, -372f);
        private static readonly Vector2 SpeakerTextSize = new Vector2(1160f, 190f);
        private static readonly Vector2 NarrationTextPos = new Vector2(0f, -366f);
        private static readonly Vector2 NarrationTextSize = new Vector2(1360f, 190f);

        private IReadOnlyList<StoryLine> lines;
        private System.Action onDone;
        private System.Action onReadAll;
        private string summary;
        private bool finished;
        private bool summaryShowing;
        private float summaryT;

        public const float SummarySeconds = 2f;
        /// <summary>
        /// Static, so it stays on across overlays until ResetFastForward or a toggle clears it.
        /// </summary>
        public static bool FastForward { get; private set; }
        public const float FastForwardInterval = 0.3f;
        /// <summary>
        /// Time since the last automatic step while fast-forwarding.
        /// </summary>
        private float fastT;
        private UnityEngine.UI.Button skipButton;
        private UnityEngine.UI.Button fastButton;
        private UnityEngine.UI.Text summaryLabel;

        /// <summary>早送りを解除する。</summary>
        public static void ResetFastForward()
        {
            FastForward = false;
        }
        private CanvasGroup group;
        private Image box;
        private RectTransform portraitRoot, portraitHolder;
        private Image namePlate;
        private Text nameText, speakerText, narrationText, pageText, nextMark;
        private Text activeText;
        /// <summary>
        /// Number of non-newline characters in wrapped; shown is the fractional count revealed so
        /// far.
        /// </summary>
        private int visibleTotal;
        private float shown;
        private float fadeIn;
        private string lastSpeaker;

        // --- 演者らしい表現 ---
        private const float SlideDuration = 0.34f;    // 入場のスライド
        private const float SlideDistance = 320f;     // どこから走ってくるか（横はみ出し）
        private const float HopDuration = 0.30f;      // 話者切替時のピョン
        private const float HopHeight = 16f;
        private const float TalkBob = 4f;             // しゃべり中の顔の微動
        private const float TalkRate = 4.2f;
        private CanvasGroup portraitGroup;
        /// <summary>
        /// slideT and hopT start at 1 (at rest), so the portrait does not move until a speaker line
        /// sets them.
        /// </summary>
        private float slideT = 1f;    // 入場スライドの進捗（1=定位置）
        private float hopT = 1f;      // 話者切替ホップの進捗
        private float talkPhase;      // しゃべり中のくり返し周期
        private float talkAmp;        // しゃべり中の動きの強さ 0..1

        /// <summary>表示用に折り返し済みの文面。</summary>
        private string wrapped = "";

        public static DialogueOverlay Show(Transform parent, IReadOnlyList<StoryLine> lines, System.Action onDone, string caption = null, string summary = null, System.Action onReadAll = null)
        {
            // With no lines, onDone runs at once and null is returned, so callers must handle a
            // null overlay. onReadAll is not called in this case.
            if (lines == null || lines.Count == 0)
            {
                onDone?.Invoke();
                return null;
            }

            var rt = UIKit.CreateRect("DialogueOverlay", parent);
            UIKit.Stretch(rt);
            var overlay = rt.gameObject.AddComponent<DialogueOverlay>();
            overlay.lines = lines;
            overlay.onDone = onDone;
            overlay.onReadAll = onReadAll;
            overlay.summary = summary;
            overlay.Build(rt, caption);
            // The first line starts typing from empty.
            overlay.ShowLine(0, false);
            return overlay;
        }

        private void Build(RectTransform rt, string caption)
        {
            group = gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;

            // クリックで進む（全面）
            StoryClickArea.Attach(UIKit.CreateDimmer(rt, 0.4f), Advance);

            // --- 下の帯（会話ウィンドウ） ---
            // 帯の背後にぼかした影を敷く。
            UIKit.Place(UIKit.CreateImage("Shade", rt, new Color(0f, 0f, 0f, 0.45f), Sprites.SoftCircle).rectTransform,
                new Vector2(0f, -470f), new Vector2(2600f, 620f));
            box = UIKit.CreatePanel("Box", rt, new Vector2(0f, BoxY), new Vector2(BoxW, BoxH), Theme.WithAlpha(Theme.Panel, 0.97f), false);
            UIKit.AddOutline(box, Theme.WithAlpha(Theme.PanelBorder, 0.95f), 3f);
            // InnerLine is inset 12 px and InnerFill 14 px over it, so only a 2 px ring of the
            // accent tint shows as an inner border.
            UIKit.Stretch(UIKit.CreateImage("InnerLine", box.transform, Theme.WithAlpha(Theme.Accent, 0.18f), Sprites.RoundedRect, sliced: true).rectTransform, 12, 12, 12, 12);
            UIKit.Stretch(UIKit.CreateImage("InnerFill", box.transform, Theme.WithAlpha(Theme.Panel, 0.97f), Sprites.RoundedRect, sliced: true).rectTransform, 14, 14, 14, 14);

            // --- 立ち絵（帯の上に出るだけ） ---
            portraitRoot = UIKit.CreateRect("Speaker", rt);
            UIKit.Place(portraitRoot, PortraitPos, new Vector2(PortraitSize, PortraitSize));
            UIKit.Place(UIKit.CreateImage("Halo", portraitRoot, Theme.WithAlpha(Theme.Accent, 0.25f), Sprites.SoftCircle).rectTransform, Vector2.zero, new Vector2(348, 348));
            UIKit.Place(UIKit.CreateImage("Shadow", portraitRoot, new Color(0f, 0f, 0f, 0.5f), Sprites.Circle).rectTransform, new Vector2(5, -8), new Vector2(PortraitSize, PortraitSize));
            portraitHolder = UIKit.CreateRect("Holder", portraitRoot);
            UIKit.Stretch(portraitHolder);

            // 立ち絵の入場フェード用（クリックは通す）
            portraitGroup = portraitRoot.gameObject.AddComponent<CanvasGroup>();
            // Keeps the portrait from catching clicks, so they reach the dimmer and Advance.
            portraitGroup.blocksRaycasts = false;
            portraitGroup.interactable = false;

            // --- 名前札（帯の上縁にぶら下げる） ---
            namePlate = UIKit.CreatePanel("NamePlate", rt, new Vector2(-370f, -196f), new Vector2(NamePlateMinW, 58f), Theme.Flame, false);
            UIKit.AddOutline(namePlate, new Color(0, 0, 0, 0.35f), 2f);
            nameText = UIKit.CreateText("Name", namePlate.transform, "", 30, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(nameText.rectTransform, 10, 0, 10, 0);
            UIKit.AddShadow(nameText, new Color(0, 0, 0, 0.5f), 2f);

            // --- 本文（2つ用意し、話者の種類で切り替える) ---
            speakerText = UIKit.CreateText("Text", rt, "", 38, Theme.Text, SpeakerTextPos, SpeakerTextSize, TextAnchor.UpperLeft, FontStyle.Normal);
            speakerText.lineSpacing = 1.05f;
            UIKit.AddShadow(speakerText, new Color(0f, 0f, 0f, 0.45f), 2f);

            narrationText = UIKit.CreateText("Narration", rt, "", 36, Theme.Hex("#DDE2F0"), NarrationTextPos, NarrationTextSize, TextAnchor.MiddleCenter, FontStyle.Normal);
            narrationText.lineSpacing = 1.05f;
            UIKit.AddShadow(narrationText, new Color(0f, 0f, 0f, 0.45f), 2f);

            // 次へ進む ▼ と 何行目か分かるように行番号
            nextMark = UIKit.CreateText("Next", rt, "▼", 30, Theme.Accent, new Vector2(760f, -457f), new Vector2(50f, 40f), TextAnchor.MiddleCenter, FontStyle.Normal);
            pageText = UIKit.CreateText("Page", rt, "", 20, Theme.SubText, new Vector2(620, -459f), new Vector2(200f, 30f), TextAnchor.MiddleRight, FontStyle.Normal);
            // Lets clicks over the page number pass through to the dimmer.
            pageText.raycastTarget = false;

            skipButton = UIKit.CreateButton("Skip", rt, "スキップ", new Vector2(710f, -173f), new Vector2(190f, 58f), Theme.Button, () => Skip(), 24);
            fastButton = UIKit.CreateButton("FastForward", rt, "早送り ▶▶", new Vector2(500f, -173f), new Vector2(210f, 58f), Theme.Button, ToggleFastForward, 24);
            // The colours follow the static FastForward flag right away, so an overlay opened
            // while fast-forward is on shows the button as active.
            RefreshFastButton();

            // あらすじの見出し
            summaryLabel = UIKit.CreateText("SummaryLabel", rt, "― あらすじ ―", 26, Theme.Accent, new Vector2(0f, -247f), new Vector2(600f, 40f), TextAnchor.MiddleCenter, FontStyle.Bold);
            summaryLabel.raycastTarget = false;
            summaryLabel.gameObject.SetActive(false);

            // The caption panel is created only for a non-empty caption.
            if (!string.IsNullOrEmpty(caption))
            {
                var panel = UIKit.CreatePanel("Caption", rt, new Vector2(-690f, 476f), new Vector2(460f, 64f), Theme.WithAlpha(Theme.Background, 0.88f), false);
                UIKit.AddOutline(panel, Theme.WithAlpha(Theme.Accent, 0.6f), 2f);
                UIKit.Stretch(UIKit.CreateText("Text", panel.transform, caption, 28, Theme.Accent, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 12, 0, 12, 0);
            }
        }

        private void Update()
        {
            if (finished) return;
            var dt = Time.unscaledDeltaTime;
            // Fades the overlay in over 0.2 s.
            if (fadeIn < 1f) { fadeIn = Mathf.Min(1f, fadeIn + dt / 0.2f); group.alpha = fadeIn; }

            if (summaryShowing)
            {
                // 最後にあらすじを一拍見せて閉じる。撮影収録中は撮影側が閉じるまで消さない。
                summaryT += dt;
                // The summary closes by itself after 2 s unless GameRoot reports capture mode; in
                // that mode only a click through Advance closes it. This path calls Finish without
                // readAll, so onReadAll does not run.
                if (summaryT >= SummarySeconds && (GameRoot.Instance == null || !GameRoot.Instance.IsCaptureMode))
                    Finish();
                return;
            }

            // 早送り：セリフをパラパラと流す（表示完了→0.3秒おき→次のセリフ→0.3秒おき…）。
            // 最終行まで来たら会話を閉じる。
            if (FastForward)
            {
                // Every frame, fast-forward finishes the line being typed. Every 0.3 s it steps to
                // the next line, already complete, and on the last line Finish(true) also fires
                // onReadAll.
                if (IsTyping) CompleteLine();
                fastT += dt;
                if (fastT >= FastForwardInterval)
                {
                    fastT = 0f;
                    if (Index + 1 >= LineCount)
                    {
                        Finish(true);
                    }
                    else
                    {
                        ShowLine(Index + 1, true);
                    }
                    // The object is being destroyed, so the portrait and text updates below are
                    // skipped.
                    if (finished) return;
                }
            }

            if (slideT < 1f) slideT = Mathf.Min(1f, slideT + dt / SlideDuration);
            if (hopT < 1f) hopT = Mathf.Min(1f, hopT + dt / HopDuration);
            var isTyping = Mathf.FloorToInt(shown) < visibleTotal;
            // Moves toward 1 while typing and toward 0 otherwise at 6 per second, so the talking
            // motion fades in and out over about a sixth of a second.
            talkAmp = Mathf.MoveTowards(talkAmp, isTyping ? 1f : 0f, dt * 6f);
            // Converts 4.2 cycles per second into radians for the sine calls in ApplyPortraitPose.
            if (talkAmp > 0f) talkPhase += dt * TalkRate * Mathf.PI * 2f;
            ApplyPortraitPose();

            if (Mathf.FloorToInt(shown) < visibleTotal)
            {
                var before = Mathf.FloorToInt(shown);
                // Example: a 0.05 s frame adds 1.6 characters. Render runs only when the
                // whole-character count changes, so the text is not rebuilt every frame.
                shown = Mathf.Min(visibleTotal, shown + dt * CharsPerSecond);
                if (Mathf.FloorToInt(shown) != before) Render();
            }
            var done = Mathf.FloorToInt(shown) >= visibleTotal;
            nextMark.enabled = done;
            if (done)
            {
                var a = nextMark.rectTransform.anchoredPosition;
                // The absolute sine bobs the ▼ mark between 0 and 6 px, repeating about every 0.79
                // s.
                a.y = -457f + Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f)) * 6f;
                nextMark.rectTransform.anchoredPosition = a;
            }
        }

        /// <summary>クリック。表示中は全文、そうでなければ次へ。</summary>
        public void Advance()
        {
            if (finished) return;
            // The order matters: a summary closes, then a typing line completes, and only then
            // does the dialogue advance or finish.
            if (summaryShowing) { Finish(); return; }
            if (IsTyping) { CompleteLine(); return; }
            // The click sound plays only when moving past a fully shown line, including the click
            // that ends the dialogue.
            DalneLio.Game.Audio.Sfx.Play(DalneLio.Game.Audio.SfxId.Button, 0.5f, 1f, 0f);
            // Resetting fastT makes fast-forward wait a full interval after a manual step.
            fastT = 0f;
            if (Index + 1 >= LineCount) { Finish(true); return; }
            ShowLine(Index + 1, false);
        }

        /// <summary>全文へ飛ばす。</summary>
        public void CompleteLine()
        {
            if (finished) return;
            shown = visibleTotal;
            Render();
        }

        /// <summary>スキップ。あらすじがあれば先にそれを見せる。</summary>
        public void Skip()
        {
            if (finished || summaryShowing) return;
            // あらすじが無ければすぐ閉じる。
            if (string.IsNullOrEmpty(summary)) { Finish(); return; }
            ShowSummary();
        }

        /// <summary>早送りの切り替え。押した瞬間から効き、セリフがパラパラと流れる。</summary>
        public void ToggleFastForward()
        {
            if (finished || summaryShowing) return;
            FastForward = !FastForward;
            fastT = 0f;
            RefreshFastButton();
            // 押したらすぐ、今のセリフを読み終えたところへ飛ばす。
            if (FastForward) CompleteLine();
        }

        private void RefreshFastButton()
        {
            if (fastButton == null) return;
            UIKit.SetButtonColor(fastButton, FastForward ? Theme.Accent : Theme.Button);
            var label = UIKit.GetButtonLabel(fastButton);
            if (label != null) label.color = FastForward ? Theme.Background : Theme.Text;
        }

        /// <summary>会話の終わりにあらすじを見せる。立ち絵と名前札を隠し、ナレーション欄に出す。</summary>
        public void ShowSummary()
        {
            if (finished || summaryShowing || string.IsNullOrEmpty(summary)) return;
            summaryShowing = true;
            summaryT = 0f;

            // 立ち絵・名前札を隠し、ナレーション欄だけにする。
            portraitRoot.gameObject.SetActive(false);
            namePlate.gameObject.SetActive(false);
            speakerText.gameObject.SetActive(false);
            narrationText.gameObject.SetActive(true);
            activeText = narrationText;

            UIKit.SetWrappedText(narrationText, summary);
            wrapped = narrationText.text ?? "";
            // With visibleTotal at 0, nothing is typed: the text from SetWrappedText stays whole,
            // and Render would write it back unchanged.
            visibleTotal = 0;   // あらすじは一度に全文を出す
            shown = 0;
            nextMark.enabled = false;
            pageText.text = "";

            summaryLabel.gameObject.SetActive(true);
            // The buttons are hidden, and their handlers also ignore calls while the summary is
            // showing.
            skipButton.gameObject.SetActive(false);
            fastButton.gameObject.SetActive(false);
        }

        public bool IsShowingSummary => summaryShowing;

        public void ShowLine(int index, bool complete)
        {
            if (finished || lines == null || lines.Count == 0) return;
            // Out-of-range indices are clamped, so they show the first or last line instead of
            // throwing.
            Index = Mathf.Clamp(index, 0, lines.Count - 1);
            var line = lines[Index];

            // A line counts as a speaker line only when it is not narration and its SpeakerId
            // resolves in CardDatabase; unknown ids fall back to the narration layout.
            var isSpeaker = !line.IsNarration && CardDatabase.TryGet(line.SpeakerId, out _);
            portraitRoot.gameObject.SetActive(isSpeaker);
            namePlate.gameObject.SetActive(isSpeaker);
            speakerText.gameObject.SetActive(isSpeaker);
            narrationText.gameObject.SetActive(!isSpeaker);
            activeText = isSpeaker ? speakerText : narrationText;

            if (isSpeaker && CardDatabase.TryGet(line.SpeakerId, out var def))
            {
                // 話者が変わったときは立ち絵を差し替え、走って入場させる。
                if (lastSpeaker != line.SpeakerId) { StoryWidgets.ClearChildren(portraitHolder); LivePortrait.AttachTo(StoryWidgets.CreatePortrait(portraitHolder, "Face", def.Id, Vector2.zero, PortraitSize, false), def.Id, 1f, true); slideT = 0f; hopT = 1f; }
                else if (slideT >= 1f) hopT = 0f; // 同じ話者の続き：ピョンと跳ねる
                namePlate.color = Theme.ElementColor(def.Element);
                nameText.text = def.Name;
                // The plate fits the name plus 48 px of padding but is never narrower than 300 px;
                // e.g. a preferred width of 280 gives 328.
                namePlate.rectTransform.sizeDelta = new Vector2(Mathf.Max(NamePlateMinW, nameText.preferredWidth + 48f), 58f);
            }

            // Narration resets lastSpeaker, so a character who speaks again after a narration line
            // slides in anew.
            lastSpeaker = isSpeaker ? line.SpeakerId : null;
            UIKit.SetWrappedText(activeText, line.Text);
            wrapped = activeText.text ?? "";
            visibleTotal = 0;
            // Newlines are left out because wrapping inserts them, and Render reveals only
            // non-newline characters.
            foreach (var c in wrapped) if (c != '\n') visibleTotal++;

            // With complete set (fast-forward), the line appears in full with no typing.
            shown = complete ? visibleTotal : 0f;
            pageText.text = (Index + 1) + " / " + lines.Count;
            Render();
        }

        /// <summary>表示を即完成させる。撮影用。</summary>
        public void SetVisibleImmediately()
        {
            // Jumps the fade, slide and hop to their end states and stops the talking motion;
            // typing progress is left untouched.
            fadeIn = 1f; slideT = 1f; hopT = 1f; talkAmp = 0f;
            if (group != null) group.alpha = 1f;
            ApplyPortraitPose();
        }

        /// <summary>立ち絵の入場スライド・しゃべり中のふるえ・交代ホップを適用する。</summary>
        private void ApplyPortraitPose()
        {
            if (portraitRoot == null) return;
            // OutBackは終端でほんの少し行き過ぎて戻る＝置かれてから「据わる」
            var slide = Battle.MotionEase.OutBack(slideT, 1.4f);
            // slideX is -320 px at slideT 0 and 0 px at slideT 1.
            var slideX = -SlideDistance * (1f - slide);
            // 走っている間はわずかに伸びる（速度の錯覚）。止まるとつぶれて戻る
            var speed = Mathf.Sin(Battle.MotionEase.Range(slideT, 0.55f, 1f) * Mathf.PI);
            var sx = 1f + 0.05f * speed;
            var sy = 1f - 0.05f * speed;
            var baseScale = Mathf.Lerp(0.88f, 1f, Battle.MotionEase.OutCubic(slideT));

            if (portraitGroup != null) portraitGroup.alpha = Battle.MotionEase.Range(slideT, 0f, 0.35f);

            var hop = 0f;
            if (hopT < 1f)
            {
                // 沈み込む→跳ねる
                var dip = hopT < 0.2f ? Mathf.Sin(hopT / 0.2f * Mathf.PI * 0.5f) : 0f;
                var up = hopT < 0.2f ? 0f : Mathf.Sin((hopT - 0.2f) / 0.8f * Mathf.PI);
                hop = HopHeight * up;
                sx *= 1f + 0.05f * dip - 0.04f * up * (hopT < 0.2f ? 0 : (1f - (hopT - 0.2f) / 0.8f));
                sy *= 1f - 0.06f * dip + 0.07f * up * (hopT < 0.2f ? 0 : (1f - (hopT - 0.2f) / 0.8f));
            }

            // しゃべり中：上下に小刻み＋縦伸びの呼吸＋わずかな首かしげ
            var talk = Mathf.Abs(Mathf.Sin(talkPhase)) * TalkBob * talkAmp;
            hop += talk;
            sy *= 1f + 0.012f * talkAmp * Mathf.Sin(talkPhase * 2f);
            var tilt = 9f * (1f - Battle.MotionEase.OutCubic(slideT)) + 1.3f * talkAmp * Mathf.Sin(talkPhase * 0.5f);
            // The (sy - 1) * PortraitSize * 0.5 term raises the centre by half the height change,
            // so a vertical stretch grows mostly upward from the bottom edge instead of around the
            // centre.
            portraitRoot.anchoredPosition = PortraitPos + new Vector2(slideX, hop + (sy - 1f) * PortraitSize * 0.5f);
            portraitRoot.localScale = new Vector3(baseScale * sx, baseScale * sy, 1f);
            portraitRoot.localRotation = Quaternion.Euler(0, 0, tilt);
        }

        private void Render()
        {
            if (activeText == null) return;
            // Reveals the first visibleChars non-newline characters, copying newlines as they are
            // reached.
            var visibleChars = Mathf.FloorToInt(shown);
            if (visibleChars >= visibleTotal)
            {
                activeText.text = wrapped;
                return;
            }
            var sb = new StringBuilder(wrapped.Length + 32);
            var count = 0;
            var i = 0;
            for (; i < wrapped.Length; i++)
            {
                if (wrapped[i] != '\n')
                {
                    // Example: for wrapped "ab\ncd" with visibleChars 3, the loop copies "ab\nc"
                    // and stops at i 4, so "d" goes into the transparent tag.
                    if (count >= visibleChars) break;
                    count++;
                }
                sb.Append(wrapped[i]);
            }
            // 折り返しを変えないため、隠した残りも透明色のタグで含めておく
            if (i < wrapped.Length) sb.Append("<color=#00000000>").Append(wrapped, i, wrapped.Length - i).Append("</color>");
            activeText.text = sb.ToString();
        }

        private void Finish(bool readAll = false)
        {
            // readAll is true only on the last-line paths in Advance and fast-forward; Skip and
            // closing the summary pass false.
            if (finished) return;
            finished = true;
            // Both callbacks are taken and cleared before Destroy, and then onReadAll runs before
            // onDone, so each one fires at most once.
            var done = onDone;
            var all = readAll ? onReadAll : null;
            onDone = null;
            onReadAll = null;
            Destroy(gameObject);
            all?.Invoke();   // 最後まで読んだときだけ呼ぶ
            done?.Invoke();
        }
    }
}

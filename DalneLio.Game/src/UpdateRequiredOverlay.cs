/*
 * Shows a full-screen blocking panel when the running version is below the required minimum, and
 * offers only the actions that fit the updater's current state. Show builds the root, a dimmer and
 * a content container, then Rebuild clears the content and lays out text and buttons from
 * AutoUpdater's band. Every frame, Update compares AutoUpdater.Revision with the revision last
 * drawn and rebuilds on any change, so progress shows without explicit calls. While the player
 * waits, the dimmer and content are hidden. The panel stays collapsed as long as a download or
 * check continues, or a battle is running, then reopens and redraws.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core.Update;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// 最低版（最低対応バージョン）を下回ったとき、いちばん上に1枚だけ置く画面。
    /// 更新の様子に合わせて、説明と押せるボタンを出す。
    /// ダウンロード中などは畳んで待ちながら遊べる。
    /// </summary>
    public sealed class UpdateRequiredOverlay : MonoBehaviour
    {
        private string appVersion = "";
        private string minVersion = "";
        private RectTransform content;
        private GameObject dimmer;
        /// <summary>
        /// This is the updater revision that was last drawn, with -1 standing for no updater. Show
        /// rebuilds at once, so the initial value is replaced before the first Update.
        /// </summary>
        private int builtRevision = int.MinValue;
        private bool waiting;

        /// <summary>parentの上にこの画面を作って出す。</summary>
        public static UpdateRequiredOverlay Show(RectTransform parent, string appVersion, string minVersion)
        {
            var root = UIKit.CreateRect("UpdateRequired", parent);
            UIKit.Stretch(root);
            var o = root.gameObject.AddComponent<UpdateRequiredOverlay>();
            o.appVersion = appVersion ?? "";
            o.minVersion = minVersion ?? "";
            var dim = UIKit.CreateDimmer(root, 0.88f);
            dim.color = Theme.WithAlpha(Theme.Background, 0.94f);
            o.dimmer = dim.gameObject;
            o.content = UIKit.CreateRect("Content", root);
            UIKit.Stretch(o.content);
            o.Rebuild();
            return o;
        }

        /// <summary>新しい最低版を知った。変わっていなければ、作り直さない。</summary>
        public void SetMinVersion(string min)
        {
            // Null is normalised to "", so null and empty count as the same minimum and do not
            // trigger a rebuild.
            minVersion = min ?? "";
            if (builtMin != minVersion) Rebuild();
        }

        public void Close()
        {
            // The component sits on the root made in Show, so destroying it also removes the
            // dimmer and content.
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>畳んで待っている間か。</summary>
        public bool IsWaiting => waiting;

        private void Update()
        {
            var up = AutoUpdater.Instance;
            if (waiting)
            {
                // 待てる様子が続いているか、対戦中なら畳んだままにする。
                var gr = GameRoot.Instance;
                if (CanWait(up) || (gr != null && gr.IsInBattle)) return;
                SetWaiting(false);
            }
            // After unfolding, SetWaiting(false) has already rebuilt and recorded the revision, so
            // this check does not rebuild a second time in the same frame.
            if ((up != null ? up.Revision : -1) != builtRevision) Rebuild();
        }

        /// <summary>畳んで待てるか（ダウンロード中か、確かめ中でまだ「見つからない」と決まっていないとき）。</summary>
        private static bool CanWait(AutoUpdater up)
        {
            if (up == null) return false;
            if (up.BandKind == UpdateBandKind.Downloading) return true;
            return up.IsActive && up.BandKind == UpdateBandKind.Info && !up.LastCheckFoundNothing;
        }

        /// <summary>待つ（畳む）／戻る（広げ直す）。</summary>
        private void SetWaiting(bool on)
        {
            waiting = on;
            // Only the children are hidden, not the component, so Update keeps running and can
            // reopen the panel.
            if (dimmer != null) dimmer.SetActive(!on);
            if (content != null) content.gameObject.SetActive(!on);
            if (!on) Rebuild();   // 戻ったときは取り寄せのいまの具合で描き直す
        }

        private void Rebuild()
        {
            var up = AutoUpdater.Instance;
            // The revision and minimum are recorded before drawing so that Update and
            // SetMinVersion can skip redundant rebuilds.
            builtRevision = up != null ? up.Revision : -1;
            builtMin = minVersion;
            UIKit.ClearChildrenNow(content);
            var panel = UIKit.CreatePanel("Panel", content, Vector2.zero, new Vector2(1080, 600),
                Theme.Panel, true);
            UIKit.AddOutline(panel, Theme.WithAlpha(Theme.Accent, 0.8f), 3f);
            var tr = panel.transform;

            UIKit.CreateText("Title", tr, "更新が必要です", 52, Theme.Accent,
                new Vector2(0, 220), new Vector2(980, 70), TextAnchor.MiddleCenter, FontStyle.Bold);
            // いまの版と、必要な最低版。
            string shown = Show(appVersion), minShown = Show(minVersion);
            UIKit.FitWrappedText(UIKit.CreateText("Lead", tr, "",
                26, Theme.Text, new Vector2(0, 125), new Vector2(960, 90),
                TextAnchor.MiddleCenter),
                "このアプリの版（" + shown + "）では遊べなくなりました。" + minShown + " 以降に更新すると、続きから遊べます（セーブはそのまま残ります）",
                18, 26);

            // 説明と押せるものは、更新の様子に合わせて決める。
            Guide(up, out string detail, out string updateLabel, out Action onUpdate,
                out bool updateEnabled, out bool showDownloadPage);
            // 文字の装飾タグとして読まれないよう、山括弧を除く。
            detail = (detail ?? "").Replace("<", "").Replace(">", "");
            UIKit.FitWrappedText(UIKit.CreateText("Status", tr, "", 24, Theme.SubText,
                new Vector2(0, 25), new Vector2(960, 90),
                TextAnchor.MiddleCenter), detail, 16, 24);
            // 押せるもの。その時できることだけを出す。
            var actions = new List<(string label, Action click, Color fill, bool enabled, bool once)>();
            // The buttons are ordered update, download page, wait, quit. Quit is always added, so
            // there are between one and four buttons.
            if (onUpdate != null)
                actions.Add((updateLabel, onUpdate, Theme.ButtonPrimary, updateEnabled, true));
            if (showDownloadPage)
                actions.Add(("ダウンロードページ", up.OpenDownloadPage, Theme.Button, true, false));
            if (CanWait(up))
                actions.Add(("待つ間に遊ぶ", () => SetWaiting(true), Theme.Button, true, false));
            actions.Add(("終了", Quit, Theme.Button, true, false));
            // For example four buttons at 300 wide with 30 gaps give 1290 in total, and the first
            // sits at x = -645 + 150 = -495. Two buttons at 340 give 710, at x = -185 and 185.
            float btnW = actions.Count >= 3 ? 300 : 340;
            float gap = 30f;
            float totalW = actions.Count * btnW + (actions.Count - 1) * gap;
            for (int i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                float x = -totalW / 2f + btnW / 2f + i * (btnW + gap);
                // btn is declared before it is assigned so that the click lambda can reach the
                // created button. A once-button disables itself before running its action, which
                // blocks repeat presses.
                Button btn = null;
                bool once = a.once;
                Action click = a.click;
                btn = UIKit.CreateButton("Button" + i, tr, a.label, new Vector2(x, -150), new Vector2(btnW, 96),
                    a.fill, () => { if (once && btn != null) btn.interactable = false; click?.Invoke(); }, 28);
                // The enabled flag is applied after creation and overrides the button's initial
                // state.
                btn.interactable = a.enabled;
            }

            UIKit.CreateText("Note", tr, "対戦の記録・コイン・キャラは、更新しても消えません", 20, Theme.SubText,
                new Vector2(0, -250), new Vector2(960, 36), TextAnchor.MiddleCenter);
        }

        /// <summary>最後に描いたときの最低版（変わったときだけ作り直す）。</summary>
        private string builtMin;

        /// <summary>見せる版の形（先頭にv。空なら「新しい版」）。</summary>
        private static string Show(string v)
        {
            // Angle brackets are removed and an empty value becomes a placeholder text. "1.4"
            // becomes "v1.4", while "V2" is kept unchanged.
            v = (v ?? "").Trim().Replace("<", "").Replace(">", "");
            if (v.Length == 0) return "新しい版";
            return v.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? v : "v" + v;
        }

        /// <summary>更新の様子から、この画面の説明と押せるものを決める。</summary>
        private static void Guide(AutoUpdater up, out string detail, out string updateLabel, out Action onUpdate,
            out bool updateEnabled, out bool showDownloadPage)
        {
            // showDownloadPage is worked out first because the Blocked, Failed and default texts
            // depend on it. The Ready, Downloading and Installing cases then switch it off. A null
            // updater is treated as Info and falls into the default branch.
            updateLabel = null; onUpdate = null; updateEnabled = true; showDownloadPage = up != null && up.IsActive && up.HasDownloadPage;
            // Unlike Show, this adds "v" without checking whether the version already has one.
            string ver = (up != null && !string.IsNullOrEmpty(up.BandVersion)) ? "v" + up.BandVersion : "新しい版";
            switch (up != null ? up.BandKind : UpdateBandKind.Info)
            {
                case UpdateBandKind.Ready:
                    detail = ver + " の準備ができました。「再起動して更新」を押すと、入れ替えて起動し直します";
                    updateLabel = "再起動して更新";
                    onUpdate = up.ApplyAndRestart;
                    showDownloadPage = false;
                    break;
                case UpdateBandKind.Downloading:
                    detail = ver + " をダウンロードしています（" + up.ProgressPercent + "%）。終わると、ここから更新できます" + "\n待つ間はオフラインで遊べます（終わるとこの画面に戻ります）";
                    updateLabel = "ダウンロード中 " + up.ProgressPercent + "%";
                    updateEnabled = false;
                    showDownloadPage = false;
                    break;
                case UpdateBandKind.Installing:
                    detail = ver + " に更新しています…";
                    updateLabel = "更新しています…";
                    updateEnabled = false;
                    showDownloadPage = false;
                    break;
                case UpdateBandKind.Blocked:
                case UpdateBandKind.Failed:
                    detail = (string.IsNullOrEmpty(up.BandMessage) ? "自動で更新できませんでした" : up.BandMessage)
                        + (showDownloadPage ? "。ダウンロードページから新しい版を入れてください" : "");
                    break;
                default:
                    if (up != null && up.IsActive)
                        detail = up.LastCheckFoundNothing
                            ? "新しい版を見つけられませんでした。しばらくしてから起動し直すか、ダウンロードページから入れてください"
                            : "新しい版を確かめています…" + (showDownloadPage ? "（ダウンロードページから入れることもできます）" : "") + "\n待つ間はオフラインで遊べます";
                    else
                        detail = "ダウンロードページから新しい版を入れてください";
                    break;
            }
        }

        private static void Quit() => Application.Quit();
    }
}

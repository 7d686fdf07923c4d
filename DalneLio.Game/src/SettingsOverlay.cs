/*
 * Builds the settings screen as a dimmed overlay under the given root and returns it. Every close
 * path here (the dimmer, Close, Account, Tutorial, a confirmed reset) destroys that same root
 * object. Rows get getter and setter delegates rather than values, so each row rereads the live
 * setting after a change and redraws through a local Refresh. Volume rows snap to a 10% grid and
 * clear mute on any step before playing the preview. The reset control is added only for guests,
 * and it checks login state again at each step of its two confirmations.
 */
using DalneLio.Core;
using DalneLio.Game.Account;
using DalneLio.Game.Audio;
using DalneLio.Game.Battle;
using DalneLio.Game.Story;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game;

/// <summary>
/// 設定画面。
/// 音量の合図は変えた瞬間に鳴らし、聞いた音が変化後の値と一致すること。
/// </summary>
public static class SettingsOverlay
{
    /// <summary>
    /// Both the size of one arrow press and the grid that Apply rounds to, so values land on whole
    /// tenths even if the stored volume did not start on one.
    /// </summary>
    const float Step = 0.1f;

    /// <summary>
    /// Returns the overlay's root, which the caller need not close: every path below destroys
    /// root.gameObject itself.
    /// </summary>
    public static GameObject Show(Transform overlayRoot)
    {
        RectTransform root = UIKit.CreateRect("SettingsOverlay", overlayRoot);
        UIKit.Stretch(root);

        // The dimmer becomes a full-screen button with no colour transition, so a tap outside the
        // panel closes the overlay.
        Button plate = UIKit.CreateDimmer(root, 0.72f).gameObject.AddComponent<Button>();
        plate.transition = Selectable.Transition.None;
        plate.onClick.AddListener(() => Object.Destroy(root.gameObject));

        // Created before the panel so it is drawn underneath; being 8 px larger in each dimension,
        // it shows as a 4 px frame.
        UIKit.CreatePanel("Border", root, Vector2.zero, new Vector2(968, 1018), Theme.PanelBorder);
        Image panel = UIKit.CreatePanel("Panel", root, Vector2.zero, new Vector2(960, 1010), Theme.Panel, true);

        Text title = UIKit.CreateText("Title", panel.transform, "設定", 48, Theme.Accent,
            new Vector2(0f, 446f), new Vector2(600, 64), style: FontStyle.Bold);
        UIKit.AddShadow(title, new Color(0f, 0f, 0f, 0.5f));

        // BGM passes a null preview, so its arrows and mute button change the value silently; the
        // sound-effect row plays SfxId.Place as a sample.
        AddRow(panel.transform, "BGM", 340f,
            () => Bgm.Volume, v => Bgm.Volume = v, () => Bgm.Muted, m => Bgm.Muted = m, null);
        AddRow(panel.transform, "効果音", 232f,
            () => Sfx.Volume, v => Sfx.Volume = v, () => Sfx.Muted, m => Sfx.Muted = m,
            () => Sfx.Play(SfxId.Place));

        AddToggleRow(panel.transform, "自動で更新", 124f, "新しい版を自動で入れる",
            () => AutoUpdater.AutoUpdateEnabled, v => AutoUpdater.AutoUpdateEnabled = v);
        // 値そのものを渡さず、置き場所（MetricsClient）が自分で読み書きする。
        AddToggleRow(panel.transform, "利用状況", 16f, "名前なしで遊び方を送る",
            () => MetricsClient.Enabled, v => MetricsClient.Enabled = v);
        AddToggleRow(panel.transform, "会話", -92f, "読んだ会話を飛ばす",
            () => StorySettings.AutoSkipRead, v => StorySettings.AutoSkipRead = v);

        UIKit.FitWrappedText(UIKit.CreateText("Hint", panel.transform,
                "音量は 10% ずつ変わります。設定はすぐに保存されます。利用状況（起動・対戦・ガチャの回数）は名前や IP を含めず、遊びやすくするためだけに使います。",
                22, Theme.SubText, new Vector2(0f, -192f), new Vector2(860, 66)),
            "音量は 10% ずつ変わります。設定はすぐに保存されます。利用状況（起動・対戦・ガチャの回数）は名前や IP を含めず、遊びやすくするためだけに使います。", 18, 22);

        // アカウント。ログイン中はその場で連携・確認・解除できる。
        UIKit.CreateButton("AccountButton", panel.transform, "アカウント",
                new Vector2(-310f, -290f), new Vector2(280, 64), Theme.Button,
                () =>
                {
                    // The settings overlay is removed first, so the account sheet opens on its
                    // own; both sheet callbacks report the same OnAccountChanged(false).
                    Object.Destroy(root.gameObject);
                    if (GameRoot.Instance != null)
                        AccountSheet.Show(GameRoot.Instance.OverlayRoot, AccountReason.None,
                            () => GameRoot.Instance.OnAccountChanged(false),
                            () => GameRoot.Instance.OnAccountChanged(false));
                }, 26)
            .interactable = AccountStore.IsLoggedIn
                || AccountClient.CanRegister
                || (GameRoot.Instance != null && GameRoot.Instance.IsCaptureMode);

        UIKit.CreateButton("TutorialButton", panel.transform, "遊び方を見る",
            new Vector2(0f, -290f), new Vector2(280, 64), Theme.Button,
            () =>
            {
                Object.Destroy(root.gameObject);
                if (GameRoot.Instance != null) GameRoot.Instance.StartTutorialBattle(true);
            }, 26);

        UIKit.CreateButton("CloseButton", panel.transform, "閉じる",
            new Vector2(310f, -290f), new Vector2(280, 64), Theme.ButtonPrimary,
            () => Object.Destroy(root.gameObject), 28);

        // やり直しは未連携のときだけ。連携したら、消されるものが端末の外にある。
        if (!AccountStore.IsLoggedIn) AddResetButton(root, panel.transform);

        return root.gameObject;
    }

    /// <summary>端末の保存を消す。操作は二重にたたかせる。</summary>
    static void AddResetButton(RectTransform root, Transform panel)
    {
        Image line = UIKit.CreateImage("ResetLine", panel, Theme.WithAlpha(Theme.PanelBorder, 0.6f));
        line.raycastTarget = false;      // 見た目だけなのにブロックしていたら、隣の押せる字まで効かなくなる
        UIKit.Place(line.rectTransform, new Vector2(0f, -350f), new Vector2(860, 2));

        // 置き場所の意味を書く。これが無いと「設定がリセット」に読めてしまう。
        Text note = UIKit.CreateText("ResetNote", panel, "ゲストで遊んでいる間だけ使えます", 20, Theme.SubText,
            new Vector2(-170f, -410f), new Vector2(480, 40), align: TextAnchor.MiddleLeft);
        note.raycastTarget = false;

        // Declared before assignment because the click handler captures reset, to turn it off and
        // back on.
        Button reset = null!;
        reset = UIKit.CreateButton("ResetButton", panel, "最初からやり直す",
            new Vector2(270f, -410f), new Vector2(320, 60), Theme.Button,
            () =>
            {
                // 二度目まで開いている間に押せる所があると、消した後で潰れたセーブを書き戻す。
                if (GameRoot.Instance == null || AccountStore.IsLoggedIn) return;
                // Once disabled, the button comes back only through again; after a confirmed reset
                // it stays off while the overlay is destroyed.
                reset.interactable = false;

                // 断ったときは戻す。
                System.Action again = () => reset.interactable = true;
                // The second dialog opens only from the first one's confirm callback, so the save
                // is erased only after two separate confirmations; both cancel actions are again.
                ConfirmDialog.Show(root, "セーブを消して、はじめから遊びますか？\n持っているキャラ・コイン・ストーリーの進み具合がなくなります。",
                    "消して進む", "やめる",
                    () => ConfirmDialog.Show(root, "本当にやり直しますか？\n元には戻せません。",
                        "やり直す", "やめる",
                        () =>
                        {
                            // GameRoot.Instance is read anew here, because the instance and login
                            // state may have changed while the dialogs were open.
                            GameRoot a = GameRoot.Instance;
                            if (a == null || AccountStore.IsLoggedIn) { again(); return; }  // 押している間にログインしていたら消さない
                            Object.Destroy(root.gameObject);   // 二度と開けないように先に戻る
                            a.ResetGuestSave();                // 消した上で起動の流れを今の状態で描き直す
                        }, again),
                    again);
            }, 26);
        UIKit.GetButtonLabel(reset).color = Theme.Danger;
    }

    /// <summary>
    /// Builds one volume row whose label, arrows and mute button are all driven by the delegates,
    /// so the row keeps no copy of the volume; preview may be null.
    /// </summary>
    static void AddRow(Transform parent, string label, float y, System.Func<float> getVolume,
        System.Action<float> setVolume, System.Func<bool> getMuted, System.Action<bool> setMuted,
        System.Action? preview)
    {
        Transform row = UIKit.CreatePanel(label + "Row", parent, new Vector2(0f, y), new Vector2(860, 104), Theme.PanelLight).transform;
        UIKit.CreateText("Label", row, label, 32, Theme.Text,
            new Vector2(-320f, 0f), new Vector2(180, 56), align: TextAnchor.MiddleLeft, style: FontStyle.Bold);

        Text value = UIKit.CreateText("Value", row, "", 34, Theme.Accent,
            new Vector2(-20f, 0f), new Vector2(140, 56), style: FontStyle.Bold);

        // Declared first because the local Refresh reads all three, and it is called only after
        // each of them has been created.
        Button down = null!, up = null!, mute = null!;
        down = UIKit.CreateButton("Down", row, "◀", new Vector2(-150f, 0f), new Vector2(80, 68), Theme.Button,
            () => Apply(-Step), 30);
        up = UIKit.CreateButton("Up", row, "▶", new Vector2(110f, 0f), new Vector2(80, 68), Theme.Button,
            () => Apply(Step), 30);
        // Mute flips the stored flag, then rereads it and plays the preview only when the result
        // is unmuted, so turning sound off stays silent.
        mute = UIKit.CreateButton("Mute", row, "鳴らす", new Vector2(300f, 0f), new Vector2(180, 68), Theme.Button,
            () => { setMuted(!getMuted()); Refresh(); if (!getMuted()) preview?.Invoke(); }, 28);

        Refresh();

        void Apply(float delta)
        {
            // Worked example: volume 0.34 plus one step gives 0.44 / 0.1 = 4.4, which rounds to 4,
            // so the result is 0.4; Clamp01 keeps the result between 0 and 1.
            float next = Mathf.Clamp01(Mathf.Round((getVolume() + delta) / Step) * Step);
            setVolume(next);
            // 上げて消音が解けたことが、表示だけで伝わるようにする。
            if (getMuted()) setMuted(false);
            // Refresh and the preview run after both setters, so the label and the sample reflect
            // the final volume and mute state.
            Refresh();
            preview?.Invoke();
        }

        void Refresh()
        {
            float v = getVolume();
            bool muted = getMuted();
            value.text = Mathf.RoundToInt(v * 100f) + "%";
            value.color = muted ? Theme.SubText : Theme.Accent;
            // Thresholds instead of exact 0 and 1 tolerate float error in values built from 0.1f
            // steps.
            down.interactable = v > 0.001f;
            up.interactable = v < 0.999f;
            UIKit.GetButtonLabel(mute).text = muted ? "消音中" : "鳴らす";
            UIKit.SetButtonColor(mute, muted ? Theme.Danger : Theme.Button);
        }
    }

    /// <summary>
    /// Builds a two-button on/off row: each press writes through set and then redraws from get, so
    /// the highlight shows the stored value rather than the button that was tapped.
    /// </summary>
    static void AddToggleRow(Transform parent, string label, float y, string note, System.Func<bool> get, System.Action<bool> set)
    {
        Transform row = UIKit.CreatePanel(label + "Row", parent, new Vector2(0f, y), new Vector2(860, 104), Theme.PanelLight).transform;
        UIKit.CreateText("Label", row, label, 32, Theme.Text,
            new Vector2(-320f, 0f), new Vector2(180, 56), align: TextAnchor.MiddleLeft, style: FontStyle.Bold);

        Button on = null!, off = null!;
        on = UIKit.CreateButton("On", row, "入", new Vector2(-60f, 0f), new Vector2(140, 68), Theme.Button,
            () => { set(true); Refresh(); }, 30);
        off = UIKit.CreateButton("Off", row, "切", new Vector2(100f, 0f), new Vector2(140, 68), Theme.Button,
            () => { set(false); Refresh(); }, 30);

        UIKit.CreateText("Note", row, note, 20, Theme.SubText,
            new Vector2(305f, 0f), new Vector2(240, 56));

        Refresh();

        void Refresh()
        {
            bool isOn = get();
            SetSelected(on, isOn);
            SetSelected(off, !isOn);
        }
    }

    /// <summary>
    /// The selected button gets the accent fill with Background-coloured text; the other button
    /// keeps the normal button colour and Text.
    /// </summary>
    internal static void SetSelected(Button b, bool selected)
    {
        UIKit.SetButtonColor(b, selected ? Theme.Accent : Theme.Button);
        UIKit.GetButtonLabel(b).color = selected ? Theme.Background : Theme.Text;
    }
}

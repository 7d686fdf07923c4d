/*
 * Shows a full-screen feedback form and posts what the player writes to the game server. Show
 * creates the overlay, and Build lays out the kind buttons, a multi-line field, a character
 * counter, a status line, and the close and send buttons. Send validates the request, refuses to
 * send in capture mode, sanitizes the text and posts JSON on a thread-pool task through one shared
 * HttpClient. The task queues the result into mainQueue, and Update runs OnReply on the main
 * thread to update the UI. The sending flag blocks a second send until a reply has been handled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalneLio.Core.Net;
using DalneLio.Game.Online;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// 要望箱をゲーム内から送る重ね画面。
    ///
    /// 送った内容は運営者しか見られません。返事はできません。
    ///
    /// 通信は Task.Run で行い、返事は Update で拾って画面に映します。
    /// 押した1回きりで終わるので、ずっとつないではいません。
    /// </summary>
    public sealed class FeedbackOverlay : MonoBehaviour
    {
        /// <summary>
        /// Caps the raw characters typed into the field. The counter instead measures the sanitized
        /// text against FeedbackRules.MaxTextLength, so the two limits are checked on different
        /// strings.
        /// </summary>
        private const int InputLimit = 1100;
        private const string SendLabel = "送る";
        private const string SendingLabel = "送っています…";
        private const string NoConnectionMessage = "送れませんでした。インターネットにつながっているか確かめてください";
        private const float TimeoutSeconds = 10f;

        // 送信には1つの HttpClient を使い回し、10秒で諦めます。
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(TimeoutSeconds),
        };

        /// <summary>
        /// The only hand-off from the worker task to the main thread. It is enqueued on the thread
        /// pool and drained in Update.
        /// </summary>
        private readonly ConcurrentQueue<Action> mainQueue = new ConcurrentQueue<Action>();
        private readonly List<Button> kindButtons = new List<Button>();
        private InputField field;
        private Text countText;
        private Text statusText;
        private Button sendButton;
        /// <summary>
        /// Build passes this starting value to SelectKind. If FeedbackRules rejects it, kind stays
        /// as it is and no button is lit.
        /// </summary>
        private string kind = "request";
        private bool sending;
        /// <summary>
        /// Set once in Build; Send reads it to refuse real posts, and Build reads it to decide
        /// whether to focus the field.
        /// </summary>
        private bool captureMode;

        // 版と OS は送る側で足します（自動添付）。
        private string version = "";
        private string os = "";

        /// <summary>要望箱を開く入口。</summary>
        public static GameObject Show(Transform overlayRoot)
        {
            RectTransform overlay = UIKit.CreateRect("FeedbackOverlay", overlayRoot);
            UIKit.Stretch(overlay, 0f, 0f, 0f, 0f);
            FeedbackOverlay feedback = overlay.gameObject.AddComponent<FeedbackOverlay>();
            feedback.Build(overlay);

            return overlay.gameObject;
        }

        /// <summary>種類と本文を入れた状態にする。撮影用。</summary>
        public void DebugFill(string kindValue, string text)
        {
            SelectKind(kindValue);
            field.text = text ?? "";
            RefreshCount();
        }

        private void Build(RectTransform root)
        {
            // Capture mode is on when the command line gives a capture output directory or when
            // GameRoot reports capture mode.
            captureMode = CaptureDirector.GetOutputDirFromArgs() != null ||
                          (GameRoot.Instance != null && GameRoot.Instance.IsCaptureMode);

            // 版と OS は送る側で足します。表示するたびに取り直さないよう、ここで一度だけ決めます。
            version = FeedbackRules.SanitizeMeta(BuildInfo.Version);
            os = FeedbackRules.SanitizeMeta(SystemInfo.operatingSystem);

            UIKit.CreateDimmer(root, 0.72f);
            UIKit.CreatePanel("Border", root, Vector2.zero, new Vector2(1008, 748), Theme.PanelBorder, false);
            Transform panel = UIKit.CreatePanel("Panel", root, Vector2.zero, new Vector2(1000, 740), Theme.Panel, true).transform;

            UIKit.AddShadow(UIKit.CreateText("Title", panel, "要望箱", 48, Theme.Accent, new Vector2(0, 310), new Vector2(600, 64), TextAnchor.MiddleCenter,
                FontStyle.Bold), new Color(0f, 0f, 0f, 0.5f), 3f);
            UIKit.CreateText("Lead", panel, "要望や不具合を開発者に送れます。返事はできませんが、すべて読みます。", 22, Theme.SubText,
                new Vector2(0, 252), new Vector2(900, 34), TextAnchor.MiddleCenter, FontStyle.Normal);

            UIKit.CreateText("KindLabel", panel, "種類", 26, Theme.Text, new Vector2(-390, 180), new Vector2(120, 56), TextAnchor.MiddleLeft,
                FontStyle.Bold);

            // k is copied inside the loop so each button's lambda keeps its own kind. Button i is
            // centred at x = -190 + i × 230, so the first three sit at -190, 40 and 270.
            for (int i = 0; i < FeedbackRules.Kinds.Length; i++)
            {
                string k = FeedbackRules.Kinds[i];
                Button button = UIKit.CreateButton("Kind_" + k, panel, FeedbackRules.KindLabel(k), new Vector2(-190 + i * 230, 180),
                    new Vector2(210, 62), Theme.Button, () =>
                    {
                        SelectKind(k);
                    }, 26);
                kindButtons.Add(button);
            }

            UIKit.CreateText("TextLabel", panel, "本文", 26, Theme.Text, new Vector2(-390, 116), new Vector2(120, 40), TextAnchor.MiddleLeft,
                FontStyle.Bold);

            field = CreateMultiLineField(panel, new Vector2(0, -20), new Vector2(880, 232));
            // The counter is redrawn on every edit, including the clearing done by OnReply.
            field.onValueChanged.AddListener(_ => RefreshCount());

            countText = UIKit.CreateText("Count", panel, "", 22, Theme.SubText, new Vector2(310, -156), new Vector2(260, 32),
                TextAnchor.MiddleRight, FontStyle.Normal);
            UIKit.CreateText("Note", panel, "名前や連絡先は要りません。版と OS は自動で付きます。", 20, Theme.WithAlpha(Theme.SubText, 0.85f),
                new Vector2(-150, -156), new Vector2(580, 32), TextAnchor.MiddleLeft, FontStyle.Normal);

            // 送ったあとの返事や、送れなかった理由はここに出します。
            statusText = UIKit.CreateText("Status", panel, "", 22, Theme.Text, new Vector2(0, -212), new Vector2(880, 56), TextAnchor.MiddleCenter,
                FontStyle.Bold);
            // Server error messages land here too; with rich text off, any markup in them is shown
            // as plain characters.
            statusText.supportRichText = false;

            UIKit.CreateButton("CloseButton", panel, "閉じる", new Vector2(-180, -300), new Vector2(260, 72), Theme.Button, () =>
            {
                // Destroying root removes this component as well. A reply that arrives later stays
                // in the queue and is never shown, because Update no longer runs.
                Destroy(root.gameObject);
            }, 28);

            sendButton = UIKit.CreateButton("SendButton", panel, SendLabel, new Vector2(180, -300), new Vector2(300, 80),
                Theme.ButtonPrimary, Send, 32);

            SelectKind(kind);
            RefreshCount();

            // 開いたらすぐ本文に書けるようにします。撮影では入力欄を選びません。
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null)
            {
                eventSystem.SetSelectedGameObject(captureMode ? null : field.gameObject);
            }
        }

        private static InputField CreateMultiLineField(Transform parent, Vector2 center, Vector2 size)
        {
            Image field = UIKit.CreatePanel("TextField", parent, center, size, Theme.Background, true);
            UIKit.AddOutline(field, Theme.PanelBorder, 2f);

            Text text = UIKit.CreateText("Text", field.transform, "", 24, Theme.Text, TextAnchor.UpperLeft, FontStyle.Normal);
            UIKit.Stretch(text.rectTransform, 18f, 12f, 18f, 12f);
            text.supportRichText = false;
            // 行は折り返し、はみ出したぶんは隠します。
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.lineSpacing = 1f;

            Text placeholder = UIKit.CreateText("Placeholder", field.transform, "ここに書いてください（" + FeedbackRules.MinTextLength + "〜" + FeedbackRules.MaxTextLength + " 文字）", 24,
                Theme.WithAlpha(Theme.SubText, 0.7f), TextAnchor.UpperLeft, FontStyle.Normal);
            UIKit.Stretch(placeholder.rectTransform, 18f, 12f, 18f, 12f);

            InputField input = field.gameObject.AddComponent<InputField>();
            input.targetGraphic = field;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.characterLimit = InputLimit;
            // MultiLineNewline makes Enter insert a line break instead of ending the edit.
            input.lineType = InputField.LineType.MultiLineNewline;
            input.caretColor = Theme.Accent;
            input.selectionColor = Theme.WithAlpha(Theme.Accent, 0.35f);

            return input;
        }

        /// <summary>
        /// kindButtons[i] matches FeedbackRules.Kinds[i] because Build adds them in the same order.
        /// The selected button gets the accent colour and a background-coloured label; the others
        /// go back to the normal button colours.
        /// </summary>
        private void SelectKind(string k)
        {
            if (!FeedbackRules.IsValidKind(k))
            {
                return;
            }

            kind = k;
            for (int i = 0; i < kindButtons.Count; i++)
            {
                bool on = FeedbackRules.Kinds[i] == kind;
                UIKit.SetButtonColor(kindButtons[i], on ? Theme.Accent : Theme.Button);
                Text label = UIKit.GetButtonLabel(kindButtons[i]);
                if (label != null)
                {
                    label.color = on ? Theme.Background : Theme.Text;
                }
            }
        }

        private void RefreshCount()
        {
            // Returns quietly if Build has not yet created the counter or the field.
            if (countText == null || field == null)
            {
                return;
            }

            // If the sanitized text is 5 characters over MaxTextLength, left is -5 and the counter
            // shows "5 文字多すぎます" in the danger colour.
            int n = FeedbackRules.CountChars(FeedbackRules.SanitizeText(field.text));
            int left = FeedbackRules.MaxTextLength - n;
            if (left >= 0)
            {
                countText.text = "あと " + left + " 文字";
                countText.color = Theme.SubText;
            }
            else
            {
                countText.text = (-left) + " 文字多すぎます";
                countText.color = Theme.Danger;
            }
        }

        private void SetStatus(string message, Color color)
        {
            statusText.color = color;
            UIKit.FitWrappedText(statusText, message ?? "", 18, 22);
        }

        private void SetSending(bool on)
        {
            sending = on;
            sendButton.interactable = !on;
            UIKit.GetButtonLabel(sendButton).text = on ? SendingLabel : SendLabel;
        }

        /// <summary>
        /// The steps run in this order: skip while a send is in flight, validate, stop in capture
        /// mode, sanitize, resolve the URL, and only then mark as sending. Any early return
        /// therefore leaves the send button usable.
        /// </summary>
        private void Send()
        {
            if (sending)
            {
                return;
            }

            FeedbackRequest req = new FeedbackRequest
            {
                kind = kind,
                text = field.text ?? "",
                source = "game",
                version = version,
                os = os,
                website = "",
            };

            string reason = FeedbackRules.Validate(req);
            if (reason != null)
            {
                SetStatus(reason, Theme.Danger);
                return;
            }

            // 撮影モードで実際に送ると、本物の箱に撮影用の文と版が並びます。
            if (captureMode)
            {
                SetStatus("撮影モードでは送りません", Theme.SubText);
                return;
            }

            // Validation above ran on the raw field text; what is posted is this sanitized form.
            req.text = FeedbackRules.SanitizeText(req.text);

            string url;
            try
            {
                // If the server address cannot be resolved, the failure is logged and shown with
                // the same message as a lost connection.
                url = OnlineConfig.HttpBase(OnlineConfig.ServerFromArgs()) + "/api/feedback";
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Feedback] 送り先を決められませんでした: " + ex.Message);
                SetStatus(NoConnectionMessage, Theme.Danger);
                return;
            }

            SetSending(true);
            SetStatus(SendingLabel, Theme.SubText);

            string json = JsonUtility.ToJson(req);
            // The worker closure reads only this local queue and the prepared strings, not the
            // component's fields.
            ConcurrentQueue<Action> queue = mainQueue;
            Task.Run(async () =>
            {
                // status stays 0 if any exception happens, and OnReply reads 0 as "could not reach
                // the server".
                int status = 0;
                string body = "";
                try
                {
                    using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage res = await Http.PostAsync(url, content).ConfigureAwait(false))
                    {
                        status = (int)res.StatusCode;
                        // The body is read whatever the status code, so an error reply's message
                        // can still be shown.
                        body = res.Content != null ? await res.Content.ReadAsStringAsync().ConfigureAwait(false) : "";
                    }
                }
                catch (Exception)
                {
                    // 通信できなかった・サーバーに届かなかった・10秒で諦めた どれも同じ扱いです。
                    status = 0;
                }

                string b = body ?? "";
                queue.Enqueue(() =>
                {
                    OnReply(status, b);
                });
            });
        }

        /// <summary>
        /// Runs every queued action each frame on the main thread, which is where reply handling is
        /// allowed to touch UI objects.
        /// </summary>
        private void Update()
        {
            Action act;
            while (mainQueue.TryDequeue(out act))
            {
                act();
            }
        }

        /// <summary>
        /// A 2xx reply clears the field and thanks the player, adding the receipt id only when it
        /// is above 0. For example, a 400 reply with a message field shows that message, while a
        /// 500 with an empty body shows "送れませんでした（サーバーのエラー 500）".
        /// </summary>
        private void OnReply(int status, string body)
        {
            SetSending(false);

            if (status >= 200 && status < 300)
            {
                FeedbackResponse res = Parse<FeedbackResponse>(body);
                string idNote = res != null && res.id > 0 ? "（受付番号 " + res.id + "）" : "";

                field.text = "";
                RefreshCount();
                SetStatus("受け付けました。ありがとうございます" + idNote, Theme.HealGreen);
                return;
            }

            if (status == 0)
            {
                SetStatus(NoConnectionMessage, Theme.Danger);
                return;
            }

            HttpErrorDto err = Parse<HttpErrorDto>(body);
            string reason = err != null && !string.IsNullOrEmpty(err.message)
                ? err.message
                : "送れませんでした（サーバーのエラー " + status + "）";
            SetStatus(reason, Theme.Danger);
        }

        /// <summary>
        /// Returns null for empty or unparsable JSON, and each caller then falls back to its
        /// default text.
        /// </summary>
        private static T Parse<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

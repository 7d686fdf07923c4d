/*
 * Builds a modal yes/no dialog over a dimmer stretched across parent and returns its root so the
 * caller can also close it. Each button destroys the dialog first and then runs its callback.
 */
using System;
using UnityEngine;

namespace DalneLio.Game.Battle
{
    /// <summary>はい／いいえを問うダイアログ。</summary>
    public static class ConfirmDialog
    {
        /// <summary>
        /// Short form: onNo is optional, and the Yes button uses Theme.Danger.
        /// </summary>
        public static GameObject Show(Transform parent, string message, string yesLabel, string noLabel,
            Action onYes, Action onNo = null) =>
            Show(parent, message, yesLabel, noLabel, onYes, onNo, Theme.Danger);

        /// <summary>yesColor：「はい」ボタンの色。</summary>
        public static GameObject Show(Transform parent, string message, string yesLabel, string noLabel,
            Action onYes, Action onNo, Color yesColor)
        {
            var root = UIKit.CreateRect("ConfirmDialog", parent);
            UIKit.Stretch(root, 0, 0, 0, 0);
            // Created before the panel, so it draws beneath it across the whole stretched root.
            UIKit.CreateDimmer(root);

            var panel = UIKit.CreatePanel("Panel", root, Vector2.zero, new Vector2(640f, 300f), Theme.Panel);
            UIKit.AddOutline(panel, Theme.PanelBorder);
            // The message shrinks from 30 down to 22 as needed to fit its 580 × 120 box.
            UIKit.FitWrappedText(
                UIKit.CreateText("Message", panel.transform, "", 30, Theme.Text, new Vector2(0f, 50f),
                    new Vector2(580f, 120f), TextAnchor.MiddleCenter, FontStyle.Bold),
                message, 22, 30);

            var go = root.gameObject;
            // Shared by both button handlers, so only the first click on either one acts, even if
            // another click arrives before the deferred Destroy takes effect.
            bool answered = false;

            UIKit.CreateButton("Yes", panel.transform, yesLabel,
                new Vector2(-140f, -80f), new Vector2(240f, 76f), yesColor, () =>
                {
                    if (answered) return;
                    answered = true;
                    // Destroy runs before the callback, so the callback can open another dialog
                    // without this one still accepting input.
                    UnityEngine.Object.Destroy(go);
                    onYes?.Invoke();
                }, 30);

            UIKit.CreateButton("No", panel.transform, noLabel,
                new Vector2(140f, -80f), new Vector2(240f, 76f), Theme.Button, () =>
                {
                    if (answered) return;
                    answered = true;
                    UnityEngine.Object.Destroy(go);
                    // When onNo is null, No simply closes the dialog.
                    onNo?.Invoke();
                }, 30);

            return go;
        }
    }
}

/*
 * Makes a UI Graphic clickable: Attach turns on raycastTarget so pointer events can hit it, adds
 * this component to its object and stores the callback, which OnPointerClick invokes when set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalneLio.Game.Story
{
    /// <summary>Graphic を押せるようにする部品。</summary>
    public sealed class StoryClickArea : MonoBehaviour, IPointerClickHandler
    {
        public Action OnClick;

        public void OnPointerClick(PointerEventData eventData) => OnClick?.Invoke();

        public static StoryClickArea Attach(Graphic g, Action onClick)
        {
            g.raycastTarget = true;
            var area = g.gameObject.AddComponent<StoryClickArea>();
            area.OnClick = onClick;
            return area;
        }
    }
}

/*
 * Extends Unity's Button with click, down, up, enter and exit pointer events. Each event passes
 * the button's GameObject together with the event data, and each handler then falls through to the
 * normal Button behaviour.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI {

	public class CustomButton : Button {

		public event Action<GameObject, PointerEventData> PointerClick = null;
		public event Action<GameObject, PointerEventData> PointerDown = null;
		public event Action<GameObject, PointerEventData> PointerUp = null;
		public event Action<GameObject, PointerEventData> PointerEnter = null;
		public event Action<GameObject, PointerEventData> PointerExit = null;

		/// <summary>
		/// Subscribers run before the base call, so for a click they see the event before Button
		/// invokes onClick. The null check skips raising the event when nothing has subscribed.
		/// </summary>
		public override void OnPointerClick(PointerEventData eventData) {
			if(PointerClick!=null) PointerClick(gameObject, eventData);
			base.OnPointerClick(eventData);
		}

		public override void OnPointerDown(PointerEventData eventData) {
			if(PointerDown!=null) PointerDown(gameObject,eventData);
			base.OnPointerDown(eventData);
		}

		public override void OnPointerUp(PointerEventData eventData) {
			if(PointerUp!=null) PointerUp(gameObject,eventData);
			base.OnPointerUp(eventData);
		}

		public override void OnPointerEnter(PointerEventData eventData) {
			if(PointerEnter!=null) PointerEnter(gameObject,eventData);
			base.OnPointerEnter(eventData);
		}

		public override void OnPointerExit(PointerEventData eventData) {
			if(PointerExit!=null) PointerExit(gameObject,eventData);
			base.OnPointerExit(eventData);
		}

	}
}

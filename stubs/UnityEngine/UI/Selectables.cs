// Stand-in for Unity's UI controls (Selectable, Navigation, ColorBlock, Button, Toggle, ToggleGroup), written
// from the project's callers: a button clicks only when active and interactable, a toggle reports changes.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[Serializable]
	public struct ColorBlock
	{
		[SerializeField] Color m_NormalColor;
		[SerializeField] Color m_HighlightedColor;
		[SerializeField] Color m_PressedColor;
		[SerializeField] Color m_SelectedColor;
		[SerializeField] Color m_DisabledColor;
		[SerializeField] float m_ColorMultiplier;
		[SerializeField] float m_FadeDuration;

		public Color normalColor { get { return m_NormalColor; } set { m_NormalColor = value; } }
		public Color highlightedColor { get { return m_HighlightedColor; } set { m_HighlightedColor = value; } }
		public Color pressedColor { get { return m_PressedColor; } set { m_PressedColor = value; } }
		public Color selectedColor { get { return m_SelectedColor; } set { m_SelectedColor = value; } }
		public Color disabledColor { get { return m_DisabledColor; } set { m_DisabledColor = value; } }
		public float colorMultiplier { get { return m_ColorMultiplier; } set { m_ColorMultiplier = value; } }
		public float fadeDuration { get { return m_FadeDuration; } set { m_FadeDuration = value; } }

		public static ColorBlock defaultColorBlock
		{
			get
			{
				return new ColorBlock
				{
					m_NormalColor = new Color32(255, 255, 255, 255),
					m_HighlightedColor = new Color32(245, 245, 245, 255),
					m_PressedColor = new Color32(200, 200, 200, 255),
					m_SelectedColor = new Color32(245, 245, 245, 255),
					m_DisabledColor = new Color32(200, 200, 200, 128),
					m_ColorMultiplier = 1f,
					m_FadeDuration = 0.1f
				};
			}
		}
	}

	// How a gamepad moves between controls. A value: callers change a copy and set it back.
	[Serializable]
	public struct Navigation
	{
		[Flags]
		public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

		[SerializeField] Mode m_Mode;
		[SerializeField] Selectable m_SelectOnUp;
		[SerializeField] Selectable m_SelectOnDown;
		[SerializeField] Selectable m_SelectOnLeft;
		[SerializeField] Selectable m_SelectOnRight;

		public Mode mode { get { return m_Mode; } set { m_Mode = value; } }
		public Selectable selectOnUp { get { return m_SelectOnUp; } set { m_SelectOnUp = value; } }
		public Selectable selectOnDown { get { return m_SelectOnDown; } set { m_SelectOnDown = value; } }
		public Selectable selectOnLeft { get { return m_SelectOnLeft; } set { m_SelectOnLeft = value; } }
		public Selectable selectOnRight { get { return m_SelectOnRight; } set { m_SelectOnRight = value; } }

		public static Navigation defaultNavigation { get { return new Navigation { m_Mode = Mode.Automatic }; } }
	}

	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

		// The navigation is kept field by field, so that Instantiate points its links at the copy.
		[SerializeField] Navigation.Mode m_NavigationMode = Navigation.Mode.Automatic;
		[SerializeField] Selectable m_SelectOnUp;
		[SerializeField] Selectable m_SelectOnDown;
		[SerializeField] Selectable m_SelectOnLeft;
		[SerializeField] Selectable m_SelectOnRight;
		/// <summary>
		/// Transition and colors are only stored in this stub, and no state change here tints,
		/// swaps or animates the target graphic. Unity's Selectable applies them when a control is
		/// hovered, pressed, selected or disabled.
		/// </summary>
		[SerializeField] Transition m_Transition = Transition.ColorTint;
		[SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
		[SerializeField] Graphic m_TargetGraphic;
		[SerializeField] bool m_Interactable = true;

		bool m_PointerDown;
		bool m_PointerInside;
		bool m_Selected;

		public Navigation navigation
		{
			get
			{
				var nav = new Navigation();
				nav.mode = m_NavigationMode;
				nav.selectOnUp = m_SelectOnUp;
				nav.selectOnDown = m_SelectOnDown;
				nav.selectOnLeft = m_SelectOnLeft;
				nav.selectOnRight = m_SelectOnRight;
				return nav;
			}
			set
			{
				m_NavigationMode = value.mode;
				m_SelectOnUp = value.selectOnUp;
				m_SelectOnDown = value.selectOnDown;
				m_SelectOnLeft = value.selectOnLeft;
				m_SelectOnRight = value.selectOnRight;
			}
		}

		public Transition transition { get { return m_Transition; } set { m_Transition = value; } }

		public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; } }

		public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; } }

		public Image image { get { return m_TargetGraphic as Image; } set { m_TargetGraphic = value; } }

		public Animator animator { get { return GetComponent<Animator>(); } }

		public bool interactable
		{
			get { return m_Interactable; }
			set
			{
				if (m_Interactable == value)
					return;
				m_Interactable = value;
				if (!value && m_Selected && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
					EventSystem.current.SetSelectedGameObject(null);
			}
		}

		// Interactable, and no enabled CanvasGroup at or above the object forbids it.
		public virtual bool IsInteractable() { return m_Interactable && CanvasGroup.AllowInteraction(gameObject); }

		protected bool isPointerInside { get { return m_PointerInside; } }

		protected bool isPointerDown { get { return m_PointerDown; } }

		protected override void Awake()
		{
			base.Awake();
			if (m_TargetGraphic == null)
				m_TargetGraphic = GetComponent<Graphic>();
		}

		protected override void OnDisable()
		{
			m_PointerDown = false;
			m_PointerInside = false;
			base.OnDisable();
		}

		public virtual void Select()
		{
			var es = EventSystem.current;
			if (es == null || es.alreadySelecting)
				return;
			es.SetSelectedGameObject(gameObject);
		}

		/// <summary>
		/// Unity also skips selecting on press when the navigation mode is None. This stub selects
		/// whenever the control is interactable and an EventSystem exists.
		/// </summary>
		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			if (IsInteractable() && EventSystem.current != null)
				EventSystem.current.SetSelectedGameObject(gameObject, eventData);
			m_PointerDown = true;
		}

		public virtual void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			m_PointerDown = false;
		}

		public virtual void OnPointerEnter(PointerEventData eventData) { m_PointerInside = true; }

		public virtual void OnPointerExit(PointerEventData eventData) { m_PointerInside = false; }

		public virtual void OnSelect(BaseEventData eventData) { m_Selected = true; }

		public virtual void OnDeselect(BaseEventData eventData) { m_Selected = false; }
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent { }

		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		public ButtonClickedEvent onClick
		{
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}

		void Press()
		{
			if (!IsActive() || !IsInteractable())
				return;
			m_OnClick.Invoke();
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			Press();
		}

		public virtual void OnSubmit(BaseEventData eventData) { Press(); }
	}

	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		public enum ToggleTransition { None = 0, Fade = 1 }

		[Serializable]
		public class ToggleEvent : UnityEvent<bool> { }

		[SerializeField] bool m_IsOn;
		[SerializeField] ToggleGroup m_Group;
		public ToggleTransition toggleTransition = ToggleTransition.Fade;
		/// <summary>
		/// This stub never shows, hides or fades graphic when isOn changes. Unity's Toggle
		/// cross-fades its alpha according to toggleTransition.
		/// </summary>
		public Graphic graphic;
		public ToggleEvent onValueChanged = new ToggleEvent();

		public ToggleGroup group
		{
			get { return m_Group; }
			set
			{
				if (m_Group != null)
					m_Group.UnregisterToggle(this);
				m_Group = value;
				if (m_Group != null && IsActive())
				{
					m_Group.RegisterToggle(this);
					if (m_IsOn)
						m_Group.NotifyToggleOn(this);
				}
			}
		}

		public bool isOn
		{
			get { return m_IsOn; }
			set { Set(value, true); }
		}

		public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

		void Set(bool value, bool sendCallback)
		{
			if (m_IsOn == value)
				return;
			bool inGroup = m_Group != null && IsActive();
			// The last toggle on in a group that must keep one on stays on.
			if (!value && inGroup && !m_Group.allowSwitchOff && !m_Group.AnyOtherToggleOn(this))
				return;
			m_IsOn = value;
			if (value && inGroup)
				m_Group.NotifyToggleOn(this, sendCallback);
			// A toggle being loaded (still an asset) takes its value without telling anyone.
			if (sendCallback && !(m_GameObject != null && m_GameObject.isAsset))
				onValueChanged.Invoke(m_IsOn);
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			if (m_Group != null)
			{
				m_Group.RegisterToggle(this);
				if (m_IsOn)
					m_Group.NotifyToggleOn(this);
			}
		}

		protected override void OnDisable()
		{
			if (m_Group != null)
				m_Group.UnregisterToggle(this);
			base.OnDisable();
		}

		void InternalToggle()
		{
			if (!IsActive() || !IsInteractable())
				return;
			isOn = !isOn;
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			InternalToggle();
		}

		public virtual void OnSubmit(BaseEventData eventData) { InternalToggle(); }
	}

	public class ToggleGroup : UIBehaviour
	{
		[SerializeField] bool m_AllowSwitchOff;
		[NonSerialized] List<Toggle> m_Toggles = new List<Toggle>();

		public bool allowSwitchOff { get { return m_AllowSwitchOff; } set { m_AllowSwitchOff = value; } }

		List<Toggle> toggles
		{
			get
			{
				if (m_Toggles == null)
					m_Toggles = new List<Toggle>();
				m_Toggles.RemoveAll(t => t == null);
				return m_Toggles;
			}
		}

		public void RegisterToggle(Toggle toggle)
		{
			if (!toggles.Contains(toggle))
				toggles.Add(toggle);
		}

		public void UnregisterToggle(Toggle toggle) { toggles.Remove(toggle); }

		// Turns every other toggle of the group off.
		public void NotifyToggleOn(Toggle toggle) { NotifyToggleOn(toggle, true); }

		/// <summary>
		/// Unity throws an ArgumentException when the toggle is null or not registered in this
		/// group. This stub makes no such check and turns every other registered toggle off.
		/// </summary>
		public void NotifyToggleOn(Toggle toggle, bool sendCallback)
		{
			foreach (var t in toggles.ToArray())
			{
				if (t == toggle)
					continue;
				if (sendCallback)
					t.isOn = false;
				else
					t.SetIsOnWithoutNotify(false);
			}
		}

		public bool AnyTogglesOn() { return toggles.Exists(t => t.isOn); }

		internal bool AnyOtherToggleOn(Toggle toggle) { return toggles.Exists(t => t != toggle && t.isOn); }

		public IEnumerable<Toggle> ActiveToggles() { return toggles.FindAll(t => t.isOn); }

		public void SetAllTogglesOff() { SetAllTogglesOff(true); }

		public void SetAllTogglesOff(bool sendCallback)
		{
			bool old = m_AllowSwitchOff;
			m_AllowSwitchOff = true;
			foreach (var t in toggles.ToArray())
			{
				if (sendCallback)
					t.isOn = false;
				else
					t.SetIsOnWithoutNotify(false);
			}
			m_AllowSwitchOff = old;
		}
	}
}

/*
 * Turns drags along one axis of a UI rect into a springy offset that steps a list by one item each
 * time it passes incrementRadius, and turns short taps into focus or side-step callbacks. Drag
 * handlers move position directly. Update lets it coast with the release velocity, eases it back
 * to zero and asks onDirectionIncrement whether a step is allowed. Setting pause zeroes all motion
 * in every handler and every frame.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class SnapListController : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
{
	public RectTransform.Axis cycleAxis;
	[SerializeField] float incrementRadius = 200f;
	[SerializeField] float velocityDampRate = 0.15f;
	[SerializeField] float incrementSettleRate = 0.2f;

	[SerializeField] bool tapNavigation = false;
	
	float position = 0f;
	float velocity = 0f;
	float refVelocity = 0f;
	float refSettle = 0f;
	
	public Func<int, bool> onDirectionIncrement = (int direction) => { return true; };
	public Action onFocusClick;

	private int axis {  get { return (int)cycleAxis; } }

	bool dragging = false;

	public bool pause = false;
	public float clickTravelThreshold = 32f;
	public float clickTimingThreshold = 0.15f;

	[SerializeField] bool reverseInput = false;

	RectTransform rect;

	Vector2 pointerDownPos;
	float pointerDownTime;

	/// <summary>
	/// Coordinate that taps are measured from: the rect's position on the axis less half its
	/// sizeDelta.
	/// </summary>
	private float posZero { get { return rect.position[axis] - rect.sizeDelta[axis]/2f; } }

	/// <summary>
	/// A full step spans 2 * incrementRadius, so with radius 200 a position of 100 gives 0.25.
	/// </summary>
	public float progression { get { return position/incrementRadius/2f; } }

	void Awake()
	{
		rect = transform as RectTransform;
	}

	void Update()
	{
		if(pause)
		{
			velocity = position = 0f;
			dragging = false;
			return;
		}

		if(!dragging)
		{
			velocity = Mathf.SmoothDamp(velocity, 0f, ref refVelocity, velocityDampRate);
			position = Mathf.SmoothDamp(position + velocity, 0f, ref refSettle, incrementSettleRate);
		}

		// Past the radius the list is asked to move one item. If it does, the offset jumps a full
		// step (210 becomes -190 with radius 200) so motion continues. If it refuses, the offset
		// is held at the edge and coasting stops.
		if(Mathf.Abs(position) > incrementRadius)
		{
			int dirInput = (int)Mathf.Sign(position);

			if(onDirectionIncrement(dirInput))
			{
				position -= incrementRadius * 2f * dirInput;
			}
			else
			{
				position = Mathf.Clamp(position, -incrementRadius, incrementRadius);
				velocity = 0f;
			}
		}
	}
	
	public void OnDrag(PointerEventData e)
	{
		if(pause)
		{
			velocity = position = 0f;
			dragging = false;
			return;
		}
		
		// The axis delta is subtracted unless reverseInput is set.
		position += reverseInput ? e.delta[axis] : -e.delta[axis];
	}

	public void OnBeginDrag(PointerEventData e)
	{
		if(pause)
		{
			velocity = position = 0f;
			dragging = false;
			return;
		}

		dragging = true;
	}

	public void OnEndDrag(PointerEventData e)
	{
		if(pause)
		{
			velocity = position = 0f;
			dragging = false;
			return;
		}

		// The last drag delta becomes the release velocity that Update damps and adds to position.
		velocity = reverseInput ? e.delta[axis] : -e.delta[axis];
		dragging = false;
	}

	public void OnPointerClick(PointerEventData e)
	{
		if(pause)
		{
			velocity = position = 0f;
			dragging = false;
			return;
		}

		if(!tapNavigation || dragging || pause)
			return;
	
		float tapPos = e.position[axis] - posZero;

		if(onDirectionIncrement != null && Mathf.Abs(tapPos) > incrementRadius)
			onDirectionIncrement((int)Mathf.Sign(tapPos));
	}

	public void OnPointerDown(PointerEventData e)
	{
		pointerDownTime = Time.time;
		pointerDownPos = e.position;
	}

	public void OnPointerUp(PointerEventData e)
	{
		if(onFocusClick == null)
			return;
		
		bool timedClick = Time.time - pointerDownTime < clickTimingThreshold;
		// This compares squared pixels, so 32 allows under about 5.7 pixels of travel.
		bool travelClick = (pointerDownPos - e.position).sqrMagnitude < clickTravelThreshold;
		bool clickInward = Mathf.Abs(e.position[axis] - posZero) < incrementRadius;

		if(timedClick && travelClick && clickInward)
			onFocusClick();
	}
}

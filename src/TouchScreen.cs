using System;
using UnityEngine;

/// <summary>
/// Turns the fingers on the screen into events with the position in screen pixels: a touch-down
/// when a finger begins to touch, a tap when it lifts. With no touches, the left mouse button
/// is one touch.
/// </summary>
public class TouchScreen : MonoBehaviour
{
	public event Action<Vector3> OnTouchDownEvent;
	public event Action<Vector3> OnTapEvent;

	void Update()
	{
		if (Input.touchCount > 0)
		{
			foreach (Touch touch in Input.touches)
			{
				Vector3 pos = new Vector3(touch.position.x, touch.position.y, 0);
				if (touch.phase == TouchPhase.Began)
				{
					this.RaiseTouchDown(pos);
				}
				else if (touch.phase == TouchPhase.Ended)
				{
					this.RaiseTap(pos);
				}
			}
		}
		else
		{
			if (Input.GetMouseButtonDown(0))
			{
				this.RaiseTouchDown(Input.mousePosition);
			}
			if (Input.GetMouseButtonUp(0))
			{
				this.RaiseTap(Input.mousePosition);
			}
		}
	}

	void RaiseTouchDown(Vector3 pos)
	{
		if (this.OnTouchDownEvent != null)
			this.OnTouchDownEvent(pos);
	}

	void RaiseTap(Vector3 pos)
	{
		if (this.OnTapEvent != null)
			this.OnTapEvent(pos);
	}
}

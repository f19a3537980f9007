// Replacement for the HSV colour picker plug-in: it keeps the colour as hue, saturation and
// value, and tells its listeners when a colour is picked.
using System;
using UnityEngine;
using UnityEngine.Events;

public class HSVPicker : MonoBehaviour
{
	[Serializable]
	public class ColorChangedEvent : UnityEvent<Color> { }

	public ColorChangedEvent onValueChanged = new ColorChangedEvent();

	public Color currentColor = Color.white;
	/// <summary>The picker's inputs, each 0..1.</summary>
	public float hue, saturation, value;

	/// <summary>Sets the colour without telling the listeners.</summary>
	public void AssignColor(Color color)
	{
		currentColor = color;
		float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b)), min = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
		float d = max - min;
		value = max;
		saturation = max > 0 ? d / max : 0;
		float h = d == 0 ? 0 : max == color.r ? (color.g - color.b) / d : max == color.g ? 2 + (color.b - color.r) / d : 4 + (color.r - color.g) / d;
		hue = (h / 6 + 1) % 1;
	}

	/// <summary>Shows the assigned colour on the inputs: the colour again from hue, saturation and value.</summary>
	public void UpdateInputs()
	{
		float h = hue * 6, c = value * saturation, x = c * (1 - Math.Abs(h % 2 - 1)), m = value - c;
		int sector = (int)h % 6;
		float r = sector == 0 || sector == 5 ? c : sector == 1 || sector == 4 ? x : 0;
		float g = sector == 1 || sector == 2 ? c : sector == 0 || sector == 3 ? x : 0;
		float b = sector == 3 || sector == 4 ? c : sector == 2 || sector == 5 ? x : 0;
		currentColor = new Color(r + m, g + m, b + m, currentColor.a);
	}

	/// <summary>
	/// Not the plug-in's: the player program's and the tests' way to pick a colour as a person
	/// would, "r,g,b" from 0 to 1. The listeners get the picked colour.
	/// </summary>
	public void PickColor(string rgb)
	{
		string[] parts = rgb.Split(',');
		Color color = new Color(float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
			float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
			float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
		AssignColor(color);
		UpdateInputs();
		onValueChanged.Invoke(currentColor);
	}
}

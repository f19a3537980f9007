using System.Collections.Generic;
using UnityEngine;

public static class GFXUtils
{
	/// <summary>
	/// The same colour with its alpha replaced.
	/// </summary>
	public static Color ColorWithAlpha(Color color, float alpha)
	{
		color.a = alpha;
		return color;
	}

	/// <summary>
	/// The same colour with its alpha multiplied.
	/// </summary>
	public static Color ColorWithMultAlpha(Color color, float alphaMultiplier)
	{
		color.a *= alphaMultiplier;
		return color;
	}

	/// <summary>
	/// The sprite drawn on top at the tapped screen pixel: the highest sortingOrder, then the
	/// nearest to the camera. Null when no active sprite is there.
	/// </summary>
	public static SpriteRenderer GetFrontmostSpriteAtTapPos(this Camera camera, Vector3 tapPos)
	{
		SpriteRenderer frontmost = null;
		foreach (SpriteRenderer sprite in GetSpritesAtTapPos(camera, tapPos))
		{
			if (frontmost == null
				|| sprite.sortingOrder > frontmost.sortingOrder
				|| (sprite.sortingOrder == frontmost.sortingOrder && sprite.transform.position.z <= frontmost.transform.position.z))
			{
				frontmost = sprite;
			}
		}
		return frontmost;
	}

	/// <summary>
	/// Every active sprite whose bounds hold the tapped point; empty when there is none.
	/// </summary>
	public static List<SpriteRenderer> GetSpritesAtTapPos(Camera camera, Vector3 tapPos)
	{
		Vector3 worldPos = camera.ScreenToWorldPoint(tapPos);
		List<SpriteRenderer> sprites = new List<SpriteRenderer>();
		foreach (SpriteRenderer sprite in Object.FindObjectsOfType<SpriteRenderer>())
		{
			Bounds bounds = sprite.bounds;
			if (sprite.enabled && sprite.sprite != null
				&& worldPos.x >= bounds.min.x && worldPos.x <= bounds.max.x
				&& worldPos.y >= bounds.min.y && worldPos.y <= bounds.max.y)
			{
				sprites.Add(sprite);
			}
		}
		return sprites;
	}

	public static bool AreSpriteBoundsColliding(SpriteRenderer a, SpriteRenderer b)
	{
		return a.bounds.Intersects(b.bounds);
	}
}

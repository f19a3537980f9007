/// <summary>
/// Holds a single public, mutable static release flag, set to true.
/// </summary>
public static class GameVersion
{
	public static bool RELEASE = true;
}

/*
 * Keeps one color per player index, up to the number of built-in defaults, loaded lazily from
 * PlayerPrefs with the defaults as fallback and written back whenever a color is set or reset.
 * Other code reads colors through it, with or without a given alpha, and as rich-text markup.
 */
using UnityEngine;

public static class PlayersColors {
    private static Color[] DEFAULT_COLORS = new []{
        new Color(0.2f, 0.59607846f, 1f, 1f),
        new Color(1f, 0.2f, 0.8f, 1f),
        new Color(1f, 0.8f, 0f, 1f),
        new Color(0.4f, 0.8f, 0f, 1),
        new Color(1f, 0.5176471f, .2f, 1f),
        new Color(1f/3f, 0f, 1f, 1f),
        new Color(1f, .2f, .2f, 1f),
        new Color(0f, .8f, .8f, 1f),
        new Color(.6f, .2f, .2f, 1f),
        new Color(0f, .6f, .4f, 1f),
        new Color(.8f, .4f, 0f, 1f),
        new Color(.6f, .8f, .6f, 1f),
    };

    private static Color[] colors;

    public static Color GetColorOfPlayer(int player) {
        if(colors == null) {
            Load();
        }
        return colors[player];
    }

    public static int GetNumColors() {
        return DEFAULT_COLORS.Length;
    }

    /// <summary>
    /// Expects the colors to be loaded already, by Load or a GetColorOfPlayer call, since it
    /// indexes the array directly.
    /// </summary>
    public static void SetColorOfPlayer(int player, Color color) {
        colors[player] = color;
        SaveColorOfPlayer(player);
    }

    public static void Load() {
        colors = new Color[DEFAULT_COLORS.Length];

        for(var i=0;i<colors.Length;i++) {
            LoadColorOfPlayer(i);
        }
    }

    private static void LoadColorOfPlayer(int player) {
        // Three float keys per player, one per channel; alpha isn't stored, so loaded colors are
        // opaque.
        var r = PlayerPrefs.GetFloat("player_"+player+"_color_r", DEFAULT_COLORS[player].r);
        var g = PlayerPrefs.GetFloat("player_"+player+"_color_g", DEFAULT_COLORS[player].g);
        var b = PlayerPrefs.GetFloat("player_"+player+"_color_b", DEFAULT_COLORS[player].b);
        colors[player] = new Color(r, g, b);
    }

    private static void SaveColorOfPlayer(int player) {
        PlayerPrefs.SetFloat("player_" + player + "_color_r", colors[player].r);
        PlayerPrefs.SetFloat("player_" + player + "_color_g", colors[player].g);
        PlayerPrefs.SetFloat("player_" + player + "_color_b", colors[player].b);
    }

    public static void ResetToDefaults() {
        for(var i=0;i<colors.Length;i++) {
            colors[i] = DEFAULT_COLORS[i];
            SaveColorOfPlayer(i);
        }
    }

    public static Color GetColorOfPlayerWithAlpha(int player, float alpha) {
        return GFXUtils.ColorWithAlpha(GetColorOfPlayer(player), alpha);
    }

    /// <summary>
    /// The number is shown one-based, so player 0 appears as 1, inside a color tag holding the
    /// player's RGBA hex.
    /// </summary>
    public static string GetPlayerNumberPlus1AsColoredString(int player) {
        return "<color=#" + ColorUtility.ToHtmlStringRGBA(GetColorOfPlayer(player)) + ">"+(player+1)+"</color>";
    }
}

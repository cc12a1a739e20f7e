using UnityEngine;

namespace SukunaMod;

/// <summary>
/// The controls menu: while the game's menu is open, every technique of the power the local
/// player holds, one row each, in menu order. The HUD hides its rail while this is up.
/// </summary>
internal sealed class SukunaPanel : MonoBehaviour
{
    internal static bool Active;
    private static readonly string[] Head = { "TECHNIQUE", "KEY", "COST", "COOLDOWN", "FINGERS", "" };
    /// <summary>Column starts at 1080 rows; the last one is the hint.</summary>
    private static readonly float[] Cols = { 0f, 250f, 320f, 390f, 490f, 570f };
    private GUIStyle style;

    private void Update()
    {
        Active = PowerHud.Current != null && MenuManager.instance && MenuManager.instance.currentMenuPage;
    }

    private void OnDisable() => Active = false;

    private void OnGUI()
    {
        if (!Active || Event.current.type != EventType.Repaint) return;
        float s = Mathf.Max(0.5f, Screen.height / 1080f);
        style ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
        style.fontSize = Mathf.RoundToInt(16f * s);
        TechInfo[] techs = PowerHud.Current.Techs;
        float row = 28f * s;
        Rect g = Hud.GameScreenRect();
        // Right half of the game view, clear of the game's menu, vertically centred; GUI's y
        // runs from the top, gameRect's from the bottom.
        float x = g.xMax - 700f * s, y = Screen.height - g.center.y - (techs.Length + 1) * row * 0.5f;
        Row(x, y, s, row, Head, new Color(1f, 0.8f, 0.75f));
        foreach (TechInfo t in techs)
        {
            y += row;
            Row(x, y, s, row, new[] { t.Name, t.KeyName, t.Cost.ToString("0.#"), t.Cooldown > 0f ? t.Cooldown + " s" : "-",
                t.UnlockEntry == null ? "-" : t.Unlock.ToString(), t.Hint }, Color.white);
        }
        GUI.color = Color.white;
    }

    private void Row(float x, float y, float s, float h, string[] cells, Color color)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            Hud.Text(new Rect(x + Cols[i] * s, y, (i + 1 < Cols.Length ? Cols[i + 1] - Cols[i] : 130f) * s, h), cells[i], style, color);
        }
    }
}

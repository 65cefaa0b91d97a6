using System;
using UnityEngine;

namespace LeMatrix {

// ---------------------------------------------------------------------------
// RoomOverlay — the names RoomView hands us, drawn where the tile sits
// ---------------------------------------------------------------------------
// Each repaint the overlay draws RoomView's labels, its status list and its note:
//   * WorldToViewportPoint — world → [0,1]² with z = depth in front of the
//     camera. Points at `z <= 0.2` or outside a slightly widened viewport
//     are skipped.
//   * CalcSize is cached against the string it was measured for, so it only
//     runs when the text changes.
//   * Font size follows `Screen.height / 72`, never below 11 (labels and the
//     list use two less, never below 10; the note uses four more).
//
// The styles derive from `GUI.skin.label` with their own `fontSize`,
// alignment and `fontStyle`. `richText = false` keeps RoomView's strings
// literal.

internal sealed class RoomOverlay : MonoBehaviour {

    private GUIStyle  _label;
    private GUIStyle  _list;
    private GUIStyle  _note;
    private readonly GUIContent _content = new GUIContent();
    private string    _listFor;     private Vector2 _listSize;
    private string    _noteFor;     private Vector2 _noteSize;
    /// <summary>
    /// -1 never equals a screen height, so the first call always builds.
    /// </summary>
    private int       _fontFor = -1;
    private Texture2D _bg;          // 1×1, shared by the label backing and the panels

    private void OnGUI()
    {
        try { Draw(); }
        catch (Exception e) { Safe.Report("RoomOverlay.OnGUI", e); }
    }

    // Drawn on the repaint event only.
    private void Draw()
    {
        Event ev = Event.current;
        // OnGUI also runs for layout and input events, and only Repaint draws.
        if (ev == null || ev.type != EventType.Repaint || !RoomView.On) return;
        EnsureStyles();
        DrawLabels();
        DrawList();
        DrawNote();
    }

    private void EnsureStyles()
    {
        int sh = Screen.height;
        // Styles are rebuilt only on the first call or when the screen height changes. At 1080
        // high, size is 15, labels and the list get 13 and the note 19. At 600 high, size is 11,
        // labels get 10 and the note 15.
        if (_label != null && _fontFor == sh) return;
        _fontFor = sh;

        if (_bg == null)
        {
            // HideAndDontSave keeps the texture from being unloaded with the scene.
            _bg = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
            _bg.Apply();                // one upload
        }

        // Derive against the active GUI skin each rebuild, *not* a stashed
        // _skin — GUI.skin can be torn down on scene change while the
        // behaviour lives on, and a property initializer only runs once.
        int   size = Mathf.Max(11, Mathf.RoundToInt(sh / 72f));
        _label = new GUIStyle(GUI.skin.label)
        {
            fontSize  = Mathf.Max(10, size - 2),
            wordWrap  = false, richText = false,
            alignment = TextAnchor.MiddleCenter,
        };
        _list = new GUIStyle(GUI.skin.label)
        {
            fontSize  = Mathf.Max(10, size - 2),
            wordWrap  = false, richText = false,
            alignment = TextAnchor.UpperLeft,
        };
        _list.normal.textColor = Color.white;
        _note = new GUIStyle(GUI.skin.label)
        {
            fontSize  = size + 4,
            wordWrap  = false, richText = false,
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
        };
        // CalcSize cached against the font, so a rebuild must also cascade.
        _listFor = null;
        _noteFor = null;
        // Entries keep sizes measured with the old font, so clearing SizeFor makes each one
        // measure again.
        foreach (RoomView.Entry e in RoomView.Entries) e.SizeFor = null;
        foreach (RoomView.Entry e in RoomView.Cands ) e.SizeFor = null;
    }

    // The round's active camera while it is enabled, otherwise the local
    // player's own gameplay camera.
    private static Camera ViewCamera()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null) return null;
        if (sor.activeCamera != null && sor.activeCamera.isActiveAndEnabled)
            return sor.activeCamera;
        var p = sor.localPlayerController;
        return p != null ? p.gameplayCamera : null;
    }

    private void DrawLabels()
    {
        Camera cam = ViewCamera();
        if (cam == null) return;
        Vector3 me = cam.transform.position;

        // The fixed entries are always drawn.
        for (int i = 0; i < RoomView.Entries.Count; i++)
            Label(cam, RoomView.Entries[i], 0f);

        // The candidates only when visible, within 25 units of the camera,
        // and not on a tile that already has an entry label.
        if (RoomView.CandsVisible)
            for (int i = 0; i < RoomView.Cands.Count; i++)
            {
                var e = RoomView.Cands[i];
                // 625 is 25 squared, so the check needs no square root.
                if ((e.Anchor - me).sqrMagnitude > 625f) continue;
                if (Busy(e.Tile)) continue;
                Label(cam, e, 0f);
            }
    }

    // A candidate on a tile that already has an entry would be a second label.
    private static bool Busy(int tile)
    {
        for (int i = 0; i < RoomView.Entries.Count; i++)
            if (RoomView.Entries[i].Tile == tile) return true;
        return false;
    }

    private void Label(Camera cam, RoomView.Entry e, float dy)
    {
        if (string.IsNullOrEmpty(e.Label)) return;
        Color c = RoomView.ColourOf(e);
        if (c.a <= 0.02f) return;
        Vector3 v = cam.WorldToViewportPoint(e.Anchor);
        // The 0.1 margin keeps labels whose anchor sits just off screen, so they can still show
        // partly at the edge.
        if (v.z <= 0.2f || v.x < -0.1f || v.x > 1.1f || v.y < -0.1f || v.y > 1.1f) return;

        _content.text = e.Label;
        // The cache compares string references, not contents, so it costs nothing per frame. A new
        // string with equal text is measured again, and a null SizeFor always forces a measure.
        if ((object)e.SizeFor != (object)e.Label) { e.Size = _label.CalcSize(_content); e.SizeFor = e.Label; }

        float cx = v.x * Screen.width  - e.Size.x * 0.5f;
        // Viewport y grows upward and GUI y grows downward, hence 1 - v.y.
        float cy = (1f - v.y) * Screen.height - e.Size.y * 0.5f + dy;
        var bg = new Rect(cx - 3f, cy - 1f, e.Size.x + 6f, e.Size.y + 2f);
        Color old = GUI.color;
        // The shared backing texture is tinted by the label's alpha. GUI.color is restored so
        // later draws keep full opacity.
        GUI.color = new Color(1f, 1f, 1f, c.a);
        GUI.DrawTexture(bg, _bg);
        GUI.color = old;
        // All labels share one style, so its colour is set before each draw.
        _label.normal.textColor = c;
        GUI.Label(new Rect(cx, cy, e.Size.x, e.Size.y), _content, _label);
    }

    private void DrawList()
    {
        string t = RoomView.StatusText;
        if (string.IsNullOrEmpty(t)) return;
        _content.text = t;
        if ((object)_listFor != (object)t) { _listSize = _list.CalcSize(_content); _listFor = t; }
        // Width is capped at 45% of the screen. With wordWrap off, longer lines are clipped.
        float w = Mathf.Min(_listSize.x, Screen.width * 0.45f), h = _listSize.y;
        const float x = 8f;
        float y = Screen.height * 0.30f;
        GUI.DrawTexture(new Rect(x, y, w + 12f, h + 8f), _bg);
        GUI.Label(new Rect(x + 6f, y + 4f, w, h), _content, _list);
    }

    private void DrawNote()
    {
        string t = RoomView.NoteText;
        float alpha = RoomView.NoteUntil - Time.realtimeSinceStartup;
        if (string.IsNullOrEmpty(t) || alpha <= 0f) return;
        // Alpha is the seconds left, clamped to 1. With 0.5 s left the note draws at half opacity.
        alpha = Mathf.Clamp01(alpha);       // fades over the last second
        _content.text = t;
        if ((object)_noteFor != (object)t) { _noteSize = _note.CalcSize(_content); _noteFor = t; }
        float w = Mathf.Min(_noteSize.x, Screen.width - 20f), h = _noteSize.y;
        float x = (Screen.width - w) * 0.5f;
        float y = Screen.height * 0.16f;
        Color old = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.DrawTexture(new Rect(x - 10f, y - 4f, w + 20f, h + 8f), _bg);
        _note.normal.textColor = new Color(1f, 0.9f, 0.35f, 1f);
        GUI.Label(new Rect(x, y, w, h), _content, _note);
        GUI.color = old;
    }
}
} // namespace LeMatrix

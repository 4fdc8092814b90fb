/*
 * Runs a sewing overlay on a UI layer: two tool buttons on a shelf below the basket, thread seams
 * between part cells, a loose thread hanging from the needle, and a snip animation after a cut.
 * Click handles pointer input: the tool buttons pick or drop a tool, the scissors cut the seam
 * nearest the click, and the needle pierces cells in turn through the round's StartSeam and
 * Pierce, reporting each change through the changed callback. Tick follows the mouse, counts down
 * the pull, snip and knotted timers and steps a small Verlet rope from the last hole to the
 * cursor. It then marks the layer dirty so Draw rebuilds the mesh from flat-coloured quads and
 * fans. Bind must supply a round first, since every entry point returns early while the round is
 * null or cannot be arranged.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// Шитьё деталей: под корзиной — полка с иглой с нитью и ножницами.
internal sealed class WorkshopSewingUI
{
    /// <summary>
    /// Hand means no tool is held; Equipped is true for either of the other two.
    /// </summary>
    private enum Tool { Hand, Needle, Scissors }
    private const int SlotCount = WorkshopOrdersSO.SLOT_COUNT;
    private const int SeamStitches = WorkshopRound.HOLES_PER_SEAM;
    private static readonly Color32 Thread = new(200, 74, 83, 255);
    private static readonly Color32 Shadow = new(54, 25, 23, 255);
    private static readonly Color32 Brass = new(198, 151, 83, 255);
    /// <summary>
    /// The order in which Draw paints the buttons; Button places the needle left of the shelf
    /// centre and the scissors right of it.
    /// </summary>
    private static readonly Tool[] Tools = { Tool.Needle, Tool.Scissors };

    private readonly RitualLinksUI _layer;
    private readonly RectTransform _area;
    private readonly RectTransform _basket;
    private readonly WorkshopPlaceUI[] _cells;
    private readonly TMP_Text _hint;
    private readonly Image _needle, _scissors, _held;
    private readonly Action _changed;
    private readonly Func<int, WorkshopPlaceUI> _viewAt;
    private WorkshopRound _round;
    /// <summary>
    /// _pair is the seam the needle is sewing and stays null until a second hole is made;
    /// _hoverSeam is drawn white while the scissors point at it.
    /// </summary>
    private WorkshopRound.Seam _pair, _hoverSeam;
    private Tool _tool = Tool.Hand;
    /// <summary>
    /// _source is the cell of the last pierced hole, or -1 when no thread is anchored; _hoverSlot
    /// is the cell under the cursor, marked with a ring.
    /// </summary>
    private int _source = -1, _hoverSlot = -1;
    /// <summary>
    /// _hole is a uv inside the _source cell, 0..1 from its min corner; _cursor is in the layer's
    /// local space.
    /// </summary>
    private Vector2 _hole, _cursor;
    /// <summary>
    /// Ten rope points with their previous positions for Verlet; the first and last are pinned each
    /// step.
    /// </summary>
    private readonly Vector2[] _rope = new Vector2[10], _previous = new Vector2[10];
    private bool _ropeReady;
    /// <summary>
    /// _pull drops from 1 to 0 at 4 per second to sag a new stitch, _snip drops at 3.5 per second
    /// for the cut animation, and _knotted counts seconds of the secured hint.
    /// </summary>
    private float _pull, _knotted, _snip;
    private Vector2 _cutPoint, _cutAxis;

    public bool Equipped => _tool != Tool.Hand;
    internal bool NeedleEquipped => _tool == Tool.Needle;
    internal RectTransform NeedleIcon => _needle.rectTransform;
    internal RectTransform ScissorsIcon => _scissors.rectTransform;
    internal RectTransform HeldIcon => _held.rectTransform;
    internal TMP_Text Hint => _hint;

    /// <summary>
    /// The four children are looked up by name, so the layer must contain all of them or
    /// GetComponent runs on a null and throws.
    /// </summary>
    internal WorkshopSewingUI(RitualLinksUI layer, RectTransform basket, WorkshopPlaceUI[] cells,
        Func<int, WorkshopPlaceUI> viewAt, Action changed)
    {
        _layer = layer;
        _area = layer.rectTransform;
        _basket = basket;
        _cells = cells;
        _changed = changed;
        _viewAt = viewAt;
        layer.Sewing = this;
        _needle = _area.Find("Игла с нитью").GetComponent<Image>();
        _scissors = _area.Find("Ножницы").GetComponent<Image>();
        _held = _area.Find("Инструмент в руке").GetComponent<Image>();
        _hint = _area.Find("Подсказка шитья").GetComponent<TMP_Text>();
    }

    /// <summary>
    /// Rebinding drops any held tool, thread and hover state before the first Refresh.
    /// </summary>
    internal void Bind(WorkshopRound round)
    {
        _round = round;
        _tool = Tool.Hand;
        ResetNeedle();
        _hoverSeam = null;
        _hoverSlot = -1;
        Refresh();
    }

    /// <summary>
    /// Leaves _tool and _hoverSeam alone but clears the animation timers, so any caller that starts
    /// a snip or a knot must set that timer after calling this.
    /// </summary>
    private void ResetNeedle()
    {
        _source = -1;
        _pair = null;
        _ropeReady = false;
        _pull = 0f;
        _knotted = 0f;
        _snip = 0f;
    }

    /// <summary>
    /// Bottom centre of the basket, moved into layer space and lowered 19 units; both buttons and
    /// the hint hang from this point.
    /// </summary>
    private Vector2 Shelf()
    {
        var centre = new Vector2(_basket.rect.center.x, _basket.rect.yMin);
        return (Vector2)_area.InverseTransformPoint(_basket.TransformPoint(centre)) + Vector2.down * 19f;
    }

    private Rect Button(Tool tool)
    {
        // With a basket 200 wide the centres sit 49 units left and right and each box is 92 wide,
        // which leaves a 6-unit gap between them.
        var centre = Shelf() + Vector2.right * (_basket.rect.width * 0.245f * (tool == Tool.Needle ? -1 : 1));
        var size = new Vector2(_basket.rect.width * 0.46f, 29f);
        return new Rect(centre - size / 2f, size);
    }

    internal void Refresh()
    {
        // The whole layer is hidden while there is no round or the round cannot be arranged, which
        // also hides its drawing.
        bool active = _round != null && _round.CanArrange;
        _layer.gameObject.SetActive(active);
        if (!active) return;
        // Moving to the last sibling draws the overlay above the other children of its parent.
        _area.SetAsLastSibling();
        PlaceIcon(_needle, Tool.Needle);
        PlaceIcon(_scissors, Tool.Scissors);
        _held.gameObject.SetActive(Equipped);
        if (Equipped)
        {
            _held.sprite = _tool == Tool.Needle ? _needle.sprite : _scissors.sprite;
            var source = _held.sprite.rect.size;
            // Scales the sprite to 49 units wide and keeps its aspect: a 98×40 sprite becomes
            // 49×20.
            _held.rectTransform.sizeDelta = source * (49 / source.x);
            // A pivot near the lower left corner puts that point of the sprite on the cursor.
            _held.rectTransform.pivot = _tool == Tool.Needle ? new Vector2(0.028f, 0.050f) : new Vector2(0.032f, 0.090f);
            _held.rectTransform.anchoredPosition = _cursor;
        }
        _hint.rectTransform.anchoredPosition = Shelf() + Vector2.down * 28f;
        _hint.text = "Игла с нитью     ·     Ножницы";
        // An unstarted round overrides every tool hint, and the secured hint is shown only once
        // the hand is empty again.
        if (Equipped && !_round.Started)
            _hint.text = "Сначала установи голову";
        else if (_tool == Tool.Scissors)
            _hint.text = "Нажми на нить, чтобы разрезать";
        else if (_tool == Tool.Needle)
        {
            string action = _source < 0 ? "Проколи первую часть"
                : _pair == null ? "Проколи соседнюю часть"
                : _pair.Count == 2 ? "Вернись к первой части" : "Проколи вторую часть";
            // Counts holes made so far: 0 before the first pierce, 1 after it, then the seam's own
            // Count, shown against SeamStitches.
            int step = _pair?.Count ?? (_source >= 0 ? 1 : 0);
            _hint.text = $"{action}   ·   {step}/{SeamStitches}";
        }
        else if (_knotted > 0f)
            _hint.text = $"Шов закреплён   ·   {SeamStitches}/{SeamStitches}";
        _layer.SetVerticesDirty();
    }

    private void PlaceIcon(Image image, Tool tool)
    {
        var box = Button(tool);
        image.rectTransform.anchoredPosition = box.center;
        // Shrunk so the icon sits inside the one-unit border Draw paints around each button.
        image.rectTransform.sizeDelta = box.size - new Vector2(4, 2);
        // The icon on the shelf is hidden while its tool is held, because _held shows it at the
        // cursor.
        image.enabled = _tool != tool;
    }

    /// <summary>
    /// Maps a uv in a cell to layer space: (0,0) is the cell's min corner and (0.5,0.5) its centre.
    /// </summary>
    private Vector2 Point(int slot, Vector2 uv)
    {
        var panel = (RectTransform)_cells[slot].transform;
        return _area.InverseTransformPoint(
            panel.TransformPoint(panel.rect.min + Vector2.Scale(panel.rect.size, uv)));
    }

    /// <summary>
    /// Returns the first cell under the point that the needle may pierce next, with the hit's uv
    /// inside it, or -1 and a default uv.
    /// </summary>
    private int Slot(Vector2 local, Camera camera, out Vector2 uv)
    {
        var world = _area.TransformPoint(local);
        var screen = RectTransformUtility.WorldToScreenPoint(camera, world);
        for (int i = 0; i < SlotCount; i++)
        {
            if (!_round.CanPierce(i)) continue;
            // Before a seam exists a cell qualifies only if it is the source or can start a seam
            // with it; once a seam exists only the cell the seam expects next at SlotAt(Count)
            // qualifies.
            bool viable = _source < 0 || _pair != null || i == _source || _round.CanStartSeam(_source, i);
            if (!viable || (_pair != null && i != _pair.SlotAt(_pair.Count))) continue;
            var panel = (RectTransform)_cells[i].transform;
            var at = (Vector2)panel.InverseTransformPoint(world);
            if (!_cells[i].ContainsPart(screen, camera)) continue;
            uv = new Vector2((at.x - panel.rect.xMin) / panel.rect.width,
                (at.y - panel.rect.yMin) / panel.rect.height);
            return i;
        }
        uv = default;
        return -1;
    }

    private bool Local(Vector2 screen, Camera camera, out Vector2 local) =>
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_area, screen, camera, out local);

    /// <summary>
    /// The buttons always catch the pointer, but the rest of the layer catches it only while a tool
    /// is held, so empty-handed clicks go through.
    /// </summary>
    internal bool Hit(Vector2 screen, Camera camera)
    {
        if (_round == null || !_round.CanArrange || !Local(screen, camera, out var local)) return false;
        if (Button(Tool.Needle).Contains(local) || Button(Tool.Scissors).Contains(local)) return true;
        return Equipped && _area.rect.Contains(local);
    }

    /// <summary>
    /// Checks every place through _viewAt rather than _cells, skipping places that hold no part.
    /// </summary>
    private bool OverPart(Vector2 screen, Camera camera)
    {
        for (int i = 0; i < _round.PlaceCount; i++)
            if (_round.PartAt(i) != null && _viewAt(i).ContainsPart(screen, camera)) return true;
        return false;
    }

    internal void Click(PointerEventData pointer)
    {
        var screen = pointer.position;
        var camera = pointer.pressEventCamera;
        if (!Hit(screen, camera) || !Local(screen, camera, out var local)) return;
        _cursor = local;
        var tool = Button(Tool.Needle).Contains(local) ? Tool.Needle
            : Button(Tool.Scissors).Contains(local) ? Tool.Scissors : Tool.Hand;
        // A right click drops the held tool only on empty space, not on a button, a seam or a
        // part.
        if (pointer.button == PointerEventData.InputButton.Right)
        {
            if (Equipped && tool == Tool.Hand && NearestSeam(local) == null && !OverPart(screen, camera))
                SelectTool(Tool.Hand);
            return;
        }
        if (pointer.button != PointerEventData.InputButton.Left) return;
        if (tool != Tool.Hand)
        {
            // Clicking the button of the tool already held puts it back.
            SelectTool(tool == _tool ? Tool.Hand : tool);
            return;
        }

        if (_tool == Tool.Scissors)
        {
            var target = NearestSeam(local);
            if (!_round.Cut(target)) return;
            // SelectTool clears _snip, so the snip state is set after it.
            SelectTool(Tool.Hand);
            // The cut ends spread along the direction of the seam's first stitch.
            _cutAxis = (Hole(target, 1) - Hole(target, 0)).normalized;
            _cutPoint = local;
            _snip = 1f;
            return;
        }

        int slot = Slot(local, camera, out var uv);
        if (slot < 0)
        {
            // A click outside every cell with no thread anchored picks up the nearest unfinished
            // seam and continues from its last hole.
            var grabbed = NearestSeam(local);
            if (_source < 0 && grabbed != null && !grabbed.Complete)
            {
                _pair = grabbed;
                _source = _pair.SlotAt(_pair.Count - 1);
                _hole = _pair.Holes[_pair.Count - 1];
                Refresh();
            }
            return;
        }
        if (_source < 0)
        {
            _source = slot;
            _hole = uv;
            _knotted = 0f;
            _ropeReady = false;
            Refresh();
            return;
        }
        // Piercing the same cell twice in a row does nothing.
        if (slot == _source) return;
        if (_pair == null)
        {
            // The first stitch creates the seam; a null result means the round rejected it and
            // nothing changes.
            _pair = _round.StartSeam(_source, _hole, slot, uv);
            if (_pair == null) return;
        }
        else if (!_round.Pierce(_pair, slot, uv))
            return;
        _source = slot;
        _hole = uv;
        // The rope is laid out again from the new hole, and the new stitch starts fully sagged.
        _ropeReady = false;
        _pull = 1f;
        // A finished seam puts the needle back and shows the "secured" hint for one second of Tick
        // time.
        if (_pair.Complete) { ResetNeedle(); _tool = Tool.Hand; _knotted = 1f; }
        _changed();
    }

    private void SelectTool(Tool tool)
    {
        _tool = tool;
        ResetNeedle();
        _hoverSeam = null;
        _changed();
    }

    private Vector2 Hole(WorkshopRound.Seam seam, int index) => Point(seam.SlotAt(index), seam.Holes[index]);

    internal void Tick(float elapsed)
    {
        // Nothing to follow or animate without a tool, a running knot or snip timer, or a mouse.
        if (_round == null || !_round.CanArrange || (!Equipped && _knotted <= 0f && _snip <= 0f)
            || Mouse.current == null) return;
        var canvas = _layer.canvas;
        // Screen-space overlay canvases convert points with a null camera.
        var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        Local(Mouse.current.position.ReadValue(), camera, out _cursor);
        if (Equipped) _held.rectTransform.anchoredPosition = _cursor;
        _hoverSlot = Slot(_cursor, camera, out _);
        _hoverSeam = _tool == Tool.Scissors ? NearestSeam(_cursor) : null;
        _pull = Mathf.MoveTowards(_pull, 0f, elapsed * 4f);
        _snip = Mathf.MoveTowards(_snip, 0f, elapsed * 3.5f);
        if (_knotted > 0f)
        {
            _knotted -= elapsed;
            if (_knotted <= 0f) Refresh();
        }
        // The step is capped at 0.033 seconds so a long frame cannot make the rope jump.
        if (_source >= 0) Simulate(Point(_source, _hole), _cursor, Mathf.Min(elapsed, 0.033f));
        _layer.SetVerticesDirty();
    }

    // Упрощённый Verlet: концы закреплены, промежуточные точки удерживаются
    // на длине сегмента нити между отверстием и курсором.
    private void Simulate(Vector2 start, Vector2 end, float dt)
    {
        // Downward acceleration in layer units per second squared.
        const int Gravity = 560;
        int count = _rope.Length - 1;
        if (!_ropeReady)
        {
            for (int i = 0; i <= count; i++)
                _previous[i] = _rope[i] = Vector2.Lerp(start, end, i / (float)count);
            _ropeReady = true;
        }
        // Rest length includes 12 units of slack: ends 90 apart give (90 + 12) / 9 ≈ 11.3 per
        // segment.
        float segment = (Vector2.Distance(start, end) + 12f) / count;
        for (int i = 1; i < count; i++)
        {
            var position = _rope[i];
            // Velocity is damped by exp(-6·dt), about 0.82 at dt = 0.033, before gravity is added.
            _rope[i] += (position - _previous[i]) * Mathf.Exp(-6f * dt)
                + Vector2.down * (Gravity * dt * dt);
            _previous[i] = position;
        }
        _rope[0] = start;
        _rope[count] = end;
        for (int pass = 0; pass < 8; pass++)
            for (int i = 0; i < count; i++)
            {
                var delta = _rope[i + 1] - _rope[i];
                var correction = delta.normalized * (delta.magnitude - segment);
                // A point next to a pinned end takes the whole correction, and two free points
                // split it half and half.
                if (i > 0) _rope[i] += correction * (i + 1 == count ? 1f : 0.5f);
                if (i + 1 < count) _rope[i + 1] -= correction * (i == 0 ? 1f : 0.5f);
            }
    }

    private WorkshopRound.Seam NearestSeam(Vector2 point)
    {
        WorkshopRound.Seam target = null;
        // Squared distance, so a seam is caught only within 7 units; on a tie the later seam wins
        // because of <=.
        float best = 49f;
        foreach (var seam in _round.Seams)
            for (int i = 1; i < seam.Count; i++)
            {
                var a = Hole(seam, i - 1);
                var segment = Hole(seam, i) - a;
                // Projects onto the stitch and clamps to its ends; the floor on the length avoids
                // dividing by zero when two holes coincide.
                float t = Mathf.Clamp01(Vector2.Dot(point - a, segment) / Mathf.Max(0.001f, segment.sqrMagnitude));
                float distance = (point - a - segment * t).sqrMagnitude;
                if (distance <= best) { best = distance; target = seam; }
            }
        return target;
    }

    internal void Draw(VertexHelper mesh)
    {
        if (_round == null || !_round.CanArrange) return;

        foreach (var seam in _round.Seams)
        {
            for (int i = 1; i < seam.Count; i++)
            {
                var a = Hole(seam, i - 1);
                var b = Hole(seam, i);
                // Only the newest stitch of the active seam sags, by at most 7 units.
                float dip = seam == _pair && i == seam.Count - 1 ? _pull * 7f : 0f;
                var middle = (a + b) / 2f + Vector2.down * dip;
                var tint = seam == _hoverSeam ? Color.white : (Color)Thread;
                Strand(mesh, a, middle, tint);
                Strand(mesh, middle, b, tint);
                Dot(mesh, a, 1.7f, Shadow);
                Dot(mesh, b, 1.7f, Shadow);
            }
        }

        foreach (var tool in Tools)
        {
            var box = Button(tool);
            // An outer box, then one inset by a unit on each side, gives each button a one-unit
            // border.
            Box(mesh, box, _tool == tool ? Brass : new Color32(133, 98, 62, 255));
            box.min += Vector2.one;
            box.max -= Vector2.one;
            Box(mesh, box, _tool == tool ? new Color32(80, 55, 35, 255) : Shadow);
        }
        if (_tool == Tool.Needle && _hoverSlot >= 0) Ring(mesh, _cursor, 3f, Brass);

        // Brackets mark the first cell and either the second cell or every cell that could start a
        // seam with it.
        if (_tool == Tool.Needle && (_pair != null || _source >= 0))
        {
            int first = _pair?.First ?? _source;
            Corners(mesh, first);
            if (_pair != null) Corners(mesh, _pair.Second);
            else for (int i = 0; i < SlotCount; i++)
                if (_round.CanStartSeam(first, i)) Corners(mesh, i);
        }
        if (_source >= 0 && _ropeReady)
            for (int i = 1; i < _rope.Length; i++)
                Strand(mesh, _rope[i - 1], _rope[i], Thread);
        if (_snip > 0f)
        {
            // The gap grows from 1 to 12 units as _snip falls, while both ends drop up to 5 units
            // and shrink from 9 units to nothing.
            var gap = _cutAxis * ((1f - _snip) * 11f + 1f);
            var fall = Vector2.down * ((1f - _snip) * 5f);
            Strand(mesh, _cutPoint + gap + fall, _cutPoint + gap + _cutAxis * (9f * _snip), Thread);
            Strand(mesh, _cutPoint - gap + fall, _cutPoint - gap - _cutAxis * (9f * _snip), Thread);
        }
    }

    private void Corners(VertexHelper mesh, int slot)
    {
        for (int i = 0; i < 4; i++)
        {
            // i gives corners (0,0), (1,0), (0,1), (1,1).
            var corner = new Vector2(i % 2, i / 2);
            var tip = Point(slot, corner);
            // Each bracket arm runs 28% of the way toward the cell centre.
            Line(mesh, tip, Point(slot, new Vector2(Mathf.Lerp(corner.x, 0.5f, 0.28f), corner.y)), 1.4f, Brass);
            Line(mesh, tip, Point(slot, new Vector2(corner.x, Mathf.Lerp(corner.y, 0.5f, 0.28f))), 1.4f, Brass);
        }
    }

    private static void Strand(VertexHelper mesh, Vector2 a, Vector2 b, Color tint)
    {
        // A wider shadow one unit lower sits under the coloured line.
        Line(mesh, a + Vector2.down, b + Vector2.down, 2.4f, Shadow);
        Line(mesh, a, b, 1.5f, tint);
    }

    private static void Ring(VertexHelper mesh, Vector2 center, float radius, Color tint)
    {
        var previous = center + Vector2.right * radius;
        // Twelve segments at 30° steps close the circle back at the start point.
        for (int i = 1; i <= 12; i++)
        {
            float angle = i * Mathf.PI / 6f;
            var point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            Line(mesh, previous, point, 1.2f, tint);
            previous = point;
        }
    }

    private static void Dot(VertexHelper mesh, Vector2 center, float radius, Color tint)
    {
        // A fan of one centre vertex and twelve rim vertices.
        int first = mesh.currentVertCount;
        mesh.AddVert(center, tint, Vector2.zero);
        for (int i = 0; i < 12; i++)
        {
            float angle = i * Mathf.PI / 6f;
            mesh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, tint, Vector2.zero);
        }
        for (int i = 0; i < 12; i++) mesh.AddTriangle(first, first + 1 + i, first + 1 + (i + 1) % 12);
    }

    private static void Box(VertexHelper mesh, Rect rect, Color tint)
    {
        // A filled box is drawn as one thick line across its middle, as thick as the box is tall.
        Line(mesh, new Vector2(rect.xMin, rect.center.y), new Vector2(rect.xMax, rect.center.y), rect.height, tint);
    }

    private static void Line(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint)
    {
        // The quad's half-width normal is zero when a equals b, so the quad collapses to nothing.
        var normal = Vector2.Perpendicular((b - a).normalized) * (width / 2f);
        int i = mesh.currentVertCount;
        mesh.AddVert(a - normal, tint, Vector2.zero);
        mesh.AddVert(a + normal, tint, Vector2.zero);
        mesh.AddVert(b + normal, tint, Vector2.zero);
        mesh.AddVert(b - normal, tint, Vector2.zero);
        mesh.AddTriangle(i, i + 1, i + 2);
        mesh.AddTriangle(i, i + 2, i + 3);
    }
}

/*
 * Runs an in-round tutorial that walks the player through a fixed series of steps, dimming the
 * screen except for padded cut-outs around the relevant controls and showing a hint panel.
 * BeginLesson resets state and picks a torso part. TickLesson runs with the held and selected
 * places and advances the steps that end on a player action; the Next button advances the
 * explanatory steps through AdvanceLesson. Each step change sets texts and rebuilds the _holes
 * list, which then drives panel placement, the overlay mesh in DrawSpotlight and pointer filtering
 * in BlocksPointer. SkipLesson sets _completed, after which BeginLesson does nothing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class WorkshopTutorialUI {
    /// <summary>
    /// Graphic that draws the dim overlay; the constructor registers this tutorial on it, and its
    /// rectTransform is the coordinate space for every hole and for the panel position.
    /// </summary>
    private readonly RitualLinksUI _layer;
    private RectTransform _area;
    private RectTransform _panel;
    private RectTransform _ghost;
    private RectTransform _timer;
    private WorkshopPlaceUI[] _cells;
    private Func<int, WorkshopPlaceUI> _viewAt;
    private WorkshopSewingUI _sewing;
    private WorkshopRound _round;
    private WorkshopPartsSO.Part _bodyPart;
    private TMP_Text _title;
    private TMP_Text _copy;
    private Button _next;
    private Button _skip;
    private Step _step;
    /// <summary>
    /// Cell index of the torso slot, set to 1 in BeginLesson; the same number is compared with a
    /// part's BodyKind cast to int.
    /// </summary>
    private int _bodySlot;
    /// <summary>
    /// Piece id of the torso part chosen in BeginLesson, or -1 when no part matched.
    /// </summary>
    private int _bodyPiece = -1;
    /// <summary>
    /// Place being dragged, refreshed on every tick; the spotlight leaves its part view out and
    /// lights the ghost instead where the step allows.
    /// </summary>
    private int _heldPlace = -1;
    private bool _completed;
    private bool _active;
    /// <summary>
    /// Together with _panelStep, these let RepositionPanel move the panel once per step, even
    /// though holes are rebuilt on every tick.
    /// </summary>
    private bool _panelPlaced;
    private Step _panelStep;
    /// <summary>
    /// Cut-out rectangles in _area local space. RefreshSpotlight rebuilds them, and
    /// RepositionPanel, BlocksPointer and DrawSpotlight read them.
    /// </summary>
    private readonly List<Rect> _holes = new List<Rect>();
    private readonly List<float> _columns = new List<float>();
    private readonly List<float> _rows = new List<float>();
    /// <summary>
    /// Corner buffer reused by Highlight so GetWorldCorners fills an existing array on each call.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];

    internal bool Active => _active;

    internal WorkshopTutorialUI(
        RitualLinksUI layer,
        WorkshopPlaceUI[] cells,
        Func<int, WorkshopPlaceUI> viewAt,
        WorkshopSewingUI sewing,
        RectTransform ghost,
        RectTransform timer
    ) {
        _layer = layer;
        _area = layer.rectTransform;
        _cells = cells;
        _viewAt = viewAt;
        _sewing = sewing;
        _ghost = ghost;
        _timer = timer;
        layer.Tutorial = this;

        // Panel parts are found by child name under the layer; a missing name makes Find return
        // null and the next line throws.
        _panel = (RectTransform)_area.Find("Совет мастера");
        _title = _panel.Find("Совет").GetComponent<TMP_Text>();
        _copy = _panel.Find("Пояснение").GetComponent<TMP_Text>();
        _next = _panel.Find("Дальше").GetComponent<Button>();
        _skip = _panel.Find("Пропустить").GetComponent<Button>();
        _next.onClick.AddListener(AdvanceLesson);
        _skip.onClick.AddListener(SkipLesson);
        // The overlay stays hidden until BeginLesson enables it.
        _layer.gameObject.SetActive(false);
    }

    internal void BeginLesson(WorkshopRound round, bool enabled) {
        // Closing first means a disabled or already completed lesson still hides the overlay and
        // drops the old holes.
        CloseLesson();
        if (!enabled || _completed) return;
        _round = round;
        _active = true;
        _step = Step.Head;
        _panelPlaced = false;
        _bodySlot = 1;
        _bodyPart = null;
        _bodyPiece = -1;
        _heldPlace = -1;
        // The search takes the first part from slot LOOSE up whose BodyKind equals the body slot. If
        // none matches, _bodyPart stays null and AdvanceLesson skips the Body step.
        for (var slot = WorkshopRound.LOOSE;
                slot < _round.PlaceCount;
                slot++) {
            var part = _round.PartAt(slot);
            if (part == null ||
                    (int)part.BodyKind != _bodySlot)
                continue;
            _bodyPart = part;
            _bodyPiece = _round.PieceAt(slot);
            break;
        }
        _layer.gameObject.SetActive(true);
        RefreshLesson();
    }

    internal void CloseLesson() {
        _active = false;
        _layer.gameObject.SetActive(false);
        _holes.Clear();
    }

    /// <summary>
    /// Only one branch of the chain fires per tick. A started round moves Head or Rotation straight
    /// to Timer, so Rotation can be skipped. Reaching Sewing falls through to the seam check in the
    /// same tick.
    /// </summary>
    internal void TickLesson(int heldPlace, int selectedPlace) {
        if (!_active) return;
        // The tutorial closes once arranging is no longer allowed, but _completed stays false, so
        // a later BeginLesson can start it again.
        if (!_round.CanArrange) {
            CloseLesson();
            return;
        }
        var before = _step;
        _heldPlace = heldPlace;
        if ((_step == Step.Head || _step == Step.Rotation) && _round.Started)
            _step = Step.Timer;
        else if (_step == Step.Head &&
                (_round.IsCustomerHead(heldPlace) || _round.IsCustomerHead(selectedPlace)))
            _step = Step.Rotation;
        else if (_step == Step.Body &&
                _round.PieceAt(_bodySlot) == _bodyPiece &&
                _round.CanPierce(_bodySlot))
            _step = Step.Needle;
        else if (_step == Step.Needle && _sewing.NeedleEquipped)
            _step = Step.Sewing;
        // A complete seam between cell 0 and the torso slot matches in either order. For example,
        // First 1 and Second 0 with _bodySlot 1 moves the step to Scissors.
        if (_step == Step.Sewing) {
            foreach (var seam in _round.Seams) {
                if (!seam.Complete ||
                        !((seam.First == 0 && seam.Second == _bodySlot) ||
                        (seam.Second == 0 && seam.First == _bodySlot)))
                    continue;
                _step = Step.Scissors;
                break;
            }
        }
        // Texts change only on a step change, but the spotlight is rebuilt on every tick because
        // dragged parts and the ghost move.
        if (before != _step) RefreshLesson();
        RefreshSpotlight();
    }

    /// <summary>
    /// Handler for the Next button. It moves the step one enum value forward, so the order of Step
    /// matters. From Finish it ends the tutorial for good.
    /// </summary>
    private void AdvanceLesson() {
        if (!_active) return;
        if (_step == Step.Finish) {
            SkipLesson();
            return;
        }
        _step = (Step)((int)_step + 1);
        // With no torso part found, Requirements plus one jumps past Body, Needle, Sewing and
        // Scissors straight to Finish.
        if (_step == Step.Body && _bodyPart == null)
            _step = Step.Finish;
        if (_step == Step.Body) {
            // The torso's part view is moved to the end of its siblings so it draws above the
            // other parts.
            var place = _round.PlaceOfPiece(_bodyPiece);
            _viewAt(place).transform.SetAsLastSibling();
        }
        RefreshLesson();
        RefreshSpotlight();
    }

    private void SkipLesson() {
        _completed = true;
        CloseLesson();
    }

    private void RefreshLesson() {
        // Next appears only on steps that need no action; the action steps advance through
        // TickLesson.
        _next.gameObject.SetActive(
            _step == Step.Timer || _step == Step.Bowls ||
            _step == Step.Links || _step == Step.Requirements ||
            _step == Step.Scissors || _step == Step.Finish);
        var nextLabel = _next.GetComponentInChildren<TMP_Text>(true);
        // The label is reset on each refresh because Finish replaces it.
        nextLabel.text = "Дальше";
        switch (_step) {
            case Step.Head:
                _title.text = "Начните с головы";
                _copy.text = "Заказчик принёс голову в нижней корзине. Зажмите на ней левую кнопку мыши и перетащите к силуэту головы в центре ритуального круга.";
                break;
            case Step.Rotation:
                _title.text = "Подберите угол";
                _copy.text = "Удерживайте правую кнопку мыши во время переноса, чтобы повернуть голову. Когда фон гнезда станет зелёным, отпустите левую кнопку. Красный фон означает, что угол нужно поправить.";
                break;
            case Step.Timer:
                _title.text = "Следите за временем";
                _copy.text = "Голова на месте, ритуал начался. Большая свеча показывает оставшееся время. Успейте собрать тело и выполнить требования свечей, пока огонь не погас. Во время обучения таймер остановлен.";
                break;
            case Step.Bowls:
                _title.text = "Наполните чаши";
                _copy.text = "Знаки на листке показывают, какие свойства нужны свече. Один знак означает одну единицу. Положите часть тела в чашу, чтобы передать её свойства. Наведение на часть покажет её состав.";
                break;
            case Step.Links:
                _title.text = "Учитывайте связи";
                _copy.text = "Свеча получает свойства своей чаши и всех чаш, напрямую соединённых с ней красными линиями. Одно подношение может помочь нескольким свечам. Чёрный плюс рядом со знаком означает избыток.";
                break;
            case Step.Requirements:
                _title.text = "Соберите тело по заказу";
                _copy.text = "Золотом отмечены части тела, которые нужны заказчику. Серые силуэты можно оставить пустыми. Распределите запас между телом и чашами: одна часть занимает только одно место.";
                break;
            case Step.Body:
                _title.text = "Установите туловище";
                // _bodyPart is non-null here because AdvanceLesson sends a null part past Body.
                _copy.text = "Возьмите подсвеченную часть «" + _bodyPart.Title + "» и перетащите в гнездо туловища. Во время переноса удерживайте ПКМ для поворота. Отпустите часть, когда фон гнезда станет зелёным.";
                break;
            case Step.Needle:
                _title.text = "Возьмите иглу";
                _copy.text = "Туловище на месте. Теперь пришейте к нему голову. Нажмите на иглу с нитью под корзинами, чтобы взять её в руку.";
                break;
            case Step.Sewing:
                _title.text = "Сшейте голову и туловище";
                _copy.text = "Сделайте четыре клика левой кнопкой: по голове, по туловищу, снова по голове и снова по туловищу. Точки прокола выбирайте сами. Четвёртый прокол закрепит шов.";
                break;
            case Step.Scissors:
                _title.text = "Разрежьте шов, если ошиблись";
                _copy.text = "Сшитые части закреплены. Чтобы снять шов, возьмите ножницы и один раз нажмите на нить. Часть снова можно будет перемещать. ПКМ по пустому месту возвращает инструмент под корзины.";
                break;
            case Step.Finish:
                _title.text = "Завершите ритуал";
                _copy.text = "Соберите обязательные части в одно тело готовыми швами и наполните все чаши. Когда требования каждой свечи будут выполнены, станет доступна кнопка «Оживить».";
                nextLabel.text = "За работу";
                break;
        }
        RefreshSpotlight();
    }

    private void RefreshSpotlight() {
        // Moving the layer last keeps the overlay above all siblings, including a part view raised
        // in AdvanceLesson.
        _layer.rectTransform.SetAsLastSibling();
        _holes.Clear();
        switch (_step) {
            case Step.Head:
            case Step.Rotation:
                // Every customer head is lit except the held one; in Rotation the ghost is lit
                // instead while it is shown.
                for (var place = 0; place < _round.PlaceCount; place++) {
                    if (_round.IsCustomerHead(place) &&
                            place != _heldPlace)
                        Highlight(_viewAt(place).PartRect);
                }
                if (_step == Step.Rotation) {
                    Highlight((RectTransform)_cells[0].transform);
                    if (_ghost.gameObject.activeInHierarchy)
                        Highlight(_ghost);
                }
                break;
            case Step.Timer:
                // The timer's parent is lit so the whole container falls inside the cut-out.
                Highlight((RectTransform)_timer.parent);
                break;
            case Step.Bowls:
                for (int candle = 0;
                        candle < _round.Order.Candles.Count;
                        candle++) {
                    // Candle i uses cell BOWLS + i, and its requirement note is lit with it.
                    Highlight((RectTransform)_cells[WorkshopRound.BOWLS + candle].transform);
                    Highlight(_cells[WorkshopRound.BOWLS + candle].RequirementNote);
                }
                break;
            case Step.Links:
                // The parent of cell 0 holds the cells, so one hole uncovers the whole layout.
                Highlight((RectTransform)_cells[0].transform.parent);
                break;
            case Step.Requirements:
                // Kinds start at 1, so cell 0 is never lit here; each needed kind lights the cell
                // with the same index.
                for (int kind = 1;
                        kind < WorkshopOrdersSO.SLOT_COUNT;
                        kind++)
                    if (_round.Order.Needs(kind))
                        Highlight((RectTransform)_cells[kind].transform);
                break;
            case Step.Body: {
                Highlight((RectTransform)_cells[_bodySlot].transform);
                // The torso part is lit while it lies in a place. While it is held, the ghost is
                // lit instead if it is shown.
                var bodyPlace = _round.PlaceOfPiece(_bodyPiece);
                if (bodyPlace >= 0 &&
                        bodyPlace != _heldPlace) {
                    Highlight(_viewAt(bodyPlace).PartRect);
                } else if (bodyPlace == _heldPlace &&
                        _ghost.gameObject.activeInHierarchy) {
                    Highlight(_ghost);
                }
                break;
            }
            case Step.Needle:
                Highlight(_sewing.NeedleIcon);
                break;
            case Step.Sewing:
                Highlight((RectTransform)_cells[0].transform);
                Highlight((RectTransform)_cells[_bodySlot].transform);
                Highlight(_sewing.NeedleIcon);
                Highlight(_sewing.Hint.rectTransform);
                if (_sewing.HeldIcon.gameObject.activeInHierarchy)
                    Highlight(_sewing.HeldIcon);
                break;
            case Step.Scissors:
                Highlight(_sewing.ScissorsIcon);
                Highlight((RectTransform)_cells[0].transform.parent);
                break;
            case Step.Finish:
                Highlight((RectTransform)_cells[0].transform.parent);
                break;
        }
        // The panel is placed after the holes are built, because its placement avoids them.
        RepositionPanel();
        // Marks the layer's mesh for a rebuild so the new holes appear.
        _layer.SetVerticesDirty();
    }

    /// <summary>
    /// Tries four corner positions inset by 18 units and keeps the one with the least total overlap
    /// with holes. An even index puts the panel right and an index of 2 or more puts it at the top,
    /// so 0 is bottom-right and 3 is top-left. Ties keep the earlier corner. Example: with an area
    /// running from -960 to 960 by -540 to 540 and a 400 by 200 panel, corner 0 is centred at (742,
    /// -422).
    /// </summary>
    private void RepositionPanel() {
        var area = _area.rect;
        var size = _panel.rect.size;
        if (_panelPlaced && _panelStep == _step)
            return;
        var best = Vector2.zero;
        var least = float.MaxValue;
        for (int corner = 0; corner < 4; corner++) {
            float margin = 18f;
            var x = area.xMin + size.x / 2f + margin;
            var y = area.yMin + size.y / 2f + margin;
            if (corner % 2 == 0)
                x = area.xMax - size.x / 2f - margin;
            if (corner >= 2)
                y = area.yMax - size.y / 2f - margin;
            var candidate = new Rect(
                new Vector2(x, y) - size / 2f, size);
            float overlap = 0f;
            // Each hole adds the width times the height of its intersection with the candidate,
            // clamped at zero. Overlapping holes can count the same area twice.
            foreach (var hole in _holes)
                overlap +=
                    Mathf.Max(0f, Mathf.Min(candidate.xMax, hole.xMax) -
                        Mathf.Max(candidate.xMin, hole.xMin)) *
                    Mathf.Max(0f, Mathf.Min(candidate.yMax, hole.yMax) -
                        Mathf.Max(candidate.yMin, hole.yMin));
            if (overlap >= least) continue;
            least = overlap;
            best = candidate.center;
        }
        // anchoredPosition receives the rect centre, so the panel is treated as centred on its
        // anchor, and BlocksPointer and DrawSpotlight rebuild its rect the same way.
        _panel.anchoredPosition = best;
        _panelPlaced = true;
        _panelStep = _step;
    }

    /// <summary>
    /// The hole is the axis-aligned box around the target's four corners in _area space, which also
    /// covers rotated targets. It is padded by 9 units and clamped to the area. Example: a target
    /// from (0,0) to (100,50) becomes (-9,-9) to (109,59).
    /// </summary>
    private void Highlight(RectTransform target) {
        target.GetWorldCorners(_corners);
        var first = (Vector2)_area.InverseTransformPoint(_corners[0]);
        var last = first;
        for (int corner = 1; corner < _corners.Length; corner++) {
            var point = (Vector2)_area.InverseTransformPoint(_corners[corner]);
            first = Vector2.Min(first, point);
            last = Vector2.Max(last, point);
        }
        first = Vector2.Max(first -
            Vector2.one * 9f, _area.rect.min);
        last = Vector2.Min(last +
            Vector2.one * 9f, _area.rect.max);
        // A target lying wholly outside the area clamps to an empty box and is dropped.
        if (last.x > first.x && last.y > first.y)
            _holes.Add(Rect.MinMaxRect(
                first.x, first.y, last.x, last.y));
    }

    /// <summary>
    /// Returns true when the pointer should be stopped. That covers the whole dimmed area and the
    /// panel, while holes let input through. It returns false when the tutorial is inactive or the
    /// screen point cannot be mapped.
    /// </summary>
    internal bool BlocksPointer(
        Vector2 screen, Camera camera
    ) {
        Vector2 local;
        if (!_active || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _area, screen, camera, out local))
            return false;
        var panel = new Rect(
            _panel.anchoredPosition - _panel.rect.size / 2f, _panel.rect.size);
        // The panel is checked before the holes so clicks on the panel never pass through a hole
        // beneath it.
        if (panel.Contains(local)) return true;
        foreach (var hole in _holes)
            if (hole.Contains(local)) return false;
        return true;
    }

    /// <summary>
    /// Splits the area into a grid along every area and hole edge, then dims each cell whose centre
    /// is outside all holes. Example: one hole from (100,100) to (200,150) in a 400 by 300 area
    /// gives columns 0, 100, 200 and 400 and rows 0, 100, 150 and 300. That makes nine cells, and
    /// eight of them are dimmed.
    /// </summary>
    internal void DrawSpotlight(VertexHelper mesh) {
        mesh.Clear();
        if (!_active) return;
        _columns.Clear();
        _rows.Clear();
        _columns.Add(_area.rect.xMin);
        _columns.Add(_area.rect.xMax);
        _rows.Add(_area.rect.yMin);
        _rows.Add(_area.rect.yMax);
        foreach (var hole in _holes) {
            _columns.Add(hole.xMin);
            _columns.Add(hole.xMax);
            _rows.Add(hole.yMin);
            _rows.Add(hole.yMax);
        }
        _columns.Sort();
        _rows.Sort();
        var dim = new Color32(8, 7, 10, 206);
        for (int column = 1; column < _columns.Count; column++) {
            for (int row = 1; row < _rows.Count; row++) {
                var area = Rect.MinMaxRect(
                    _columns[column - 1], _rows[row - 1],
                    _columns[column], _rows[row]);
                // Repeated edges produce zero-width or zero-height cells, which are skipped here.
                if (area.width <= 0f || area.height <= 0f) continue;
                bool clear = false;
                foreach (var hole in _holes)
                    if (hole.Contains(area.center)) {
                        clear = true;
                        break;
                    }
                if (!clear) Quad(mesh, area, dim);
            }
        }
        // Each hole gets a gold outline, and so does the panel rect grown by one unit on every
        // side.
        var gold = new Color32(205, 166, 100, 235);
        foreach (var hole in _holes)
            Frame(mesh, hole, gold);
        Frame(mesh, new Rect(
            _panel.anchoredPosition - _panel.rect.size / 2f -
                Vector2.one,
            _panel.rect.size + Vector2.one * 2f), gold);
    }

    /// <summary>
    /// Draws four 1-unit strips along the inside of the rect's edges; the strips overlap at the
    /// corners.
    /// </summary>
    private static void Frame(
        VertexHelper mesh,
        Rect rect,
        Color tint
    ) {
        Quad(mesh, new Rect(
            rect.xMin, rect.yMin, rect.width, 1f), tint);
        Quad(mesh, new Rect(
            rect.xMin, rect.yMax - 1f, rect.width, 1f), tint);
        Quad(mesh, new Rect(
            rect.xMin, rect.yMin, 1f, rect.height), tint);
        Quad(mesh, new Rect(
            rect.xMax - 1f, rect.yMin, 1f, rect.height), tint);
    }

    /// <summary>
    /// Adds four vertices going round from the bottom-left and two triangles. Indices are offset by
    /// the current vertex count, so quads append to a mesh that already holds earlier ones.
    /// </summary>
    private static void Quad(
        VertexHelper mesh,
        Rect rect,
        Color tint
    ) {
        var first = mesh.currentVertCount;
        mesh.AddVert(new Vector2(rect.xMin, rect.yMin),
            tint, Vector2.zero);
        mesh.AddVert(new Vector2(rect.xMin, rect.yMax),
            tint, Vector2.zero);
        mesh.AddVert(new Vector2(rect.xMax, rect.yMax),
            tint, Vector2.zero);
        mesh.AddVert(new Vector2(rect.xMax, rect.yMin),
            tint, Vector2.zero);
        mesh.AddTriangle(first, first + 1, first + 2);
        mesh.AddTriangle(first, first + 2, first + 3);
    }

    /// <summary>
    /// AdvanceLesson steps through these by adding one, so reordering the values changes the lesson
    /// order.
    /// </summary>
    private enum Step {
        Head,
        Rotation,
        Timer,
        Bowls,
        Links,
        Requirements,
        Body,
        Needle,
        Sewing,
        Scissors,
        Finish,
    }

}

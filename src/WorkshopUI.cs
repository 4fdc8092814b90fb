/*
 * Runs the workshop table screen for one order at a time. OpenOrder checks the order book, builds
 * a WorkshopRound, scatters the basket pieces and places the candle bowls around the star. Places
 * are integer indexes: below BOWLS are body cells, BOWLS up to LOOSE are candle bowls, and LOOSE
 * and above map into the _loose pool, with ViewAt turning any index into its view. The internal
 * handlers are called from the place views, change the round, and most of them end in
 * RefreshTable. Update ticks sewing and the tutorial, applies right-button rotation, burns the
 * candle while Working and shows the receipt once it goes out. Selection, drag, hover and grip
 * state are reset by OpenOrder, the quick menu, focus loss and EndTransfer.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public sealed class WorkshopUI : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// Sets the links layer's size as a fraction of the star symbol's size. The bowl radius in
    /// OpenOrder is half the links layer width, so this value fixes how far the candles sit from
    /// the center.
    /// </summary>
    private const float STAR_VERTEX_SPAN = 0.94921875f;
    /// <summary>
    /// The ring is sized to the links layer's size divided by this value, which makes it larger
    /// than the links layer. With the default ritual size of 520.8, the links layer is about 494.3
    /// across and the ring about 556.3.
    /// </summary>
    private const float INNER_RING_CENTER_SPAN = 0.88871473f;
    /// <summary>
    /// Replaces the first order's title and request on the intro panel until the start button has
    /// been pressed once in this session.
    /// </summary>
    private const string OPENING_NOTE =
        "Ну и где ты опять шляешься? Мне нужно срочно отойти, там на главной площади что-то " +
        "происходит, грохот стоит невообразимый –  невозможно работать! Присмотри на лавкой.\n\n" +
        "p.s. НЕ ВЗДУМАЙ ПРИНИМАТЬ ЗАКАЗЫ, ОПЯТЬ ИСПОРТИШЬ!";

    /// <summary>
    /// The order book. OpenOrder checks that it exists, has modifiers and has at least one order
    /// before it builds a round.
    /// </summary>
    [Tooltip(
        "Заказы, время и пороги успешной сборки.")]
    [SerializeField] private WorkshopOrdersSO _orders;
    [Tooltip(
        "Подготовленные аудиособытия мастерской, клипы назначаются отдельно.")]
    [SerializeField] private WorkshopAudioUI _audio;
    /// <summary>
    /// The intro panel is shown by OpenOrder and hidden by the start button. The receipt panel is
    /// shown only by ShowReceipt.
    /// </summary>
    [SerializeField] private GameObject _intro;
    [SerializeField] private GameObject _receipt;
    [SerializeField] private GameObject _notes;
    [SerializeField] private GameObject _portrait;
    [SerializeField] private TMP_Text _number;
    [SerializeField] private TMP_Text _title;
    [SerializeField] private TMP_Text _request;
    [SerializeField] private TMP_Text _introTitle;
    [SerializeField] private TMP_Text _introCopy;
    [SerializeField] private TMP_Text _rules;
    [SerializeField] private TMP_Text _outcome;
    [SerializeField] private TMP_Text _review;
    [SerializeField] private TMP_Text _score;
    [SerializeField] private TMP_Text _nextCaption;
    [SerializeField] private TMP_Text _detail;
    [SerializeField] private TMP_Text _clock;
    [SerializeField] private Button _start;
    [SerializeField] private Button _revive;
    [SerializeField] private Button _restart;
    [SerializeField] private Button _again;
    [SerializeField] private Button _next;
    /// <summary>
    /// The ghost follows the pointer during a drag. Its world z rotation is the angle used when the
    /// part is dropped or placed.
    /// </summary>
    [SerializeField] private WorkshopIllustrationUI _ghost;
    [SerializeField] private WorkshopIllustrationUI _shade;
    /// <summary>
    /// RefreshClock scales this flame by the remaining fraction of the order time. At zero it is
    /// hidden and its parent Image is enabled instead.
    /// </summary>
    [Tooltip(
        "Огонь большой свечи, уменьшается вместе с оставшимся временем.")]
    [SerializeField] private Image _timerFlame;
    [SerializeField] private WorkshopIllustrationUI _portraitArt;
    /// <summary>
    /// ShowReceipt lights the first Stars entries and turns off the rest.
    /// </summary>
    [Tooltip(
        "Три подготовленные звезды оценки на листке результата.")]
    [SerializeField] private WorkshopIllustrationUI[] _ratingStars;
    /// <summary>
    /// Indexes below BOWLS are body slots and the rest are candle bowls. ViewAt returns
    /// _cells[place] for every place below LOOSE, so the array order must match the round's place
    /// numbering.
    /// </summary>
    [Tooltip(
        "Гнёзда тела и чаши по порядку.")]
    [SerializeField] private WorkshopPlaceUI[] _cells;
    [SerializeField] private RitualLinksUI _links;
    /// <summary>
    /// Entry i shows the sprite of the part at place i, and is disabled when that place is empty or
    /// its part has no sprite.
    /// </summary>
    [SerializeField] private Image[] _portraitSprites;
    [SerializeField] private Image _ghostSprite;
    [SerializeField] private RectTransform _tooltip;
    [SerializeField] private TMP_Text _tooltipText;
    [SerializeField] private RectTransform _surface;
    [SerializeField] private RectTransform _ownBasket;
    [SerializeField] private RectTransform _customerBasket;
    /// <summary>
    /// Cloned into _loose for each basket piece. Its outline material is the source of the
    /// grayscale material, and its PartRect is the size reference for the ghost and for AlignSlot.
    /// </summary>
    [SerializeField] private WorkshopPlaceUI _looseTemplate;
    /// <summary>
    /// Cloned for each text row of the tooltip. Its child Image also serves as the template for
    /// tooltip icons.
    /// </summary>
    [SerializeField] private RectTransform _tooltipRow;
    private Image _tooltipIconTemplate;
    /// <summary>
    /// Null while the opened order has a problem. Update and ScrollBowl check for this, but the
    /// click and drag handlers assume a round exists.
    /// </summary>
    private WorkshopRound _round;
    private WorkshopSewingUI _sewing;
    private WorkshopTutorialUI _tutorial;
    [Tooltip("Меню, заранее размещённое на Canvas.")]
    [SerializeField] private WorkshopQuickMenuUI _quickMenu;
    [Tooltip("Подготовленный слой нитей и инструментов.")]
    [SerializeField] private RitualLinksUI _threadLayer;
    [Tooltip("Подготовленный слой подсветки обучения.")]
    [SerializeField] private RitualLinksUI _tutorialLayer;
    [Tooltip(
        "Проводить игрока по столу при первом заказе за этот запуск игры.")]
    [SerializeField] private bool _showTutorial = true;
    [Range(0f, 0.8f), Tooltip(
        "Максимальное затемнение ящика перед затуханием свечи.")]
    [SerializeField] private float _maxDarkness = 0.64f;
    [Range(0.75f, 0.87f), Tooltip(
        "Доля короткой стороны стола, которую занимает рисунок круга.")]
    [SerializeField] private float _circleBoardFraction = 0.84f;
    [Range(4f, 14f), Tooltip(
        "Боковой зазор между свечой и её чашей, в единицах стола.")]
    [SerializeField] private float _bowlGap = 10f;
    [Range(0f, 28f), Tooltip(
        "Отступ чаш и пергамента от внешней рамы стола.")]
    [SerializeField] private float _frameInset = 16f;
    [Range(0f, 0.25f), Tooltip(
        "Отступ центров частей от бортов, в долях размера корзины.")]
    [SerializeField] private float _basketInset = 0.13f;
    /// <summary>
    /// Set by the start button and never cleared, so the opening note appears at most once per
    /// session.
    /// </summary>
    private bool _openingNoteRead;
    /// <summary>
    /// A pool indexed by place minus LOOSE. It only grows, and pieces left over from a larger order
    /// are hidden in OpenOrder instead of being destroyed.
    /// </summary>
    private readonly List<WorkshopPlaceUI> _loose = new List<WorkshopPlaceUI>();
    /// <summary>
    /// Tooltip rows and icons are pooled. DescribePlace reuses them from index zero and deactivates
    /// the surplus.
    /// </summary>
    private readonly List<RectTransform> _tooltipRows = new List<RectTransform>();
    private readonly List<Image> _tooltipIcons = new List<Image>();
    /// <summary>
    /// A value of -1 means none. A _shownSeconds of -1 forces RefreshClock to rewrite the clock on
    /// its next call.
    /// </summary>
    private int _rightPressed = -1, _hoveredBody = -1, _selected = -1, _dragged = -1, _shownSeconds = -1;
    /// <summary>
    /// A bowl shows at most this many modifier groups at once. ScrollBowl pages through the rest.
    /// </summary>
    private const int GROUPS_PER_PAGE = 3;
    /// <summary>
    /// Holds the current token page for each candle. OpenOrder zeroes it for every new round.
    /// </summary>
    private readonly int[] _modifierPage = new int[WorkshopOrdersSO.MAX_CANDLES];
    /// <summary>
    /// Degrees per second while the right button is held. RotateInput negates the step before
    /// applying it.
    /// </summary>
    private const float ROTATION_SPEED = 120f;
    /// <summary>
    /// DescribePlace indexes this list by place for empty places below LOOSE that are not bowls, so
    /// it needs one name for each body place.
    /// </summary>
    private static readonly string[] SLOT_NAMES =
        {"Голова", "Торс", "Плечо П", "Плечо Л", "Предпл. П", "Предпл. Л", "Бедро П", "Бедро Л",
            "Голень П", "Голень Л", "Крылья", "Рога", "Хвост"};
    [Range(300, 1000), Tooltip("Базовый размер схемы на подготовленном столе.")]
    [SerializeField] private float _ritualLayoutSize = 620f;
    /// <summary>
    /// The world z angle of the selected part's view. It is captured on selection and updated while
    /// rotating, and it becomes the drop angle for a click placement.
    /// </summary>
    private float _selectedAngle;
    /// <summary>
    /// The latest drag event. RotateInput replays it so the ghost keeps its grip point under the
    /// cursor while it turns.
    /// </summary>
    private PointerEventData _dragEvent;
    private int _orderIndex;
    /// <summary>
    /// The id of the pointer that owns the current drag. Non-null means a drag is in progress, and
    /// events from other pointers are ignored.
    /// </summary>
    private int? _pointer;
    /// <summary>
    /// The grab point as an offset from the piece center, normalized to the range -0.5 to 0.5 on
    /// each axis. It stays zero when the drag starts from a cell.
    /// </summary>
    private Vector2 _looseGrip;
    private Material _unfilledTokenMaterial;
    private bool _clockWasLit;
    /// <summary>
    /// Set by DropPart so that FinishTransfer does not release the same part on the table a second
    /// time.
    /// </summary>
    private bool _dropHandled;

    internal bool DraggingPart => _pointer.HasValue;
    internal float FrameInset => _frameInset;
    internal Material UnfilledTokenMaterial => _unfilledTokenMaterial;

    /// <summary>
    /// Builds the helpers, wires the buttons and opens the current order. It needs every serialized
    /// reference, because none is checked for null here.
    /// </summary>
    void Start()
    {
        // Copies the material so that setting _Grayscale changes only this instance and not the
        // template's material.
        _unfilledTokenMaterial = new Material(_looseTemplate.OutlineMaterial);
        _unfilledTokenMaterial.SetFloat("_Grayscale", 1f);
        _tooltipIconTemplate = _tooltipRow.GetComponentInChildren<Image>(true);
        // The sewing callback clears selection, hover and rotation grip, then redraws, so that no
        // stale arrangement state survives a sewing change.
        _sewing = new WorkshopSewingUI(
            _threadLayer, _customerBasket, _cells, ViewAt, () =>
            {
                ClearSelection();
                ClearHover();
                _rightPressed = -1;
                RefreshTable();
            });
        _tutorial = new WorkshopTutorialUI(_tutorialLayer, _cells, ViewAt, _sewing,
            _ghost.rectTransform, _timerFlame.rectTransform);
        // Opening the quick menu cancels any drag, selection, hover and right-button grip. Update
        // is frozen while the menu stays open.
        _quickMenu.Opened += () =>
        {
            EndTransfer();
            ClearSelection();
            ClearHover();
            _rightPressed = -1;
        };
        // Accepts the order first and only then refreshes, so the table redraws with the started
        // state. The lesson runs only when _showTutorial is set and the order index is 0, which
        // includes every time the orders wrap back to the first.
        _start.onClick.AddListener(() =>
        {
            _openingNoteRead = true;
            _round.AcceptOrder();
            _audio.BeginOrder();
            _intro.SetActive(false);
            RefreshTable();
            _tutorial.BeginLesson(_round, _showTutorial && _orderIndex == 0);
        });
        // ShowReceipt returns early while the round is still Working, so a revive that leaves the
        // round working keeps the table open. The sound plays only when the round is Accepted.
        _revive.onClick.AddListener(() =>
        {
            _round.ReviveBody();
            if (_round.State == WorkshopRound.Phase.Accepted)
                _audio.PlayRevive();
            ShowReceipt();
        });
        _restart.onClick.AddListener(OpenOrder);
        _again.onClick.AddListener(OpenOrder);
        // Wraps to the first order after the last. With 5 orders, index 4 becomes 0.
        _next.onClick.AddListener(() =>
        {
            _orderIndex = (_orderIndex + 1) % _orders.OrderCount;
            OpenOrder();
        });
        OpenOrder();
    }

    void OnDestroy()
    {
        if (_unfilledTokenMaterial)
            Destroy(_unfilledTokenMaterial);
    }

    /// <summary>
    /// The order matters: sewing and rotation use unscaled time, while the candle uses scaled
    /// Time.deltaTime and pauses while a lesson is Active. The receipt opens on the same frame that
    /// the candle tick reaches Extinguished.
    /// </summary>
    void Update()
    {
        // An open quick menu freezes everything, including the candle.
        if (_quickMenu.IsOpen)
            return;
        _sewing?.Tick(Time.unscaledDeltaTime);
        _tutorial.TickLesson(_dragged, _selected);
        if (_round != null && _round.CanArrange && !_sewing.Equipped)
            RotateInput(Time.unscaledDeltaTime);
        if (_round == null || _round.State != WorkshopRound.Phase.Working)
            return;
        if (!_tutorial.Active)
            _round.TickCandle(Time.deltaTime);
        RefreshClock();
        if (_round.State == WorkshopRound.Phase.Extinguished)
            ShowReceipt();
    }

    /// <summary>
    /// Losing focus can hide a mouse release, so the grip, drag and hover are dropped here to avoid
    /// leaving a drag stuck.
    /// </summary>
    void OnApplicationFocus(bool focused)
    {
        if (focused)
            return;
        _rightPressed = -1;
        EndTransfer();
        ClearHover();
    }

    /// <summary>
    /// Resets all interaction state and checks the order. On success it builds a fresh round,
    /// scatters both baskets, places the bowls and fills the texts. Restart, again and next all
    /// come through here.
    /// </summary>
    private void OpenOrder()
    {
        _audio.EndOrder();
        _tutorial.CloseLesson();
        _sewing.Bind(null);
        ClearHover();
        EndTransfer();
        _rightPressed = -1;
        ClearSelection();
        foreach (var piece in _loose)
            piece.gameObject.SetActive(false);
        _start.interactable = false;
        _intro.SetActive(true);
        _receipt.SetActive(false);
        // Checks run in a fixed order: a missing book or one with no orders keeps the default
        // message, missing modifiers come next, and otherwise the order's own Problem is used. A
        // null result means the order can be played.
        var problem = "В книге нет заказов.";
        if (_orders && !_orders.Modifiers)
            problem = "Назначьте модификаторы в книге заказов.";
        else if (_orders && _orders.OrderCount > 0)
            problem =
                _orders.GetOrder(_orderIndex).Problem(_orders.PartsCatalog);
        // With a problem the start button stays disabled and _round is null, so Update neither
        // rotates nor burns a candle.
        if (problem != null)
        {
            _round = null;
            _introTitle.text = "Проверьте заказ";
            _introCopy.text = problem;
            _rules.text = "";
            return;
        }
        _start.interactable = true;
        System.Array.Clear(_modifierPage, 0, _modifierPage.Length);
        _round = new WorkshopRound(_orders, _orderIndex);
        _sewing.Bind(_round);
        // Places from LOOSE to FirstCustomerPlace go into the own basket, and the rest up to
        // PlaceCount go into the customer basket.
        ScatterBasket(_ownBasket, WorkshopRound.LOOSE, _round.FirstCustomerPlace);
        ScatterBasket(_customerBasket, _round.FirstCustomerPlace, _round.PlaceCount);
        var count = _round.Order.Candles.Count;
        // The table that holds the bowls. Its size limits how far from the center a bowl may be
        // placed.
        var table = (RectTransform)_cells[WorkshopRound.BOWLS].transform.parent;
        // The symbol and the ring are looked up by child name under the links layer's parent, so
        // renaming either child breaks layout here.
        var symbol = (RectTransform)
            _links.transform.parent.Find("Семиконечная звезда");
        // With the default values this is 620 * 0.84 = 520.8 units.
        var ritualSize = _ritualLayoutSize * _circleBoardFraction;
        symbol.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ritualSize);
        symbol.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ritualSize);
        _links.rectTransform.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Horizontal, ritualSize * STAR_VERTEX_SPAN);
        _links.rectTransform.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical, ritualSize * STAR_VERTEX_SPAN);
        var ring = (RectTransform)
            _links.transform.parent.Find("Круг ритуала");
        ring.sizeDelta = Vector2.one *
            (ritualSize * STAR_VERTEX_SPAN / INNER_RING_CENTER_SPAN);
        // Cells from BOWLS on are candle bowls. Only the first count of them are shown, each placed
        // around the star's circle.
        for (var i = 0; i < _cells.Length - WorkshopRound.BOWLS; i++)
        {
            var cell = _cells[WorkshopRound.BOWLS + i];
            var rect = (RectTransform)cell.transform;
            rect.gameObject.SetActive(i < count);
            if (i >= count)
                continue;
            // The candle point is the links center offset by this position times half the links
            // width, which is the same radius the links layer is sized to.
            var position = RitualLinksUI.Position(i, count);
            var center = _links.rectTransform.anchoredPosition;
            var radius = _links.rectTransform.rect.width * 0.5f;
            var point = center + position * radius;
            var outerScale = RitualLinksUI.BowlScale(count);
            // Half the bowl's size after BowlScale is applied for this candle count.
            var half = rect.rect.size * (outerScale * 0.5f);
            // Sets the furthest a bowl center may lie from the table center while keeping a gap of
            // _frameInset from the frame. It is clamped to zero when the bowl is too large.
            var margin = Vector2.Max(Vector2.zero,
                table.rect.size * 0.5f - half - Vector2.one * _frameInset);
            // Bowls in the first half go to the right of their candle and the rest to the left.
            // With 7 candles, indexes 0 to 3 go right and 4 to 6 go left.
            var side = 1f;
            if (i * 2 > count)
                side = -1f;
            // Sets the horizontal distance from the candle point to the bowl center: half the
            // bowl, plus half the scaled candle width, plus the gap.
            var away = half.x + cell.CandleWidth * outerScale * 0.5f + _bowlGap;
            var x = point.x + side * away;
            // Pushes the bowl outward by half its height on the side of the candle's y position.
            // Mathf.Sign treats 0 as positive, so this case moves the bowl up.
            var y = Mathf.Clamp(
                point.y + Mathf.Sign(position.y) * half.y, -margin.y, margin.y);
            // If the chosen side runs past the table edge, the bowl flips to the other side of the
            // candle. It is still clamped below in case both sides overflow.
            if (Mathf.Abs(x) > margin.x)
                x = point.x - side * away;
            // Note sides are only set for these candles when there are exactly 7. Otherwise the
            // side stays zero.
            var noteSide = Vector2.zero;
            if (count == 7)
            {
                if (i == 0)
                    noteSide = Vector2.right;
                if (i == 1)
                    noteSide = Vector2.down;
                if (i == 3 || i == 4)
                    noteSide = new Vector2(side, 0.4f);
            }
            // The bowl is passed as an offset from the candle point, together with the scale and
            // the note side.
            var bowl = new Vector2(Mathf.Clamp(x, -margin.x, margin.x), y);
            cell.PositionBowl(point, bowl - point, outerScale, noteSide);
        }
        _number.text =
            $"Заказ {_orderIndex + 1} / {_orders.OrderCount}";
        _title.text = _round.Order.Title;
        _request.text = _round.Order.Request;
        _introTitle.text = _round.Order.Title;
        _introCopy.text = _round.Order.Request;
        // Index 0 shows the opening note instead of the order text until start has been pressed
        // once.
        if (!_openingNoteRead && _orderIndex == 0)
        {
            _introTitle.text = "";
            _introCopy.text = OPENING_NOTE;
        }
        _rules.text = "";
        _receipt.SetActive(false);
        _portrait.SetActive(false);
        _notes.SetActive(true);
        _intro.SetActive(true);
        // Forces RefreshTable's clock update to rewrite the text even if the seconds match the
        // previous round.
        _shownSeconds = -1;
        RefreshTable();
    }

    /// <summary>
    /// Lays out the pieces of places first..end-1 in one basket. Each piece gets its own x band and
    /// its own y band, so no two pieces share a row or a column. Because _loose only grows when
    /// slot equals its count, places must arrive in ascending order from LOOSE with no gaps. That is
    /// why the own basket is scattered before the customer basket. An empty range changes nothing.
    /// </summary>
    private void ScatterBasket(
        RectTransform basket, int first, int end)
    {
        var total = end - first;
        // Stratified placement: point i gets its own x band and its own y band, with random jitter
        // inside each. With 3 pieces the bands are the lower, middle and upper thirds of the inset
        // area.
        var points = new Vector2[total];
        var inset = basket.rect.size * _basketInset;
        var min = basket.rect.min + inset;
        var max = basket.rect.max - inset;
        for (var i = 0; i < total; i++)
        {
            var x = Mathf.Lerp(
                min.x, max.x, (i + Random.value) / total);
            var y = Mathf.Lerp(
                min.y, max.y, (i + Random.value) / total);
            points[i] = new Vector2(x, y);
            // Swaps the new y with a random earlier or equal one, which shuffles the y bands so
            // that x and y pair randomly.
            var swap = Random.Range(0, i + 1);
            (points[i].y, points[swap].y) = (points[swap].y, points[i].y);
        }
        // Hands out the points in random order without reuse. The chosen point is overwritten by
        // point i, which has not been used yet.
        for (var i = 0; i < total; i++)
        {
            var place = first + i;
            var slot = place - WorkshopRound.LOOSE;
            if (slot == _loose.Count)
                _loose.Add(Instantiate(
                    _looseTemplate, _surface));
            var piece = _loose[slot];
            piece.BindLoose(place);
            var rect = (RectTransform)piece.transform;
            // Each piece starts at a random rotation. Its world rotation later sets the drop
            // angle.
            rect.localRotation = Quaternion.Euler(
                0f, 0f, Random.Range(0f, 360f));
            var swap = Random.Range(i, total);
            rect.position = basket.TransformPoint(points[swap]);
            points[swap] = points[i];
            // Later pieces are drawn above earlier ones.
            rect.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Redraws everything from the round: sewing, links, every place, every candle, slot alignment
    /// and the clock. Body slots are aligned to their stored offsets and bowls to zero. The clock
    /// is shown only once the round has started, and revive is enabled only while the round is
    /// Ready.
    /// </summary>
    private void RefreshTable()
    {
        _sewing.Refresh();
        _links.ShowRitual(_round);
        for (var index = 0; index < _round.PlaceCount; index++)
            RefreshPlace(index);
        for (var index = 0;
             index < _round.Order.Candles.Count;
             index++) ShowCandle(index);
        for (var index = 0; index < _cells.Length; index++)
            _cells[index].AlignSlot(_looseTemplate.PartRect,
                index < WorkshopRound.BOWLS ? _round.BodyOffset(index) : 0f);
        _clock.enabled = _round.Started;
        _revive.interactable = _round.Ready;
        RefreshClock();
    }

    /// <summary>
    /// A loose view is hidden when its place is empty. A bowl shows its part's title as a label.
    /// The place being dragged is drawn empty and unselected, because the ghost carries its part.
    /// </summary>
    private void RefreshPlace(int place)
    {
        var cell = ViewAt(place);
        var part = _round.PartAt(place);
        var moving = place == _dragged;
        var required = place < WorkshopRound.BOWLS && _round.Order.Needs(place);
        var label = "";
        if (place >= WorkshopRound.LOOSE)
            cell.gameObject.SetActive(part != null);
        else if (place >= WorkshopRound.BOWLS && !moving && part != null)
            label = part.Title;
        if (moving)
            part = null;
        // For body places this asks whether the part fits at its current stored offset, using the
        // same place as source and target. It is always false elsewhere.
        var connected =
            place < WorkshopRound.BOWLS && _round.FitsBody(place, place,
                _round.BodyOffset(place));
        cell.ShowPart(part, label, !moving && place == _selected,
            _round.Modifiers, required, connected);
    }

    /// <summary>
    /// Tokens appear only after the round has started, and the flame stays lit while time remains.
    /// Only modifiers with a positive goal count toward paging. On page 1 the 4th to 6th such
    /// modifiers are shown, and the loop breaks when the 7th is reached.
    /// </summary>
    private void ShowCandle(int index)
    {
        var cell = _cells[WorkshopRound.BOWLS + index];
        cell.ShowFlame(_round.Started && _round.Seconds > 0f);
        var candle = _round.Order.Candles[index];
        var first = _modifierPage[index] * GROUPS_PER_PAGE;
        var visible = 0;
        cell.BeginTokens();
        if (_round.Started)
        foreach (var entry in _round.Modifiers.Entries)
        {
            var quantity = candle.Goal(entry.Id);
            if (quantity <= 0)
                continue;
            if (visible++ < first)
                continue;
            if (visible > first + GROUPS_PER_PAGE)
                break;
            cell.AddTokens(entry, quantity,
                _round.CandleValue(index, entry.Id));
        }
        cell.FinishTokens();
    }

    /// <summary>
    /// A negative delta moves to the next page and a positive one to the previous page. The page is
    /// clamped between 0 and the last page index, (goals - 1) / 3: 7 goals give pages 0 to 2, and 0
    /// goals give page 0. Calls for non-bowl places, a missing round or a zero delta do nothing.
    /// </summary>
    internal void ScrollBowl(int place, float delta)
    {
        var candle = place - WorkshopRound.BOWLS;
        if (_round == null || candle < 0 ||
            candle >= _round.Order.Candles.Count || delta == 0f)
            return;
        var visible = 0;
        foreach (var entry in _round.Modifiers.Entries)
        if (_round.Order.Candles[candle].Goal(entry.Id) > 0) visible++;
        var pages = Mathf.Max(0, (visible - 1) / GROUPS_PER_PAGE);
        _modifierPage[candle] = Mathf.Clamp(
            _modifierPage[candle] + (delta < 0f ? 1 : -1), 0, pages);
        ShowCandle(candle);
        // Re-aligns the bowl slot with a zero offset, as RefreshTable does for every bowl.
        _cells[place].AlignSlot(_looseTemplate.PartRect, 0f);
    }

    /// <summary>
    /// Rewrites the clock only when the whole seconds or the started flag change. For example, 75.2
    /// seconds rounds up to 76 and shows 1:16. The shade follows the remaining fraction even before
    /// start, while the flame stays off until then and its parent image shows instead.
    /// </summary>
    private void RefreshClock()
    {
        var seconds = Mathf.CeilToInt(_round.Seconds);
        if (seconds == _shownSeconds && _round.Started == _clockWasLit)
            return;
        _clockWasLit = _round.Started;
        _shownSeconds = seconds;
        _clock.text = $"{seconds / 60}:{seconds % 60:00}";
        float light = Mathf.Clamp01(
            _round.Seconds / _round.Order.Seconds);
        _shade.SetLight(light, _maxDarkness);
        if (!_round.Started)
            light = 0f;
        _timerFlame.enabled = light > 0f;
        _timerFlame.transform.parent.GetComponent<Image>()
            .enabled = !_timerFlame.enabled;
        _timerFlame.rectTransform.localScale = Vector3.one * light;
    }

    /// <summary>
    /// Builds and places the tooltip in two passes. The first measures the width from the title,
    /// the icon strip and the text rows, limited to the parent width minus 18. The second lays out
    /// the title, the wrapped icon lines and the text rows, and then fits the panel around them.
    /// Any earlier tooltip is hidden even when the call then stops because arranging is not allowed
    /// or a drag is running.
    /// </summary>
    internal void DescribePlace(int place)
    {
        if (_sewing.Equipped) return;
        if (place < 0 || _round == null) return;
        HideTooltip();
        if (!_round.CanArrange || _pointer.HasValue) return;
        var part = _round.PartAt(place);
        // Bowls use their own token size, while body and loose places use the first bowl's size.
        var candleSlot = place >= WorkshopRound.BOWLS && place < WorkshopRound.LOOSE;
        var title = "Пустая чаша";
        if (part != null)
        {
            var kind = WorkshopPartsSO.Part.KindName(part.BodyKind);
            if (_round.IsCustomerHead(place))
                kind = "Голова заказчика";
            title = $"{part.Title}\n<size=85%><color=#D9BF99>" +
                    $"({kind})</color></size>";
        }
        else if (!candleSlot && place < WorkshopRound.LOOSE)
            title = SLOT_NAMES[place];
        if (candleSlot && _round.Started)
            title += $"\nСвеча {place - WorkshopRound.BOWLS + 1}";
        var source = _cells[WorkshopRound.BOWLS];
        if (candleSlot)
            source = _cells[place];
        int rows;
        float height;
        // The token's world size converted into the tooltip's own units.
        float size = source.TokenWorldSize / _tooltip.lossyScale.x;
        float step = WorkshopPlaceUI.TokenStep(size);
        float gap = WorkshopPlaceUI.TokenGroupGap(size);
        var parent = (RectTransform)_tooltip.parent;
        var maxWidth = Mathf.Max(size, parent.rect.width - 18f);
        var width = _tooltipText.GetPreferredValues(
            title, float.PositiveInfinity, float.PositiveInfinity).x;
        var template =
            _tooltipRow.GetComponentInChildren<TMP_Text>(true);
        var modifierRow = 0f;
        var candle = place - WorkshopRound.BOWLS;
        // Formats a candle's progress as current/goal. The modifier name is prefixed when the
        // modifier has no icon to show.
        string CandleProgress(WorkshopEssencesSO.Entry entry)
        {
            var label =
                $"{_round.CandleValue(candle, entry.Id)}/" +
                $"{_round.Order.Candles[candle].Goal(entry.Id)}";
            if (!entry.Icon)
                label = $"{entry.Name}  {label}";
            return label;
        }
        // Lays out one pooled row at the running height. The text is indented past the icon only
        // when an icon exists, and each row adds its own height.
        void AddRow(WorkshopEssencesSO.Entry entry, string value)
        {
            if (rows == _tooltipRows.Count)
                _tooltipRows.Add(Instantiate(_tooltipRow, _tooltip));
            var row = _tooltipRows[rows++];
            row.gameObject.SetActive(true);
            row.anchoredPosition = new Vector2(9f, -height);
            var image = row.GetComponentInChildren<Image>(true);
            var text = row.GetComponentInChildren<TMP_Text>(true);
            image.sprite = entry.Icon;
            image.enabled = entry.Icon;
            text.text = value;
            var indent = entry.Icon ?size + gap : 0f;
            text.rectTransform.anchoredPosition =
                Vector2.right * indent;
            text.rectTransform.sizeDelta =
                new Vector2(width - indent, row.rect.height);
            height += row.rect.height;
        }
        foreach (var entry in _round.Modifiers.Entries)
        {
            if (part != null)
            {
                var amount = part.Value(entry.Id, _round.Modifiers);
                if (amount > 0 && entry.Icon)
                    modifierRow += size + (amount - 1) * step + gap;
                if (amount > 0 && !entry.Icon)
                    width = Mathf.Max(width,
                        template.GetPreferredValues(
                            $"{entry.Name}  ×{amount}" ).x);
            }
            if (candleSlot && _round.Started &&
                _round.Order.Candles[candle].Goal(entry.Id) > 0)
            {
                string label = CandleProgress(entry);
                width = Mathf.Max(width, size + gap +
                    template.GetPreferredValues(label).x);
            }
        }
        // The trailing gap after the last icon group is dropped. The result is rounded up, one
        // unit is added, and it is capped at the available width.
        width = Mathf.Min(maxWidth,
            Mathf.Ceil(Mathf.Max(width, modifierRow - gap)) + 1f);
        _tooltipText.text = title;
        height = Mathf.Ceil(_tooltipText.GetPreferredValues(
            title, width, float.PositiveInfinity).y);
        _tooltipText.rectTransform.anchoredPosition =
            new Vector2(9f, -9f);
        _tooltipText.rectTransform.sizeDelta =
            new Vector2(width, height);
        // Starts the running height below the top padding of 9 and the title.
        height = 9f + height;
        rows = 0;
        var icons = 0;
        var line = 0f;
        if (part != null)
            foreach (var entry in _round.Modifiers.Entries)
        {
            var amount = part.Value(entry.Id, _round.Modifiers);
            if (amount <= 0 || !entry.Icon)
                continue;
            // Moves a whole group to a new line when it would overflow a line that already holds
            // icons. The inner check still wraps single copies of a group that is wider than a
            // full line.
            if (line > 0f && line + size + (amount - 1) * step > width)
            {
                height += size + gap;
                line = 0f;
            }
            for (var copy = 0; copy < amount; copy++)
            {
                if (line + size > width)
                {
                    height += size + gap;
                    line = 0f;
                }
                if (icons == _tooltipIcons.Count)
                    _tooltipIcons.Add(Instantiate(
                        _tooltipIconTemplate, _tooltip));
                var icon = _tooltipIcons[icons++];
                icon.gameObject.SetActive(true);
                icon.sprite = entry.Icon;
                icon.rectTransform.sizeDelta = Vector2.one * size;
                icon.rectTransform.anchoredPosition =
                    new Vector2(9f + line, -height - gap);
                // Copies overlap: each one advances by step, then the group end adds the rest of
                // the last icon and a gap.
                line += step;
            }
            line += size - step + gap;
        }
        // Adds the height of the last, unfinished icon line.
        if (icons > 0)
            height += size + gap;
        if (part != null)
            foreach (var entry in _round.Modifiers.Entries)
        {
            var amount = part.Value(entry.Id, _round.Modifiers);
            if (amount > 0 && !entry.Icon)
                AddRow(entry, $"{entry.Name}  ×{amount}");
        }
        if (candleSlot && _round.Started)
            foreach (var entry in _round.Modifiers.Entries)
        {
            if (_round.Order.Candles[candle].Goal(entry.Id) <= 0)
                continue;
            AddRow(entry, CandleProgress(entry));
        }
        for (var index = rows; index < _tooltipRows.Count; index++)
            _tooltipRows[index].gameObject.SetActive(false);
        for (var index = icons; index < _tooltipIcons.Count; index++)
            _tooltipIcons[index].gameObject.SetActive(false);
        // The panel adds 9 units of padding on each side horizontally and 9 units below the
        // content.
        _tooltip.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Horizontal, width + 18f);
        _tooltip.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical, height + 9f);
        _tooltip.gameObject.SetActive(true);
        var target = (RectTransform)
            ViewAt(place).transform;
        var local = parent.InverseTransformPoint(
            target.TransformPoint(target.rect.center));
        var bounds = parent.rect;
        var x = Mathf.Clamp(local.x,
            bounds.xMin + _tooltip.rect.width * 0.5f,
            bounds.xMax - _tooltip.rect.width * 0.5f);
        // Places the tooltip 5 units above the target's top edge, with the target height converted
        // into the parent's scale.
        var y = local.y + target.rect.height *
            target.lossyScale.y / parent.lossyScale.y * 0.5f +
            _tooltip.rect.height * 0.5f + 5f;
        // If that would cross the top of the parent, the tooltip moves below the target. The final
        // clamp keeps it fully inside the parent either way.
        if (y + _tooltip.rect.height * 0.5f > bounds.yMax)
            y = local.y - _tooltip.rect.height * 0.5f -
                target.rect.height * 0.5f;
        _tooltip.localPosition = new Vector3(x,
            Mathf.Clamp(y, bounds.yMin + _tooltip.rect.height * 0.5f,
                bounds.yMax - _tooltip.rect.height * 0.5f), 0f);
    }
    internal void HideTooltip()
    {
        _tooltip.gameObject.SetActive(false);
    }

    /// <summary>
    /// Records the place that right-button rotation turns when nothing is selected. RotateInput
    /// clears it once the button is up.
    /// </summary>
    internal void GripToRotate(int place)
    {
        _rightPressed = place;
    }

    /// <summary>
    /// While dragging, the ghost turns and is moved again with the last drag event, so that the
    /// grip point stays under the cursor. Otherwise the selected place turns, or failing that the
    /// gripped one. Body parts turn through the round, loose pieces turn their whole view, and a
    /// selected bowl part turns only its PartRect, which is applied on placement through
    /// _selectedAngle.
    /// </summary>
    private void RotateInput(float deltaTime)
    {
        var mouse = Mouse.current;
        if (mouse == null || !mouse.rightButton.isPressed)
        {
            _rightPressed = -1;
            return;
        }
        float step = -ROTATION_SPEED * deltaTime;
        if (_pointer.HasValue)
        {
            _ghost.rectTransform.Rotate(0f, 0f, step);
            MoveTransfer(_dragEvent);
            RefreshAngleFeedback(_hoveredBody);
            return;
        }
        int place = _selected >= 0 ? _selected : _rightPressed;
        if (_round.PartAt(place) == null ||
            _round.IsLocked(place))
            return;
        if (place < WorkshopRound.BOWLS)
        {
            bool changed = _round.RotateBody(place, step);
            ViewAt(place).AlignSlot(
                _looseTemplate.PartRect,
                _round.BodyOffset(place));
            // If the rotation locked the body part, it can no longer be moved, so the selection is
            // dropped.
            if (_round.IsLocked(place) && _selected == place)
                ClearSelection();
            // The full table redraws only when the round reports a change. The slot alignment
            // above runs on every frame.
            if (changed) RefreshTable();
        }
        else
        {
            if (place >= WorkshopRound.LOOSE)
                ViewAt(place).transform.Rotate(
                    0f, 0f, step);
            else if (_selected == place)
                ViewAt(place).PartRect.Rotate(0f, 0f, step);
        }
        if (_selected == place)
            _selectedAngle =
                ViewAt(place).PartRect.eulerAngles.z;
        RefreshAngleFeedback(_hoveredBody);
    }

    /// <summary>
    /// Only body places give angle feedback. A leave event for a place that is not the hovered one
    /// is ignored, and the previous place's feedback is cleared before a new one is set.
    /// </summary>
    internal void HoverBody(int place, bool entered)
    {
        if (place < 0 || place >= WorkshopRound.BOWLS) return;
        if (!entered && _hoveredBody != place) return;
        ClearHover();
        if (!entered) return;
        _hoveredBody = place;
        RefreshAngleFeedback(place);
    }

    private void ClearHover()
    {
        var place = _hoveredBody;
        _hoveredBody = -1;
        RefreshAngleFeedback(place);
    }

    /// <summary>
    /// A null result clears the feedback. Fit is computed only for the hovered unlocked place while
    /// a part is being moved, using the ghost's angle during a drag and the stored selection angle
    /// otherwise.
    /// </summary>
    private void RefreshAngleFeedback(int place)
    {
        if (place < 0) return;
        bool? fits = null;
        int moved = _pointer.HasValue ? _dragged : _selected;
        if (place == _hoveredBody && moved >= 0 &&
            !_round.IsLocked(place))
        {
            float angle = _pointer.HasValue ?
                _ghost.rectTransform.eulerAngles.z :
                _selectedAngle;
            fits = _round.FitsBody(moved, place,
                BodyOffset(place, angle));
        }
        _cells[place].SetAngleFeedback(fits);
    }

    /// <summary>
    /// Returns the signed difference from the cell's rotation to the angle, between -180 and 180
    /// degrees. A cell at 350 and an angle of 10 give 20. Places that are not body cells always
    /// give 0.
    /// </summary>
    private float BodyOffset(int place, float angle)
    {
        if (place >= WorkshopRound.BOWLS) return 0f;
        return Mathf.DeltaAngle(
            ViewAt(place).transform.eulerAngles.z,
            angle);
    }

    /// <summary>
    /// The target offset comes from the moving part's angle. The source offset comes from the
    /// target's current part rotation, so a part that is swapped back keeps the look it had.
    /// Returns false, without a sound, when the round refuses the move.
    /// </summary>
    private bool PlacePart(
        int source,
        int target,
        float angle)
    {
        var finalRotation =
            ViewAt(target).PartRect.rotation;
        bool replacing = _round.PartAt(target) != null;
        if (!_round.MovePart(
                source,
                target,
                BodyOffset(target, angle),
                BodyOffset(
                    source,
                    finalRotation.eulerAngles.z)))
            return false;
        // A loose piece that swaps with a placed part takes that part's old rotation.
        if (replacing && source >= WorkshopRound.LOOSE)
            ViewAt(source).transform.rotation =
                finalRotation;
        _audio.PlayPlacement();
        return true;
    }

    private WorkshopPlaceUI ViewAt(int place)
    {
        if (place < WorkshopRound.LOOSE) return _cells[place];
        return _loose[place - WorkshopRound.LOOSE];
    }

    /// <summary>
    /// Handles clicks on this component's own area: with a selection and no drag running, a left
    /// click drops the selected part at the click point.
    /// </summary>
    public void OnPointerClick(PointerEventData pointer)
    {
        if (pointer.button !=
                PointerEventData.InputButton.Left ||
            _selected < 0 || _pointer.HasValue)
            return;
        ReleaseOnTable(_selected, pointer);
    }

    /// <summary>
    /// With a selection, clicking a different loose piece drops the selection on the table,
    /// clicking another place moves the part there, and clicking the same place deselects it. A
    /// failed move keeps the selection. Without a selection, clicking a filled place selects it and
    /// records its angle.
    /// </summary>
    internal void ClickPlace(
        int place,
        PointerEventData pointer)
    {
        if (!_round.CanArrange || _sewing.Equipped ||
            _pointer.HasValue || _round.IsLocked(place))
            return;
        if (_selected >= 0 && _selected != place &&
            place >= WorkshopRound.LOOSE)
        {
            ReleaseOnTable(_selected, pointer);
            return;
        }
        if (_selected >= 0)
        {
            if (_selected != place &&
                !PlacePart(
                    _selected, place,
                    _selectedAngle)) return;
            ClearSelection();
        }
        else if (_round.PartAt(place) != null)
        {
            _selected = place;
            _selectedAngle = ViewAt(place).PartRect.eulerAngles.z;
        }
        RefreshTable();
    }

    /// <summary>
    /// Returns the rectangle inside which the piece's center may lie so that its rotated box stays
    /// within the area. For example, a 100 by 40 piece turned 90 degrees at equal scale has half
    /// extents of 20 by 50. The rectangle collapses to the area center when the piece is larger
    /// than the area.
    /// </summary>
    private static Rect PlacementBounds(
        RectTransform piece,
        RectTransform area)
    {
        var half = piece.rect.size / 2f;
        var sideways = (Vector2)area.InverseTransformVector(
            piece.TransformVector(Vector3.right * half.x));
        var upward = (Vector2)area.InverseTransformVector(
            piece.TransformVector(Vector3.up * half.y));
        var extent = new Vector2(
            Mathf.Abs(sideways.x) + Mathf.Abs(upward.x),
            Mathf.Abs(sideways.y) + Mathf.Abs(upward.y));
        var movable = Vector2.Max(
            Vector2.zero,
            area.rect.size / 2f - extent);
        var center = area.rect.center;
        return Rect.MinMaxRect(
            center.x - movable.x, center.y - movable.y, center.x + movable.x, center.y + movable.y);
    }

    /// <summary>
    /// Does nothing unless the pointer lies over the surface. A part coming from a cell is first
    /// moved to a free loose place with zero offsets, and the call stops if no place is free or the
    /// move fails. The piece then takes the ghost's rotation when dragged, or the selection angle
    /// when it came from a cell, and is clamped to the surface.
    /// </summary>
    private void ReleaseOnTable(int source, PointerEventData pointer)
    {
        if (!_round.CanArrange || !RectTransformUtility
            .RectangleContainsScreenPoint(
                _surface, pointer.position,
                pointer.pressEventCamera)) return;
        var target = source;
        if (source < WorkshopRound.LOOSE)
        {
            target = _round.EmptyLoosePlace();
            if (target < 0 || !_round.MovePart(source, target, 0f, 0f))
                return;
        }
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _surface, pointer.position,
            pointer.pressEventCamera, out var local);
        var rect = (RectTransform)
            ViewAt(target).transform;
        if (_pointer.HasValue)
            rect.rotation = _ghost.rectTransform.rotation;
        else if (source < WorkshopRound.LOOSE)
            rect.rotation =
                Quaternion.Euler(0f, 0f, _selectedAngle);
        // Shifts the position so that the grabbed point of the piece, not its center, lands under
        // the cursor.
        if (_pointer.HasValue)
            local -= (Vector2)_surface.InverseTransformVector(
                rect.TransformVector(Vector2.Scale(_looseGrip,
                    rect.rect.size)));
        var bounds = PlacementBounds(rect, _surface);
        local.x = Mathf.Clamp(
            local.x, bounds.xMin, bounds.xMax);
        local.y = Mathf.Clamp(
            local.y, bounds.yMin, bounds.yMax);
        rect.position = _surface.TransformPoint(local);
        rect.SetAsLastSibling();
        _audio.PlayPlacement();
        ClearSelection();
        RefreshTable();
    }

    /// <summary>
    /// Ignored while arranging is off, sewing is equipped, another drag is running, or the source
    /// is locked or empty. The source rotation is read before anything changes. Only loose sources
    /// record a grip offset from the press position. The source view stops taking hits until
    /// EndTransfer, and its part moves to the ghost.
    /// </summary>
    internal void BeginTransfer(
        int source,
        PointerEventData pointer)
    {
        if (!_round.CanArrange || _sewing.Equipped ||
            _pointer.HasValue ||
            _round.IsLocked(source) ||
            _round.PartAt(source) == null)
            return;
        _dragged = source;
        var sourceRotation =
            ViewAt(source).PartRect.rotation;
        _selected = -1;
        _dropHandled = false;
        _pointer = pointer.pointerId;
        _looseGrip = Vector2.zero;
        if (source >= WorkshopRound.LOOSE)
        {
            var loose = (RectTransform)
                ViewAt(source).transform;
            if (RectTransformUtility
                    .ScreenPointToLocalPointInRectangle(
                        loose,
                        pointer.pressPosition,
                        pointer.pressEventCamera,
                        out var point))
                _looseGrip = Rect.PointToNormalized(
                        loose.rect, point) -
                    Vector2.one * 0.5f;
        }
        ViewAt(source).AllowHit(false);
        RefreshPlace(source);
        HideTooltip();
        var part = _round.PartAt(source);
        _ghost.SetPart(part, _round.Modifiers);
        _ghostSprite.sprite = part.Sprite;
        _ghostSprite.material = ViewAt(source).OutlineMaterial;
        // A part with a sprite is shown through the sprite image, and the illustration is cleared.
        // Otherwise the illustration shows the part.
        _ghostSprite.enabled = part.Sprite;
        if (part.Sprite)
            _ghost.SetPart(null, null);
        var rect = _ghost.rectTransform;
        var template = _looseTemplate.PartRect;
        rect.rotation = sourceRotation;
        // Sizes the ghost to the template's world size in the ghost's own scale, so that it
        // matches the on-table pieces.
        rect.sizeDelta = new Vector2(
            template.rect.width *
                template.lossyScale.x /
                rect.lossyScale.x,
            template.rect.height *
                template.lossyScale.y /
                rect.lossyScale.y);
        _ghost.gameObject.SetActive(true);
        MoveTransfer(pointer);
        RefreshAngleFeedback(_hoveredBody);
    }

    /// <summary>
    /// Positions the ghost so that the grip point, relative to the ghost's center, sits at the
    /// pointer's world point. This also holds after RotateInput has turned the ghost.
    /// </summary>
    internal void MoveTransfer(
        PointerEventData pointer)
    {
        if (_pointer != pointer.pointerId)
            return;
        _dragEvent = pointer;
        RectTransformUtility
            .ScreenPointToWorldPointInRectangle(
                (RectTransform)
                _ghost.rectTransform.parent,
                pointer.position,
                pointer.pressEventCamera,
                out var worldPoint);
        var rect = _ghost.rectTransform;
        var grip = rect.rect.center + Vector2.Scale(
            _looseGrip, rect.rect.size);
        rect.position = worldPoint -
            rect.TransformVector(grip);
    }

    /// <summary>
    /// Marks the drop as handled. A loose target means release on the table, and EndTransfer for
    /// that branch then comes from FinishTransfer. When a drop from a loose piece onto a cell
    /// fails, the piece keeps the ghost's rotation.
    /// </summary>
    internal void DropPart(
        int target,
        PointerEventData pointer)
    {
        if (_pointer != pointer.pointerId ||
            !_round.CanArrange)
            return;
        _dropHandled = true;
        if (target >= WorkshopRound.LOOSE)
        {
            ReleaseOnTable(_dragged, pointer);
            return;
        }
        if (!PlacePart(_dragged, target,
                _ghost.rectTransform.eulerAngles.z) &&
            _dragged >= WorkshopRound.LOOSE)
            ViewAt(_dragged).transform.rotation =
                _ghost.rectTransform.rotation;
        EndTransfer();
        ClearSelection();
        RefreshTable();
    }

    /// <summary>
    /// Used when no drop target took the part. A cell part released over its own cell is handled as
    /// a drop onto that cell, and anything else is released on the table.
    /// </summary>
    internal void FinishTransfer(
        PointerEventData pointer)
    {
        if (_pointer != pointer.pointerId)
            return;
        if (!_dropHandled)
        {
            if (_dragged < WorkshopRound.LOOSE && RectTransformUtility
                    .RectangleContainsScreenPoint(
                        (RectTransform)
                        _cells[_dragged].transform,
                        pointer.position,
                        pointer.pressEventCamera))
            {
                DropPart(_dragged, pointer);
                return;
            }
            ReleaseOnTable(_dragged, pointer);
        }
        EndTransfer();
    }

    /// <summary>
    /// Clears the drag state before the early return, so it is safe to call when no drag is
    /// running. Only a real source gets its hits restored and is redrawn.
    /// </summary>
    private void EndTransfer()
    {
        int source = _dragged;
        _pointer = null;
        _dragEvent = null;
        _dragged = -1;
        _ghost.gameObject.SetActive(false);
        RefreshAngleFeedback(_hoveredBody);
        if (source < 0)
            return;
        ViewAt(source).AllowHit(true);
        RefreshPlace(source);
    }

    /// <summary>
    /// Also hides the tooltip and resets the hint text to the default instruction.
    /// </summary>
    private void ClearSelection()
    {
        _selected = -1;
        RefreshAngleFeedback(_hoveredBody);
        HideTooltip();
        _detail.text = "Перетаскивай части по столу. " +
                       "Золотом отмечены обязательные гнёзда.";
    }

    /// <summary>
    /// Does nothing while the round is Working. The review text is chosen in order: the failure
    /// text by default, then the accepted text, then the texts for 2 or 3 stars, and last the
    /// order's own review when it has any non-blank text.
    /// </summary>
    private void ShowReceipt()
    {
        if (_round.State == WorkshopRound.Phase.Working)
            return;
        _audio.EndOrder();
        EndTransfer();
        ClearSelection();
        RefreshTable();
        var accepted = _round.State ==
            WorkshopRound.Phase.Accepted;
        var stars = _round.Stars;
        var outcome = "";
        var review = "Я надеялся вернуться к жизни, но " +
                     "свеча погасла раньше. " +
                     "Пожалуйста, в следующий раз не заставляйте " +
                     "меня ждать так долго.";
        var score = "Ритуал не завершён";
        if (accepted)
        {
            outcome = "Заказ выполнен";
            review = "Дышит. Уже неплохо. Но я принёс свои части " +
                     "не для того, чтобы вы заменили их чужими.";
            score = "Оживление удалось";
        }
        if (stars == 2)
        {
            review = "Все мои части на месте, и швы держатся. " +
                     "Только с подношениями вы перестарались. " +
                     "В следующий раз отмеряйте точнее.";
            score = "Все части заказчика в теле";
        }
        else if (stars == 3)
        {
            review = "Все части на месте, швы крепкие, ритуал выверен " +
                     "до капли. Прекрасная работа! Я уже почти забыл, " +
                     "как приятно быть живым.";
            score = "Все части заказчика, чаши без избытка";
        }
        for (var i = 0; i < _ratingStars.Length; i++)
            _ratingStars[i].SetStar(i < stars);
        var requestReview = _round.Order.Review(stars);
        if (!string.IsNullOrWhiteSpace(requestReview))
            review = requestReview;
        _outcome.text = outcome;
        _outcome.gameObject.SetActive(accepted);
        _review.text = review;
        _score.text = score;
        // Next appears only after an accepted order. On the last order its caption switches to the
        // replay text, because the index wraps to 0.
        _next.gameObject.SetActive(accepted);
        if (_orderIndex + 1 == _orders.OrderCount)
            _nextCaption.text = "Сыграть ещё раз";
        else
            _nextCaption.text = "Следующий заказ";
        _notes.SetActive(false);
        _portraitArt.SetPortrait(_round);
        for (var i = 0; i < _portraitSprites.Length; i++)
        {
            _portraitSprites[i].sprite =
                _round.PartAt(i)?.Sprite;
            _portraitSprites[i].enabled =
                _portraitSprites[i].sprite;
        }
        _portrait.SetActive(true);
        _receipt.SetActive(true);
    }
}

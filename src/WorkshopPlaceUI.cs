/*
 * Draws and handles one place on the workshop table: a body slot, a bowl with its candle and
 * requirement note, or a loose piece, according to its place index. Every pointer event is
 * forwarded to the WorkshopUI in _table together with that index, so this component only presents
 * state and routes input. ShowPart sets the sprite or illustration and the tint, and
 * SetAngleFeedback later recolours the backing from the remembered tint. A bowl's requirement note
 * is rebuilt with BeginTokens, then one AddTokens per essence, then FinishTokens, which hides
 * unused pooled objects and places the note. For loose pieces, raycasts hit only the part's opaque
 * pixels, or its sprite mesh when the texture can't be read.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// Гнездо, чаша или фитиль.
/// </summary>
public sealed class WorkshopPlaceUI
    : MonoBehaviour, ICanvasRaycastFilter,
      IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IPointerExitHandler, IScrollHandler
{
    /// <summary>
    /// Places from this index up are loose pieces. Lower indices are body slots and bowls, and the
    /// candle uses -1, so it is handled like a slot.
    /// </summary>
    private const int FIRST_LOOSE_PLACE = WorkshopRound.LOOSE;


    /// <summary>
    /// Supplies the frame inset, the unfilled token material and the dragging flag, and receives
    /// every forwarded event.
    /// </summary>
    [SerializeField] private WorkshopUI _table;
    /// <summary>
    /// Values below FIRST_LOOSE_PLACE make this a slot, bowl or candle; Awake also compares it with
    /// the body part kinds.
    /// </summary>
    [Tooltip("Индекс в модели заказа, для свечи используется -1.")]
    [SerializeField] private int _place;


    [SerializeField] private TMP_Text _caption;
    [SerializeField] private WorkshopIllustrationUI _art;
    [SerializeField] private Image _background;
    [Tooltip("Изображение из каталога частей тела.")]
    [SerializeField] private Image _sprite;
    [Tooltip("Материал внешней обводки при наведении.")]
    [SerializeField] private Material _outline;
    [Tooltip("Фон гнезда под общим слоем собранных частей.")]
    [SerializeField] private Image _slotBacking;
    [Tooltip("Форма части тела в пустом гнезде.")]
    [SerializeField] private Image _silhouette;
    /// <summary>
    /// ShowPart picks from these: selected beats filled, and filled beats empty.
    /// </summary>
    [SerializeField] private Color _empty = new Color32(45, 54, 51, 255);
    [SerializeField] private Color _filled = new Color32(54, 67, 62, 255);
    [SerializeField] private Color _selected = new Color32(109, 91, 62, 255);
    // Подсказки тонируют белую фигуру силуэта.
    private static readonly Color32 REQUIRED_HINT = new Color32(255, 205, 112, 235);
    private static readonly Color32 OPTIONAL_HINT = new Color32(190, 190, 190, 145);
    /// <summary>
    /// Used both by ShowPart for a filled, unselected slot and by SetAngleFeedback while a part is
    /// being aimed.
    /// </summary>
    private static readonly Color32 ALIGNED_SLOT = new Color32(104, 157, 111, 155);
    private static readonly Color32 MISALIGNED_SLOT = new Color32(199, 68, 59, 175);
    /// <summary>
    /// Remembered so that SetAngleFeedback(null) can return the backing to the colour ShowPart
    /// chose.
    /// </summary>
    private Color _baseTint;
    /// <summary>
    /// Null means no angle feedback is shown; ShowPart reapplies the stored value after recomputing
    /// the tint.
    /// </summary>
    private bool? _angleFeedback;
    [SerializeField, Tooltip("Свеча на вершине ритуального знака.")]
    private RectTransform _wax;
    [SerializeField, Tooltip("Огонь над фитилём ритуальной свечи.")]
    private Image _flame;
    [Tooltip("Пергамент с требованиями рядом с чашей.")]
    [SerializeField] private RectTransform _requirementNote;


    [Tooltip("Образец жетона на пергаменте.")]
    [SerializeField] private Image _tokenTemplate;


    [Range(18f, 32f)]
    [Tooltip("Размер значка на листке требований. Поля пергамента растут вместе со значками.")]
    [SerializeField] private float _tokenSize = 26f;
    /// <summary>
    /// Pools reused between rebuilds; the counters below say how many entries the current pass has
    /// used.
    /// </summary>
    private readonly List<Image> _tokens = new List<Image>();
    private readonly List<TMP_Text> _surplusMarks = new List<TMP_Text>();


    private int _usedTokens;
    private int _usedMarks;
    /// <summary>
    /// Layout cursor for AddTokens: current row, width used on that row and widest row so far.
    /// </summary>
    private int _tokenRow;
    private float _rowWidth;
    private float _noteWidth;


    [Range(0.01f, 0.5f)]
    [Tooltip("Минимальная непрозрачность для захвата свободной части.")]
    [SerializeField] private float _pickAlpha = 0.12f;
    /// <summary>
    /// Set by PositionBowl; zero keeps the note directly above or below the bowl.
    /// </summary>
    private Vector2 _noteSide;
    private Material _idleMaterial;
    /// <summary>
    /// Sprite whose mesh is cached in _vertices and _triangles.
    /// </summary>
    private Sprite _meshSprite;
    private Vector2[] _vertices;
    private ushort[] _triangles;


    private void Awake()
    {
        // Saved so the hover outline material can always be swapped back.
        _idleMaterial = _sprite.material;
        // Only places whose index lies from ПравоеБедро to ЛеваяГолень have their silhouette
        // mirrored, by negating the x scale once on Awake.
        if (!_silhouette || _place < (int)WorkshopPartsSO.Part.Kind.ПравоеБедро
            || _place > (int)WorkshopPartsSO.Part.Kind.ЛеваяГолень)
        {
            return;
        }
        RectTransform rect = _silhouette.rectTransform;
        Vector3 scale = rect.localScale;
        rect.localScale = new Vector3(
            -scale.x, scale.y, scale.z);
    }


    private void OnDisable()
    {
        // Keeps a hover outline from persisting after the object is disabled and enabled again.
        _sprite.material = _idleMaterial;
    }


    /// <summary>Номер гнезда в текущей модели заказа.</summary>
    public int Place => _place;


    /// <summary>
    /// Reassigns a loose piece's index, which also changes how AllowHit and the raycast filter
    /// treat it.
    /// </summary>
    internal void BindLoose(int place)
    {
        _place = place;
    }


    internal void AllowHit(bool allow)
    {
        // Body slots, bowls and the candle always stay hit targets; only loose pieces can be
        // switched off.
        _background.raycastTarget = allow || _place < FIRST_LOOSE_PLACE;
    }


    internal RectTransform PartRect => _art.rectTransform;
    internal RectTransform RequirementNote => _requirementNote;
    internal Material OutlineMaterial => _outline;
    internal float CandleWidth => _wax.rect.width;
    /// <summary>
    /// Token size in world units, taken from the note's horizontal world scale.
    /// </summary>
    internal float TokenWorldSize => _tokenSize * _requirementNote.lossyScale.x;


    /// <summary>
    /// Tokens in one group overlap: with size 26 each next token moves 10.4, and groups are 5.46
    /// apart.
    /// </summary>
    internal static float TokenStep(float size) => size * 0.4f;
    internal static float TokenGroupGap(float size) => size * 0.21f;


    internal void PositionBowl(
        Vector2 vertex,
        Vector2 offset,
        float scale,
        Vector2 noteSide)
    {
        // The candle is moved back by offset/scale in the bowl's local space, so it stays on the
        // vertex: offset (20,0) at scale 2 puts it at (-10,0), which is -20 in parent units.
        RectTransform bowl = (RectTransform)transform;
        bowl.localScale = Vector3.one * scale;
        bowl.anchoredPosition = vertex + offset;
        _wax.anchoredPosition = -offset / scale;
        _noteSide = noteSide;
    }


    internal void ShowFlame(bool burning)
    {
        _flame.enabled = burning;
        _wax.GetComponent<Image>().enabled = !burning;
    }


    /// <summary>
    /// Computes the note centre in the parent field's units, clamps it inside the frame, then
    /// stores it relative to the bowl divided by the bowl's scale.
    /// </summary>
    private void LayoutRequirementNote(bool visible, float width, float height)
    {
        _requirementNote.gameObject.SetActive(visible);
        if (!visible)
            return;
        RectTransform bowl = (RectTransform)transform;
        RectTransform field = (RectTransform)bowl.parent;
        float scale = bowl.localScale.x;
        // Farthest the note centre may move sideways while the scaled note stays inside the frame
        // inset; never negative.
        float halfHorizontal = Mathf.Max(
            0f,
            field.rect.width * .5f - width * scale * .5f - _table.FrameInset);
        float x = bowl.anchoredPosition.x;
        // Default gap is half the bowl height plus half the note height plus 3; bowls below the
        // centre put the note underneath.
        float y = (bowl.rect.height + height) * .5f + 3f;
        if (bowl.anchoredPosition.y < 0f)
            y = -y;
        // If that side would push the note past the field's edge, it goes to the opposite side
        // instead.
        if (Mathf.Abs(bowl.anchoredPosition.y + y * scale)
            + height * scale * .5f
            > field.rect.height * .5f - _table.FrameInset)
        {
            y = -y;
        }
        float radialX = x;
        // A set note side overrides the above: x moves by one horizontal clearance times its x,
        // and y is replaced outright.
        if (_noteSide != Vector2.zero)
        {
            radialX += _noteSide.x
                * ((bowl.rect.width + width) * .5f + 3f) * scale;
            y = _noteSide.y
                * ((bowl.rect.height + height) * .5f + 3f);
        }
        // Final clamp keeps the note inside the frame even after flipping or side placement.
        float halfVertical = Mathf.Max(
            0f, (field.rect.height - height * scale) * .5f - _table.FrameInset);
        float clampedY =
            Mathf.Clamp(bowl.anchoredPosition.y + y * scale,
                        -halfVertical, halfVertical);
        float clampedX =
            Mathf.Clamp(radialX, -halfHorizontal, halfHorizontal);
        _requirementNote.sizeDelta = new Vector2(width, height);
        _requirementNote.anchoredPosition = new Vector2(
            (clampedX - x) / scale,
            (clampedY - bowl.anchoredPosition.y) / scale);
    }


    /// <summary>
    /// Must run before the AddTokens calls; it resets counters only, and FinishTokens hides what
    /// this pass left unused.
    /// </summary>
    internal void BeginTokens()
    {
        _usedTokens = 0;
        _usedMarks = 0;
        _tokenRow = 0;
        _rowWidth = 0f;
        _noteWidth = 0f;
    }


    internal void AddTokens(WorkshopEssencesSO.Entry type,
                            int goal,
                            int value
    )
    {
        // Example with size 26 and goal 3: group width 26 + 2 × 10.4 = 46.8, plus gap 5.46 gives
        // 52.26 of row width.
        float size = _tokenSize;
        float step = TokenStep(size);
        float groupWidth = size + (goal - 1) * step;
        float markSize = size * .84f;
        float width = groupWidth + TokenGroupGap(size);
        // A row holds up to 5.5 × size (143 for size 26): two such groups reach 104.52, so a third
        // wraps. The first group on a row never wraps.
        if (_rowWidth > 0f && _rowWidth + width > size * 5.5f)
        {
            _tokenRow++;
            _rowWidth = 0f;
        }
        for (int x = 0; x < goal; x++)
        {
            if (_usedTokens == _tokens.Count)
            {
                _tokens.Add(Instantiate(
                    _tokenTemplate, _requirementNote));
            }
            Image token = _tokens[_usedTokens++];
            token.gameObject.SetActive(true);
            token.sprite = type.Icon ? type.Icon : _tokenTemplate.sprite;
            token.color = Color.white;
            token.material = _tokenTemplate.material;
            // Tokens beyond the current value show as unfilled: value 2 with goal 3 leaves the
            // third token unfilled.
            if (x >= value)
                token.material = _table.UnfilledTokenMaterial;
            token.rectTransform.sizeDelta = Vector2.one * size;
            // x starts one token size in as a left margin; each row sits one token size lower,
            // measured downward from the top.
            token.rectTransform.anchoredPosition =
                new Vector2(
                    size + _rowWidth + x * step,
                    -size * (1 + _tokenRow));
        }
        // At most one "+" per group marks a value above the goal, placed up and right of the
        // group's last token.
        if (value > goal)
        {
            if (_usedMarks == _surplusMarks.Count)
            {
                // Cloned from the caption to share its font; it is configured once, anchored to
                // the note's top-left corner, and reused afterwards.
                TMP_Text mark = Instantiate(
                    _caption, _requirementNote);
                mark.text = "+";
                mark.enabled = true;
                mark.enableAutoSizing = false;
                mark.fontStyle = FontStyles.Bold;
                mark.alignment =
                    TextAlignmentOptions.Center;
                mark.margin = Vector4.zero;
                mark.raycastTarget = false;
                mark.color = Color.black;
                mark.rectTransform.anchorMin = mark.rectTransform.anchorMax =
                    Vector2.up;
                mark.rectTransform.pivot = Vector2.one * .5f;
                _surplusMarks.Add(mark);
            }
            TMP_Text overflow = _surplusMarks[_usedMarks++];
            overflow.gameObject.SetActive(true);
            overflow.fontSize = markSize;
            overflow.rectTransform.sizeDelta = Vector2.one * markSize;
            Vector2 center =
                _tokens[_usedTokens - 1].rectTransform.anchoredPosition;
            overflow.rectTransform.anchoredPosition =
                center + new Vector2(.29f, .3f) * size;
        }
        // The note's width follows the widest row, not the last one.
        _rowWidth += width;
        _noteWidth = Mathf.Max(_noteWidth, _rowWidth);
    }


    internal void FinishTokens()
    {
        for (int x = _usedTokens; x < _tokens.Count; x++)
            _tokens[x].gameObject.SetActive(false);
        for (int x = _usedMarks; x < _surplusMarks.Count; x++)
            _surplusMarks[x].gameObject.SetActive(false);
        // The note shows only if some token was placed; one row with size 26 gives height 52 and
        // width of the widest row plus 26.
        LayoutRequirementNote(
            _usedTokens > 0,
            _noteWidth + _tokenSize,
            _tokenSize * (2 + _tokenRow));
    }
    /// <summary>
    /// Совмещает картинку и подложку с гнездом; размер картинки берётся у трансформа-образца.
    /// </summary>
    internal void AlignSlot(RectTransform reference, float offset = 0)
    {
        RectTransform body = (RectTransform)transform;
        RectTransform slotRect = _slotBacking.rectTransform;
        RectTransform artRect = _art.rectTransform;
        bool visible = body.gameObject.activeInHierarchy;
        slotRect.gameObject.SetActive(visible);
        artRect.gameObject.SetActive(visible);
        if (!visible)
            return;
        // The rect centre may differ from the pivot, so the centre point is transformed rather
        // than the position copied.
        slotRect.position = body.TransformPoint(body.rect.center);
        slotRect.rotation = body.rotation;


        // rect гнезда и backing не обязаны быть одинакового размера:
        // размер переводится через мировой масштаб.
        slotRect.sizeDelta = new Vector2(
            body.rect.width  * body.lossyScale.x / slotRect.lossyScale.x,
            body.rect.height * body.lossyScale.y / slotRect.lossyScale.y);


        // Картинка получает поворот гнезда со смещением и мировой размер образца.
        artRect.rotation = body.rotation * Quaternion.Euler(0f, 0f, offset);
        artRect.sizeDelta = new Vector2(
            reference.rect.width  * reference.lossyScale.x / artRect.lossyScale.x,
            reference.rect.height * reference.lossyScale.y / artRect.lossyScale.y);
        // Центры обоих прямоугольников совпадают.
        artRect.position = body.TransformPoint(body.rect.center);
    }


    /// <summary>
    /// The silhouette and its required or optional hint appear only while the place is empty.
    /// </summary>
    internal void ShowPart(WorkshopPartsSO.Part part,
                           string caption,
                           bool selected,
                           WorkshopEssencesSO modifiers,
                           bool required,
                           bool fits)
    {
        if (_silhouette)
        {
            _silhouette.enabled = part == null;
            _silhouette.color =
                required ? REQUIRED_HINT : OPTIONAL_HINT;
        }
        _caption.text = caption;
        // The sprite image is enabled only when the part has a sprite; otherwise the shared
        // illustration draws the part.
        _sprite.sprite = part?.Sprite;
        _sprite.enabled = _sprite.sprite;
        _art.SetPart(part, modifiers);
        // Спрайт части и общее изображение нельзя рисовать вместе.
        if (_sprite.enabled)
            _art.SetPart(null, null);
        // The loose-place transparency is applied before the slot alignment colour, which replaces
        // the whole tint.
        Color tint = _empty;
        if (selected)                 tint = _selected;
        else if (part != null)        tint = _filled;
        // Фон свободной части прозрачен.
        if (_place >= FIRST_LOOSE_PLACE)
            tint.a = 0f;
        // A filled body slot that isn't selected shows whether the part is aligned instead of the
        // plain fill colour.
        if (_silhouette && part != null && !selected)
        {
            tint = fits ? ALIGNED_SLOT : MISALIGNED_SLOT;
        }
        // With a slot backing, the colour goes through SetAngleFeedback so any pending feedback
        // survives the refresh.
        _baseTint = tint;
        if (_slotBacking)
        {
            SetAngleFeedback(_angleFeedback);
        }
        else
        {
            _background.color = tint;
        }
        // The outline is dropped when there is no sprite to outline or while a part is being
        // dragged.
        if (!part?.Sprite || _table.DraggingPart)
            _sprite.material = _idleMaterial;
    }


    /// <summary>
    /// Needs a slot backing; null restores the tint stored by the last ShowPart.
    /// </summary>
    internal void SetAngleFeedback(bool? fits)
    {
        _angleFeedback = fits;
        _slotBacking.color = !fits.HasValue
            ? _baseTint
            : (fits.Value ? ALIGNED_SLOT : MISALIGNED_SLOT);
    }


    public bool IsRaycastLocationValid(Vector2 screenPoint,
                                       Camera eventCamera)
    {
        // Slots, bowls and the candle accept their whole rectangle; only loose pieces test the
        // part's pixels.
        if (_place < FIRST_LOOSE_PLACE)
            return true;
        // Во время переноса свободная часть не перехватывает луч,
        // чтобы событие получили гнёзда под ней.
        if (_table.DraggingPart)
            return false;
        return ContainsPart(screenPoint, eventCamera);
    }


    /// <summary>
    /// Maps the screen point into the sprite's drawn area, then into sprite pixels, and tests
    /// either texture alpha or the sprite mesh.
    /// </summary>
    internal bool ContainsPart(Vector2 screenPoint,
                               Camera eventCamera)
    {
        Sprite sprite = _sprite.sprite;
        if (!sprite || !_sprite.enabled)
            return false;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _sprite.rectTransform, screenPoint,
                eventCamera, out Vector2 local))
        {
            return false;
        }
        Rect area = _sprite.GetPixelAdjustedRect();
        Vector2 spriteSize = sprite.rect.size;
        if (_sprite.preserveAspect)
        {
            // With preserved aspect, only the fitted part of the rect counts: a 100×50 area with a
            // 200×200 sprite fits 50×50, shifted 25 right at pivot 0.5.
            float aspectScale = Mathf.Min(
                area.width / spriteSize.x,
                area.height / spriteSize.y);
            Vector2 fitted = spriteSize * aspectScale;
            area.position += Vector2.Scale(
                area.size - fitted,
                _sprite.rectTransform.pivot);
            area.size = fitted;
        }
        if (!area.Contains(local))
            return false;
        // Pixel position inside the sprite, from its bottom-left corner.
        Vector2 texel = Vector2.Scale(
            Rect.PointToNormalized(area, local),
            spriteSize);
        Texture2D texture = sprite.texture;
        if (texture.isReadable && !sprite.packed)
        {
            // Adds the sprite's offset within its texture, then normalises for sampling; alpha at
            // or above _pickAlpha counts as a hit.
            Vector2 point = sprite.rect.min + texel;
            return texture.GetPixelBilinear(point.x / texture.width,
                                            point.y / texture.height).a
                       >= _pickAlpha;
        }

        // Mesh data is fetched again only when the displayed sprite changes.
        if (_meshSprite != sprite)
        {
            _meshSprite = sprite;
            _vertices = sprite.vertices;
            _triangles = sprite.triangles;
        }
        // Sprite vertices are in units relative to the pivot, so the pixel point is converted the
        // same way.
        Vector2 unit = (texel - sprite.pivot) / sprite.pixelsPerUnit;
        for (int x = 0; x < _triangles.Length; x += 3)
        {
            Vector2 first = _vertices[_triangles[x]];
            Vector2 second = _vertices[_triangles[x + 1]];
            Vector2 third = _vertices[_triangles[x + 2]];
            // A point is inside when all three edge tests share a sign, whatever the winding; a
            // point on an edge counts as inside.
            float aSign =
                Vector2.Dot(Vector2.Perpendicular(second - first), unit - first);
            float bSign =
                Vector2.Dot(Vector2.Perpendicular(third - second), unit - second);
            float cSign =
                Vector2.Dot(Vector2.Perpendicular(first - third), unit - third);
            if ((aSign >= 0 && bSign >= 0 && cSign >= 0)
                || (aSign <= 0 && bSign <= 0 && cSign <= 0))
            {
                return true;
            }
        }
        return false;
    }


    public void OnScroll(PointerEventData pointer)
    {
        // Only vertical scroll is passed on.
        _table.ScrollBowl(_place, pointer.scrollDelta.y);
    }
    public void OnPointerDown(PointerEventData pointer)
    {
        // A right-button press starts rotating the part on this place.
        if (pointer.button == PointerEventData.InputButton.Right)
            _table.GripToRotate(_place);
    }


    public void OnPointerExit(PointerEventData pointer)
    {
        // Hover is cleared and the outline removed on every exit, even mid-drag.
        _table.HoverBody(_place, false);
        _sprite.material = _idleMaterial;
        _table.HideTooltip();
    }


    public void OnPointerEnter(PointerEventData pointer)
    {
        _table.HoverBody(_place, true);
        // Outline only when a sprite is showing and nothing is being dragged.
        if (_sprite.enabled && _outline && !_table.DraggingPart)
            _sprite.material = _outline;
        _table.DescribePlace(_place);
    }


    public void OnPointerClick(PointerEventData pointer)
    {
        // Щелчок не обрабатывается при уже начатом перетаскивании.
        if (pointer.button == PointerEventData.InputButton.Left
            && !pointer.dragging)
        {
            _table.ClickPlace(_place, pointer);
        }
    }


    public void OnBeginDrag(PointerEventData pointer)
    {
        // Only left-button drags move parts; disabling the click stops the release from also
        // counting as a click on the start place.
        if (pointer.button != PointerEventData.InputButton.Left)
            return;
        // Перемещение не завершается щелчком по стартовому гнезду.
        pointer.eligibleForClick = false;
        _table.BeginTransfer(_place, pointer);
    }


    public void OnDrag(PointerEventData pointer)
    {
        if (pointer.button == PointerEventData.InputButton.Left)
            _table.MoveTransfer(pointer);
    }


    public void OnDrop(PointerEventData pointer)
    {
        // Drops from the left button land on this place's index.
        if (pointer.button == PointerEventData.InputButton.Left)
            _table.DropPart(_place, pointer);
    }


    public void OnEndDrag(PointerEventData pointer)
    {
        if (pointer.button == PointerEventData.InputButton.Left)
            _table.FinishTransfer(pointer);
    }
}

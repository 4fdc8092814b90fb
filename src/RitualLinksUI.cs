/*
 * Draws the links between candles spaced evenly around a circle as a custom UI mesh. When a
 * tutorial or sewing helper is attached, drawing, pointer hit-testing and clicks are handed to it
 * instead, and the tutorial takes precedence over sewing. Without either helper, ShowRitual stores
 * the round and marks the mesh dirty. OnPopulateMesh then lays down dark heptagram chords first
 * and draws red stripes over them for every pair the round's order reports as linked.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class RitualLinksUI : MaskableGraphic, ICanvasRaycastFilter, IPointerClickHandler {
    [SerializeField, Range(8f, 32f), Tooltip("Ширина полосы с прозрачными полями, в единицах схемы.")] private float _linkWidth = 22f;
    [SerializeField, Range(0f, 16f), Tooltip("Длина мягкого окончания связи под свечой и ободком.")] private float _endFade = 8f;
    [SerializeField, Tooltip("Красная полоса, вырезанная из рисунка. Оба спрайта связи должны находиться в одной текстуре.")] private Sprite _activeLink;
    [SerializeField, Tooltip("Тёмная полоса из того же атласа для незажжённой семиконечной звезды.")] private Sprite _inactiveLink;
    private WorkshopRound _round;
    internal WorkshopSewingUI Sewing { get; set; }
    internal WorkshopTutorialUI Tutorial { get; set; }
    /// <summary>
    /// The whole mesh samples this one texture, so inactive stripes are drawn from the active
    /// sprite's texture as well; with no active sprite it falls back to the base texture.
    /// </summary>
    public override Texture mainTexture => _activeLink ? _activeLink.texture : base.mainTexture;
    /// <summary>
    /// Index 0 sits at the top, at (sin 0, cos 0) = (0, 1), and indices advance clockwise; for
    /// example i = 1 of 4 gives angle π/2 and the point (1, 0) on the right.
    /// </summary>
    public static Vector2 Position(int i, int count) {
        float angle = i * Mathf.PI * 2f / count;
        return new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
    }
    /// <summary>
    /// Shrinks the layout to 0.78 only when there are more than seven candles.
    /// </summary>
    public static float BowlScale(int count) => count > 7 ? 0.78f : 1f;
    public void ShowRitual(WorkshopRound round) {
        _round = round;
        SetVerticesDirty();
    }
    /// <summary>
    /// Once a tutorial is set, sewing is ignored for hits; with neither helper no point is valid,
    /// so the graphic never catches the pointer.
    /// </summary>
    public bool IsRaycastLocationValid(Vector2 screen, Camera camera) {
        if (Tutorial != null)
            return Tutorial.BlocksPointer(screen, camera);
        return Sewing != null && Sewing.Hit(screen, camera);
    }
    public void OnPointerClick(PointerEventData pointer) {
        if (Sewing != null)
            Sewing.Click(pointer);
    }
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear();
        if (Tutorial != null) {
            Tutorial.DrawSpotlight(mesh);
            return;
        }
        if (Sewing != null) {
            Sewing.Draw(mesh);
            return;
        }
        // With no round but a sprite assigned, the code falls through to a seven-candle preview
        // that draws only the inactive star, because pass 1 needs a round.
        if (_round == null && !_activeLink)
            return;
        int count = _round == null ? 7 : _round.Order.Candles.Count;
        Rect rect = rectTransform.rect;
        // Pass 0 adds the dark stripes before pass 1 adds the red ones, so red links render on top
        // of the star.
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < count; i++)
                for (int j = i + 1; j < count; j++) {
                    if (pass == 1 && (_round == null || !_round.Started || !_round.Order.Linked(i, j)))
                        continue;
                    // Pairs three or four apart among seven candles give the seven chords of a
                    // {7/3} star: four pairs with a gap of 3 (0-3 … 3-6) and three with a gap of 4
                    // (0-4, 1-5, 2-6).
                    if (pass == 0 && !(count == 7 && (j - i == 3 || j - i == 4)))
                        continue;
                    // Scaling the unit position by half the rect size places candles on an ellipse
                    // that touches the rect's edges.
                    Vector2 start = rect.center + Vector2.Scale(Position(i, count), rect.size / 2f);
                    Vector2 end = rect.center + Vector2.Scale(Position(j, count), rect.size / 2f);
                    DrawLink(mesh, start, end, pass == 1 ? _activeLink : _inactiveLink);
                }
    }
    private void DrawLink(VertexHelper mesh, Vector2 start, Vector2 end, Sprite stripe) {
        float length = Vector2.Distance(start, end);
        // Fade is a fraction of the link's length; for example, _endFade 8 on a 200-unit link
        // gives 0.04. The 0.25 cap keeps a solid middle on short links.
        float fade = Mathf.Min(_endFade / length, 0.25f);
        // Offsetting by half the width on each side of the centre line makes each quad exactly
        // _linkWidth wide.
        Vector2 half = Vector2.Perpendicular((end - start).normalized) * (_linkWidth * 0.5f);
        Vector4 uv = UnityEngine.Sprites.DataUtility.GetOuterUV(stripe);
        // Three quads run along the link: a fade-in with alpha 0 at the start, a solid middle, and
        // a fade-out with alpha 0 at the end. The sprite's u coordinate runs along the length and
        // v runs across the width.
        for (int segment = 0; segment < 3; segment++) {
            float lower = 0f, upper = fade;
            Color lowerColor = color, upperColor = color;
            if (segment == 0)
                lowerColor.a = 0f;
            if (segment == 1) {
                lower = fade; upper = 1f - fade;
            } else if (segment == 2) {
                lower = 1f - fade; upper = 1f; upperColor.a = 0f;
            }
            Vector2 lowerCenter = Vector2.Lerp(start, end, lower);
            Vector2 upperCenter = Vector2.Lerp(start, end, upper);
            float lowerU = Mathf.Lerp(uv.x, uv.z, lower);
            float upperU = Mathf.Lerp(uv.x, uv.z, upper);
            // Capturing the count before adding vertices makes the triangle indices point at this
            // quad's four vertices.
            int vertexStart = mesh.currentVertCount;
            mesh.AddVert(lowerCenter - half, lowerColor, new Vector4(lowerU, uv.y, 0f, 0f));
            mesh.AddVert(lowerCenter + half, lowerColor, new Vector4(lowerU, uv.w, 0f, 0f));
            mesh.AddVert(upperCenter + half, upperColor, new Vector4(upperU, uv.w, 0f, 0f));
            mesh.AddVert(upperCenter - half, upperColor, new Vector4(upperU, uv.y, 0f, 0f));
            mesh.AddTriangle(vertexStart, vertexStart + 1, vertexStart + 2);
            mesh.AddTriangle(vertexStart, vertexStart + 2, vertexStart + 3);
        }
    }
}

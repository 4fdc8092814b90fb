/*
 * Draws workshop illustrations as flat coloured triangles built in code rather than from sprites:
 * a body part, a portrait assembled from an order's parts, a candle stub with its flame, a
 * darkening overlay, or a rating star. Callers pass state through the Set methods. Each of them
 * only stores values and marks the vertices dirty, so Unity's UI system later calls OnPopulateMesh
 * to rebuild the whole mesh from that state. OnPopulateMesh picks one branch from the serialized
 * _illustration. DrawPiece and DrawStar append filled polygons, and every outline, stitch and
 * candle body goes through Stroke as a four-vertex quad.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Программные иллюстрации мастерской.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class WorkshopIllustrationUI : MaskableGraphic
{
    public enum Illustration
    {
        Part,
        Portrait,
        Candle,
        Shadow,
        Star
    }

    /// <summary>Что рисовать в этой области интерфейса.</summary>
    [Tooltip("Что рисовать в этой области интерфейса.")]
    [SerializeField] private Illustration _illustration;
    /// <summary>
    /// Read only in Part mode; while it is null that mode draws nothing.
    /// </summary>
    private WorkshopPartsSO.Part _part;
    /// <summary>
    /// Supplies the portrait's part for each slot and the modifiers used to draw them; while it is
    /// null, Portrait mode draws nothing.
    /// </summary>
    private WorkshopRound _round;
    private WorkshopEssencesSO _modifiers;
    /// <summary>
    /// Shared by Candle mode, as the remaining candle, and Shadow mode; the default of 1 gives a
    /// full candle and no shadow.
    /// </summary>
    private float _fraction = 1f;
    /// <summary>
    /// Alpha multiplier for Shadow mode; the default of 0 leaves the overlay fully transparent.
    /// </summary>
    private float _darkness;
    private bool _filledStar;
    private static readonly Color INK = new Color32(28, 35, 34, 255);
    private static readonly Color BONE = new Color32(237, 223, 177, 255);
    private static readonly Color FLAME = new Color32(255, 171, 71, 255);
    private static readonly Color SKIN = new Color32(150, 212, 179, 255);
    // Плоские контуры частей тела; индекс выбирается через KIND_SHAPE.
    private static readonly Vector2[][] SHAPES =
    {
        new[] // Голова: лоскутной шапкой.
        {
            new Vector2(-18, -14), new Vector2(-10, -6), new Vector2(-8, -12), new Vector2(8, -12), new Vector2(12, -6), new Vector2(20, -14),
            new Vector2(13, 4), new Vector2(5, 12), new Vector2(-5, 12), new Vector2(-13, 4)
        },
        new[] // Торс: мешковатый пиджак.
        {
            new Vector2(-7, -15), new Vector2(7, -15), new Vector2(17, -10), new Vector2(13, 1), new Vector2(8, 13),
            new Vector2(0, 17), new Vector2(-8, 13), new Vector2(-13, 1), new Vector2(-17, -10)
        },
        new[] // Плечо.
        {
            new Vector2(-11, -14), new Vector2(-3, -16), new Vector2(5, -10), new Vector2(9, 5), new Vector2(6, 12), new Vector2(0, 12), new Vector2(-7, 3)
        },
        new[] // Предплечье.
        {
            new Vector2(-9, -14), new Vector2(-2, -15), new Vector2(3, -9), new Vector2(5, 1), new Vector2(13, 6), new Vector2(14, 12), new Vector2(7, 9), new Vector2(8, 15), new Vector2(2, 13), new Vector2(-2, 6)
        },
        new[] // Бедро.
        {
            new Vector2(-9, -14), new Vector2(3, -16), new Vector2(10, -9), new Vector2(5, 6), new Vector2(0, 14), new Vector2(-7, 12), new Vector2(-9, 3)
        },
        new[] // Голень с ботинком.
        {
            new Vector2(-7, -15), new Vector2(2, -14), new Vector2(4, -6), new Vector2(2, 7), new Vector2(12, 11), new Vector2(12, 15), new Vector2(-3, 14), new Vector2(-7, 9)
        },
        new[] // Крыло.
        {
            new Vector2(0, 9), new Vector2(-12, 5), new Vector2(-23, -4), new Vector2(-27, -16), new Vector2(-15, -15), new Vector2(-5, -8), new Vector2(0, 0), new Vector2(7, -10), new Vector2(24, -17), new Vector2(25, -7), new Vector2(17, 3), new Vector2(6, 9)
        },
        new[] // Рога: несколько хрупких острий.
        {
            new Vector2(-15, 10), new Vector2(-20, 1), new Vector2(-17, -12), new Vector2(-10, -18), new Vector2(-12, -6), new Vector2(-6, 1), new Vector2(5, 2), new Vector2(11, -5), new Vector2(12, -16), new Vector2(19, -10), new Vector2(19, 2), new Vector2(12, 11)
        },
        new[] // Хвост.
        {
            new Vector2(-19, 5), new Vector2(-8, 10), new Vector2(3, 10), new Vector2(12, 5), new Vector2(15, -4), new Vector2(11, -6), new Vector2(16, -14), new Vector2(23, -6), new Vector2(19, -6), new Vector2(18, 4), new Vector2(11, 12), new Vector2(-2, 15), new Vector2(-15, 13)
        }
    };
    /// <summary>
    /// Indexed by the int value of Part.Kind (13 kinds) and gives an index into SHAPES; paired
    /// kinds share one outline, and DrawPiece mirrors kinds 3, 5, 7 and 9.
    /// </summary>
    private static readonly int[] KIND_SHAPE = { 0, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 7, 8 };
    /// <summary>
    /// Slot order for the portrait, listing each of the 13 slots once: later entries cover earlier
    /// ones, so slot 10 is painted first at the back and slot 0 last on top.
    /// </summary>
    private static readonly int[] PAINT_ORDER = { 10, 12, 8, 9, 6, 7, 4, 5, 2, 3, 1, 11, 0 };
    /// <summary>
    /// Anchor of each slot in the portrait, indexed by slot, in the same y-down units as SHAPES;
    /// OnPopulateMesh flips y and shifts it by 12 before scaling.
    /// </summary>
    private static readonly Vector2[] JOINTS =
    {
        new Vector2(0, -24), new Vector2(0, 0), new Vector2(17, 0), new Vector2(-17, 0), new Vector2(29, 20), new Vector2(-29, 20),
        new Vector2(7, 25), new Vector2(-7, 25), new Vector2(6, 49), new Vector2(-6, 49), new Vector2(0, -8), new Vector2(0, -41),
        new Vector2(21, 17)
    };
    /// <summary>
    /// Index triples for each SHAPES entry in the same order, counted from the shape's first
    /// vertex; most rows fan around the outline's last vertex, and some vertices (such as 5 in the
    /// first row) are covered by a separate triangle instead of the fan.
    /// </summary>
    private static readonly int[][] TRIANGLES =
    {
        new[] { 9, 0, 1, 9, 1, 2, 9, 2, 3, 9, 3, 4, 4, 5, 6, 9, 4, 6, 9, 6, 7, 9, 7, 8 },
        new[] { 8, 0, 1, 8, 1, 2, 8, 2, 3, 8, 3, 4, 8, 4, 5, 8, 5, 6, 8, 6, 7 },
        new[] { 6, 0, 1, 6, 1, 2, 6, 2, 3, 6, 3, 4, 6, 4, 5 },
        new[] { 9, 0, 1, 9, 1, 2, 9, 2, 3, 9, 3, 4, 4, 5, 6, 9, 4, 6, 9, 6, 7, 9, 7, 8 },
        new[] { 6, 0, 1, 6, 1, 2, 6, 2, 3, 6, 3, 4, 6, 4, 5 },
        new[] { 7, 0, 1, 7, 1, 2, 7, 2, 3, 7, 3, 4, 7, 4, 5, 7, 5, 6 },
        new[] { 11, 0, 1, 11, 1, 2, 11, 2, 3, 11, 3, 4, 4, 5, 6, 11, 4, 6, 11, 6, 7, 11, 7, 8, 11, 8, 9, 11, 9, 10 },
        new[] { 11, 0, 1, 1, 2, 3, 1, 3, 4, 1, 4, 5, 11, 1, 5, 11, 5, 6, 11, 6, 7, 11, 7, 8, 11, 8, 9, 11, 9, 10 },
        new[] { 12, 0, 1, 12, 1, 2, 4, 5, 6, 6, 7, 8, 4, 6, 8, 3, 4, 8, 3, 8, 9, 2, 3, 9, 2, 9, 10, 12, 2, 10, 12, 10, 11 }
    };

    /// <summary>Назначает часть тела для отображения.</summary>
    public void SetPart(WorkshopPartsSO.Part part, WorkshopEssencesSO modifiers = null)
    {
        _part = part;
        _modifiers = modifiers;
        // Unity calls OnPopulateMesh at the next canvas rebuild, not here, so several setter calls
        // in one frame lead to a single rebuild.
        SetVerticesDirty();
    }

    /// <summary>Назначает спрятанного пока персонажа активного заказа.</summary>
    public void SetPortrait(WorkshopRound round)
    {
        _round = round;
        SetVerticesDirty();
    }

    /// <summary>Назначает состояние звезды результата.</summary>
    public void SetStar(bool filled)
    {
        _filledStar = filled;
        SetVerticesDirty();
    }

    /// <summary>Назначает долю огарка и темноту окна.</summary>
    public void SetLight(float fraction, float darkness)
    {
        _fraction = fraction;
        _darkness = darkness;
        SetVerticesDirty();
    }

    /// <summary>
    /// The mesh is rebuilt from scratch each time, so vertex indices start at 0 in every branch;
    /// Shadow and DrawStar rely on this when they address triangles by absolute index.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect area = rectTransform.rect;
        switch (_illustration)
        {
            case Illustration.Star:
                DrawStar(mesh, area);
                return;
            case Illustration.Part:
                // Fits a 62 by 40 unit box into the rect: a 124 by 60 rect gives min(2, 1.5) =
                // 1.5.
                if (_part != null) DrawPiece(mesh, _part, area.center, Mathf.Min(area.width / 62f, area.height / 40f), _modifiers);
                return;
            case Illustration.Portrait:
                if (_round == null) return;
                // Fits a 160 by 170 unit figure; this one factor scales every piece and also
                // spaces the joints.
                float size = Mathf.Min(area.width / 160f, area.height / 170f);
                foreach (int slot in PAINT_ORDER)
                {
                    WorkshopPartsSO.Part piece = _round.PartAt(slot);
                    // A slot is left undrawn here when it holds no part or when its part has a
                    // Sprite.
                    if (piece == null || piece.Sprite) continue;
                    float scale = size;
                    // На миниатюре крылья нарочно больше: так они читаются сразу.
                    if (slot == (int)WorkshopPartsSO.Part.Kind.Крылья) scale *= 2.35f;
                    Vector2 joint = JOINTS[slot];
                    // The joint's y is flipped and shifted by 12: with a size of 1, the head joint
                    // (0, -24) lands at center + (0, 36).
                    DrawPiece(mesh, piece, area.center + new Vector2(joint.x, 12 - joint.y) * size, scale, _round.Modifiers);
                }
                return;
            case Illustration.Candle:
                // The top moves from -12 when burnt out to 5 when full, and Lerp clamps the
                // fraction to 0..1; at 0.5 the top is -3.5, and the body is an 18-wide stroke up
                // from y -30.
                float topY = Mathf.Lerp(-12, 5, _fraction);
                Stroke(mesh, area.center + new Vector2(0, -30), area.center + new Vector2(0, topY), 18, BONE);
                // At a fraction of 0 or below no flame is drawn; the tip rises from 10 to 28 units
                // above the top as the fraction grows.
                if (_fraction > 0)
                {
                    // Indices start from the current count because the candle's stroke was added
                    // first.
                    int flame = mesh.currentVertCount;
                    mesh.AddVert(area.center + new Vector2(-8, topY + 2), FLAME, Vector2.zero);
                    mesh.AddVert(area.center + new Vector2(3, topY + Mathf.Lerp(10, 28, _fraction)), FLAME, Vector2.zero);
                    mesh.AddVert(area.center + new Vector2(7, topY + 3), FLAME, Vector2.zero);
                    mesh.AddTriangle(flame, flame + 1, flame + 2);
                }
                return;
            case Illustration.Shadow:
                // Студия сначала полностью темна, затем только справа проступает персонаж.
                const int STEPS = 32;
                // Adds 33 vertical vertex pairs across the rect, forming a strip of 32 quads;
                // alpha is blended between columns.
                for (int step = 0; step <= STEPS; step++)
                {
                    float offset = (float)step / STEPS;
                    float x = Mathf.Lerp(area.xMin, area.xMax, offset);
                    // Alpha falls from left to right. At fraction 0, (1 - 0) * 2 - offset is at
                    // least 1, so the whole rect gets full darkness. At 0.75 it is 0.5 - offset,
                    // clear from the middle on. At 1 nothing is dark.
                    var color = new Color(0.06f, 0.09f, 0.1f, Mathf.Clamp01((1 - _fraction) * 2 - offset) * _darkness);
                    mesh.AddVert(new Vector2(x, area.yMin), color, Vector2.zero);
                    mesh.AddVert(new Vector2(x, area.yMax), color, Vector2.zero);
                    if (step > 0)
                    {
                        // This step's pair is vertex step*2 at the bottom and step*2+1 at the top,
                        // and the two triangles join it to the previous pair; absolute indices
                        // hold only because the mesh is empty at this point.
                        int first = step * 2;
                        mesh.AddTriangle(first - 2, first - 1, first);
                        mesh.AddTriangle(first, first - 1, first + 1);
                    }
                }
                return;
        }
    }

    private void DrawStar(VertexHelper mesh, Rect area)
    {
        // Outer points sit at 44% of the smaller side, and inner points at 46% of that radius.
        float radius = Mathf.Min(area.width, area.height) * 0.44f;
        var points = new Vector2[10];
        Color color = _filledStar ? new Color32(249, 190, 66, 255) : new Color32(112, 91, 75, 255);
        // The centre vertex is index 0 in the cleared mesh, and the points follow as 1 to 10; the
        // fan below uses these absolute indices.
        mesh.AddVert(area.center, color, Vector2.zero);
        for (int p = 0; p < points.Length; p++)
        {
            float pointRadius = radius * (p % 2 == 0 ? 1 : 0.46f);
            // Starts straight up at pi/2 and steps 36 degrees, so the ten points alternate outer
            // and inner once around the circle.
            float angle = Mathf.PI * 0.5f + p * Mathf.PI / 5;
            points[p] = area.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * pointRadius;
            mesh.AddVert(points[p], color, Vector2.zero);
        }
        // Fan of ten triangles; the modulo wraps the last one back to point 1.
        for (int t = 0; t < points.Length; t++) mesh.AddTriangle(0, t + 1, (t + 1) % points.Length + 1);
        for (int l = 0; l < points.Length; l++)
            Stroke(mesh, points[l], points[(l + 1) % points.Length], radius * 0.08f, INK);
    }

    private static void DrawPiece(VertexHelper mesh, WorkshopPartsSO.Part part, Vector2 origin, float scale, WorkshopEssencesSO modifiers)
    {
        float mirror = 1;
        // Point reads mirror each time it is called, so setting mirror after this line still flips
        // the shape; y is negated because the tables use y-down units.
        Vector2 Point(Vector2 point) => origin + new Vector2(point.x * mirror, -point.y) * scale;
        // Used directly as an index into KIND_SHAPE, so it must be 0 to 12.
        int kind = (int)part.BodyKind;
        if (kind >= 2 && kind <= 9 && kind % 2 == 1) mirror = -1; // нечётное имя в каталоге — левая сторона
        int shapeIndex = KIND_SHAPE[kind];
        Vector2[] shape = SHAPES[shapeIndex];
        // The table's indices are offset by this count, because the mesh may already hold other
        // pieces, for example in a portrait.
        int firstVertex = mesh.currentVertCount;
        foreach (Vector2 point in shape) mesh.AddVert(Point(point), SKIN, Vector2.zero);
        int[] triangles = TRIANGLES[shapeIndex];
        for (int i = 0; i < triangles.Length; i += 3) mesh.AddTriangle(firstVertex + triangles[i], firstVertex + triangles[i + 1], firstVertex + triangles[i + 2]);
        // The outline width equals the scale, so it stays one table unit thick at any size.
        for (int e = 0; e < shape.Length; e++) Stroke(mesh, Point(shape[e]), Point(shape[(e + 1) % shape.Length]), scale, INK);
        Vector2 stitch = new Vector2(6, -7);
        // The second stitch segment ends at (7, 4) instead of (6, -7) only when modifiers are
        // given and the part's blood value exceeds its magic value.
        if (modifiers && part.Value(WorkshopEssencesSO.BLOOD, modifiers) > part.Value(WorkshopEssencesSO.MAGIC, modifiers)) stitch = new Vector2(7, 4);
        Stroke(mesh, Point(new Vector2(-5, -5)), Point(new Vector2(0, 2)), scale * 1.4f, BONE);
        Stroke(mesh, Point(new Vector2(0, 2)), Point(stitch), scale * 1.4f, BONE);
    }

    // Треугольники в mesh сцены видны с обеих сторон: параллелограмма достаточно.
    private static void Stroke(VertexHelper mesh, Vector2 start, Vector2 end, float width, Color tint)
    {
        // Offsets both ends by half the width along the perpendicular; when start equals end the
        // direction normalizes to zero and the quad collapses.
        Vector2 normal = Vector2.Perpendicular((end - start).normalized) * (width * 0.5f);
        int first = mesh.currentVertCount;
        mesh.AddVert(start - normal, tint, Vector2.zero);
        mesh.AddVert(start + normal, tint, Vector2.zero);
        mesh.AddVert(end + normal, tint, Vector2.zero);
        mesh.AddVert(end - normal, tint, Vector2.zero);
        mesh.AddTriangle(first, first + 1, first + 2);
        mesh.AddTriangle(first, first + 2, first + 3);
    }
}

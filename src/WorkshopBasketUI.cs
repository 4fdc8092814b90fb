/*
 * Draws a woven basket from flat-colored quads inside the RectTransform. First it fills the
 * background with the graphic's color, then it adds thin vertical and horizontal weave strands,
 * and last it draws rim bands on all four sides so they cover the strand ends.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class WorkshopBasketUI : MaskableGraphic {
    [SerializeField, Tooltip("Цвет плетения на дне корзины.")] private Color _weave = new Color32(92, 72, 53, 255);
    [SerializeField, Tooltip("Цвет верхней кромки.")] private Color _rim = new Color32(150, 113, 77, 255);
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear();
        Rect area = rectTransform.rect;
        // Corners are given relative to the rect's bottom-left corner, and every quad gets the
        // full 0–1 UV square.
        void Quad(float left, float bottom, float right, float top, Color tint) {
            int start = mesh.currentVertCount;
            Vector2 p = area.min;
            mesh.AddVert(p + new Vector2(left, bottom), tint, Vector2.zero);
            mesh.AddVert(p + new Vector2(left, top), tint, Vector2.up);
            mesh.AddVert(p + new Vector2(right, top), tint, Vector2.one);
            mesh.AddVert(p + new Vector2(right, bottom), tint, Vector2.right);
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start, start + 2, start + 3);
        }
        float width = area.width, height = area.height;
        Quad(0f, 0f, width, height, color);
        // Vertical strands are 2 wide, start at x = 10 and repeat every 18 units while x stays
        // below width − 4; a width of 60 gives strands at 10, 28 and 46. They are inset 3 units
        // from the top and bottom.
        for (float x = 10f; x < width - 4f; x += 18f)
            Quad(x, 3f, x + 2f, height - 3f, _weave);
        // Horizontal strands follow the same pattern every 14 units, inset 3 units from the sides.
        for (float y = 10f; y < height - 4f; y += 14f)
            Quad(3f, y, width - 3f, y + 2f, _weave);
        Quad(0f, height - 5f, width, height, _rim);
        Quad(0f, 0f, width, 5f, _rim);
        // The side rims span from 4 to height − 4, overlapping the 5-unit top and bottom bands by
        // one unit, so no corner gap is left.
        Quad(0f, 4f, 4f, height - 4f, _rim);
        Quad(width - 4f, 4f, width, height - 4f, _rim);
    }
}

/*
 * Holds the ordered list of workshop orders, together with the parts catalog and essence modifiers
 * they are checked against. Each Order has a timer, texts, required body slots, supplies of parts
 * and the candles of its ritual. Each Candle keeps its essence goals and a bitmask of links to
 * later candles. Body flags, slot numbers and Part.Kind values share one numbering, so slot s is
 * tested as bit 1 << s. Problem returns null for a usable order, and MaxContribution estimates the
 * best total a candle can reach from the supplied parts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Порядок заказов и их требования.</summary>
[CreateAssetMenu(menuName = "Fairy/Книга заказов")]
public sealed class WorkshopOrdersSO : ScriptableObject
{
    /// <summary>
    /// Number of body slots; matches the bits of Body and the arrays indexed by slot.
    /// </summary>
    public const int SLOT_COUNT = 13;
    public const int MIN_CANDLES = 3;
    public const int MAX_CANDLES = 10;
    /// <summary>
    /// Caps each candle goal, and also the number of copies from one supply that MaxContribution
    /// counts.
    /// </summary>
    public const int MAX_GOAL = 10;

    [Flags]
    public enum Body
    {
        /// <summary>
        /// Each value is 1 &lt;&lt; slot; Needs converts a slot index to its flag this way, so the
        /// order must match the slot numbering.
        /// </summary>
        Голова = 1 << 0,
        Торс = 1 << 1,
        ПравоеПлечо = 1 << 2,
        ЛевоеПлечо = 1 << 3,
        ПравоеПредплечье = 1 << 4,
        ЛевоеПредплечье = 1 << 5,
        ПравоеБедро = 1 << 6,
        ЛевоеБедро = 1 << 7,
        ПраваяГолень = 1 << 8,
        ЛеваяГолень = 1 << 9,
        Крылья = 1 << 10,
        Рога = 1 << 11,
        Хвост = 1 << 12
    }

    [Serializable]
    public sealed class Supply
    {
        [SerializeField] private string _partId;
        [Tooltip("Число отдельных экземпляров в куче.")]
        [Min(1), SerializeField] private int _count = 1;
        public string PartId => _partId;
        public int Count => _count;
    }

    [Serializable]
    public sealed class Candle
    {
        /// <summary>
        /// While _threshold is positive, these older fields override _goals: the threshold goes
        /// into component _essence, and the other two components become 0.
        /// </summary>
        [HideInInspector, SerializeField] private int _essence;
        [HideInInspector, SerializeField] private int _threshold;
        [SerializeField] private Vector3Int _goals = new Vector3Int(5, 0, 0);
        [SerializeField] private WorkshopEssencesSO.Amount[] _requirements = Array.Empty<WorkshopEssencesSO.Amount>();
        /// <summary>
        /// Bit b set means this candle is linked to candle b; Linked reads it only from the
        /// lower-indexed candle of a pair.
        /// </summary>
        [HideInInspector, SerializeField] private int _links;
        public int Links => _links;
        public int Goal(string id)
        {
            Vector3Int legacy = _goals;
            if (_threshold > 0)
            {
                legacy = Vector3Int.zero;
                // Vector3Int's indexer accepts only 0 to 2, so any other stored _essence throws
                // here.
                legacy[_essence] = _threshold;
            }
            int value = WorkshopEssencesSO.LegacyValue(id, legacy.x, legacy.y, legacy.z);
            // Whatever Amount.Get yields is clamped to 0..MAX_GOAL, so a goal of 14 becomes 10.
            return Mathf.Clamp(WorkshopEssencesSO.Amount.Get(_requirements, id, value), 0, MAX_GOAL);
        }
    }

    [Serializable]
    public sealed class Order
    {
        [Tooltip("Заголовок заказа.")]
        [SerializeField] private string _title;
        [Tooltip("Записка заказчика.")]
        [TextArea, SerializeField] private string _request;
        /// <summary>Таймер заказа.</summary>
        [Min(1), SerializeField] private int _seconds = 240;
        [Tooltip("Отзывы за оценки от нуля до трёх звёзд. Пустой текст заменяется общим отзывом.")]
        [SerializeField] private string[] _reviews = new string[4];
        [SerializeField] private string _headId;
        /// <summary>Голова всегда обязательна.</summary>
        [Tooltip("Остальные гнёзда разрешено оставить пустыми. Голова нужна всегда.")]
        [SerializeField] private Body _required = Body.Торс;
        [Tooltip("Дополнительные части тела, доступные вместе с общим запасом.")]
        [SerializeField] private Supply[] _brought = Array.Empty<Supply>();
        [Tooltip("Части тела в запасе мастерской и число экземпляров каждого вида.")]
        [SerializeField] private Supply[] _stock = Array.Empty<Supply>();
        [Tooltip("Порядок совпадает с нумерацией схемы.")]
        [SerializeField] private Candle[] _candles = { new Candle(), new Candle(), new Candle() };

        /// <summary>
        /// Never below 1, even if the serialized data holds 0 or less.
        /// </summary>
        public int Seconds => Mathf.Max(1, _seconds);
        public string Title => _title;
        public string Request => _request;
        public string HeadId => _headId;
        public IReadOnlyList<Supply> Brought => _brought;
        public IReadOnlyList<Supply> Stock => _stock;
        public IReadOnlyList<Candle> Candles => _candles;
        public string Review(int stars)
        {
            // The index is the star count; an out-of-range count or a null array gives null.
            return _reviews != null && stars >= 0 && stars < _reviews.Length ? _reviews[stars] : null;
        }

        /// <summary>
        /// Slot 0, the head, is needed whatever _required holds.
        /// </summary>
        public bool Needs(int slot) => slot == 0 || (_required & (Body)(1 << slot)) != 0;
        /// <summary>
        /// A candle is never linked to itself; for (5, 2) this tests bit 5 of candle 2.
        /// </summary>
        public bool Linked(int a, int b) => a != b && (_candles[Math.Min(a, b)].Links & (1 << Math.Max(a, b))) != 0;
        /// <summary>
        /// Takes the value for id of every supplied part, counting at most MAX_GOAL copies per
        /// supply, and adds up the largest ones: one for this candle plus one per linked candle.
        /// For example, values 1, 3, 4, 4 with one link give 4 + 4 = 8. Unknown parts contribute
        /// nothing, and without a parts catalog the total is 0.
        /// </summary>
        public int MaxContribution(int index, string id, WorkshopEssencesSO catalog, WorkshopPartsSO parts)
        {
            var values = new List<int>();
            void Collect(Supply[] supplies)
            {
                foreach (Supply supply in supplies)
                {
                    WorkshopPartsSO.Part part = parts ? parts.Find(supply?.PartId) : null;
                    if (part == null) continue;
                    for (int n = 0; n < Mathf.Min(supply.Count, MAX_GOAL); n++) values.Add(part.Value(id, catalog));
                }
            }
            Collect(_stock);
            Collect(_brought);
            values.Sort();
            int used = 1;
            for (int p = 0; p < _candles.Length; p++) if (Linked(index, p)) used++;
            int total = 0;
            for (int v = 0; v < Mathf.Min(used, values.Count); v++) total += values[values.Count - v - 1];
            return total;
        }
        /// <summary>
        /// Returns null when the order is usable; otherwise it joins the messages with newlines and
        /// puts the missing parts first.
        /// </summary>
        public string Problem(WorkshopPartsSO parts)
        {
            if (!parts) return "Назначьте каталог частей тела для книги заказов.";
            var errors = new List<string>();
            var missing = new List<string>();
            var added = new List<string>();
            bool[] intermediate = new bool[SLOT_COUNT];
            bool badPiece = false;
            // Все части по цепочке швов от обязательной части тоже нужны для сшивания.
            for (int s = 1; s < SLOT_COUNT; s++) if (Needs(s))
                for (int parent = WorkshopRound.SeamParent(s); parent > 0; parent = WorkshopRound.SeamParent(parent)) intermediate[parent] = true;
            // The head must be found in the catalog and be of kind Голова; it is checked apart
            // from the supplies.
            WorkshopPartsSO.Part head = parts.Find(_headId);
            if (head == null || head.BodyKind != WorkshopPartsSO.Part.Kind.Голова) missing.Add("Голова заказчика");
            if (_candles.Length < MIN_CANDLES || _candles.Length > MAX_CANDLES) errors.Add("В ритуале должно быть от 3 до 10 свечей.");
            // Copies per kind, summed as long so large totals don't wrap.
            var counts = new long[SLOT_COUNT];
            var supplies = new List<Supply>(_stock);
            supplies.AddRange(_brought);
            long pieces = 0;
            foreach (Supply supply in supplies)
            {
                WorkshopPartsSO.Part part = parts.Find(supply?.PartId);
                // Null supplies, unknown ids and non-positive counts set one shared flag and are
                // left out of the counts.
                if (part == null || supply.Count <= 0) { badPiece = true; continue; }
                counts[(int)part.BodyKind] += supply.Count;
                pieces += supply.Count;
            }
            // Starts at one part per candle, then adds one for each required or intermediate slot
            // from 1 up, so the head isn't counted; 3 candles plus a required torso with no
            // intermediates gives 4.
            int requiredCount = _candles.Length;
            for (int slot = 1; slot < SLOT_COUNT; slot++) if (Needs(slot) || intermediate[slot])
            {
                // An intermediate slot not marked required still adds to the count, but is also
                // reported so that it can be marked.
                if (intermediate[slot] && !Needs(slot)) added.Add(WorkshopPartsSO.Part.KindName((WorkshopPartsSO.Part.Kind)slot));
                if (counts[slot] == 0) missing.Add(WorkshopPartsSO.Part.KindName((WorkshopPartsSO.Part.Kind)slot));
                requiredCount++;
            }
            if (missing.Count > 0) errors.Insert(0, "Недостающие части тела\n• " + string.Join("\n• ", missing));
            if (added.Count > 0) errors.Add("Для сшивания тела отметьте обязательными промежуточные части\n• " + string.Join("\n• ", added));
            if (badPiece) errors.Add("Проверьте выбранные части тела и количество экземпляров.");
            // Compares the total number of copies across all kinds, not per slot.
            if (pieces < requiredCount) errors.Add($"Для обязательных гнёзд и чаш нужно {requiredCount} частей тела, доступно {pieces}.");
            return errors.Count == 0 ? null : string.Join("\n", errors);
        }
    }

    [SerializeField] private WorkshopPartsSO _partsCatalog;
    [SerializeField] private WorkshopEssencesSO _modifiers;
    [Tooltip("Порядок прохождения заказов.")]
    [SerializeField] private Order[] _orders = Array.Empty<Order>();

    public WorkshopPartsSO PartsCatalog => _partsCatalog;
    public WorkshopEssencesSO Modifiers => _modifiers;
    public int OrderCount => _orders.Length;
    public Order GetOrder(int index) => _orders[index];
}

/*
 * Runs one workshop order as plain state. A place table maps places to piece indices: places 0–12
 * are body slots, candles follow, and from 23 on sit the stock pieces, the order's own pieces and,
 * last, the head. AcceptOrder moves Briefing to Preparing. MovePart and RotateBody arrange parts,
 * and the first correct angle in slot 0 switches to Working. StartSeam, Pierce and Cut join fitted
 * neighbouring slots, and CountRitual recounts progress after each change. ReviveBody grades a
 * Ready round, and TickCandle runs its timer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Один круг без UI и случайности.
/// </summary>
public sealed class WorkshopRound
{
    /// <summary>
    /// This only acts in Briefing, so a repeated call cannot rewind a running round.
    /// </summary>
    public void AcceptOrder()
    {
        if (State == Phase.Briefing) State = Phase.Preparing;
    }

    public enum Phase { Briefing, Preparing, Working, Accepted, Extinguished }

    /// <summary>
    /// Holds the parent slot of each body slot, with -1 for slot 0. A seam may only join a slot to
    /// its parent, and RateBody walks these links up to slot 0.
    /// </summary>
    private static readonly int[] SEAM_PARENTS = { -1, 0, 1, 1, 2, 3, 1, 1, 6, 7, 1, 0, 1 };
    public const int BODY = 0;
    public const int BOWLS = 13;
    /// <summary>
    /// Place 13+i holds candle i. Places past the order's candle count and below LOOSE are never
    /// valid move targets.
    /// </summary>
    public const int LOOSE = 23;
    public const int HOLES_PER_SEAM = 4;

    private readonly int _head;
    private readonly int _firstCustomerPiece;
    /// <summary>
    /// Pieces are never removed from this list. _places stores indices into it, with -1 for an
    /// empty place, so moving a part only swaps indices.
    /// </summary>
    private readonly List<WorkshopPartsSO.Part> _pieces = new List<WorkshopPartsSO.Part>();
    private readonly List<int> _places = new List<int>();
    private readonly float[] _bodyOffsets = new float[BOWLS];
    private readonly List<Seam> _seams = new List<Seam>();

    public WorkshopOrdersSO.Order Order { get; }
    public WorkshopEssencesSO Modifiers { get; }
    public Phase State { get; private set; }
    public float Seconds { get; private set; }
    public IReadOnlyList<Seam> Seams => _seams;
    public int PlaceCount => _places.Count;
    public int FirstCustomerPlace { get; }
    public bool CanArrange => State == Phase.Preparing || State == Phase.Working;
    public bool Started { get; private set; }
    public int Required { get; private set; }
    public int BodyReady { get; private set; }
    public int Lit { get; private set; }
    public bool Ready =>
        State == Phase.Working && BodyReady == Required && Lit == Order.Candles.Count;
    public int Stars { get; private set; }

    public WorkshopRound(WorkshopOrdersSO book, int index)
    {
        Order = book.GetOrder(index);
        Seconds = Order.Seconds;
        Modifiers = book.Modifiers;

        // The body and candle places start empty, and the supplies are appended after them, so the
        // first stock piece lands at place 23.
        for (int i = 0; i < LOOSE; i++)
            _places.Add(-1);
        AddSupply(Order.Stock, book.PartsCatalog);
        // Taken between the two supplies, these mark where the order's own pieces begin.
        FirstCustomerPlace = _places.Count;
        _firstCustomerPiece = _pieces.Count;
        AddSupply(Order.Brought, book.PartsCatalog);
        _head = _pieces.Count;
        // The head is added last, so _head is the highest piece index and closes the range
        // RateBody checks.
        _places.Add(_head);
        _pieces.Add(book.PartsCatalog.Find(Order.HeadId));

        for (int slot = 0; slot < BOWLS; slot++)
            if (Order.Needs(slot)) Required++;
        CountRitual();
    }

    private void AddSupply(IReadOnlyList<WorkshopOrdersSO.Supply> supplies, WorkshopPartsSO catalog)
    {
        foreach (var supply in supplies)
        {
            var part = catalog.Find(supply.PartId);
            for (int p = 0; p < supply.Count; p++)
            {
                _places.Add(_pieces.Count);
                _pieces.Add(part);
            }
        }
    }

    public WorkshopPartsSO.Part PartAt(int place)
    {
        if (place < 0 || place >= _places.Count || _places[place] < 0) return null;
        return _pieces[_places[place]];
    }

    internal int PieceAt(int place)
    {
        if (place < 0 || place >= _places.Count) return -1;
        return _places[place];
    }

    internal int PlaceOfPiece(int piece)
    {
        if (piece < 0) return -1;
        return _places.IndexOf(piece);
    }

    public bool IsCustomerHead(int place)
    {
        return place >= 0 && place < _places.Count && _places[place] == _head;
    }

    public bool IsLocked(int place)
    {
        // Тело всегда основание связки; до первого верного положения управление
        // им ещё обычное, а после — соединения не дают детали уплыть в сторону.
        if (Started && place == BODY) return true;
        // Beyond slot 0, only body slots joined by a seam, finished or not, are held. Candle and
        // loose places never lock.
        if (place < 0 || place >= BOWLS) return false;
        foreach (var seam in _seams)
            if (seam.First == place || seam.Second == place) return true;
        return false;
    }

    public bool CanPierce(int slot)
    {
        return State == Phase.Working
            && slot >= 0 && slot < BOWLS
            && FitsBody(slot, slot, _bodyOffsets[slot]);
    }

    public bool CanStartSeam(int a, int b)
    {
        if (a == b || !CanPierce(a) || !CanPierce(b)) return false;
        // The two slots must be parent and child in either order, and a pair can hold only one
        // seam.
        if (SEAM_PARENTS[a] != b && SEAM_PARENTS[b] != a) return false;
        return FindSeam(a, b) == null;
    }

    public static int SeamParent(int slot)
    {
        return slot < 0 || slot >= BOWLS ? -1 : SEAM_PARENTS[slot];
    }

    public Seam FindSeam(int a, int b)
    {
        foreach (var seam in _seams)
            if (seam.First == a && seam.Second == b || seam.First == b && seam.Second == a)
                return seam;
        return null;
    }

    public Seam StartSeam(int a, Vector2 from, int b, Vector2 to)
    {
        // A new seam already holds two holes, the first on slot a and the second on b.
        if (!CanStartSeam(a, b) || !ValidHole(from) || !ValidHole(to)) return null;
        var seam = new Seam(a, from, b, to);
        _seams.Add(seam);
        return seam;
    }

    /// <summary>Чётный индекс — место первой детали, нечётный — второй.</summary>
    public bool Pierce(Seam seam, int slot, Vector2 uv)
    {
        // The next hole must go on the slot its index names, so holes 2 and 3 complete the seam.
        if (seam == null || seam.Complete || seam.SlotAt(seam.Count) != slot
            || !CanPierce(slot) || !ValidHole(uv) || !_seams.Contains(seam))
            return false;
        seam.Add(uv);
        if (seam.Complete) CountRitual();
        return true;
    }

    private static bool ValidHole(Vector2 p) => float.IsFinite(p.x) && float.IsFinite(p.y);

    public bool Cut(Seam seam)
    {
        if (State != Phase.Working || !_seams.Remove(seam)) return false;
        CountRitual();
        return true;
    }

    /// <summary>
    /// Returns the first empty place from LOOSE on, or -1.
    /// </summary>
    public int EmptyLoosePlace() => _places.IndexOf(-1, LOOSE);

    // --- свечи ---
    public int CandleValue(int candle, string id)
    {
        int v = 0;
        for (int other = 0; other < Order.Candles.Count; other++)
        {
            // A candle sums values from its own part and from each candle linked to it. For
            // example, with candle 0 linked to candle 1, the parts at places 13 and 14 both count
            // toward candle 0.
            if (other != candle && !Order.Linked(other, candle)) continue;
            var part = PartAt(BOWLS + other);
            if (part != null) v += part.Value(id, Modifiers);
        }
        return v;
    }

    public bool IsLit(int candle)
    {
        // Nothing is lit before the round starts or while the candle place is empty. A goal of
        // zero or less imposes nothing, and reaching the goal is enough here.
        if (!Started || PartAt(BOWLS + candle) == null) return false;
        foreach (var essence in Modifiers.Entries)
        {
            int goal = Order.Candles[candle].Goal(essence.Id);
            if (goal > 0 && CandleValue(candle, essence.Id) < goal) return false;
        }
        return true;
    }

    public bool MovePart(int source, int target, float targetOffset = 0f,
        float sourceOffset = 0f)
    {
        if (!CanArrange || PartAt(source) == null || target < 0 || target >= PlaceCount)
            return false;
        // Связанная деталь остаётся там, где подключилась: её уже нельзя перетянуть.
        if (IsLocked(source) || IsLocked(target)) return false;
        if (target >= BOWLS + Order.Candles.Count && target < LOOSE) return false;
        if (source != target)
        {
            (_places[source], _places[target]) = (_places[target], _places[source]);
            if (source < BOWLS) _bodyOffsets[source] = sourceOffset;
        }
        if (target < BOWLS) _bodyOffsets[target] = targetOffset;
        UpdateRitual();
        return true;
    }

    /// <summary>Угол детали, действительно находящейся в слоте.</summary>
    public float BodyOffset(int slot) => _bodyOffsets[slot];

    public bool FitsBody(int source, int slot, float offset)
    {
        var part = PartAt(source);
        // The part's kind, as an int, must equal the slot, and slot 0 accepts only the head piece.
        if (part == null || (int)part.BodyKind != slot
            || slot == BODY && !IsCustomerHead(source)) return false;
        var forward = WorkshopPartsSO.Part.BaseDirection(part.BodyKind);
        Vector2 direction = Quaternion.Euler(0f, 0f, offset + part.CorrectAngle) * forward;
        // For these two kinds, the rotated direction is measured against Vector2.down instead of
        // the base direction.
        if (part.BodyKind == WorkshopPartsSO.Part.Kind.Крылья || part.BodyKind == WorkshopPartsSO.Part.Kind.Хвост)
            forward = Vector2.down;
        return Vector2.Angle(forward, direction) <= Modifiers.AngleTolerance;
    }

    public bool RotateBody(int slot, float degrees)
    {
        if (!CanArrange || IsLocked(slot) || PartAt(slot) == null || slot < 0 || slot >= BOWLS)
            return false;
        bool fitted = FitsBody(slot, slot, _bodyOffsets[slot]);
        // The offset stays within -180..180; for example, 170 plus 30 becomes -160.
        _bodyOffsets[slot] = Mathf.DeltaAngle(0f, _bodyOffsets[slot] + degrees);
        // The new angle is kept even when this returns false. It returns true only when the fit
        // flips, which is the only case that needs a recount.
        if (fitted == FitsBody(slot, slot, _bodyOffsets[slot])) return false;
        UpdateRitual();
        return true;
    }

    private void UpdateRitual()
    {
        // The first fit of slot 0 leaves Preparing for Working, and Started never resets.
        if (!Started && FitsBody(BODY, BODY, _bodyOffsets[BODY]))
        {
            Started = true;
            State = Phase.Working;
        }
        CountRitual();
    }

    private void CountRitual()
    {
        BodyReady = 0;
        Lit = 0;
        // Flood-fills a bitmask of slots from slot 0, repeating until no complete seam adds a
        // slot, so the order of _seams does not matter. For example, seams (1,2) then (0,1) add
        // slots 0 and 1 on the first pass and slot 2 on the second.
        int connected = Started ? 1 << BODY : 0;
        bool grew;
        do
        {
            grew = false;
            foreach (var seam in _seams)
            {
                if (!seam.Complete) continue;
                int bits = 1 << seam.First | 1 << seam.Second;
                // A seam counts when one end is connected and the other is not yet.
                if ((connected & bits) != 0 && (connected | bits) != connected)
                {
                    connected |= bits;
                    grew = true;
                }
            }
        } while (grew);
        for (int slot = 0; slot < BOWLS; slot++)
            if (Order.Needs(slot) && (connected & 1 << slot) != 0) BodyReady++;
        for (int candle = 0; candle < Order.Candles.Count; candle++)
            if (IsLit(candle)) Lit++;
    }

    public void ReviveBody()
    {
        if (!Ready) return;
        Stars = RateBody();
        State = Phase.Accepted;
        // Candle places are emptied on acceptance, so their pieces leave the board.
        for (int candle = 0; candle < Order.Candles.Count; candle++)
            _places[BOWLS + candle] = -1;
    }

    private int RateBody()
    {
        // Each order piece must sit fitted in a body slot and reach slot 0 through complete seams
        // along its parent chain. Otherwise the result is one star.
        for (int piece = _firstCustomerPiece; piece <= _head; piece++)
        {
            int at = _places.IndexOf(piece);
            if (at < 0 || at >= BOWLS || !FitsBody(at, at, _bodyOffsets[at])) return 1;
            while (at != BODY)
            {
                int parent = SeamParent(at);
                var seam = FindSeam(at, parent);
                if (seam == null || !seam.Complete) return 1;
                at = parent;
            }
        }
        // A Ready round already meets every goal, so any mismatch here means a total above its
        // goal, which gives two stars.
        for (int candle = 0; candle < Order.Candles.Count; candle++)
            foreach (var essence in Modifiers.Entries)
                if (Order.Candles[candle].Goal(essence.Id) > 0 &&
                    CandleValue(candle, essence.Id) != Order.Candles[candle].Goal(essence.Id))
                    return 2;
        return 3;
    }

    public void TickCandle(float seconds)
    {
        if (State != Phase.Working) return;
        // The timer runs only while Working, stops at zero and then ends the round as
        // Extinguished.
        Seconds = Mathf.Max(0f, Seconds - seconds);
        if (Seconds == 0f) State = Phase.Extinguished;
    }

    public sealed class Seam
    {
        private readonly List<Vector2> _holes = new List<Vector2>(HOLES_PER_SEAM);

        public int First { get; }
        public int Second { get; }
        public IReadOnlyList<Vector2> Holes => _holes;
        public int Count => _holes.Count;
        public bool Complete => Count == HOLES_PER_SEAM;
        public int SlotAt(int index) => index % 2 == 0 ? First : Second;

        internal Seam(int first, Vector2 from, int second, Vector2 to)
        {
            First = first;
            Second = second;
            _holes.Add(from);
            _holes.Add(to);
        }

        internal void Add(Vector2 hole) => _holes.Add(hole);
    }
}

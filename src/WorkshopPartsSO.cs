using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;


/// <summary>
/// Каталог изображений собранных частей тела.
/// </summary>
[CreateAssetMenu(menuName = "Fairy/Каталог частей тела")]
public sealed class WorkshopPartsSO : ScriptableObject
{
    /// <summary>Часть тела: её тип, изображение и вклады в сущности.</summary>
    [System.Serializable]
    public sealed class Part
    {
        /// <summary>Тип части тела, определяющий гнездо.</summary>
        public enum Kind
        {
            Голова,
            Торс,
            ПравоеПлечо,
            ЛевоеПлечо,
            ПравоеПредплечье,
            ЛевоеПредплечье,
            ПравоеБедро,
            ЛевоеБедро,
            ПраваяГолень,
            ЛеваяГолень,
            Крылья,
            Рога,
            Хвост,
        }


        /// <summary>
        /// Indexed by (int)Kind, so the order must match the enum one to one. A kind added without
        /// a label here makes KindName throw.
        /// </summary>
        private static readonly string[] BODY_LABELS =
        {
            "Голова",
            "Торс",
            "Правое плечо",
            "Левое плечо",
            "Правое предплечье",
            "Левое предплечье",
            "Правое бедро",
            "Левое бедро",
            "Правая голень",
            "Левая голень",
            "Крылья",
            "Рога",
            "Хвост",
        };


        /// <summary>Русское имя типа части для подписей.</summary>
        public static string KindName(Kind kind) => BODY_LABELS[(int)kind];


        /// <summary>Изначальное направление части в системе изображения.</summary>
        public static Vector2 BaseDirection(Kind kind)
        {
            // This relies on the enum order: shoulders through shins form one contiguous range and
            // point down in the image. Head, torso, wings, horns and tail point up.
            return kind >= Kind.ПравоеПлечо && kind <= Kind.ЛеваяГолень
                ? Vector2.down
                : Vector2.up;
        }


        /// <summary>[Задаётся в каталоге частей] Стабильный ключ для связи с предметом.</summary>
        public string Id => _id;


        [SerializeField] private string _id;


        /// <summary>[Задаётся в каталоге частей] Название на столе и в заказах.</summary>
        public string Title => _title;


        [Tooltip("Название на столе и в заказах.")]
        [SerializeField] private string _title = "Новая часть тела";


        /// <summary>[Задаётся в каталоге частей] Определяет гнездо на теле. В чаше подходит любой тип.</summary>
        public Kind BodyKind => _kind;


        [Tooltip("Определяет гнездо на теле. В чаше подходит любой тип.")]
        [SerializeField] private Kind _kind;


        /// <summary>[Задаётся в каталоге частей] Вклады части в сущности; ключ — ID сущности.</summary>
        [SerializeField] private WorkshopEssencesSO.Amount[] _values = System.Array.Empty<WorkshopEssencesSO.Amount>();


        /// <summary>Подпись для состава предмета.</summary>
        public string Describe(WorkshopEssencesSO catalog)
        {
            // Only essences with a positive value are listed, in catalog order. With none, the
            // result is an empty string.
            List<string> values = new List<string>();
            foreach (WorkshopEssencesSO.Entry entry in catalog.Entries)
            {
                int value = Value(entry.Id, catalog);
                if (value > 0)
                    values.Add($"{entry.Name} {value}");
            }
            return string.Join("   ", values);
        }


        /// <summary>Фактический вклад в сущность, ограниченный пределом для одной части.</summary>
        public int Value(string id, WorkshopEssencesSO catalog)
        {
            // The hidden legacy fields still count: their value is passed to Amount.Get together
            // with the _values entries for this id.
            int legacy = WorkshopEssencesSO.LegacyValue(id, _blood, _toxicity, _magic);
            // The result always lies within 0..PartLimit. For example, with PartLimit 3 a stored 5
            // gives 3 and a negative value gives 0.
            return Mathf.Clamp(WorkshopEssencesSO.Amount.Get(_values, id, legacy), 0, catalog.PartLimit);
        }


        /// <summary>[Задаётся в каталоге частей] Спрайт части тела. Без него используется силуэт по типу.</summary>
        public Sprite Sprite => _sprite;


        [Tooltip("Спрайт части тела. Без него используется силуэт по типу.")]
        [SerializeField] private Sprite _sprite;


        /// <summary>[Задаётся в каталоге частей] Направление внутри неподвижного спрайта. При укладке оно поворачивается вместе с предметом и должно совпасть с осью гнезда.</summary>
        public float CorrectAngle => _correctAngle;


        [Range(-180f, 180f)]
        [Tooltip("Направление внутри неподвижного спрайта. При укладке оно поворачивается вместе с предметом и должно совпасть с осью гнезда.")]
        [SerializeField] private float _correctAngle;
        [HideInInspector, SerializeField, Min(0), Tooltip("Вклад крови в свою и соседние чаши.")] private int _blood;
        /// <summary>
        /// FormerlySerializedAs keeps data saved under the older field names _bone and _humanity.
        /// </summary>
        [HideInInspector, SerializeField, FormerlySerializedAs("_bone"), FormerlySerializedAs("_humanity"), Min(0), Tooltip("Вклад токсичности в свою и соседние чаши.")] private int _toxicity;
        [HideInInspector, SerializeField, Min(0), Tooltip("Вклад магии в свою и соседние чаши.")] private int _magic;
    }


    /// <summary>
    /// Find returns the first part with a matching Id, so with duplicate ids the later entries are
    /// never found.
    /// </summary>
    [SerializeField] private List<Part> _parts = new List<Part>();


    /// <summary>Все части, доступные при составлении заказов.</summary>
    public IReadOnlyList<Part> Parts => _parts;


    /// <summary>Возвращает часть по её id или null.</summary>
    public Part Find(string id) => _parts.Find(part => part.Id == id);
}

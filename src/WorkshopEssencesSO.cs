/*
 * An asset that holds the shared workshop settings and the list of modifier entries; the part
 * limit and angle tolerance are clamped when read. Three built-in entries receive fixed ids and
 * are copied into _entries on enable or after deserialization. A serialized _initialized flag
 * stops that copy after the first run. Amount pairs an id with a value and is looked up by id.
 * LegacyValue maps three separate numbers onto the same three ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "Fairy/Модификаторы мастерской")]
public sealed class WorkshopEssencesSO : ScriptableObject, ISerializationCallbackReceiver {
    public const int MAX_PART_LIMIT = 10;
    /// <summary>
    /// The toxicity id string is "humanity", and FormerlySerializedAs on _toxicity loads data saved
    /// under _humanity; ids, not names, are what lookups compare.
    /// </summary>
    public const string BLOOD = "blood", TOXICITY = "humanity", MAGIC = "magic";

    [SerializeField, Range(1, MAX_PART_LIMIT), Tooltip("Общий предел для всех частей тела во всех заказах.")] private int _partLimit = 3;
    [SerializeField, Range(1, 180), Tooltip("Общий допуск вправо и влево от правильного угла каждой части тела. Например, 20 означает от -20 до +20 градусов.")] private int _angleTolerance = 20;
    [HideInInspector, SerializeField] private Entry _blood = new Entry("Кровь");
    [HideInInspector, SerializeField, FormerlySerializedAs("_humanity")] private Entry _toxicity = new Entry("Токсичность");
    [HideInInspector, SerializeField] private Entry _magic = new Entry("Магия");
    [SerializeField, HideInInspector] private bool _initialized;
    [SerializeField] private Entry[] _entries = Array.Empty<Entry>();
    /// <summary>
    /// Returns 0 for any id other than the three built-in ones.
    /// </summary>
    public static int LegacyValue(string id, int blood, int toxicity, int magic) =>
        id == BLOOD ? blood : id == TOXICITY ? toxicity : id == MAGIC ? magic : 0;
    [Serializable]
    public struct Amount {
        [SerializeField] private string _id;
        [SerializeField] private int _value;
        public string Id => _id;
        public int Value => _value;
        public Amount(string id, int value) {
            _id = id;
            _value = value;
        }
        /// <summary>
        /// The first matching id wins when ids repeat; with no match the fallback is returned, and
        /// a null array throws when iterated.
        /// </summary>
        public static int Get(Amount[] amounts, string id, int fallback) {
            foreach (Amount amount in amounts)
                if (amount.Id == id)
                    return amount.Value;
            return fallback;
        }
    }
    [Serializable]
    public sealed class Entry {
        [SerializeField, Tooltip("Название модификатора в заказах, на свечах и в подсказках.")] private string _name;
        [SerializeField, Tooltip("Общая иконка модификатора для редактора и игрового стола.")] private Sprite _icon;
        [SerializeField] private string _id;
        public string Id => _id;
        public string Name => _name;
        public Sprite Icon => _icon;
        public Entry(string name) => _name = name;
        internal void SetId(string id) => _id = id;
    }
    /// <summary>
    /// The clamp repeats the Range bounds because Range only limits inspector editing, not values
    /// written into the asset another way.
    /// </summary>
    public int PartLimit => Mathf.Clamp(_partLimit, 1, MAX_PART_LIMIT);
    public int AngleTolerance => Mathf.Clamp(_angleTolerance, 1, 180);
    public IReadOnlyList<Entry> Entries => _entries;
    private void OnEnable() => InitializeEntries();
    void ISerializationCallbackReceiver.OnBeforeSerialize() { }
    void ISerializationCallbackReceiver.OnAfterDeserialize() => InitializeEntries();
    /// <summary>
    /// Once _initialized is saved as true, _entries is never rebuilt, so later edits to the array
    /// persist. Until then, each enable or deserialization recreates the array from the three
    /// hidden entries.
    /// </summary>
    private void InitializeEntries() {
        if (_initialized)
            return;
        _blood.SetId(BLOOD);
        _toxicity.SetId(TOXICITY);
        _magic.SetId(MAGIC);
        _entries = new[] { _blood, _toxicity, _magic };
        _initialized = true;
    }
}

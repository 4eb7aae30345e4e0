/*
 * Plain data types for saved characters and boss plans. BossDef.Key, Name and Difficulty joined by
 * "|", is the string stored in plans, clears and price overrides, so changing a name or difficulty
 * string orphans saved entries.
 */
namespace HuntMultiView
{
    sealed class MapleCharacter
    {
        public MapleCharacter() { }
        public string Name { get; set; }      // 표시용(API 응답으로 갱신)
        public string Ocid { get; set; }      // 식별용 고유 키
        public string World { get; set; }
        public string Class { get; set; }
        public int Level { get; set; }
        public string ExpRate { get; set; }
        public string CombatPower { get; set; } // 전투력
        public string Guild { get; set; }
        public string UpdatedAt { get; set; } // 마지막 갱신 KST
        public bool Main { get; set; }
    }

    sealed class BossDef
    {
        public string Name;
        public string Difficulty;
        public bool Monthly;
        public long Price;
        public string Key { get { return Name + "|" + Difficulty; } }
        public string Label { get { return BossCatalog.DifficultyLabel(Difficulty) + " " + Name; } }
    }

    sealed class BossPlanEntry
    {
        public BossPlanEntry() { }
        public string Boss { get; set; }       // BossDef.Key
        /// <summary>
        /// Party size; BossIncome clamps it to 1..6 when dividing the price.
        /// </summary>
        public int Party { get; set; }
    }
}

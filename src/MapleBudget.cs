/*
 * Holds the account-level boss income data and the sums built from it. MapleStore loads
 * maple_data.json once and fills in missing members. Plan and ClearsFor create and attach empty
 * lists so edits are kept, while the IfAny variants return detached empty lists for display.
 * BossIncome joins a character's plan with the clears stored under a week or month key, using
 * catalog prices or overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HuntMultiView
{
    // ==================================================================================
    // 보스 수익 설계 — 계정 단위 장부
    //
    //  캐릭터별로 어떤 보스를 몇 명 파티로 도는지 정해 두고, 주간/월간 기간마다 클리어한 보스만 체크한다.
    //  계산은 체크된 보스만 더한다.
    // ==================================================================================

    sealed class MapleFile
    {
        public MapleFile()
        {
            Version = 1;
            ApiKey = string.Empty;
            Characters = new List<MapleCharacter>();
            Plans = new Dictionary<string, List<BossPlanEntry>>();
            Clears = new Dictionary<string, Dictionary<string, List<string>>>();
            PriceOverrides = new Dictionary<string, long>();
            // SplitFeePercent starts at 5, and on load a value of 0 or less is also reset to 5.
            SplitFeePercent = 5;
        }
        public int Version { get; set; }
        public string ApiKey { get; set; }
        public List<MapleCharacter> Characters { get; set; }
        // 캐릭터 → 판매 설계
        public Dictionary<string, List<BossPlanEntry>> Plans { get; set; }
        // 기간 키(주/월) → 캐릭터 → 클리어한 보스 키
        public Dictionary<string, Dictionary<string, List<string>>> Clears { get; set; }
        // 보스 키 → 가격. 비워 두면 카탈로그 값을 쓰고, 채우면 그 값으로 덮어쓴다.
        public Dictionary<string, long> PriceOverrides { get; set; }
        public int SplitFeePercent { get; set; }
    }

    static class MapleStore
    {
        const string FileName = "maple_data.json";
        static MapleFile _file;

        public static event Action Changed;

        public static MapleFile Data
        {
            get
            {
                if (_file == null)
                {
                    _file = JsonFile.Load<MapleFile>(FileName);
                    if (_file.Characters == null) _file.Characters = new List<MapleCharacter>();
                    if (_file.Plans == null) _file.Plans = new Dictionary<string, List<BossPlanEntry>>();
                    if (_file.Clears == null) _file.Clears = new Dictionary<string, Dictionary<string, List<string>>>();
                    if (_file.PriceOverrides == null) _file.PriceOverrides = new Dictionary<string, long>();
                    if (_file.ApiKey == null) _file.ApiKey = string.Empty;
                    if (_file.SplitFeePercent <= 0) _file.SplitFeePercent = 5;
                }
                return _file;
            }
        }

        public static void Save()
        {
            // A write failure reaches the caller and Changed does not fire.
            JsonFile.Save(FileName, Data);
            if (Changed != null) Changed();
        }

        public static List<BossPlanEntry> Plan(string character)
        {
            List<BossPlanEntry> p;
            // The list is created and stored here, so entries a caller adds to the returned list
            // are written on the next Save.
            if (!Data.Plans.TryGetValue(character, out p)) Data.Plans[character] = p = new List<BossPlanEntry>();
            return p;
        }

        public static List<string> ClearsFor(string period, string character)
        {
            Dictionary<string, List<string>> byChar;
            if (!Data.Clears.TryGetValue(period, out byChar)) Data.Clears[period] = byChar = new Dictionary<string, List<string>>();
            List<string> c;
            if (!byChar.TryGetValue(character, out c)) byChar[character] = c = new List<string>();
            return c;
        }

        // 저장소에 넣지 않고 보여 줄 때는 만들지 않는다(표시만 갱신해도 파일이 써지지 않도록).
        public static List<BossPlanEntry> PlanIfAny(string character)
        {
            List<BossPlanEntry> p;
            // The returned empty list is not stored, so adding to it changes nothing in the saved
            // data.
            return character != null && Data.Plans.TryGetValue(character, out p) ? p : new List<BossPlanEntry>();
        }

        public static List<string> ClearsIfAny(string period, string character)
        {
            Dictionary<string, List<string>> byChar;
            List<string> c;
            return character != null && Data.Clears.TryGetValue(period, out byChar) && byChar.TryGetValue(character, out c) ? c : new List<string>();
        }

        public static long PriceOf(BossDef boss)
        {
            long v;
            // An override of 0 or less counts as absent, and the catalog price applies.
            return Data.PriceOverrides.TryGetValue(boss.Key, out v) && v > 0 ? v : boss.Price;
        }

        // 기간 안에서 체크된 보스만 더한 수익. 체크하지 않은 보스는 아예 계산하지 않는다.
        public static long BossIncome(string period, string character, bool monthly)
        {
            long total = 0;
            List<string> cleared = ClearsIfAny(period, character);
            foreach (BossPlanEntry e in PlanIfAny(character))
            {
                BossDef boss = BossCatalog.Find(e.Boss);
                // Entries whose key is no longer in the catalog are skipped. Monthly bosses count
                // only when monthly is true, and weekly ones only when it is false.
                if (boss == null || boss.Monthly != monthly) continue;
                if (!cleared.Contains(e.Boss)) continue;
                // The price is divided by the party size clamped to 1..6, using integer division.
                // Example: 48,900,000 with Party 2 adds 24,450,000. Party 0 counts as 1 and Party
                // 9 counts as 6.
                total += PriceOf(boss) / Math.Max(1, Math.Min(6, e.Party));
            }
            return total;
        }
    }
}

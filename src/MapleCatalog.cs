/*
 * Lists bosses with their difficulties and prices, and splits a sale's proceeds among a party.
 * BossCatalog fills its list once in the static constructor, and other code finds bosses by the
 * Name|Difficulty key. PartySplit takes a sale price, a fee percent and one weight per member,
 * with the leader first. It returns what the leader keeps and what to send each member.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HuntMultiView
{
    static class BossCatalog
    {
        public static readonly List<BossDef> All = new List<BossDef>();

        // 캐릭터당 주간 보스 상한.
        public const int WeeklyLimitPerCharacter = 12;

        static BossCatalog()
        {
            // Entries are added in this order, which is the order All enumerates. W adds weekly
            // bosses and M adds monthly ones.
            W("자쿰", "chaos", 4040000);
            W("매그너스", "hard", 4280000);
            W("파풀라투스", "chaos", 6550000);
            W("피에르", "chaos", 4080000);
            W("반반", "chaos", 4070000);
            W("블러디퀸", "chaos", 4070000);
            W("벨룸", "chaos", 4640000);
            W("스우", "normal", 8350000);
            W("스우", "hard", 48900000);
            W("스우", "extreme", 545000000);
            W("데미안", "normal", 8750000);
            W("데미안", "hard", 46400000);
            W("가디언 엔젤 슬라임", "normal", 12700000);
            W("가디언 엔젤 슬라임", "chaos", 71300000);
            W("루시드", "easy", 14900000);
            W("루시드", "normal", 17800000);
            W("루시드", "hard", 59700000);
            W("윌", "easy", 16100000);
            W("윌", "normal", 20500000);
            W("윌", "hard", 73200000);
            W("더스크", "normal", 22000000);
            W("더스크", "chaos", 66300000);
            W("진 힐라", "normal", 67600000);
            W("진 힐라", "hard", 100000000);
            W("듄켈", "normal", 23700000);
            W("듄켈", "hard", 89600000);
            W("선택받은 세렌", "normal", 167000000);
            W("선택받은 세렌", "hard", 302000000);
            W("선택받은 세렌", "extreme", 1840000000);
            W("감시자 칼로스", "easy", 238000000);
            W("감시자 칼로스", "normal", 479000000);
            W("감시자 칼로스", "chaos", 1230000000);
            W("감시자 칼로스", "extreme", 4104000000);
            W("최초의 대적자", "easy", 261000000);
            W("최초의 대적자", "normal", 532000000);
            W("최초의 대적자", "hard", 1390000000);
            W("최초의 대적자", "extreme", 4712000000);
            W("카링", "easy", 320000000);
            W("카링", "normal", 593000000);
            W("카링", "hard", 1560000000);
            W("카링", "extreme", 4845000000);
            W("찬란한 흉성", "normal", 576000000);
            W("찬란한 흉성", "hard", 2678000000);
            W("림보", "normal", 995000000);
            W("림보", "hard", 2385000000);
            W("림보", "extreme", 7500000000);
            W("발드릭스", "normal", 1320000000);
            W("발드릭스", "hard", 3078000000);
            W("발드릭스", "extreme", 9600000000);
            W("유피테르", "normal", 1560000000);
            W("유피테르", "hard", 5387000000);
            W("벨로나", "easy", 396000000);
            W("벨로나", "normal", 824000000);
            W("벨로나", "hard", 2950000000);
            M("검은 마법사", "hard", 465000000);
            M("검은 마법사", "extreme", 5680000000);
        }

        static void W(string name, string difficulty, long price) { All.Add(new BossDef { Name = name, Difficulty = difficulty, Price = price }); }
        static void M(string name, string difficulty, long price) { All.Add(new BossDef { Name = name, Difficulty = difficulty, Price = price, Monthly = true }); }

        /// <summary>
        /// Searches linearly by key and returns null when no boss has that key.
        /// </summary>
        public static BossDef Find(string key) { return All.FirstOrDefault(b => b.Key == key); }

        public static string DifficultyLabel(string d)
        {
            // Unknown difficulty strings are returned unchanged.
            switch (d) { case "easy": return "이지"; case "normal": return "노멀"; case "hard": return "하드"; case "chaos": return "카오스"; case "extreme": return "익스트림"; default: return d; }
        }
    }

    // 파티 정산: 판매가에서 수수료를 뗀 금액을 가중치대로 나눈다.
    //  파티장이 파티원에게 보내는 금액에도 같은 수수료가 붙으므로, 보내는 금액은
    //  수수료를 뗀 뒤의 수령액이 가중치에 맞도록 올려 잡는다. 남는 금액이 파티장 몫이다.

    sealed class SplitShare
    {
        public string Name;
        public long Payout;   // 보내는 금액(수수료 포함)
        public long Received;
    }

    static class PartySplit
    {
        public static List<SplitShare> Compute(long salePrice, double feePercent, double[] weights, out long net)
        {
            // The fee percent is clamped to 0..99, so the divisions by 1 - fee below never divide
            // by zero.
            double fee = Math.Max(0, Math.Min(99, feePercent)) / 100.0;
            net = (long)Math.Floor(salePrice * (1.0 - fee));
            var result = new List<SplitShare>();
            // With no weights or nothing left after the fee, the result is empty, though net is
            // still set.
            if (weights == null || weights.Length == 0 || net <= 0) return result;

            double total = weights.Sum();
            if (total <= 0) return result;
            double[] r = weights.Select(x => x / total).ToArray();

            double ownCoef = r[0];
            // Each member's share is sent before the fee is taken, so it costs r[i] / (1 - fee) of
            // the leader's money, while the leader's own share costs r[0]. o is the per-unit
            // amount that makes these costs add up to net.
            for (int i = 1; i < r.Length; i++) ownCoef += r[i] / (1.0 - fee);
            double o = net / ownCoef;

            long othersPayout = 0;
            for (int i = 1; i < r.Length; i++)
            {
                // Example with price 1,000,000, fee 5 and weights {1, 1}: net is 950,000 and
                // ownCoef is 0.5 + 0.5/0.95 ≈ 1.0263, giving o ≈ 925,641. The member's pay is
                // floor(487,179.49) = 487,179, and they receive floor(462,820.05) = 462,820.
                long pay = (long)Math.Floor(r[i] * o / (1.0 - fee));
                long recv = (long)Math.Floor(pay * (1.0 - fee));
                othersPayout += pay;
                result.Add(new SplitShare { Name = "파티원 " + i, Payout = pay, Received = recv });
            }
            // The leader keeps whatever the flooring left over, 950,000 - 487,179 = 462,821 in the
            // example. Payouts therefore always sum to exactly net.
            long leader = net - othersPayout;
            result.Insert(0, new SplitShare { Name = "파티장", Payout = leader, Received = leader });
            return result;
        }
    }
}

/*
 * Generates the boon choices offered at a level-up. Draw repeatedly rolls either a keystone or a
 * numeric boon and keeps only distinct results. It stops when the configured count is reached or
 * 400 attempts pass. A keystone is picked from those neither owned nor already offered in this
 * draw. A numeric boon gets its line count from RollCount, each line's axis from PickAxis and a
 * magnitude from 0 to 10, and lines on the same axis are netted before RarityOf grades the result.
 * All randomness comes from one shared Random.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EnvReporter;

internal static class BoonRoller
{
    private static readonly Random Rng = new Random();

    /// <summary>
    /// Rounds a uniform value in [0,10), so 0 and 10 each come up about half as often as each value
    /// between them.
    /// </summary>
    private static int Roll010() => (int)Math.Round(Rng.NextDouble() * 10.0);

    private static int RollCount()
    {
        float w1 = BoonCfg.AttrW1, w2 = BoonCfg.AttrW2, w3 = BoonCfg.AttrW3, w4 = BoonCfg.AttrW4;

        float total = w1 + w2 + w3 + w4;

        // With no positive total weight the roll falls back to a single line.
        if (total <= 0f) return 1;

        // Walks the cumulative weights. With weights 4, 3, 2, 1 and r = 5.5, r passes 4, drops to
        // 1.5 and falls under 3, giving 2 lines.
        double r = Rng.NextDouble() * total;

        if (r < w1) return 1;
        r -= w1;
        if (r < w2) return 2;
        r -= w2;
        if (r < w3) return 3;

        return 4;
    }

    private static bool PyrrhicActive() =>
        BoonCfg.LegendaryEnabled(KeystoneId.Pyrrhic) &&
        BoonHud.State != null &&
        BoonHud.State.HasKeystone(KeystoneId.Pyrrhic);

    private static float WeightOf(BoonAxis a, bool pyr)
    {
        float w = Axes.Weight(a);

        if (pyr && Axes.IsBaseline(a)) w *= BoonCfg.PyrrhicBaseFactor;

        return w;
    }

    private static BoonAxis PickAxis()
    {
        bool pyr = PyrrhicActive();
        float total = 0f;

        foreach (BoonAxis a in Axes.All) total += WeightOf(a, pyr);

        // With no positive total weight, every axis is equally likely.
        if (total <= 0f) return Axes.All[Rng.Next(Axes.All.Length)];

        double r = Rng.NextDouble() * total;

        foreach (BoonAxis a in Axes.All)
        {
            r -= WeightOf(a, pyr);
            if (r < 0) return a;
        }

        // Reached only if float rounding leaves r non-negative after every subtraction.
        return Axes.All[Axes.All.Length - 1];
    }

    private static Boon RollNumeric()
    {
        int count = RollCount();
        var net = new Dictionary<BoonAxis, int>();

        for (int i = 0; i < count; i++)
        {
            // The first line is always positive; each later line is positive or negative with even
            // odds.
            bool pos = i == 0 || Rng.NextDouble() < 0.5;
            BoonAxis ax = PickAxis();
            int mag = Roll010();

            // Lines landing on the same axis are summed. +6 then −4 become one +2 line, and +5
            // then −5 leave a zero that is dropped below.
            net.TryGetValue(ax, out int cur);
            net[ax] = cur + (pos ? mag : -mag);
        }

        var b = new Boon();
        foreach (var kv in net)
            if (kv.Value != 0)
                b.Rolls.Add(new AxisRoll { Axis = kv.Key, Net = kv.Value });

        // A lone remaining line is never a net penalty, so a single −3 becomes +1.
        if (b.Rolls.Count == 1 && b.Rolls[0].Net < 1) b.Rolls[0] = new AxisRoll { Axis = b.Rolls[0].Axis, Net = 1 };

        if (b.Rolls.Count == 0) b.Rolls.Add(new AxisRoll { Axis = PickAxis(), Net = 1 }); // every axis cancelled: fall back to a single +1 line

        b.Rarity = RarityOf(b);

        return b;
    }

    // Rarity from line count (up to 2 / 3 / 4+ -> 0 / 1 / 2), upgraded by net strength;
    // any general axis lifts it to 2.
    private static int RarityOf(Boon b)
    {
        int n = b.Rolls.Count;
        int floor = n <= 2 ? 0 : n == 3 ? 1 : 2;
        int pos = 0, neg = 0, pMag = 0, nMag = 0;

        foreach (AxisRoll r in b.Rolls)
        {
            if (r.Net > 0)
            {
                pos++;
                pMag += r.Net;
            }
            else
            {
                neg++;
                nMag += -r.Net;
            }
        }

        // Each positive line counts +1 and each negative line −1, plus a quarter of the net
        // magnitude. For example, +8 and −2 give 1 − 1 + 6/4 = 1.5, which is rarity 0, while +10,
        // +10 give 2 + 5 = 7, which is rarity 2. Zero nets were dropped earlier, so the else
        // branch only ever sees negatives.
        float strength = pos - neg + (pMag - nMag) / 4f;
        int byStr = strength >= 6f ? 2 : strength >= 3f ? 1 : 0;
        int rarity = Math.Max(floor, byStr);

        if (b.Rolls.Any(r => Axes.Def[r.Axis].General)) rarity = Math.Max(rarity, 2);

        return rarity;
    }

    private static Boon RollKeystone(HashSet<KeystoneId> owned, HashSet<KeystoneId> offered)
    {
        KeystoneId[] pool = Keystones.All.Where(k =>
            Keystones.Available(k) && !owned.Contains(k) && !offered.Contains(k)).ToArray();

        // A null result sends Draw to a numeric roll instead.
        if (pool.Length == 0) return null;

        return new Boon { Keystone = pool[Rng.Next(pool.Length)], Rarity = 3 };
    }

    // Sorted roll multiset: order-insensitive so "A then B" == "B then A" is rejected as a duplicate draw
    private static string Signature(Boon b) =>
        string.Join(";", b.Rolls.Select(r => (int)r.Axis).OrderBy(x => x));

    internal static List<Boon> Draw()
    {
        var outp = new List<Boon>();
        var seen = new HashSet<string>();
        var offeredKeystones = new HashSet<KeystoneId>();

        var owned = BoonHud.State != null
            ? new HashSet<KeystoneId>(BoonHud.State.Boons.Where(b => b.IsKeystone).Select(b => b.Keystone))
            : new HashSet<KeystoneId>();

        // Caps attempts at 400, so the returned list can hold fewer than DrawCount boons when
        // duplicates keep coming up.
        int guard = 0;

        while (outp.Count < BoonCfg.DrawCount && guard++ < 400)
        {
            Boon b = null;

            if (Rng.NextDouble() < BoonCfg.LegendaryChance) b = RollKeystone(owned, offeredKeystones);

            b ??= RollNumeric();

            if (b.IsKeystone)
            {
                if (offeredKeystones.Add(b.Keystone)) outp.Add(b);

                continue;
            }

            // The signature holds axes only, so a later boon with the same axes but different
            // values is discarded as a duplicate.
            string sig = Signature(b);

            if (seen.Add(sig)) outp.Add(b);
        }

        return outp;
    }
}

/*
 * A boon is either a keystone, whose name and description come from Keystones.Def, or a list of
 * signed axis rolls described through Axes.Def. For rolls, a positive Net always means better for
 * the player, even on cost axes. Name and Line build display text from those tables. Serialize and
 * Deserialize round-trip a boon as one comma-separated line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EnvReporter;

internal sealed class Boon
{
    public int Rarity;
    public KeystoneId Keystone;
    public readonly List<AxisRoll> Rolls = new();
    public bool IsKeystone => Keystone != KeystoneId.None;
    public string Desc => IsKeystone ? Keystones.Def[Keystone].Desc : "";

    public string Name
    {
        get
        {
            if (IsKeystone) return Keystones.Def[Keystone].Name;
            var best = default(AxisRoll);
            var worst = default(AxisRoll);
            bool has = false, worstHas = false;
            // Picks the largest positive roll for the adjective and the most negative roll for the
            // noun. For example, rolls Damage +5 and MoveSpeed -3 give "Keen Boon of Sloth". With
            // no negative roll the best roll's GiveNoun is used, and with no positive roll the
            // adjective is "Hollow". A roll of zero counts as neither.
            foreach (var r in Rolls)
            {
                if (r.Net > 0 && (!has || r.Net > best.Net)) { best = r; has = true; }
                if (r.Net < 0 && (!worstHas || r.Net < worst.Net)) { worst = r; worstHas = true; }
            }
            var a = has ? Axes.Def[best.Axis].GiveAdj : "Hollow";
            var b = worstHas ? Axes.Def[worst.Axis].TakeNoun : has ? Axes.Def[best.Axis].GiveNoun : "Nothing";
            return $"{a} Boon of {b}";
        }
    }

    // outcome sentence. the sign of a cost axis is inverted (-15% attack stamina = better)
    public static string Line(AxisRoll r)
    {
        var d = Axes.Def[r.Axis];
        if (d.Categorical) return $"{Axes.CatText(r.Net)} to {d.Noun}";
        bool better = r.Net > 0;
        int mag = Math.Abs(r.Net);
        // Net -15 on AtkStamina is worse, so this prints "+15% attack stamina use".
        string sign = (better ^ d.Cost) ? "+" : "-"; // Cost inverts the +/- (less cost = better)
        return $"{sign}{mag}{(d.Percent ? "%" : "")} {d.Noun}";
    }

    // text round-trip. one line = keystone,rarity,axis:net;axis:net;...
    public string Serialize()
        => $"{(int)Keystone},{Rarity}," + string.Join(";", Rolls.Select(r => $"{(int)r.Axis}:{r.Net}"));

    public static Boon Deserialize(string s)
    {
        // Expects keystone and rarity as the first two fields. A missing or empty third field
        // yields no rolls, empty roll tokens are skipped, and non-numeric text makes int.Parse
        // throw.
        var p = s.Split(',');
        var b = new Boon { Keystone = (KeystoneId)int.Parse(p[0]), Rarity = int.Parse(p[1]) };
        if (p.Length > 2 && p[2].Length > 0)
            foreach (var t in p[2].Split(';'))
            {
                if (t.Length == 0) continue;
                var kv = t.Split(':');
                b.Rolls.Add(new AxisRoll { Axis = (BoonAxis)int.Parse(kv[0]), Net = int.Parse(kv[1]) });
            }
        return b;
    }
}

/*
 * Holds the static table of every boon axis, with its naming words, display unit and flags, plus
 * the group sets used to weight rolls and classify axes. Weight and IsBaseline both look up Def,
 * then test General, Categorical, damage-type membership and stamina membership in that order.
 * Numeric axes render as signed amounts through Boon.Line. The eight resistance axes are
 * categorical: Category maps a net roll to a DamageModifier tier, and CatText gives the matching
 * phrase. For example, net 5 is Resistant, 0 is Normal with empty text, and -4 is Weak.
 */
using System.Collections.Generic;
using System.Linq;

namespace EnvReporter;

// per-axis number unit. percent axes are full percentage points; flat axes are
// game-units (armor, carry, stealth, woodcutting, mining).
// Adj = the word in the boon NAME; Noun = the stat it names.
internal sealed class AxisDef
{
    /// <summary>
    /// Boon.Name uses GiveAdj for the best positive roll, and uses GiveNoun as the noun when the
    /// boon has no negative roll.
    /// </summary>
    public string GiveAdj, GiveNoun;
    /// <summary>
    /// Boon.Name uses TakeNoun for the most negative roll, so it outranks GiveNoun whenever any
    /// roll is negative.
    /// </summary>
    public string TakeAdj, TakeNoun;
    /// <summary>
    /// Boon.Line places this after the signed amount or after the CatText tier phrase.
    /// </summary>
    public string Noun;           // un-signed, for the body text
    /// <summary>
    /// Only adds a "%" in Boon.Line; the stored Net integer is read the same way either way.
    /// </summary>
    public bool Percent;
    /// <summary>
    /// Boon.Line flips only the printed sign, so Boon.Name still treats a positive Net as the best
    /// roll.
    /// </summary>
    public bool Cost;             // lower is better; positive net still means better
    /// <summary>
    /// Checked first in Weight, so a General axis gets WeightGeneral even if it would also match a
    /// later group; such axes are never baseline.
    /// </summary>
    public bool General;          // applies broadly rather than to a single stat
    /// <summary>
    /// Boon.Line prints the CatText tier instead of a number for these axes, and they are left out
    /// of NumericAxes.
    /// </summary>
    public bool Categorical;
    /// <summary>
    /// Only the resistance and per-type damage entries set this; every other entry keeps the enum's
    /// default value.
    /// </summary>
    public HitData.DamageType DType;
}

internal static class Axes
{
    /// <summary>
    /// The first matching test wins. DmgFire is neither General nor Categorical but is in the
    /// damage set, so it gets WeightDmgType. FlatArmor matches none of the tests and falls through
    /// to WeightBase.
    /// </summary>
    internal static float Weight(BoonAxis a)
    {
        var d = Def[a];
        if (d.General) return BoonCfg.WeightGeneral;
        if (d.Categorical) return BoonCfg.WeightResist;
        if (DamageLeafSet.Contains(a)) return BoonCfg.WeightDmgType;
        if (StaminaLeaves.Contains(a)) return BoonCfg.WeightStamLeaf;
        return BoonCfg.WeightBase;
    }

    // the baseline: roll axes that aren't general / per-element / per-stamina-type.
    internal static bool IsBaseline(BoonAxis a)
    {
        var d = Def[a];
        // Applies the same four tests as Weight, so this is true exactly when Weight would return
        // WeightBase. MoveSpeed and AttackSpeed are baseline; StaminaUse (General) and RunStamina
        // (stamina leaf) are not.
        return !d.General && !d.Categorical && !DamageLeafSet.Contains(a) && !StaminaLeaves.Contains(a);
    }

    /// <summary>
    /// Every BoonAxis value needs an entry, because NumericAxes indexes this for each enum value
    /// during type initialization and a missing key throws there. FlatArmor and ArmorPct share the
    /// noun "armor" and differ only by Percent: net 5 reads "+5 armor" versus "+5% armor".
    /// </summary>
    internal static readonly Dictionary<BoonAxis, AxisDef> Def = new()
    {
        [BoonAxis.Damage] = new() { GiveAdj = "Keen", GiveNoun = "the Edge", TakeAdj = "Dull", TakeNoun = "the Dull", Noun = "damage", Percent = true, General = true },
        [BoonAxis.AtkStamina] = new() { GiveAdj = "Deft", GiveNoun = "the Flurry", TakeAdj = "Taxing", TakeNoun = "the Exertion", Noun = "attack stamina use", Percent = true, Cost = true },
        [BoonAxis.MoveSpeed] = new() { GiveAdj = "Swift", GiveNoun = "Haste", TakeAdj = "Sluggish", TakeNoun = "Sloth", Noun = "move speed", Percent = true },
        [BoonAxis.HpRegen] = new() { GiveAdj = "Mending", GiveNoun = "Recovery", TakeAdj = "Festering", TakeNoun = "the Wound", Noun = "health regen", Percent = true },
        [BoonAxis.StamRegen] = new() { GiveAdj = "Tireless", GiveNoun = "Endurance", TakeAdj = "Weary", TakeNoun = "Weariness", Noun = "stamina regen", Percent = true },
        [BoonAxis.FlatArmor] = new() { GiveAdj = "Warded", GiveNoun = "the Bulwark", TakeAdj = "Brittle", TakeNoun = "Brittleness", Noun = "armor", Percent = false },
        [BoonAxis.RunStamina] = new() { GiveAdj = "Bounding", GiveNoun = "Vigor", TakeAdj = "Heavy", TakeNoun = "the Burden", Noun = "run stamina use", Percent = true, Cost = true },
        [BoonAxis.JumpStamina] = new() { GiveAdj = "Lofty", GiveNoun = "the Spring", TakeAdj = "Leaden", TakeNoun = "the Anchor", Noun = "jump stamina use", Percent = true, Cost = true },
        [BoonAxis.BlockStamina] = new() { GiveAdj = "Steady", GiveNoun = "the Guard", TakeAdj = "Strained", TakeNoun = "the Strain", Noun = "block stamina use", Percent = true, Cost = true },
        [BoonAxis.DodgeStamina] = new() { GiveAdj = "Nimble", GiveNoun = "Evasion", TakeAdj = "Clumsy", TakeNoun = "Clumsiness", Noun = "dodge stamina use", Percent = true, Cost = true },
        [BoonAxis.SwimStamina] = new() { GiveAdj = "Buoyant", GiveNoun = "the Tide", TakeAdj = "Sinking", TakeNoun = "the Depths", Noun = "swim stamina use", Percent = true, Cost = true },
        [BoonAxis.SneakStamina] = new() { GiveAdj = "Quiet", GiveNoun = "Stillness", TakeAdj = "Restless", TakeNoun = "Restlessness", Noun = "sneak stamina use", Percent = true, Cost = true },

        [BoonAxis.Stagger] = new() { GiveAdj = "Unshaken", GiveNoun = "Poise", TakeAdj = "Faltering", TakeNoun = "the Falter", Noun = "stagger", Percent = true, Cost = true },
        [BoonAxis.FallDamage] = new() { GiveAdj = "Feathered", GiveNoun = "the Feather", TakeAdj = "Plummeting", TakeNoun = "the Plummet", Noun = "fall damage", Percent = true, Cost = true },
        [BoonAxis.ArmorPct] = new() { GiveAdj = "Ironclad", GiveNoun = "the Aegis", TakeAdj = "Exposed", TakeNoun = "Exposure", Noun = "armor", Percent = true },
        [BoonAxis.Parry] = new() { GiveAdj = "Deflecting", GiveNoun = "the Parry", TakeAdj = "Open", TakeNoun = "the Opening", Noun = "parry bonus", Percent = true },
        [BoonAxis.EitrRegen] = new() { GiveAdj = "Attuned", GiveNoun = "the Flow", TakeAdj = "Dim", TakeNoun = "the Dimming", Noun = "eitr regen", Percent = true },
        [BoonAxis.SwimSpeed] = new() { GiveAdj = "Gliding", GiveNoun = "the Current", TakeAdj = "Dragging", TakeNoun = "the Drag", Noun = "swim speed", Percent = true },
        [BoonAxis.Stealth] = new() { GiveAdj = "Unseen", GiveNoun = "the Veil", TakeAdj = "Conspicuous", TakeNoun = "the Glare", Noun = "sneak", Percent = false },
        [BoonAxis.CarryWeight] = new() { GiveAdj = "Mighty", GiveNoun = "the Ox", TakeAdj = "Overladen", TakeNoun = "the Load", Noun = "carry weight", Percent = false },
        [BoonAxis.BuildStamina] = new() { GiveAdj = "Industrious", GiveNoun = "the Craft", TakeAdj = "Toilsome", TakeNoun = "the Labor", Noun = "build stamina use", Percent = true, Cost = true },
        [BoonAxis.StaminaUse] = new() { GiveAdj = "Fluid", GiveNoun = "Grace", TakeAdj = "Labored", TakeNoun = "Toil", Noun = "stamina use", Percent = true, Cost = true, General = true },
        [BoonAxis.Defense] = new() { GiveAdj = "Stalwart", GiveNoun = "the Wall", TakeAdj = "Vulnerable", TakeNoun = "the Breach", Noun = "defense", Percent = true, General = true },
        // categorical, not numeric: damage-modifier tiers, shown through CatText.
        [BoonAxis.ResBlunt] = new() { GiveAdj = "Padded", GiveNoun = "the Cushion", TakeAdj = "Bruised", TakeNoun = "the Bruise", Noun = "blunt", Categorical = true, DType = HitData.DamageType.Blunt },
        [BoonAxis.ResSlash] = new() { GiveAdj = "Toughhide", GiveNoun = "the Hide", TakeAdj = "Lacerated", TakeNoun = "the Gash", Noun = "slash", Categorical = true, DType = HitData.DamageType.Slash },
        [BoonAxis.ResPierce] = new() { GiveAdj = "Plated", GiveNoun = "the Plate", TakeAdj = "Punctured", TakeNoun = "the Puncture", Noun = "pierce", Categorical = true, DType = HitData.DamageType.Pierce },
        [BoonAxis.ResFire] = new() { GiveAdj = "Fireproof", GiveNoun = "the Ember", TakeAdj = "Scorched", TakeNoun = "the Pyre", Noun = "fire", Categorical = true, DType = HitData.DamageType.Fire },
        [BoonAxis.ResFrost] = new() { GiveAdj = "Frostward", GiveNoun = "the Thaw", TakeAdj = "Chilled", TakeNoun = "the Frost", Noun = "frost", Categorical = true, DType = HitData.DamageType.Frost },
        [BoonAxis.ResPoison] = new() { GiveAdj = "Purified", GiveNoun = "the Antidote", TakeAdj = "Envenomed", TakeNoun = "the Venom", Noun = "poison", Categorical = true, DType = HitData.DamageType.Poison },
        [BoonAxis.ResLightning] = new() { GiveAdj = "Grounded", GiveNoun = "the Earth", TakeAdj = "Shocked", TakeNoun = "the Storm", Noun = "lightning", Categorical = true, DType = HitData.DamageType.Lightning },
        [BoonAxis.ResSpirit] = new() { GiveAdj = "Hallowed", GiveNoun = "the Ward", TakeAdj = "Haunted", TakeNoun = "the Specter", Noun = "spirit", Categorical = true, DType = HitData.DamageType.Spirit },

        // per-type damage MULTIPLIERS, separate from the DamageModifier resistances
        // above: those are shown as a qualitative tier (Weak/Resistant/...) and that's kept.
        // these axes let a player deal more (or less) damage of one type with a weapon.
        [BoonAxis.DmgBlunt] = new() { GiveAdj = "Crushing", GiveNoun = "the Maul", TakeAdj = "Soft", TakeNoun = "the Softness", Noun = "blunt damage", Percent = true, DType = HitData.DamageType.Blunt },
        [BoonAxis.DmgSlash] = new() { GiveAdj = "Honed", GiveNoun = "the Cut", TakeAdj = "Blunted", TakeNoun = "the Nick", Noun = "slash damage", Percent = true, DType = HitData.DamageType.Slash },
        [BoonAxis.DmgPierce] = new() { GiveAdj = "Piercing", GiveNoun = "the Point", TakeAdj = "Bent", TakeNoun = "the Bend", Noun = "pierce damage", Percent = true, DType = HitData.DamageType.Pierce },
        [BoonAxis.DmgFire] = new() { GiveAdj = "Blazing", GiveNoun = "the Flame", TakeAdj = "Smoldering", TakeNoun = "the Cinder", Noun = "fire damage", Percent = true, DType = HitData.DamageType.Fire },
        [BoonAxis.DmgFrost] = new() { GiveAdj = "Biting", GiveNoun = "the Rime", TakeAdj = "Melting", TakeNoun = "the Slush", Noun = "frost damage", Percent = true, DType = HitData.DamageType.Frost },
        [BoonAxis.DmgPoison] = new() { GiveAdj = "Virulent", GiveNoun = "the Blight", TakeAdj = "Diluted", TakeNoun = "the Dilution", Noun = "poison damage", Percent = true, DType = HitData.DamageType.Poison },
        [BoonAxis.DmgLightning] = new() { GiveAdj = "Galvanic", GiveNoun = "the Bolt", TakeAdj = "Faded", TakeNoun = "the Flicker", Noun = "lightning damage", Percent = true, DType = HitData.DamageType.Lightning },
        [BoonAxis.DmgSpirit] = new() { GiveAdj = "Consecrated", GiveNoun = "the Smite", TakeAdj = "Profane", TakeNoun = "the Profane", Noun = "spirit damage", Percent = true, DType = HitData.DamageType.Spirit },

        [BoonAxis.SkillXp] = new() { GiveAdj = "Apt", GiveNoun = "the Prodigy", TakeAdj = "Dull-witted", TakeNoun = "the Dullard", Noun = "skill experience", Percent = true },
        [BoonAxis.AttackSpeed] = new() { GiveAdj = "Quick", GiveNoun = "the Tempo", TakeAdj = "Ponderous", TakeNoun = "the Lag", Noun = "attack speed", Percent = true },
        [BoonAxis.StaggerDealt] = new() { GiveAdj = "Jarring", GiveNoun = "the Jolt", TakeAdj = "Gentle", TakeNoun = "the Lull", Noun = "stagger dealt", Percent = true },
        [BoonAxis.BackstabDealt] = new() { GiveAdj = "Insidious", GiveNoun = "the Ambush", TakeAdj = "Forthright", TakeNoun = "the Fair Fight", Noun = "backstab damage", Percent = true },
        [BoonAxis.CrouchSpeed] = new() { GiveAdj = "Prowling", GiveNoun = "the Prowl", TakeAdj = "Creeping", TakeNoun = "the Crawl", Noun = "crouch speed", Percent = true },
        [BoonAxis.JumpHeight] = new() { GiveAdj = "Leaping", GiveNoun = "the Leap", TakeAdj = "Earthbound", TakeNoun = "the Weight", Noun = "jump height", Percent = true },
        // survival scales how long food and the rested bonus last.
        [BoonAxis.Survival] = new() { GiveAdj = "Hardy", GiveNoun = "the Hearth", TakeAdj = "Frail", TakeNoun = "the Hunger", Noun = "food & rest duration", Percent = true, General = true },
        [BoonAxis.WoodCutting] = new() { GiveAdj = "Timberborn", GiveNoun = "the Axe", TakeAdj = "Splintered", TakeNoun = "the Splinter", Noun = "woodcutting", Percent = false },
        [BoonAxis.Pickaxes] = new() { GiveAdj = "Delving", GiveNoun = "the Vein", TakeAdj = "Blunt-tipped", TakeNoun = "the Rubble", Noun = "mining", Percent = false },

        [BoonAxis.FoodDuration] = new() { GiveAdj = "Sated", GiveNoun = "the Feast", TakeAdj = "Starved", TakeNoun = "the Famine", Noun = "food duration", Percent = true },
        [BoonAxis.RestedDuration] = new() { GiveAdj = "Restful", GiveNoun = "Repose", TakeAdj = "Restless", TakeNoun = "the Vigil", Noun = "rested duration", Percent = true },
        [BoonAxis.BlockForce] = new() { GiveAdj = "Immovable", GiveNoun = "the Rampart", TakeAdj = "Yielding", TakeNoun = "the Give", Noun = "block force", Percent = true },
    };

    /// <summary>
    /// Lists the eight per-type damage multiplier axes in the same type order as ResistAxes. It
    /// also seeds DamageLeafSet.
    /// </summary>
    internal static readonly BoonAxis[] DamageAxes = {
        BoonAxis.DmgBlunt, BoonAxis.DmgSlash, BoonAxis.DmgPierce,
        BoonAxis.DmgFire, BoonAxis.DmgFrost, BoonAxis.DmgPoison, BoonAxis.DmgLightning, BoonAxis.DmgSpirit,
    };

    /// <summary>
    /// Holds every enum value as returned by Enum.GetValues, in ascending value order, so
    /// NumericAxes and anything else iterating it covers each member.
    /// </summary>
    internal static readonly BoonAxis[] All = (BoonAxis[])System.Enum.GetValues(typeof(BoonAxis));

    /// <summary>
    /// Membership here has no effect on Weight or IsBaseline; all five of these axes still take
    /// WeightBase and count as baseline.
    /// </summary>
    internal static readonly HashSet<BoonAxis> DefenseParts = new() { BoonAxis.ArmorPct, BoonAxis.Parry, BoonAxis.Stagger, BoonAxis.FallDamage, BoonAxis.BlockForce };

    /// <summary>
    /// Holds the eight per-activity stamina cost axes. StaminaUse is deliberately absent, so it is
    /// weighted as General rather than as a leaf.
    /// </summary>
    internal static readonly HashSet<BoonAxis> StaminaLeaves = new() { BoonAxis.AtkStamina, BoonAxis.RunStamina, BoonAxis.JumpStamina, BoonAxis.BlockStamina, BoonAxis.DodgeStamina, BoonAxis.SwimStamina, BoonAxis.SneakStamina, BoonAxis.BuildStamina };
    /// <summary>
    /// Must stay after DamageAxes in the text, because static field initializers run in declaration
    /// order. Placed earlier, it would receive null and the HashSet constructor would throw.
    /// </summary>
    static readonly HashSet<BoonAxis> DamageLeafSet = new(DamageAxes);

    // the axes that show as a signed bar (everything not categorical).
    internal static readonly BoonAxis[] NumericAxes = All.Where(a => !Def[a].Categorical).ToArray();
    // the 8 damage-modifier axes: shown as a tier, carry no percentage
    internal static readonly BoonAxis[] ResistAxes =
    {
        BoonAxis.ResBlunt, BoonAxis.ResSlash, BoonAxis.ResPierce, BoonAxis.ResFire,
        BoonAxis.ResFrost, BoonAxis.ResPoison, BoonAxis.ResLightning, BoonAxis.ResSpirit,
    };

    // bucket boundaries respect zero: a negative roll never lands in a resistant bucket.
    internal static HitData.DamageModifier Category(int net) =>
        net >= 7 ? HitData.DamageModifier.VeryResistant :
        net >= 4 ? HitData.DamageModifier.Resistant :
        net >= 1 ? HitData.DamageModifier.SlightlyResistant :
        net > -1 ? HitData.DamageModifier.Normal :
        net > -4 ? HitData.DamageModifier.SlightlyWeak :
        net > -7 ? HitData.DamageModifier.Weak : HitData.DamageModifier.VeryWeak;

    // categorical-roll vocabulary, one phrase per Category tier.
    internal static string CatText(int net) =>
        net >= 7 ? "Very resistant" :
        net >= 4 ? "Resistant" :
        net >= 1 ? "Slightly resistant" :
        net > -1 ? "" :
        net > -4 ? "Slightly weak" :
        net > -7 ? "Weak" : "Very weak";
}

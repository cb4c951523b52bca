/*
 * Defines the legendary keystones: each id maps to a display name, a flavor line and a Sheet line
 * stating its effect. When a boon carries a keystone, Boon.Name and Boon.Desc read Name and Desc
 * from here. Available requires both an entry here and the keystone's BoonCfg toggle. Because
 * LegendaryEnabled answers true for ids it doesn't list, the Def entry is the only check for those
 * ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace EnvReporter;

internal sealed class KeystoneDef
{
    /// <summary>
    /// Repeats the dictionary key; keep the two equal when adding entries.
    /// </summary>
    public KeystoneId Id;
    public string Name;
    public string Desc;
    /// <summary>
    /// Sheet states the mechanical effect, while Desc holds the flavor line that Boon.Desc shows.
    /// </summary>
    public string Sheet;
}

internal static class Keystones
{
    /// <summary>
    /// KeystoneId.None has no entry. Any other id a boon carries must be present here, because
    /// Boon.Name and Boon.Desc index this dictionary without checking and would throw
    /// KeyNotFoundException.
    /// </summary>
    internal static readonly Dictionary<KeystoneId, KeystoneDef> Def = new()
    {
        [KeystoneId.Grief] = new() { Id = KeystoneId.Grief, Name = "Grief", Desc = "You are the wound that never heals", Sheet = "Damage you inflict cannot be healed" },
        [KeystoneId.Grace] = new() { Id = KeystoneId.Grace, Name = "Grace", Desc = "You are the gasp of a dying breath", Sheet = "A mortal blow leaves you at 1 HP, once per minute" },
        [KeystoneId.Conviction] = new() { Id = KeystoneId.Conviction, Name = "Conviction", Desc = "You are the shield that never yields", Sheet = "Cannot be staggered while blocking with a shield" },
        [KeystoneId.Sonder] = new() { Id = KeystoneId.Sonder, Name = "Sonder", Desc = "You are the wisdom of perspective", Sheet = "Grants triple experience" },
        [KeystoneId.Dread] = new() { Id = KeystoneId.Dread, Name = "Dread", Desc = "You are the premonition of danger", Sheet = "Grants sneak +30" },
        [KeystoneId.Avarice] = new() { Id = KeystoneId.Avarice, Name = "Avarice", Desc = "You are the hand in every pocket", Sheet = "Grants 3x treasure" },
        [KeystoneId.Regret] = new() { Id = KeystoneId.Regret, Name = "Regret", Desc = "You'll bear anything but the weight of what you did", Sheet = "Grants 2x carry weight" },
        [KeystoneId.Resent] = new() { Id = KeystoneId.Resent, Name = "Resent", Desc = "You lash out and don't remember why anymore", Sheet = "Excess block force is reflected to the attacker" },
        [KeystoneId.Wrath] = new() { Id = KeystoneId.Wrath, Name = "Wrath", Desc = "Your anger shall not be mitigated", Sheet = "Grants 2x slash damage" },
        [KeystoneId.Betrayal] = new() { Id = KeystoneId.Betrayal, Name = "Betrayal", Desc = "You let them put their trust in you", Sheet = "Grants 10x backstab damage with knives" },
        [KeystoneId.Panic] = new() { Id = KeystoneId.Panic, Name = "Panic", Desc = "Your hands tremble with intent", Sheet = "Bow draws in 25% the time" },
        [KeystoneId.Nostalgia] = new() { Id = KeystoneId.Nostalgia, Name = "Nostalgia", Desc = "You long for the fellowship of youth", Sheet = "Foods last 20% longer" },
        [KeystoneId.Temerity] = new() { Id = KeystoneId.Temerity, Name = "Temerity", Desc = "You ignore the warnings of danger", Sheet = "Grants 2x blunt damage" },
        [KeystoneId.Contempt] = new() { Id = KeystoneId.Contempt, Name = "Contempt", Desc = "Your voice is hatred transcending diction", Sheet = "Grants 2x pierce damage" },
        [KeystoneId.Pyrrhic] = new() { Id = KeystoneId.Pyrrhic, Name = "Pyrrhic", Desc = "You'll stand at the table while blood fills your shoes", Sheet = "Grants favorable boon rolls" },
    };

    /// <summary>true if the keystone is implemented in this build and enabled in settings</summary>
    internal static bool Available(KeystoneId id) => Def.ContainsKey(id) && BoonCfg.LegendaryEnabled(id);

    /// <summary>
    /// Built once from Def when the type initializes, so it includes disabled keystones; filter
    /// with Available before offering one.
    /// </summary>
    internal static readonly KeystoneId[] All = Def.Keys.ToArray();
}

// Stand-in for the game: declarations only, replaced by the real stand-in files.
using UnityEngine;
public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class PlayerProfile { }
public partial class Skills : MonoBehaviour { public enum SkillType { None } }
public partial class SEMan { }
public partial class StatusEffect : ScriptableObject { }
public partial class SE_Stats : StatusEffect { }
public partial class SE_Rested : SE_Stats { }
public partial class HitData { public enum DamageType { Damage } public enum DamageModifier { Normal } }

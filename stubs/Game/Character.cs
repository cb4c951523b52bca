// Stand-in for the game: characters (health, damage, healing, stagger, jump), humanoids (inventory,
// equipment, blocking, attacks) and their animation speed. Written from the mod's calls, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;            // max health
    public float m_crouchSpeed = 2f;
    public float m_jumpForce = 8f;
    public float m_staggerDamageFactor = 0.4f; // share of max health that staggers

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    protected HitData m_lastHit;
    WaterVolume m_waterVolume;
    protected bool m_run, m_inWater, m_swimming, m_groundContact, m_tamed, m_dead;
    protected Vector3 m_groundContactNormal;
    protected int m_level = 1;
    float m_hp, m_staggerDamage, m_staggerTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_hp = GetMaxHealth();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        if (m_dead) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_inWater = Floating.GetWaterLevel(transform.position, ref m_waterVolume) > transform.position.y;
        m_swimming = false;
        if (m_inWater) OnSwimming(Vector3.zero, dt);
    }

    protected virtual void OnSwimming(Vector3 targetVel, float dt) => m_swimming = true;

    internal static Character Find(ZDOID id) =>
        id == ZDOID.None ? null : s_characters.Find(c => c != null && c.GetZDOID() == id);

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsStaggering() => m_staggerTimer > 0f;

    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_hp = Mathf.Min(health, GetMaxHealth());

    /// <summary>
    /// The showText argument is ignored in this stub, so no heal number appears as it does in the
    /// game.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead) return;
        SetHealth(m_hp + hp);
    }

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual bool IsBlocking() => false;
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    // Only players see messages; other characters drop them.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    protected virtual void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, item.m_shared.m_name, amount);

    // A hit from anyone: the game routes it to the owner, which here is this process.
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    protected virtual void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null) return;
        Character attacker = hit.GetAttacker();
        // A creature that has not noticed its attacker takes the backstab bonus.
        if (m_baseAI != null)
        {
            if (hit.m_backstabBonus > 1f && !m_baseAI.IsAlerted()) hit.ApplyModifier(hit.m_backstabBonus);
            m_baseAI.SetAlerted(true);
        }
        m_seman.ApplyDamageMods(hit);
        if (!BlockAttack(hit, attacker))
            AddStaggerDamage(hit.m_damage.GetTotalPhysicalDamage() * hit.m_staggerMultiplier, hit.m_dir);
        m_lastHit = hit;
        ApplyDamage(hit, true, true);
        if (m_hp <= 0f) OnDeath();
    }

    protected virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects,
        HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        float dmg = hit.GetTotalDamage();
        if (dmg > 0f) SetHealth(m_hp - dmg);
    }

    // Stagger builds up until it reaches a share of max health; then the character reels for a second.
    protected virtual bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (damage <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return false;
        m_staggerDamage = 0f;
        m_staggerTimer = 1f;
        return true;
    }

    protected virtual void OnDeath() => m_dead = true;

    /// <summary>
    /// This stub always sets the upward speed and ignores force; the game's jump also checks things
    /// such as ground contact before it lifts the character.
    /// </summary>
    public void Jump(bool force = false)
    {
        if (m_body == null) return;
        Vector3 v = m_body.velocity;
        v.y = m_jumpForce;
        m_body.velocity = v;
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem, m_leftItem;
    protected bool m_blocking, m_attackHold;
    protected Attack m_currentAttack;
    public float m_bowDrawTime = 1f;         // seconds to a full draw
    float m_attackDrawTime;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected override void Update()
    {
        base.Update();
        if (m_dead) return;
        UpdateAttack(Time.deltaTime);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;
    public override bool IsBlocking() => m_blocking && GetCurrentBlocker() != null;
    public bool InAttack() => m_currentAttack != null;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { UnequipItem(m_leftItem); m_leftItem = item; }
        else { UnequipItem(m_rightItem); m_rightItem = item; }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
    }

    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
        return true;
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable()) ToggleEquipped(item);
        else ConsumeItem(inventory, item);
    }

    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item) => false;

    /// <summary>
    /// The autoequip and autoPickupDelay arguments are ignored here: a picked-up item is never
    /// equipped by this stub, unlike the game, which can equip it on pickup.
    /// </summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || m_dead) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int amount = item.m_stack;
        if (!m_inventory.AddItem(item)) return false;
        ShowPickupMessage(item, amount);
        Destroy(go);
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        UnequipItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward, Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || m_rightItem == null) return false;
        // A weapon that shoots takes one of its ammo from the inventory, or does not fire.
        string ammoType = m_rightItem.m_shared.m_ammoType;
        if (!string.IsNullOrEmpty(ammoType))
        {
            ItemDrop.ItemData ammo = m_inventory.GetAmmoItem(ammoType);
            if (ammo == null) return false;
            m_inventory.RemoveItem(ammo, 1);
        }
        m_currentAttack = new Attack { m_character = this, m_weapon = m_rightItem, m_target = target };
        return true;
    }

    protected virtual void UpdateAttack(float dt)
    {
        bool drawing = m_attackHold && m_rightItem?.m_shared.m_skillType == Skills.SkillType.Bows;
        m_attackDrawTime = drawing ? m_attackDrawTime + dt : 0f;
        float speed = m_zanim != null ? m_zanim.GetSpeed() : 1f;
        if (m_currentAttack != null && m_currentAttack.Update(dt * speed)) m_currentAttack = null;
    }

    public float GetAttackDrawPercentage() =>
        m_attackDrawTime <= 0f ? 0f : Mathf.Clamp01(m_attackDrawTime / m_bowDrawTime);

    // A held shield (or weapon) takes the hit up to its block power; what gets through staggers.
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (!IsBlocking() || blocker == null) return false;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        float blockable = hit.GetTotalBlockableDamage();
        hit.BlockDamage(power);
        if (blockable > power) AddStaggerDamage(GetMaxHealth(), hit.m_dir);
        RaiseSkill(Skills.SkillType.Blocking);
        return true;
    }
}

// One swing: when it ends, the weapon's damage lands on the target it was aimed at.
public partial class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_target;
    public float m_attackDuration = 0.6f;
    float m_time;

    public bool Update(float dt)
    {
        if ((m_time += dt) < m_attackDuration) return false;
        if (m_target != null && !m_target.IsDead())
        {
            Skills.SkillType skill = m_weapon.m_shared.m_skillType;
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = skill, m_point = m_target.transform.position };
            hit.m_dir = (m_target.transform.position - m_character.transform.position).normalized;
            hit.m_damage.Modify(Mathf.Lerp(0.4f, 1f, m_character.GetSkillFactor(skill)));
            m_character.GetSEMan().ModifyAttack(skill, ref hit);
            hit.SetAttacker(m_character);
            m_target.Damage(hit);
            m_character.RaiseSkill(skill);
        }
        return true;
    }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    float m_animSpeed = 1f;
    public void SetSpeed(float speed) => m_animSpeed = speed;
    public float GetSpeed() => m_animSpeed;
}

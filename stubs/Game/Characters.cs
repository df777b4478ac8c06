// Stand-in for the game: characters (ground contact, walking, jumping, damage, status effects, messages), humanoids and the player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public const float FallDamageHeight = 4f;

    public Rigidbody m_body;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public GameObject m_visual;

    /// <summary>
    /// Health is a plain field in this stub. The game keeps it on the ZDO, so here a remote view
    /// does not see the owner's health.
    /// </summary>
    public float m_health = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 7f;

    public float m_maxAirAltitude;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public Collider m_lastGroundCollider;
    public Vector3 m_currentVel;
    public float m_lookYaw;
    public Quaternion m_eyeRotation = Quaternion.identity;
    /// <summary>The active status effects.</summary>
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    protected bool m_groundContact;
    protected bool m_running;
    protected bool m_crouching;
    /// <summary>Set by Player.TeleportTo until the frame's LateUpdate: the body is held, with no ground contact or walking.</summary>
    protected bool m_teleporting;

    static readonly int s_animForward = ZSyncAnimation.GetHash("forward_speed");
    static readonly int s_animOnGround = ZSyncAnimation.GetHash("onGround");

    private void Awake() => SetupCharacter();

    /// <summary>Finds the parts; a view that does not own its ZDO gets a kinematic body (it only follows the ZDO).</summary>
    protected void SetupCharacter()
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        m_statusEffects = new List<StatusEffect>();
        m_maxAirAltitude = transform.position.y;
        UpdateEyeRotation();
        if (m_body != null && !IsOwnerView()) m_body.isKinematic = true;
    }

    protected bool IsOwnerView() => m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());

    private void FixedUpdate()
    {
        if (!IsOwnerView() || m_teleporting) return;
        float dt = Time.fixedDeltaTime;
        UpdateGroundContact(dt);
        UpdateWalking(dt);
    }

    // ---- ground, walking, jumping ----

    /// <summary>
    /// Stands the body on the higher of the terrain and a collider below it: on the ground when the
    /// feet are at or below that height, or within 0.1 m of it while not moving away from it.
    /// A landing more than 4 m below the highest point of the fall deals fall damage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateGroundContact(float dt)
    {
        if (m_body == null) return;
        Vector3 pos = transform.position;
        Vector3 v = m_body.linearVelocity;

        bool found = false;
        float groundY = float.NegativeInfinity;
        Vector3 normal = Vector3.up;
        Collider collider = null;
        WorldGenerator gen = WorldGenerator.instance;
        if (gen != null)
        {
            found = true;
            groundY = gen.GetHeight(pos.x, pos.z);
            normal = gen.GetNormal(pos.x, pos.z);
            collider = TerrainChunks.ColliderAt(pos.x, pos.z);
        }
        if (GroundProbe.CastDown(pos + Vector3.up * 1.5f, 3f, transform, out RaycastHit hit) && hit.point.y >= groundY - 0.05f)
        {
            found = true;
            groundY = Mathf.Max(groundY, hit.point.y);
            normal = hit.normal;
            collider = hit.collider;
        }

        bool grounded = false;
        if (found)
        {
            float gap = pos.y - groundY;
            grounded = gap <= 0f || (gap <= 0.1f && Vector3.Dot(v, normal) <= 0.5f);
        }

        if (grounded)
        {
            if (pos.y < groundY)
            {
                pos.y = groundY;
                transform.position = pos;
            }
            float into = Vector3.Dot(v, normal);
            if (into < 0f) m_body.linearVelocity = v - normal * into;
            if (!m_groundContact)
            {
                float fall = m_maxAirAltitude - pos.y;
                if (fall > FallDamageHeight)
                {
                    var fallHit = new HitData { m_point = pos, m_hitType = HitData.HitType.Fall };
                    fallHit.m_damage.m_blunt = (fall - FallDamageHeight) * 8f;
                    Damage(fallHit);
                }
            }
            m_maxAirAltitude = pos.y;
            m_lastGroundNormal = normal;
            m_lastGroundCollider = collider;
        }
        else
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        }
        m_groundContact = grounded;
    }

    /// <summary>Walks (or runs) along the move input: sets the planar velocity, keeps the vertical; faces the move or look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        if (m_body == null) return;
        bool run = false;
        Vector3 input = IsDead() ? Vector3.zero : GetMoveInput(out run);
        input.y = 0f;
        bool moving = input.sqrMagnitude > 0.0001f;
        m_running = moving && run;
        Vector3 v = m_body.linearVelocity;
        Vector3 planar = moving ? input.normalized * (run ? m_runSpeed : m_walkSpeed) : Vector3.zero;
        if (m_groundContact || moving)
        {
            v.x = planar.x;
            v.z = planar.z;
            m_body.linearVelocity = v;
        }
        m_currentVel = v;
        m_body.rotation = moving ? Quaternion.LookRotation(planar.normalized) : Quaternion.Euler(0f, m_lookYaw, 0f);
        if (m_zanim != null)
        {
            m_zanim.SetFloat(s_animForward, planar.magnitude);
            m_zanim.SetBool(s_animOnGround, m_groundContact);
        }
    }

    /// <summary>The wanted move direction in world space (zero: stand still).</summary>
    protected virtual Vector3 GetMoveInput(out bool run)
    {
        run = false;
        return Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (m_body == null || !m_groundContact || IsDead()) return;
        Vector3 v = m_body.linearVelocity;
        v.y = m_jumpForce;
        m_body.linearVelocity = v;
        m_groundContact = false;
        m_maxAirAltitude = transform.position.y;
    }

    public bool IsOnGround() => m_groundContact;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public bool IsRunning() => m_running;
    public bool IsCrouching() => m_crouching;
    /// <summary>
    /// Always false in this stub. In the game it reports whether the character is in water.
    /// </summary>
    public bool IsSwimming() => false;
    /// <summary>
    /// Always false in this stub. The game returns true while the character is attached, for
    /// example sitting on a chair or lying in a bed.
    /// </summary>
    public bool IsAttached() => false;

    public Vector3 GetLookDir() => m_eyeRotation * Vector3.forward;

    public void UpdateEyeRotation() => m_eyeRotation = Quaternion.Euler(0f, m_lookYaw, 0f);

    // ---- health ----

    public float GetHealth() => m_health;
    public bool IsDead() => m_health <= 0f;

    /// <summary>Applies the active status effects' damage modifiers per damage type, then takes the total off the health.</summary>
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead() || !IsOwnerView()) return;
        foreach (StatusEffect se in m_statusEffects)
        {
            if (!(se is SE_Stats stats) || stats.m_mods == null) continue;
            foreach (HitData.DamageModPair mod in stats.m_mods) hit.m_damage.Scale(mod.m_type, HitData.Factor(mod.m_modifier));
        }
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        m_health = Mathf.Max(0f, m_health - total);
    }

    // ---- status effects ----

    internal void AddStatusEffect(StatusEffect se)
    {
        if (se == null || m_statusEffects.Contains(se)) return;
        // The given effect itself is added, with no copy, duration or setup. The game's
        // status-effect manager adds a clone of it.
        m_statusEffects.Add(se);
        if (!string.IsNullOrEmpty(se.m_startMessage)) Message(se.m_startMessageType, se.m_startMessage);
    }

    internal void RemoveStatusEffect(StatusEffect se)
    {
        if (se != null) m_statusEffects.Remove(se);
    }

    // ---- messages ----

    /// <summary>Shows the message on the message display (for the local player only).</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this is Player && this != Player.m_localPlayer) return;
        MessageHud.Show(type, msg);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool priority) =>
        Message(type, msg, amount, icon);
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_utilityItem;

    /// <summary>Equips a utility item: sets m_utilityItem, starts its equip status effect, writes it on the ZDO.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // This stub can equip only utility items. The game's EquipItem also takes weapons,
        // shields, armour and tools.
        if (item == null || item.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return false;
        if (m_utilityItem != null) UnequipItem(m_utilityItem, triggerEquipEffects);
        m_utilityItem = item;
        item.m_equipped = true;
        AddStatusEffect(item.m_shared.m_equipStatusEffect);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        zdo?.Set(ZDOVars.s_utilityItem, item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
        return true;
    }

    /// <summary>Undoes EquipItem for the item equipped.</summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_utilityItem) return;
        m_utilityItem = null;
        item.m_equipped = false;
        if (item.m_shared != null) RemoveStatusEffect(item.m_shared.m_equipStatusEffect);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        zdo?.Set(ZDOVars.s_utilityItem, 0);
    }
}

public class Player : Humanoid
{
    public const float InteractRange = 3f;

    public static Player m_localPlayer;
    public string m_playerName = GameBoot.PlayerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        SetupCharacter();
    }

    private void Update()
    {
        if (this != m_localPlayer || !IsOwnerView()) return;
        bool input = TakeInput();
        m_crouching = input && ZInput.GetButton("Crouch");
        if (!input) return;
        if (ZInput.GetButtonDown("Jump") && IsOnGround()) Jump();
        if (ZInput.GetButtonDown("Use")) FindNearest<Interactable>(InteractRange)?.Interact(this, false, false);
    }

    protected override Vector3 GetMoveInput(out bool run)
    {
        run = false;
        if (!TakeInput()) return Vector3.zero;
        float forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        float right = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        run = ZInput.GetButton("Run");
        return Quaternion.Euler(0f, m_lookYaw, 0f) * new Vector3(right, 0f, forward);
    }

    /// <summary>Input goes to the local player while it is alive and no inventory or menu is open.</summary>
    public bool TakeInput() =>
        this == m_localPlayer && IsOwnerView() && !IsDead() && !InventoryGui.IsVisible() && !Menu.IsVisible();

    /// <summary>
    /// Always false in this stub. In the game it is true while build mode is active.
    /// </summary>
    public bool InPlaceMode() => false;
    public bool IsTeleporting() => m_teleporting;

    /// <summary>Host: moves the player to stand on the ground at x, z the way a teleport does; it is under way until the next frame's LateUpdate.</summary>
    public void TeleportTo(float x, float z)
    {
        GameBoot.PutOnGround(this, x, z);
        m_teleporting = true;
    }

    private void LateUpdate() => m_teleporting = false;

    public string GetPlayerName() => m_playerName;

    /// <summary>Host: the look direction's yaw in degrees (0 = +z).</summary>
    public void SetLookYaw(float degrees)
    {
        m_lookYaw = degrees;
        UpdateEyeRotation();
    }

    /// <summary>Host: places a copy of a piece prefab on the ground at the position's x and z.</summary>
    public GameObject PlacePiece(GameObject piecePrefab, Vector3 position, Quaternion rotation)
    {
        if (piecePrefab == null) throw new ArgumentNullException(nameof(piecePrefab));
        TerrainChunks.Ensure(position);
        position.y = GroundProbe.Height(position.x, position.z, transform);
        return UnityEngine.Object.Instantiate(piecePrefab, position, rotation);
    }

    /// <summary>The nearest Hoverable within 3 m, or null.</summary>
    public Hoverable GetHoverable() => FindNearest<Hoverable>(InteractRange);

    public string GetHoverText()
    {
        Hoverable h = GetHoverable();
        return h != null ? h.GetHoverText() ?? "" : "";
    }

    /// <summary>
    /// The game picks the hover object with a ray from the camera. This stub instead takes the
    /// nearest active component of the type within range, leaving out the player's own children.
    /// </summary>
    T FindNearest<T>(float range) where T : class
    {
        T best = null;
        float bestDistance = range;
        Vector3 pos = transform.position;
        foreach (MonoBehaviour b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
        {
            if (!(b is T candidate) || !b.isActiveAndEnabled || b.transform.IsChildOf(transform)) continue;
            float d = Vector3.Distance(pos, b.transform.position);
            if (d > bestDistance) continue;
            bestDistance = d;
            best = candidate;
        }
        return best;
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_backShield;
    public Transform m_leftHand;
    public Transform m_rightHand;
}

[Serializable]
public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall }

    /// <summary>
    /// In the game DamageType is a flags enum with one bit per type. Here the values run 0, 1, 2
    /// and so on, so they cannot be combined.
    /// </summary>
    public enum DamageType { Damage, Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }

    /// <summary>
    /// The game's DamageModifier also has an Ignore value, which this stub lacks.
    /// </summary>
    public enum DamageModifier { Normal, Resistant, Weak, Immune, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Scale(DamageType type, float factor)
        {
            switch (type)
            {
                case DamageType.Damage: m_damage *= factor; break;
                case DamageType.Blunt: m_blunt *= factor; break;
                case DamageType.Slash: m_slash *= factor; break;
                case DamageType.Pierce: m_pierce *= factor; break;
                case DamageType.Chop: m_chop *= factor; break;
                case DamageType.Pickaxe: m_pickaxe *= factor; break;
                case DamageType.Fire: m_fire *= factor; break;
                case DamageType.Frost: m_frost *= factor; break;
                case DamageType.Lightning: m_lightning *= factor; break;
                case DamageType.Poison: m_poison *= factor; break;
                case DamageType.Spirit: m_spirit *= factor; break;
            }
        }
    }

    public static float Factor(DamageModifier modifier) => modifier switch
    {
        DamageModifier.Resistant => 0.5f,
        DamageModifier.VeryResistant => 0.25f,
        DamageModifier.Weak => 1.5f,
        DamageModifier.VeryWeak => 2f,
        DamageModifier.Immune => 0f,
        _ => 1f,
    };
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

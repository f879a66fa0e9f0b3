// Stand-in for the game's creatures (Character, Humanoid, Player) and their AI (BaseAI, MonsterAI): health in the ZDO, death, plain movement without physics.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public float m_eyeHeight = 1.7f;
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    /// Dungeon interiors are built high above the world.
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public virtual bool IsPlayer() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBoss() => m_boss;

    public bool IsDead() => m_dead || (m_nview != null && m_nview.IsValid() && GetHealth() <= 0f);

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public Vector3 GetEyePoint() => transform.position + Vector3.up * m_eyeHeight;

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;

    /// A level above 1 multiplies the health, as stars do in the game.
    public void SetLevel(int level)
    {
        if (level < 1 || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, m_health * level);
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health * level);
    }

    /// <summary>
    /// showText is ignored here and no heal number appears, whereas the game shows one when it is
    /// true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead() || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "";

    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// Damage from a hit: the AI learns who hit it, and at no health left the character dies.
    internal void ApplyDamage(float damage, Character attacker)
    {
        if (IsDead() || !m_nview.IsValid())
        {
            return;
        }
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (m_baseAI != null && attacker != null)
        {
            m_baseAI.OnDamaged(attacker);
        }
        if (health <= 0f)
        {
            OnDeath();
        }
    }

    /// A dead creature is removed with its ZDO; a dead player stays, dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        if (IsPlayer())
        {
            return;
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    /// What the crosshair rests on (the game finds it with a raycast).
    public GameObject m_hovering;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            s_players.Add(this);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    /// The Use button interacts with what the player looks at.
    private void Update()
    {
        if (this != m_localPlayer || IsDead())
        {
            return;
        }
        if (ZInput.GetButtonDown("Use") && m_hovering != null)
        {
            Interact(m_hovering, false, false);
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;

    public string GetPlayerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "";

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public void AddUniqueKey(string name) => m_uniques.Add(name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    /// Interacting with a trader opens its store.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead())
        {
            return false;
        }
        Trader trader = go.GetComponentInParent<Trader>();
        return trader != null && trader.Interact(this, hold, alt);
    }
}

public partial class BaseAI : MonoBehaviour
{
    public enum AggravatedReason
    {
        Damage,
        Building,
        Theif
    }

    private static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public Character m_character;
    public ZNetView m_nview;
    public float m_viewRange = 50f;
    public float m_randomMoveRange = 20f;
    public float m_randomMoveInterval = 5f;
    public bool m_aggravatable;
    public bool m_eventCreature;
    public bool m_alerted;
    public bool m_patrol;
    public Vector3 m_patrolPoint;
    public Vector3 m_spawnPoint;
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveTimer;

    public static List<BaseAI> BaseAIInstances => m_instances;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        m_instances.Add(this);
    }

    protected virtual void OnDestroy() => m_instances.Remove(this);

    /// The owner runs the AI every frame.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || m_character.IsDead())
        {
            return;
        }
        UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt) => m_nview.IsValid();

    /// Factions decide; a Dvergr is an enemy of players only once aggravated, tame creatures side with players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg)
        {
            return false;
        }
        if (fa == Character.Faction.Dverger && fb == Character.Faction.Players)
        {
            return a.m_baseAI != null && a.m_baseAI.IsAggravated();
        }
        if (fb == Character.Faction.Dverger && fa == Character.Faction.Players)
        {
            return b.m_baseAI != null && b.m_baseAI.IsAggravated();
        }
        return true;
    }

    public bool IsAggravated() => m_aggravatable && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_aggravated);

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (!m_aggravatable || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_aggravated, aggro);
    }

    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert) => m_alerted = alert;

    public virtual bool HaveTarget() => false;

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    /// Walks (or runs) straight towards the point; true once within dist of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        float distance = delta.magnitude;
        if (distance <= Mathf.Max(dist, 0.05f))
        {
            return true;
        }
        // Speeds are fixed at 7 m/s running and 2 m/s walking, and movement is a straight line;
        // the game uses the character's own speeds and pathfinding. For example, at dt 0.1 s a run
        // moves 0.7 m, and never past dist from the point.
        float step = Mathf.Min((run ? 7f : 2f) * dt, distance - dist);
        transform.position += delta / distance * step;
        transform.rotation = Quaternion.LookRotation(delta);
        return false;
    }

    /// Leaves the players' sight and despawns once none is within 40 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAwayAndDespawn(float dt, bool run)
    {
        Player closest = ClosestPlayer(40f);
        if (closest == null)
        {
            m_nview.Destroy();
            return;
        }
        Vector3 away = (transform.position - closest.transform.position).normalized;
        MoveTo(dt, transform.position + away * 5f, 0f, run);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StaticTarget FindClosestStaticPriorityTarget()
    {
        StaticTarget best = null;
        float bestDistance = m_viewRange;
        foreach (StaticTarget target in StaticTarget.s_targets)
        {
            float distance = Vector3.Distance(target.transform.position, transform.position);
            if (target.m_primaryTarget && distance < bestDistance)
            {
                best = target;
                bestDistance = distance;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StaticTarget FindRandomStaticTarget(float maxDistance)
    {
        var near = new List<StaticTarget>();
        foreach (StaticTarget target in StaticTarget.s_targets)
        {
            if (target.m_randomTarget && Vector3.Distance(target.transform.position, transform.position) < maxDistance)
            {
                near.Add(target);
            }
        }
        return near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)] : null;
    }

    /// Hit by someone: an aggravatable creature turns hostile when a player hits it.
    internal virtual void OnDamaged(Character attacker)
    {
        if (attacker.IsPlayer())
        {
            SetAggravated(true, AggravatedReason.Damage);
        }
        SetAlerted(true);
    }

    /// Idle wandering around the patrol point (or where it spawned), within m_randomMoveRange.
    protected void RandomMovement(float dt)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer > m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            m_randomMoveTarget = m_patrol ? m_patrolPoint : m_spawnPoint;
            if (m_randomMoveRange > 0f)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float range = UnityEngine.Random.Range(0f, m_randomMoveRange);
                m_randomMoveTarget += new Vector3(Mathf.Cos(angle) * range, 0f, Mathf.Sin(angle) * range);
            }
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }

    protected Player ClosestPlayer(float maxDistance)
    {
        Player best = null;
        foreach (Player player in Player.GetAllPlayers())
        {
            float distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance < maxDistance && !player.IsDead())
            {
                best = player;
                maxDistance = distance;
            }
        }
        return best;
    }
}

public partial class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_despawnInDay;
    public bool m_attackPlayerObjects = true;
    private float m_updateTargetTimer;

    public override bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DespawnInDay() => m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_despawnInDay, m_despawnInDay) : m_despawnInDay;

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
        if (m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_despawnInDay, despawn);
        }
    }

    internal override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
        }
    }

    /// One tick: despawn by day, pick and chase an enemy, go for buildings when allowed, else wander.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (DespawnInDay() && IsDay() && m_targetCreature == null)
        {
            MoveAwayAndDespawn(dt, true);
            return true;
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)))
        {
            m_targetCreature = null;
        }
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            if (m_targetCreature == null)
            {
                m_targetCreature = FindEnemy();
            }
            m_targetStatic = null;
            if (m_attackPlayerObjects && (!m_aggravatable || IsAggravated()))
            {
                m_targetStatic = FindClosestStaticPriorityTarget();
                if (m_targetStatic == null && m_targetCreature == null)
                {
                    m_targetStatic = FindRandomStaticTarget(10f);
                }
            }
        }
        // The creature only closes to 2 m of its target here and never attacks, whereas the game's
        // MonsterAI also attacks its target.
        if (m_targetStatic != null && (m_targetCreature == null || m_targetStatic.m_primaryTarget))
        {
            SetAlerted(true);
            MoveTo(dt, m_targetStatic.transform.position, 2f, true);
            return true;
        }
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            MoveTo(dt, m_targetCreature.transform.position, 2f, true);
            return true;
        }
        SetAlerted(false);
        RandomMovement(dt);
        return true;
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || !IsEnemy(m_character, other))
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance)
            {
                best = other;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// A day lasts 1800 s of world time; daylight is its middle half.
    private static bool IsDay()
    {
        if (ZNet.instance == null)
        {
            return true;
        }
        double fraction = ZNet.instance.GetTimeSeconds() / 1800.0 % 1.0;
        return fraction >= 0.25 && fraction < 0.75;
    }
}

public partial class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public partial class Drop
    {
        public GameObject m_prefab;
    }
}

/// Something an AI may attack instead of a creature: a building, a ward.
public partial class StaticTarget : MonoBehaviour
{
    internal static readonly List<StaticTarget> s_targets = new List<StaticTarget>();

    public bool m_primaryTarget;
    public bool m_randomTarget = true;

    private void Awake() => s_targets.Add(this);

    private void OnDestroy() => s_targets.Remove(this);
}

using UnityEngine;

namespace BrataVex;

// One suit's blood falling off it: a particle system of its own, fed one drop at a time by hand
// while the drip is live, and destroyed with the suit.
internal sealed class Type05BloodDrip
{
    private const int MaxDrops = 64;

    private static readonly Color32 DropColor = new(120, 7, 5, 245);

    private readonly ulong _robot;
    private GameObject _object;
    private ParticleSystem _system;
    private ParticleSystem.EmitParams _emit;
    private double _next;
    private bool _live;
    private bool _second;

    public Type05BloodDrip(ulong robot)
    {
        _robot = robot;
        _object = new GameObject("Type05BloodDrops");
        // Kept inactive while configured, so the system never wakes with default settings.
        _object.SetActive(false);
        _system = _object.AddComponent<ParticleSystem>();

        var main = _system.main;
        main.playOnAwake = false;
        main.loop = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = MaxDrops;
        main.startLifetime = 1.45f;
        var falls = -Physics.gravity.y;
        // Scaled so drops fall at 15.24 m/s² whatever the scene gravity; with gravity 9.81 the
        // modifier is about 1.553. Zero or upward gravity gives no pull.
        main.gravityModifier = falls > 0f ? 15.24f / falls : 0f;

        // Emitted by hand in Tick.
        var emission = _system.emission;
        emission.enabled = false;

        // 1 → 0.509 across the life.
        var size = _system.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.5090909f));

        var collision = _system.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        collision.quality = ParticleSystemCollisionQuality.Low;
        collision.lifetimeLoss = 1f; // a drop dies on its first hit
        collision.bounce = 0f;
        // Without a round instance, the collision keeps the particle system's default mask.
        if (StartOfRound.Instance != null)
        {
            collision.collidesWith = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        }

        var renderer = _object.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = Type05BloodAssets.DropMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        _object.SetActive(true);
    }

    public int ActiveDrops => _system == null ? 0 : _system.particleCount;

    // While the drip is live, emits one drop from the first and second anchor in turn, spaced by the
    // drip interval for the time since the kill.
    public void Tick(
        double now,
        double killAt,
        bool awake,
        Vector3 velocity,
        Transform first,
        Transform second)
    {
        if (_system == null)
        {
            return;
        }

        var live = Type05BloodRules.DripLive(killAt, now, awake);
        if (live != _live)
        {
            _live = live;
            // Resetting the schedule makes the first drop come out on the tick the drip turns
            // live.
            _next = now;
            Plugin.Log.LogInfo($"[Type05] blood-drip robot={_robot} {(live ? "start" : "stop")}");
        }

        if (!live || now < _next)
        {
            return;
        }

        _emit.position = (_second ? second : first).position;
        // A drop carries 65% of the suit's velocity plus a small downward push.
        _emit.velocity = velocity * 0.65f + Vector3.down * 0.4064f;
        _emit.startSize = 0.01397f;
        _emit.startColor = DropColor;
        _second = !_second;
        // The system does not loop, so it may have stopped; Play(false) restarts it without
        // touching children.
        if (!_system.isPlaying)
        {
            _system.Play(false);
        }

        _system.Emit(_emit, 1);
        // The spacing widens with the time since the kill, from DripInterval.
        _next = now + Type05BloodRules.DripInterval(now - killAt);
    }

    public void Release()
    {
        if (_object != null)
        {
            Object.Destroy(_object);
        }

        // Nulling the system turns later Ticks into no-ops.
        _object = null;
        _system = null;
    }
}

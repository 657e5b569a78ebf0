// Stand-in for the game's shots, impacts, bombs, explosions, sounds, enemies and networked prefabs,
// as the plug-in names them, each doing plainly what the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ballistics;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Ai.Vail;
using Sons.Gameplay;
using Sons.Items.Core;
using Sons.Weapon;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace Ballistics
{
    public class ProjectileInfo : Il2CppObjectBase
    {
        public ProjectileInfo(float muzzleDamage, float maxSpeed, float weight, float diameter, float dragCoefficient, int hitMask,
            ImpactObject impactObject, float ricochetProbabilityMultiplier) =>
            (this.muzzleDamage, this.maxSpeed, this.weight, this.diameter, this.dragCoefficient, this.hitMask, this.impactObject, this.ricochetProbabilityMultiplier) =
            (muzzleDamage, maxSpeed, weight, diameter, dragCoefficient, hitMask, impactObject, ricochetProbabilityMultiplier);

        public float muzzleDamage, maxSpeed, weight, diameter, dragCoefficient, ricochetProbabilityMultiplier, precalculatedDrag, _explosionDamage;
        public int hitMask, _impactType, _projectileType, _meleeType, _explosionType;
        public bool skipImpactObject, floatsInLiquid, ignoreInstigator, pooledImpactObject, impactObjectKeepRotation, _dismember;
        public string impactObjectPoolName;
        public ImpactObject impactObject;
        public Il2CppSystem.Collections.Generic.List<StatusEffect> _statusEffects = new();
    }

    public class AmmoProperties : ScriptableObject
    {
        public ProjectileInfo ProjectileInfo;
        /// <summary>The model that flies.</summary>
        public GameObject _projectilePrefab;
    }

    public class SurfaceImpactInfo : Il2CppObjectBase
    {
        public Il2CppObjectBase bulletInfo;
        public MonoBehaviour weapon;
        public RaycastHit rayHit;
    }

    /// <summary>What a projectile leaves where it hits.</summary>
    public class ImpactObject : MonoBehaviour { }

    public class ProjectileImpactObject : ImpactObject
    {
        public float lifeTime = 10f;
        public bool _stickToTarget;

        /// <summary>A sticking impact follows what it hit; each impact goes after its life time.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Impact(SurfaceImpactInfo surfaceImpactInfo)
        {
            var target = surfaceImpactInfo.rayHit.collider;
            if (_stickToTarget && target != null) transform.SetParent(target.transform, true);
            Object.Destroy(gameObject, lifeTime);
        }
    }

    /// <summary>Where a shot goes: what it hits, the point and the surface's normal.</summary>
    internal readonly record struct Target(Collider Collider, Vector3 Point, Vector3 Normal);

    /// <summary>A projectile on its way; it hits when it reaches its target.</summary>
    internal class Flight : MonoBehaviour
    {
        private ProjectileInfo _info;
        private RangedWeapon _weapon;
        private Target _target;
        private string _what;
        private bool _pooled;

        internal static void Launch(GameObject projectile, ItemData ammo, RangedWeapon weapon, Target target, bool pooled)
        {
            var flight = projectile.GetComponent<Flight>() ?? projectile.AddComponent<Flight>();
            (flight._info, flight._weapon, flight._target, flight._what, flight._pooled) = (ammo.Ammo.ProjectileInfo, weapon, target, ammo.Text("Name"), pooled);
            projectile.transform.position = new Vector3(0, 1.5f, 0);
            projectile.SetActive(true);
        }

        private void Update()
        {
            transform.position = Vector3.MoveTowards(transform.position, _target.Point, _info.maxSpeed * Time.deltaTime);
            if (transform.position != _target.Point) return;
            var actor = _target.Collider.GetComponentInParent<VailActor>();
            if (actor != null) actor.Hit(_info.muzzleDamage, _info._statusEffects, _what);
            else Console.WriteLine($"{_what} landed on {_target.Collider.name} at {_target.Point}");
            if (!_info.skipImpactObject && _info.impactObject != null)
            {
                var impact = Object.Instantiate(_info.impactObject.gameObject, _target.Point, Quaternion.identity);
                impact.GetComponent<ProjectileImpactObject>()?.Impact(new SurfaceImpactInfo
                {
                    bulletInfo = _info,
                    weapon = _weapon,
                    rayHit = new RaycastHit { point = _target.Point, normal = _target.Normal, collider = _target.Collider },
                });
            }
            // A pooled projectile goes back to the pool, to be used again.
            if (_pooled) gameObject.SetActive(false);
            else Object.Destroy(gameObject);
        }
    }
}

namespace Sons.Weapon
{
    public class RangedWeapon : MonoBehaviour
    {
        private const int PoolSize = 3;
        public bool _isLocalPlayer = true;
        /// <summary>Frames until the weapon in hand is ready.</summary>
        public int _readyFrames = 5;
        private GameObject[] _pool;
        private int _shots;

        public bool IsReady => _readyFrames <= 0;
        /// <summary>The item id of the loaded ammo.</summary>
        public int AmmoItemId { get; internal set; } = 476;
        public GameObject LastProjectile { get; private set; }

        private void Update()
        {
            if (_readyFrames > 0) _readyFrames--;
        }

        /// <summary>Spends one ammo and sends the next projectile of the pool.</summary>
        internal string Shoot(Target target)
        {
            var ammo = ItemDatabaseManager.ItemById(AmmoItemId);
            if (!IsReady) return "The slingshot is not ready yet";
            if (LocalPlayer.Inventory.AmountOf(AmmoItemId, true, false) < 1) return $"No {ammo.Text("Name")} left";
            LocalPlayer.Inventory.Change(AmmoItemId, -1);
            if (_pool == null)
            {
                _pool = new GameObject[PoolSize];
                for (var i = 0; i < PoolSize; i++)
                {
                    _pool[i] = Object.Instantiate(ammo.Ammo._projectilePrefab, (Transform)null);
                    _pool[i].name = ammo.Ammo._projectilePrefab.name;
                    _pool[i].SetActive(false);
                }
            }
            LastProjectile = _pool[_shots++ % PoolSize];
            Flight.Launch(LastProjectile, ammo, this, target, true);
            return $"Shot {ammo.Text("Name")} at {target.Collider.name}";
        }
    }
}

namespace Sons.Ai.Vail
{
    public class VailActor : MonoBehaviour
    {
        public float _health = 500f;

        internal void Hit(float damage, IEnumerable<StatusEffect> effects, string by)
        {
            _health -= damage;
            var names = string.Join(", ", effects?.Select(e => e.name) ?? Array.Empty<string>());
            Console.WriteLine($"{name} hit by {by}: {damage:0.##} damage{(names.Length > 0 ? ", status effects " + names : "")}, health {_health:0.##}");
        }
    }
}

namespace Sons.Gameplay
{
    public class StatusEffect : ScriptableObject { }
    public class ProjectileNetworkProxy : MonoBehaviour { }

    public class FireArrowController : MonoBehaviour
    {
        public GameObject _fxObject;
    }
}

namespace Endnight.Rendering
{
    /// <summary>Loads its model one frame after it appears, then tells its listeners.</summary>
    public class AssetReferenceRenderable : MonoBehaviour
    {
        public GameObject _prefab;
        public Il2CppSystem.Collections.Generic.List<UnityAction<Transform>> _onLoaded = new();
        private bool _loading;
        private Transform _model;
        public bool IsObjectLoaded => _model != null;

        public void AddOnRenderableLoadedListener(UnityAction<Transform> callback, bool invokeIfLoaded)
        {
            _onLoaded.Add(callback);
            if (invokeIfLoaded && IsObjectLoaded) callback.Invoke(_model);
        }

        private void OnEnable() => _loading = !IsObjectLoaded;

        private void Update()
        {
            if (!_loading) return;
            _loading = false;
            _model = Object.Instantiate(_prefab, transform).transform;
            _model.name = _prefab.name;
            foreach (var listener in _onLoaded) listener.Invoke(_model);
        }
    }
}

namespace Bolt
{
    public readonly record struct PrefabId(int Value);

    public static class PrefabDatabase
    {
        internal static readonly Dictionary<PrefabId, GameObject> Prefabs = new();
        public static GameObject Find(PrefabId id) => Prefabs.GetValueOrDefault(id);
    }

    public class BoltEntity : MonoBehaviour { }
}

namespace Sons.Multiplayer
{
    public static class MultiplayerUtilities
    {
        /// <summary>Creates a networked object; alone in the world, simply a copy of the prefab.</summary>
        public static GameObject BoltInstantiateIfNeeded(GameObject prefab, Vector3 position, Quaternion rotation) =>
            Object.Instantiate(prefab, position, rotation);
    }
}

public static class BoltPrefabs
{
    public static readonly Bolt.PrefabId GrenadePrimed = new(1), TimeBombPrimed = new(2), MolotovAmmoPrimed = new(3);
}

/// <summary>Counts its wait time down, then explodes.</summary>
public class Bomb : MonoBehaviour
{
    public float _waitTime = 3f;
    public GameObject _explosion;
    private float _waited;
    private bool _exploded;

    public void setWaitTime(float seconds) => _waitTime = seconds;

    private void Update()
    {
        _waited += Time.deltaTime;
        if (!_exploded && _waited >= _waitTime) Explode();
    }

    /// <summary>Wakes the explosion; the bomb goes a little later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        _exploded = true;
        if (_explosion != null) _explosion.SetActive(true);
        Object.Destroy(gameObject, 2f);
    }
}

public class Explode : MonoBehaviour
{
    public float _radius = 5f;
    public AmmoProperties _ammoProperties;
    public bool _doCameraShake = true;
    public bool _isOwner;
    public GameObject _landExplosionFx, _waterExplosionFx;

    public void SetIsOwner(bool isOwner) => _isOwner = isOwner;

    /// <summary>The blast: shows its look, damages the enemies in its radius and plays its enabled sounds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        var at = transform.position;
        var damage = _ammoProperties?.ProjectileInfo?._explosionDamage ?? 0f;
        var look = "none";
        if (_landExplosionFx != null)
        {
            var fx = Object.Instantiate(_landExplosionFx, at, Quaternion.identity);
            Object.Destroy(fx, 3f);
            var part = fx.GetComponentInChildren<ParticleSystem>(true);
            look = $"{_landExplosionFx.name} x{(part != null ? part.transform.lossyScale.x : 1f):0.##}";
        }
        Console.WriteLine($"Explosion at {at}: radius {_radius:0.##} m, damage {damage:0.##}, camera shake {_doCameraShake}, look {look}");
        foreach (var actor in Object.FindObjectsOfType<VailActor>())
            if (Vector3.Distance(actor.transform.position, at) <= _radius) actor.Hit(damage, null, "the explosion");
        foreach (var emitter in GetComponentsInChildren<FMOD_StudioEventEmitter>())
            if (emitter.enabled && emitter.startEventOnAwake && FMOD_StudioSystem.TryGetInstance(out var fmod, false)) fmod.PlayOneShot(emitter._eventPath, at);
    }
}

public class FMOD_StudioEventEmitter : MonoBehaviour
{
    public string _eventPath;
    public bool startEventOnAwake = true;
}

public class FMOD_StudioSystem : MonoBehaviour
{
    private static FMOD_StudioSystem _instance;

    private void OnEnable() => _instance = this;

    public static bool TryGetInstance(out FMOD_StudioSystem system, bool create)
    {
        system = _instance;
        return system != null;
    }

    /// <summary>
    /// In this stub the sound is only written to the console, and volume and attachTo have no
    /// effect. FMOD's PlayOneShot instead starts the event at the given position.
    /// </summary>
    public void PlayOneShot(string path, Vector3 position, float volume = 1f, Transform attachTo = null) =>
        Console.WriteLine($"Sound {path} at {position}, volume {volume:0.##}");
}

using System.Collections.Generic;
using BelneTro.SotfCommon;
using Ballistics;
using BepInEx.Logging;
using Bolt;
using Endnight.Rendering;
using Sons.Multiplayer;
using Sons.Weapon;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SlingshotSpecialAmmo;

/// <summary>
/// All state here is static and lasts the session: templates, holders and caches outlive scene
/// loads.
/// </summary>
internal static class Effects {
	// A special pebble's effect where it lands: with FullLogging one trace line for every impact (name, effects list, ours or not,
	// weapon, where it lands, on what).
	internal static void OnImpact(ProjectileImpactObject impact, SurfaceImpactInfo info) {
		var effects = info.bulletInfo?.TryCast<ProjectileInfo>()?._statusEffects;
		// A kind is known by the identity of its effects list, not its content. A list equal in
		// content at another pointer is not ours.
		var ours = effects is not null && Items.ByEffectList.ContainsKey(effects.Pointer);
		if (ModLog.Full) {
			var weapon = info.weapon;
			ModLog.Trace(
				$"Impact: {impact.name} (impact object), effects list={effects?.Pointer}, ours={ours}, " +
				$"weapon={(weapon ? weapon.name : "none")}, at {info.rayHit.point} on {(info.rayHit.collider != null ? info.rayHit.collider.name : "nothing")}");
		}
		if (!ours) return;
		var kind = Items.ByEffectList[effects!.Pointer];
		if (!Plugin.Kinds[kind].Enabled.Value) {
			ModLog.Trace($"{kind} pebble landed with [{kind}] Enabled = false: no effect.");
			return;
		}
		var slingshot = info.weapon ? info.weapon.TryCast<RangedWeapon>() : null;
		var mine = slingshot != null && slingshot._isLocalPlayer;
		// A zero normal falls back to up so the lift still clears the surface. A hit at (0,0,0)
		// places the effect at (0,0.1,0).
		var normal = info.rayHit.normal == Vector3.zero ? Vector3.up : info.rayHit.normal;
		var target = info.rayHit.collider != null ? info.rayHit.collider.transform : null;
		if (kind == Logic.Kind.Fire) {
			// Fire returns before the ownership check; Fire.Land receives whether the pebble is
			// ours.
			Fire.Land(info.rayHit.point + normal * SurfaceLift, target, mine);
			return;
		}
		// Runs in every player's game, before the ownership check, since each game shows the
		// landed pebble itself.
		if (kind == Logic.Kind.Light || kind == Logic.Kind.Sticky) Land(impact, kind);
		// Only the shooter's game spawns a networked bomb, so one impact makes one bomb for
		// everyone.
		if (!mine) {
			// Another player's pebble: their game spawns the effect for everyone.
			ModLog.Trace($"{kind} pebble of another player: their game spawns the effect for everyone.");
			return;
		}
		// No bomb now; Tick spawns it when the fuse runs out, at the pebble's position then.
		if (kind == Logic.Kind.Sticky) Fuses.Add((impact.gameObject, info.rayHit.point + normal * SurfaceLift, Time.time + Plugin.StickyFuseSeconds.Value));
		if (kind == Logic.Kind.Explosive) Spawn(kind, info.rayHit.point + normal * SurfaceLift, BoltPrefabs.GrenadePrimed, Plugin.FuseSeconds.Value);
	}

	// Spawn the game's networked bomb at a position and arm it with the fuse; the explosive pebble's bomb also gets its
	// explosion sounds switched off. The first spawn of each kind is logged, the others only traced.
	private static void Spawn(Logic.Kind kind, Vector3 position, PrefabId id, int fuse) {
		var prefab = PrefabDatabase.Find(id);
		if (prefab == null) {
			Plugin.Logger.LogError($"{kind}: the game's networked object was not found, no effect.");
			return;
		}
		var bomb = MultiplayerUtilities.BoltInstantiateIfNeeded(prefab, position, Quaternion.identity);
		if (bomb == null) {
			Plugin.Logger.LogError($"{kind}: the game refused to create {prefab.name}.");
			return;
		}
		var how = Arm(bomb, kind, fuse) + (kind == Logic.Kind.Explosive ? ", " + Quiet(bomb) : "");
		var message = $"{kind} pebble impact at {position}: {prefab.name} created, {how}";
		// Add is true only for a kind's first spawn, so the log gets one line per kind.
		if (Logged.Add(kind)) Plugin.Logger.LogInfo(message);
		else ModLog.Trace(message);
	}

	// The fuse parts of the bombs we spawned, by their pointer.
	internal static readonly Dictionary<nint, Logic.Kind> OurBombs = new();
	private static readonly HashSet<Logic.Kind> Logged = new();

	// Each kind's own impact object and the game's life time of the impact object it was copied from.
	private static readonly Dictionary<Logic.Kind, ProjectileImpactObject> Templates = new();
	private static readonly Dictionary<Logic.Kind, float> GameLifeTime = new();

	// The model child of an impact object, and the name of the small rock's model copied under ours.
	private const string ModelChild = "Renderable";
	private const string PebbleChild = "SlingshotSpecialAmmo.Pebble";

	// An inactive holder in DontDestroyOnLoad for our impact objects.
	private static GameObject? _impactHolder;

	// How far above the surface a pebble's effect is placed.
	private const float SurfaceLift = 0.1f;

	internal static Logic.Kind? InOurBomb;

	// A sticky pebble's impact object stays this long past its fuse.
	private const float ExplosionMargin = 0.2f;

	// An inactive holder in DontDestroyOnLoad for the small explosion looks.
	private static GameObject? _looksHolder;

	// The range of the game's flare light, read once.
	private static float _gameLightRange = -1f;

	// Flare model loaders that already have our listener, by instance id: unlike a pointer, it is
	// not handed again to a loader made after one is destroyed.
	private static readonly HashSet<int> Listening = new();

	// Fuses under way: the sticky pebble, the place it landed, the moment in Time.time it goes off.
	private static readonly List<(GameObject Pebble, Vector3 Position, float At)> Fuses = new();

	// Sets off each sticky pebble whose fuse ran out, where the pebble sits now (or where it landed, when it is gone).
	internal static void Tick() {
		// Backwards, so RemoveAt does not shift entries not yet visited.
		for (var i = Fuses.Count - 1; i >= 0; i--) {
			var (pebble, landed, at) = Fuses[i];
			if (Time.time < at) continue;
			Fuses.RemoveAt(i);
			// The pebble may be gone or inactive by now; then the landing point is used.
			var position = pebble != null && pebble.activeInHierarchy ? pebble.transform.position : landed;
			ModLog.Trace($"Sticky pebble explodes at {position} (stuck to {(pebble != null && pebble.transform.parent != null ? pebble.transform.parent.name : "nothing")})");
			// Fuse 0: the wait already ran in the Fuses list.
			Spawn(Logic.Kind.Sticky, position, BoltPrefabs.TimeBombPrimed, 0);
		}
	}

	// A kind's own impact object: a copy of the game's, held inactive, with the small rock's model under it and the
	// network parts taken off (the sticky one also loses the game's model and its fuse parts).
	internal static ImpactObject PebbleImpact(Logic.Kind kind, ImpactObject game, ImpactObject rockPickup) {
		var rock = rockPickup != null ? rockPickup.transform.Find(ModelChild) : null;
		var model = game != null ? game.transform.Find(ModelChild) : null;
		if (rock == null || model == null) {
			Plugin.Logger.LogError($"{kind}: the game's models were not found (rock {rock != null}, {game?.name} {model != null}): these pebbles land as plain rocks.");
			// The game's rock impact is returned so the pebble still lands, without an effect of
			// its own.
			return rockPickup;
		}
		if (_impactHolder == null) {
			_impactHolder = new GameObject("SlingshotSpecialAmmo.Impacts");
			// Copies under an inactive holder stay inactive in the hierarchy; DontDestroyOnLoad
			// keeps them across scene loads.
			_impactHolder.SetActive(false);
			Object.DontDestroyOnLoad(_impactHolder);
			_impactHolder.hideFlags = HideFlags.HideAndDontSave;
		}
		var copy = Object.Instantiate(game.gameObject, _impactHolder.transform);
		copy.name = $"SlingshotSpecialAmmo.{kind}PebbleImpact";
		Object.Instantiate(rock.gameObject, copy.transform).name = PebbleChild;
		if (kind == Logic.Kind.Sticky) {
			// Immediate, because Destroy would wait until the frame ends and the lookups below
			// would still find these parts.
			Object.DestroyImmediate(copy.transform.Find(ModelChild).gameObject);
			foreach (var bomb in copy.GetComponentsInChildren<Bomb>(true)) Object.DestroyImmediate(bomb);
		}
		// The copy carries no projectile proxy or Bolt entity; the only networked object is the
		// bomb from Spawn.
		foreach (var proxy in copy.GetComponentsInChildren<Sons.Gameplay.ProjectileNetworkProxy>(true)) Object.DestroyImmediate(proxy);
		foreach (var entity in copy.GetComponentsInChildren<BoltEntity>(true)) Object.DestroyImmediate(entity);
		var impact = copy.GetComponent<ProjectileImpactObject>();
		// Recorded before Land overwrites the template's life time, so LifeTime always caps
		// against the game's value.
		GameLifeTime[kind] = impact.lifeTime;
		Templates[kind] = impact;
		ModLog.Trace($"{kind}: own impact object made from the game's {game.name} (stick {impact._stickToTarget}, game's life time {impact.lifeTime} s), with the small rock's model");
		return impact;
	}

	// How long a landed pebble stays: the sticky one past its fuse, the light one the set seconds but not longer than the game's.
	private static float LifeTime(Logic.Kind kind) {
		var game = GameLifeTime[kind];
		// A negative fuse counts as 0. The margin keeps the pebble alive until Tick reads its
		// position: fuse 3 s gives 3.2 s.
		if (kind == Logic.Kind.Sticky) return Mathf.Max(Plugin.StickyFuseSeconds.Value, 0) + ExplosionMargin;
		var seconds = Plugin.LightSeconds.Value;
		// LightSeconds 30 with a game value of 60 gives 30; 90 gives 60; 0 or less gives 60.
		return seconds > 0f ? Mathf.Min(seconds, game) : game;
	}

	// A light or sticky pebble landed: its life time, its look, and for the light one the flare's model stripped down to its light.
	private static void Land(ProjectileImpactObject impact, Logic.Kind kind) {
		if (!Templates.TryGetValue(kind, out var template)) return;
		// The template is set as well, so impact objects made from it later start with the current
		// setting.
		template.lifeTime = impact.lifeTime = LifeTime(kind);
		var pebble = impact.transform.Find(PebbleChild);
		if (pebble != null) Looks.Shot(pebble.gameObject, kind);
		if (kind != Logic.Kind.Light) return;
		var loader = impact.transform.Find(ModelChild)?.GetComponent<AssetReferenceRenderable>();
		if (loader == null) {
			ModLog.Once("flare loader", "Light pebble: the flare's model loader was not found, its stick may show where the pebble lands.", LogLevel.Warning);
			return;
		}
		// A model already loaded is stripped now; a later load is handled by the listener.
		if (loader.IsObjectLoaded) StripFlare(impact.gameObject);
		// One listener per loader. The listener captures this impact's root.
		if (Listening.Add(loader.GetInstanceID())) {
			var root = impact.gameObject;
			loader.AddOnRenderableLoadedListener(new System.Action<Transform>(_ => StripFlare(root)), false);
		}
	}

	// Hide the flare's meshes and set its lights' range and colour, placed on the pebble.
	private static void StripFlare(GameObject root) {
		// The listener can fire after the impact object was destroyed.
		if (root == null) return;
		var model = root.transform.Find(ModelChild);
		if (model == null) return;
		var hidden = 0;
		foreach (var mesh in model.GetComponentsInChildren<MeshRenderer>(true)) {
			mesh.enabled = false;
			hidden++;
		}
		var lights = "";
		foreach (var light in model.GetComponentsInChildren<UnityEngine.Light>(true)) {
			// Read from the first light seen, before any light is changed, so later caps use the
			// game's value and not ours.
			if (_gameLightRange < 0f) _gameLightRange = light.range;
			var range = Plugin.LightRange.Value;
			// LightRange 50 with a game range of 20 gives 20; 10 gives 10; 0 or less gives 20.
			light.range = range > 0f ? Mathf.Min(range, _gameLightRange) : _gameLightRange;
			// The warning key holds the value, so each distinct bad colour is reported once.
			if (Logic.Parse.TryColor(Plugin.LightColor.Value, out var red, out var green, out var blue, out _))
				light.color = new Color(red, green, blue);
			else if (!string.IsNullOrWhiteSpace(Plugin.LightColor.Value))
				ModLog.Once("light colour " + Plugin.LightColor.Value, "[Light] LightColor '" + Plugin.LightColor.Value + "' is not #RRGGBB: the flare's own colour stays.", LogLevel.Warning);
			(light.transform.parent != null ? light.transform.parent : light.transform).position = root.transform.position;
			lights += $"{light.name} range {light.range} m (game's {_gameLightRange}), colour {light.color}; ";
		}
		ModLog.Trace($"Light pebble landed: {hidden} flare mesh(es) hidden, {lights}life time {root.GetComponent<ProjectileImpactObject>()?.lifeTime} s");
	}

	// Set the fuse of a bomb's fuse parts and mark them as ours.
	private static string Arm(GameObject bomb, Logic.Kind kind, int fuse) {
		var parts = 0;
		foreach (var part in bomb.GetComponentsInChildren<Bomb>(true)) {
			// The pointer is recorded so this bomb's explosion can later be recognised as ours,
			// with its kind.
			part.setWaitTime(fuse);
			OurBombs[part.Pointer] = kind;
			parts++;
		}
		// Without fuse parts the bomb still exists and goes off on the game's own timing.
		if (parts <= 0) return "no fuse part found: it keeps the game's own delay";
		return $"fuse set to {fuse} s on {parts} part(s)";
	}

	// Switch off a bomb's explosion sounds, keeping their paths for its explosion.
	private static string Quiet(GameObject bomb) {
		var muted = 0;
		foreach (var explode in bomb.GetComponentsInChildren<Explode>(true)) {
			var paths = new List<string>();
			// Emitters are disabled, not removed; their paths are kept so Soften can replay them
			// at the set volume.
			muted += Mute(explode.gameObject, paths, false);
			QuietSounds[explode.Pointer] = paths;
		}
		return $"{muted} explosion sound emitter(s) switched off";
	}

	// The event paths of the sound emitters switched off on an explosion, by its pointer.
	private static readonly Dictionary<nint, List<string>> QuietSounds = new();

	// Switch off (or remove) the sound emitters under a root, adding their event paths; the number of emitters.
	private static int Mute(GameObject root, List<string> paths, bool remove) {
		var count = 0;
		foreach (var emitter in root.GetComponentsInChildren<FMOD_StudioEventEmitter>(true)) {
			if (!string.IsNullOrEmpty(emitter._eventPath)) paths.Add(emitter._eventPath);
			emitter.startEventOnAwake = false;
			emitter.enabled = false;
			// Removal is only for copies held under our holder.
			if (remove) Object.DestroyImmediate(emitter);
			count++;
		}
		return count;
	}

	// Scale a look's particle systems (the topmost ones, the others follow by hierarchy scaling) and its lights.
	private static int ShrinkParts(GameObject root, float scale) {
		var shrunk = 0;
		foreach (var part in root.GetComponentsInChildren<ParticleSystem>(true)) {
			var main = part.main;
			// Hierarchy mode makes nested systems follow their parent's transform scale.
			main.scalingMode = ParticleSystemScalingMode.Hierarchy;
			var parent = part.transform.parent;
			// Only topmost systems are scaled; scaling nested ones too would apply it twice, 0.5
			// becoming 0.25.
			if (parent == null || parent.GetComponentInParent<ParticleSystem>(true) == null) {
				part.transform.localScale *= scale;
				shrunk++;
			}
		}
		foreach (var light in root.GetComponentsInChildren<UnityEngine.Light>(true)) {
			// Range and intensity scale linearly: scale 0.5 turns range 10 into 5.
			light.range *= scale;
			light.intensity *= scale;
		}
		return shrunk;
	}

	// A muted, scaled copy of an explosion look, per source and kept while the scale holds.
	private static readonly Dictionary<nint, (GameObject Root, float Scale, List<string> Sounds)> SmallLooks = new();

	private static GameObject? SmallLook(GameObject source, float scale, List<string> sounds) {
		if (source == null) return null;
		// Reused only while the copy exists and the scale is unchanged; the cached sound paths are
		// still handed back.
		if (SmallLooks.TryGetValue(source.Pointer, out var look) && look.Root != null && look.Scale == scale) {
			sounds.AddRange(look.Sounds);
			return look.Root;
		}
		if (_looksHolder == null) {
			_looksHolder = new GameObject("SlingshotSpecialAmmo.SmallExplosions");
			_looksHolder.SetActive(false);
			Object.DontDestroyOnLoad(_looksHolder);
			_looksHolder.hideFlags = HideFlags.HideAndDontSave;
		}
		// A copy made for another scale is dropped before a new one is made.
		if (look.Root != null) Object.Destroy(look.Root);
		var copy = Object.Instantiate(source, _looksHolder.transform);
		// Instantiate appends "(Clone)"; the copy keeps the source's name.
		copy.name = source.name;
		var paths = new List<string>();
		// The copy's emitters are removed; their paths are handed back so the caller can replay
		// them.
		Mute(copy, paths, true);
		if (scale != 1f) ShrinkParts(copy, scale);
		SmallLooks[source.Pointer] = (copy, scale, paths);
		ModLog.Trace($"Explosive pebble: small copy of the game's {source.name} made (scale {scale}, {paths.Count} sound(s): {string.Join(", ", paths)})");
		sounds.AddRange(paths);
		return copy;
	}

	// A muted copy of a look at its own size.
	internal static GameObject? Muted(GameObject source) {
		if (source == null) return null;
		return SmallLook(source, 1f, new List<string>());
	}

	// The explosive pebble's feedback: a smaller look, the set camera shake, and its sounds played again at the set volume.
	private static string Soften(Explode explode) {
		var scale = Plugin.ExplosionEffectScale.Value;
		explode._doCameraShake = Plugin.ExplosionShake.Value;
		// The entry is taken out, so a second Soften on the same explosion replays none of the
		// bomb's own sounds.
		var sounds = QuietSounds.Remove(explode.Pointer, out var muted) ? muted : new List<string>();
		var shrunk = 0;
		// A scale of 0 or less, or exactly 1, keeps the game's looks, and their own sounds play
		// unchanged.
		if (scale > 0f && scale != 1f) {
			// A missing look stays as it was.
			explode._landExplosionFx = SmallLook(explode._landExplosionFx, scale, sounds) ?? explode._landExplosionFx;
			explode._waterExplosionFx = SmallLook(explode._waterExplosionFx, scale, sounds) ?? explode._waterExplosionFx;
			shrunk = ShrinkParts(explode.gameObject, scale);
		}
		var volume = Plugin.ExplosionVolume.Value;
		var played = 0;
		// Volume 0 or less, or no FMOD system, leaves the muted sounds silent.
		if (volume > 0f && FMOD_StudioSystem.TryGetInstance(out var system, false)) {
			foreach (var path in sounds) {
				system.PlayOneShot(path, explode.transform.position, volume, null);
				played++;
			}
		}
		return $"look x{scale} ({shrunk} own particle part(s)), camera shake {explode._doCameraShake}, {played}/{sounds.Count} sound(s) at volume {volume}: {string.Join(", ", sounds)}";
	}

	// The game's explosion radius per kind, read once.
	private static readonly Dictionary<Logic.Kind, float> GameRadius = new();

	// Each kind's copy of the explosion's ammo with its own damage, and the settings version it was made for.
	private static readonly Dictionary<Logic.Kind, (AmmoProperties Ammo, int Version)> Tuned = new();

	// Set one of our explosions' radius and damage, both capped at the game's, and soften the explosive pebble's feedback.
	internal static void Tune(Explode explode, Logic.Kind kind) {
		var sticky = kind == Logic.Kind.Sticky;
		var radius = sticky ? Plugin.StickyRadius.Value : Plugin.ExplosionRadius.Value;
		var damage = sticky ? 0f : Plugin.ExplosionDamage.Value;
		var damageScale = sticky ? Plugin.StickyDamageScale.Value : Plugin.ExplosionDamageScale.Value;
		// Read at the kind's first explosion and kept, so a value already set by us is never taken
		// as the game's.
		if (!GameRadius.TryGetValue(kind, out var gameRadius)) GameRadius[kind] = gameRadius = explode._radius;
		// StickyRadius 3 with a game radius of 5 gives 3; 8 gives 5; 0 or less gives 5.
		explode._radius = radius > 0f ? Mathf.Min(radius, gameRadius) : gameRadius;
		var ammo = explode._ammoProperties;
		var gameDamage = (ammo?.ProjectileInfo?._explosionDamage).GetValueOrDefault();
		// A set damage wins over the scale; the sticky kind always uses the scale. Game damage 100
		// with scale 0.25 gives 25; a wanted 150 is capped at 100.
		var wanted = damage > 0f ? damage : gameDamage * damageScale;
		var tuned = Mathf.Min(wanted, gameDamage);
		// The game's ammo stays in use when no change is needed.
		if (ammo != null && tuned != gameDamage) {
			// Made again only after the settings version changes.
			if (!Tuned.TryGetValue(kind, out var copy) || copy.Version != Plugin.SettingsVersion) {
				var own = Object.Instantiate(ammo);
				// Unloading unused assets skips this copy.
				own.hideFlags = HideFlags.DontUnloadUnusedAsset;
				// Instantiate keeps the reference to the game's projectile info, so it is copied
				// before its damage changes.
				own.ProjectileInfo = Items.CopyOf(ammo.ProjectileInfo);
				own.ProjectileInfo._explosionDamage = tuned;
				Tuned[kind] = copy = (own, Plugin.SettingsVersion);
			}
			explode._ammoProperties = copy.Ammo;
		}
		var capped = radius > gameRadius || wanted > gameDamage;
		ModLog.Trace($"{kind} pebble: explosion radius {explode._radius} m (game's {gameRadius}), damage {tuned} (game's {gameDamage}){(capped ? ", capped at the game's item" : "")}");
		if (kind != Logic.Kind.Explosive) return;
		ModLog.Trace("Explosive pebble feedback: " + Soften(explode));
	}
}

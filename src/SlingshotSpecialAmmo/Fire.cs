using BelneTro.SotfCommon;
using BepInEx.Logging;
using Sons.Ai.Vail;
using Sons.Gameplay;
using System;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SlingshotSpecialAmmo;

/// <summary>
/// Fire pebble: where it lands it makes fire.
///
/// On impact it puts out:
/// - looping flames copied from the game's molotov burst, unless an enemy was hit;
/// - the game's fire arrow impact effect, with its sounds removed;
/// - for the player's own shot, the game's molotov burst without its sound;
/// - the configured fire sound, if any.
/// <para>
/// The fire arrow impact effect is copied from a fire arrow the game has loaded; until one is loaded
/// there is no such effect.
/// </para>
/// </summary>
internal static class Fire
{
    // The child of the game's primed molotov ammo that holds its burst.
    private const string ExplosionChild = "Explosion";

    // For how much longer the big burst holds after the flames.
    private const float BurstExtraSeconds = 5f;

    // The templates, in an inactive holder that is hidden and kept across scenes (hide flags), so that
    // the game does not find the copies lying there.
    private static GameObject _holder;
    private static GameObject _burst;   // the game's molotov burst, with no sound.
    private static GameObject _flames;  // the burst's flame parts, under their own root, made to loop.
    private static GameObject _arrowFx; // the game's fire arrow impact effect, taken the first time it is needed.
    /// <summary>
    /// Set on the first attempt, so a failed molotov lookup is not repeated: Ready then returns
    /// false every time.
    /// </summary>
    private static bool _tried;

    private static bool Ready()
    {
        if (_burst != null && _flames != null)
        {
            return true;
        }

        if (_tried)
        {
            return false;
        }

        _tried = true;
        GameObject ammo = Bolt.PrefabDatabase.Find(BoltPrefabs.MolotovAmmoPrimed);
        Transform source = ammo != null ? ammo.transform.Find(ExplosionChild) : null;
        if (source == null)
        {
            Plugin.Logger.LogError("Fire pebbles: the game's molotov fire was not found, no flames.");
            return false;
        }

        _holder = new GameObject("SlingshotSpecialAmmo.FireTemplates");
        // Inactive before anything is copied under it, so the templates never play; copies made
        // from them start inactive and Land enables them.
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        _holder.hideFlags = HideFlags.HideAndDontSave;

        // The big burst, stripped of its sounds.
        _burst = UnityEngine.Object.Instantiate(source.gameObject, _holder.transform);
        int removed = 0;
        // DestroyImmediate, not Destroy: the flame parts are copied from this burst in the same
        // frame and would otherwise keep its emitters.
        foreach (FMOD_StudioEventEmitter emitter in _burst.GetComponentsInChildren<FMOD_StudioEventEmitter>(true))
        {
            UnityEngine.Object.DestroyImmediate(emitter);
            removed++;
        }

        // The flames, under their own root in the holder.
        _flames = new GameObject("SlingshotSpecialAmmo.Flames");
        _flames.transform.SetParent(_holder.transform, false);
        int copied = 0;
        foreach (Transform child in _burst.GetComponentsInChildren<Transform>(true))
        {
            // Only the named parts are kept; if none match, the flames root stays empty and Ready
            // still returns true.
            if (Array.IndexOf(FlameParts, child.name) < 0)
            {
                continue;
            }

            GameObject part = UnityEngine.Object.Instantiate(child.gameObject, _flames.transform);
            // Each part sits at the root, so the flames appear exactly at the impact point.
            part.transform.localPosition = Vector3.zero;
            foreach (ParticleSystem particles in part.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Looping keeps them burning until Land destroys the copy after FlameSeconds.
                particles.main.loop = true;
            }

            copied++;
        }

        ModLog.Trace($"Fire templates ready: burst from {ammo.name}/{ExplosionChild} ({removed} sound emitter(s) removed), flames from {copied} part(s)");
        return true;
    }

    /// <summary>
    /// The game's fire arrow impact effect, copied once from a loaded fire arrow, with its sounds removed.
    /// </summary>
    private static GameObject ArrowFx()
    {
        if (_arrowFx != null)
        {
            return _arrowFx;
        }

        if (!LookForArrow)
        {
            return null;
        }

        // Cleared before the search, so it runs once: if no fire arrow is loaded yet, ArrowFx
        // returns null until LookForArrow is set true again.
        LookForArrow = false;
        // Includes inactive objects; the first arrow with an effect wins.
        foreach (FireArrowController controller in Resources.FindObjectsOfTypeAll<FireArrowController>())
        {
            if (controller == null || controller._fxObject == null)
            {
                continue;
            }

            // A copy under the hidden holder, so that its sounds can be removed without touching the
            // game's original.
            _arrowFx = UnityEngine.Object.Instantiate(controller._fxObject, _holder.transform);
            int removed = 0;
            foreach (FMOD_StudioEventEmitter emitter in _arrowFx.GetComponentsInChildren<FMOD_StudioEventEmitter>(true))
            {
                UnityEngine.Object.DestroyImmediate(emitter);
                removed++;
            }

            ModLog.Trace($"Fire arrow impact effect ready: {controller._fxObject.name} from {controller.name} ({removed} sound emitter(s) removed)");
            return _arrowFx;
        }

        return null;
    }

    /// <summary>
    /// Puts the fire where the pebble landed. Flames only when no enemy was hit; the big burst only for the
    /// player's own shot.
    /// </summary>
    internal static void Land(Vector3 point, Transform hit, bool mine)
    {
        if (!Ready())
        {
            return;
        }

        // How long the flames last.
        float seconds = Plugin.FlameSeconds.Value;
        // Anything with a VailActor above the hit transform counts as an enemy.
        bool enemyHit = hit != null && hit.GetComponentInParent<VailActor>() != null;

        // The flames, where the thing it hit was not an enemy.
        string burning = "none (an enemy was hit: it burns with the game's burning status)";
        if (!enemyHit)
        {
            GameObject fire = UnityEngine.Object.Instantiate(_flames, point, Quaternion.identity);
            fire.SetActive(true);
            foreach (ParticleSystem particles in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                particles.Play(); // they loop until the copy is destroyed
            }

            // With FlameSeconds 10, the flames go at 10 s, the arrow effect and the burst at 15 s.
            UnityEngine.Object.Destroy(fire, seconds);
            burning = $"for {seconds} s";
        }

        // The game's fire arrow impact effect.
        GameObject arrow = ArrowFx();
        string arrows = "none (no fire arrow loaded by the game yet)";
        if (arrow != null)
        {
            GameObject fx = UnityEngine.Object.Instantiate(arrow, point, Quaternion.identity);
            fx.SetActive(true);
            UnityEngine.Object.Destroy(fx, seconds + FireArrowFxSeconds);
            arrows = arrow.name;
        }

        // The big burst, with no sound of its own and its explosion effects muted, only for the player's own shot.
        string burstNote = "none (another player's shot)";
        if (mine)
        {
            GameObject puff = UnityEngine.Object.Instantiate(_burst, point, Quaternion.identity);
            // Owner flag and muted effects are set while the copy is still inactive, so Explode's
            // OnEnable already sees them.
            foreach (Explode explode in puff.GetComponentsInChildren<Explode>(true))
            {
                explode.SetIsOwner(true);
                explode._landExplosionFx = Effects.Muted(explode._landExplosionFx);
                explode._waterExplosionFx = Effects.Muted(explode._waterExplosionFx);
            }

            puff.SetActive(true);
            UnityEngine.Object.Destroy(puff, seconds + BurstExtraSeconds);
            burstNote = "molotov fire burst without its sound";
        }

        // The fire sound, played once at the point.
        string sound = Plugin.FireSound.Value;
        string played = "none";
        // Empty or whitespace setting means no sound.
        if (!string.IsNullOrWhiteSpace(sound)) // it can be left without a sound
        {
            try
            {
                // Without the sound system the shot still lands, only silently.
                if (FMOD_StudioSystem.TryGetInstance(out FMOD_StudioSystem studio, false))
                {
                    studio.PlayOneShot(sound, point);
                    played = sound;
                }
                else
                {
                    played = "none (the game's sound system is not ready)";
                }
            }
            catch (Exception e)
            {
                played = $"failed ({e.Message})";
                // The log key includes the sound name; the fire itself is already placed.
                ModLog.Once($"fire sound {sound}", $"[Fire] Sound '{sound}' could not be played: {e.Message}", LogLevel.Warning);
            }
        }

        ModLog.Trace($"Fire pebble impact at {point} on {(hit != null ? hit.name : "nothing")}{(enemyHit ? " (enemy)" : "")}: flames {burning}, fire arrow effect {arrows}, burst {burstNote}, sound {played}");
    }

    // The parts of the burst that are kept as flames.
    private static readonly string[] FlameParts = { "RisingFlamesA", "RisingFlamesA (1)", "FireLight (1)" };

    // How much longer the fire arrow effect holds after the flames.
    private const float FireArrowFxSeconds = 5f;

    // Whether ArrowFx may still look for a fire arrow; the lookup happens once.
    internal static bool LookForArrow = true;
}

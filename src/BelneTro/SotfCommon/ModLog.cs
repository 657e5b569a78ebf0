using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BelneTro.SotfCommon;

// Tracing of a mod, bound to its extra logging setting: Trace writes only while it is on.
internal static class ModLog {
    // Once per key: a rare warning keeps its level, but it logs once in a session and not on every visit.
    private static readonly HashSet<string> _once = new();
    private static ManualLogSource _log = null!;
    private static ConfigEntry<bool> _full = null!;

    internal static void Init(ManualLogSource log, ConfigEntry<bool> full) {
        _log = log;
        _full = full;
    }

    internal static bool Full => _full.Value;

    internal static void Trace(string message) { if (_full.Value) _log.LogInfo(message); }

    // A per-tick trace that stays silent while its state holds: true once when the state appears or changes,
    // with the extra logging enabled.
    private static readonly Dictionary<(int Id, string What), int> _state = new();

    internal static bool Changed(int id, string what, int state) {
        // While extra logging is off nothing is stored, so turning it on reports each current
        // state once. Then a repeat of the stored state stays silent.
        if (!_full.Value || _state.TryGetValue((id, what), out var seen) && seen == state) return false;
        _state[(id, what)] = state;
        return true;
    }

    internal static void Once(string key, string message, LogLevel level = LogLevel.Info) {
        // Add is false for a key already seen, so the message appears once per session however
        // often it is reached.
        if (_once.Add(key)) _log.Log(level, message);
    }
}

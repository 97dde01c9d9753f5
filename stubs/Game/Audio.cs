// Stand-in for the game's audio (RoR2, RoR2.Audio, and the Wwise sound engine it posts to) and its
// MMHOOK hooks (On.*). Nothing is heard: the sound engine keeps the events posted to it.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    private static uint nextPlayingId = 1;
    /// <summary>Every event posted, by name or id.</summary>
    public static readonly List<uint> posted = new List<uint>();

    // Wwise ids are the 32-bit FNV-1 hash of the lower-cased event name.
    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261;
        foreach (char ch in name.ToLowerInvariant()) { hash *= 16777619; hash ^= ch; }
        return hash;
    }

    public static uint PostEvent(string eventName, GameObject gameObject) => PostEvent(GetIDFromString(eventName), gameObject);
    /// <summary>
    /// Every post is recorded and gets a fresh playing id, counting up from 1, even for an id no
    /// sound bank defines; Wwise returns 0, its invalid playing id, when an event can't be posted.
    /// </summary>
    public static uint PostEvent(uint eventId, GameObject gameObject) { posted.Add(eventId); return nextPlayingId++; }
}

public struct AkEventIdArg
{
    public readonly uint id;
    public AkEventIdArg(uint id) { this.id = id; }
    public static implicit operator AkEventIdArg(uint id) => new AkEventIdArg(id);
}

namespace RoR2
{
    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) =>
            On.RoR2.Util.playSound.Build((s, g) => string.IsNullOrEmpty(s) ? 0u : AkSoundEngine.PostEvent(s, g))(soundString, gameObject);
    }

    public class NetworkSoundEventDef
    {
        public string eventName;
        public uint akId;
    }

    public static class NetworkSoundEventCatalog
    {
        private static readonly List<NetworkSoundEventDef> defs = new List<NetworkSoundEventDef>();

        public static string GetEventNameFromId(uint akEventId)
        {
            foreach (NetworkSoundEventDef def in defs) if (def.akId == akEventId) return def.eventName;
            return null;
        }

        internal static void Add(string eventName) => defs.Add(new NetworkSoundEventDef { eventName = eventName, akId = AkSoundEngine.GetIDFromString(eventName) });
    }
}

namespace RoR2.Audio
{
    // Plays a sound at a point in the world, on a pooled emitter.
    public static class PointSoundManager
    {
        private static GameObject emitter;

        public static uint EmitSoundLocal(string soundString, Vector3 position) =>
            On.RoR2.Audio.PointSoundManager.emitString.Build((s, p) => AkSoundEngine.PostEvent(s, Emitter(p)))(soundString, position);

        public static uint EmitSoundLocal(AkEventIdArg akEventId, Vector3 position) =>
            On.RoR2.Audio.PointSoundManager.emitId.Build((a, p) => AkSoundEngine.PostEvent(a.id, Emitter(p)))(akEventId, position);

        /// <summary>
        /// One emitter serves every call in this stub and is moved to the latest position, so
        /// sounds posted at different points share it; the game's manager takes a separate emitter
        /// from its pool for each sound.
        /// </summary>
        private static GameObject Emitter(Vector3 position)
        {
            if (!emitter) emitter = new GameObject("PointSoundEmitter");
            emitter.transform.position = position;
            return emitter;
        }
    }
}

namespace On.RoR2
{
    using UnityEngine;

    public static class Util
    {
        public delegate uint orig_PlaySound_string_GameObject(string soundString, GameObject gameObject);
        public delegate uint hook_PlaySound_string_GameObject(orig_PlaySound_string_GameObject orig, string soundString, GameObject gameObject);
        internal static readonly HookChain<orig_PlaySound_string_GameObject, hook_PlaySound_string_GameObject> playSound = new((o, h) => (s, g) => h(o, s, g));
        public static event hook_PlaySound_string_GameObject PlaySound_string_GameObject { add => playSound.Add(value); remove => playSound.Remove(value); }
    }
}

namespace On.RoR2.Audio
{
    using UnityEngine;

    public static class PointSoundManager
    {
        public delegate uint orig_EmitSoundLocal_string_Vector3(string soundString, Vector3 position);
        public delegate uint hook_EmitSoundLocal_string_Vector3(orig_EmitSoundLocal_string_Vector3 orig, string soundString, Vector3 position);
        public delegate uint orig_EmitSoundLocal_AkEventIdArg_Vector3(AkEventIdArg akEventId, Vector3 position);
        public delegate uint hook_EmitSoundLocal_AkEventIdArg_Vector3(orig_EmitSoundLocal_AkEventIdArg_Vector3 orig, AkEventIdArg akEventId, Vector3 position);
        internal static readonly HookChain<orig_EmitSoundLocal_string_Vector3, hook_EmitSoundLocal_string_Vector3> emitString = new((o, h) => (s, p) => h(o, s, p));
        internal static readonly HookChain<orig_EmitSoundLocal_AkEventIdArg_Vector3, hook_EmitSoundLocal_AkEventIdArg_Vector3> emitId = new((o, h) => (a, p) => h(o, a, p));
        public static event hook_EmitSoundLocal_string_Vector3 EmitSoundLocal_string_Vector3 { add => emitString.Add(value); remove => emitString.Remove(value); }
        public static event hook_EmitSoundLocal_AkEventIdArg_Vector3 EmitSoundLocal_AkEventIdArg_Vector3 { add => emitId.Add(value); remove => emitId.Remove(value); }
    }
}

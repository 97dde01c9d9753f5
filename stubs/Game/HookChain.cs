// Stand-in for MMHOOK (the game's generated On.* hook events, over MonoMod): each hooked game method
// runs through its chain, the newest hook outermost, each hook's orig calling the next one in.
using System;
using System.Collections.Generic;

namespace On
{
    internal sealed class HookChain<TOrig, THook> where TOrig : Delegate where THook : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();
        private readonly Func<TOrig, THook, TOrig> wrap;

        public HookChain(Func<TOrig, THook, TOrig> wrap) { this.wrap = wrap; }

        public void Add(THook hook) => hooks.Add(hook);
        public void Remove(THook hook) => hooks.Remove(hook);

        public TOrig Build(TOrig original)
        {
            TOrig current = original;
            foreach (THook hook in hooks.ToArray()) current = wrap(current, hook);
            return current;
        }
    }
}

// Stand-in for MonoMod.RuntimeDetour (host library): ILHook rewrites a method's IL through an
// ILContext.Manipulator, applied for real as a Lib.Harmony transpiler.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        // A Harmony transpiler is static, so it looks the manipulator up by the patched method.
        private static readonly Dictionary<RuntimeMethodHandle, ILContext.Manipulator> manipulators =
            new Dictionary<RuntimeMethodHandle, ILContext.Manipulator>();

        private readonly Harmony harmony = new Harmony("MonoMod.ILHook." + Guid.NewGuid().ToString("N"));

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            Method = method;
            lock (manipulators)
            {
                // This stub refuses a second ILHook on the same method, whereas
                // MonoMod.RuntimeDetour lets several ILHooks target one method and applies their
                // manipulators in turn.
                if (manipulators.ContainsKey(method.MethodHandle))
                {
                    throw new InvalidOperationException($"{method.DeclaringType}.{method.Name} already has an ILHook.");
                }
                manipulators[method.MethodHandle] = manipulator ?? throw new ArgumentNullException(nameof(manipulator));
            }
            MethodInfo transpiler = typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                harmony.Patch(method, transpiler: new HarmonyMethod(transpiler));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public MethodBase Method { get; }

        public void Dispose()
        {
            harmony.UnpatchAll(harmony.Id);
            lock (manipulators)
            {
                manipulators.Remove(Method.MethodHandle);
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original, ILGenerator generator)
        {
            ILContext.Manipulator manipulator;
            lock (manipulators)
            {
                if (!manipulators.TryGetValue(original.MethodHandle, out manipulator))
                {
                    return instructions;
                }
            }
            ILContext il = new ILContext(original, instructions);
            manipulator(il);
            return il.ToCodeInstructions();
        }
    }
}

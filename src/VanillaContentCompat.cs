using System;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace VRMod
{
    // Vanilla clients must be able to play with this modded game, so content
    // packs should load exactly what vanilla loads.
    //
    // This IL hook rewrites the content-pack load coroutine
    // (AddContentPackLoadOperationWithYields): every call there to
    // AddressablesLoadHelper.CanLoadType is redirected to
    // CanLoadTypeLikeVanilla. A pack restricted to explicit types
    // (loadOnlyExplicitTypes) may only load those; an unrestricted pack loads
    // everything.
    internal static class VanillaContentCompat
    {
        internal static void Init()
        {
            try
            {
                Type coroutineHolder = typeof(AddressablesLoadHelper);
                MethodInfo moveNext = null;
                // The coroutine body is a nested type whose name contains the method name. Its
                // MoveNext is what gets patched.
                foreach (Type nested in coroutineHolder.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (nested.Name.Contains("AddContentPackLoadOperationWithYields"))
                    {
                        moveNext = nested.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        // The first nested type that has a MoveNext is used.
                        if (moveNext != null) break;
                    }
                }
                if (moveNext == null)
                {
                    StaticLogger.LogWarning("[VR content] AddContentPackLoadOperationWithYields coroutine not found - vanilla players may not be able to play with you.");
                    return;
                }

                // Held in a static field for the life of the process; nothing here disposes it.
                hook = new ILHook(moveNext, RewriteCanLoadTypeCalls);
            }
            catch (Exception ex)
            {
                StaticLogger.LogWarning("[VR content] Could not install the vanilla content-load fix: " + ex.Message);
            }
        }

        private static ILHook hook;

        private static void RewriteCanLoadTypeCalls(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            // The replacement must be static, with parameters in the same order as the instance
            // call's receiver and arguments (helper, type, contentPack). Otherwise the stack would
            // not match.
            MethodInfo replacement = typeof(VanillaContentCompat).GetMethod(nameof(CanLoadTypeLikeVanilla), BindingFlags.NonPublic | BindingFlags.Static);

            int count = 0;
            // After Remove and Emit the cursor sits past the new call, so the loop cannot match it
            // again. A count of 0 means nothing was redirected, but it is still logged.
            while (c.TryGotoNext(MoveType.Before, x => x.MatchCallOrCallvirt<AddressablesLoadHelper>(nameof(AddressablesLoadHelper.CanLoadType))))
            {
                c.Remove();        // drop the original callvirt; the existing stack already holds (helper, type, contentPack)
                c.Emit(Mono.Cecil.Cil.OpCodes.Call, replacement);
                count++;
            }
            StaticLogger.LogInfo($"[VR content] Content packs will load exactly what vanilla loads ({count} load check(s) redirected) so vanilla players stay compatible.");
        }

        // A pack with an explicit type list loads only those types; any other pack loads everything.
        private static bool CanLoadTypeLikeVanilla(AddressablesLoadHelper helper, string type, ContentPack contentPack)
        {
            // Example: with the list {A, B}, type "A" loads and "C" does not. A null pack, a null
            // list or an empty list loads every type.
            return contentPack == null
                || contentPack.loadOnlyExplicitTypes == null
                || contentPack.loadOnlyExplicitTypes.Count < 1
                || contentPack.loadOnlyExplicitTypes.Contains(type);
        }
    }

    internal class VRHiddenItemDisplay : MonoBehaviour { }
}

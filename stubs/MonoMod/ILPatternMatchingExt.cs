// Stand-in for MonoMod.Cil (host library): instruction matchers. Operands are reflection objects
// here, since the IL comes from Lib.Harmony.
using System.Reflection;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public static class ILPatternMatchingExt
    {
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name)
        {
            if (instr.OpCode.Code != Code.Call && instr.OpCode.Code != Code.Callvirt)
            {
                return false;
            }
            return instr.Operand is MethodBase method && method.DeclaringType == typeof(T) && method.Name == name;
        }
    }
}

// Stand-in for MonoMod.Cil (host library): ILContext holds a method body as Mono.Cecil instructions,
// converted from Lib.Harmony CodeInstructions, and converts the edited list back for a Harmony transpiler.
// Operands stay reflection objects (MethodInfo, FieldInfo, Type, Label, LocalBuilder, numbers, strings).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil.Cil;
using SRE = System.Reflection.Emit;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        // Labels and exception-block markers. Harmony emits an EndExceptionBlock after its
        // instruction and every other block before it.
        private sealed class Marks
        {
            public readonly List<SRE.Label> Labels = new List<SRE.Label>();
            public readonly List<ExceptionBlock> Blocks = new List<ExceptionBlock>();

            public IEnumerable<ExceptionBlock> Begins => Blocks.Where(b => b.blockType != ExceptionBlockType.EndExceptionBlock);

            public IEnumerable<ExceptionBlock> Ends => Blocks.Where(b => b.blockType == ExceptionBlockType.EndExceptionBlock);

            public Marks Add(Marks other)
            {
                Labels.AddRange(other.Labels);
                Blocks.AddRange(other.Blocks);
                return this;
            }
        }

        private static readonly Dictionary<short, OpCode> cecilOpCodes = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, SRE.OpCode> emitOpCodes = typeof(SRE.OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (SRE.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        private readonly List<Instruction> instrs = new List<Instruction>();
        // Marks each original instruction came with.
        private readonly Dictionary<Instruction, Marks> own = new Dictionary<Instruction, Marks>();
        // Marks handed on by removed instructions, held in the gap just before the key instruction.
        private readonly Dictionary<Instruction, Marks> gaps = new Dictionary<Instruction, Marks>();
        // Key for the gap after the last instruction.
        private readonly Instruction end = Instruction.Create(OpCodes.Nop);

        public ILContext(MethodBase method, IEnumerable<CodeInstruction> code)
        {
            Method = method;
            foreach (CodeInstruction ci in code)
            {
                Instruction instr = Instruction.Create(OpCodes.Nop);
                instr.OpCode = cecilOpCodes[ci.opcode.Value];
                instr.Operand = ci.operand;
                Marks marks = new Marks();
                marks.Labels.AddRange(ci.labels);
                marks.Blocks.AddRange(ci.blocks);
                own[instr] = marks;
                instrs.Add(instr);
            }
        }

        public MethodBase Method { get; }

        public IReadOnlyList<Instruction> Instrs => instrs;

        internal void RemoveAt(int index)
        {
            Instruction gone = instrs[index];
            instrs.RemoveAt(index);
            Instruction follower = Follower(index);
            gaps[follower] = Take(gaps, gone).Add(Take(own, gone)).Add(Take(gaps, follower));
        }

        // Inserts before instrs[index]. Labels and begin-blocks held in that gap move onto the new
        // instruction; end-blocks stay so they still close after whatever ends up before the follower.
        internal void Insert(int index, Instruction instr)
        {
            Instruction follower = Follower(index);
            instrs.Insert(index, instr);
            Marks gap = Take(gaps, follower);
            Marks mine = new Marks();
            mine.Labels.AddRange(gap.Labels);
            mine.Blocks.AddRange(gap.Begins);
            gaps[instr] = mine;
            gaps[follower] = new Marks();
            gaps[follower].Blocks.AddRange(gap.Ends);
        }

        internal List<CodeInstruction> ToCodeInstructions()
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            for (int i = 0; i < instrs.Count; i++)
            {
                Marks before = Get(gaps, instrs[i]);
                Marks self = Get(own, instrs[i]);
                CodeInstruction ci = new CodeInstruction(emitOpCodes[instrs[i].OpCode.Value], instrs[i].Operand);
                ci.labels.AddRange(before.Labels.Concat(self.Labels));
                ci.blocks.AddRange(before.Begins.Concat(self.Begins).Concat(self.Ends).Concat(Get(gaps, Follower(i + 1)).Ends));
                result.Add(ci);
            }
            Marks tail = Get(gaps, end);
            if (tail.Labels.Count > 0 || tail.Begins.Any())
            {
                result.Add(new CodeInstruction(SRE.OpCodes.Nop) { labels = tail.Labels, blocks = tail.Begins.ToList() });
            }
            return result;
        }

        private Instruction Follower(int index)
        {
            return index < instrs.Count ? instrs[index] : end;
        }

        private static Marks Get(Dictionary<Instruction, Marks> map, Instruction instr)
        {
            return map.TryGetValue(instr, out Marks marks) ? marks : new Marks();
        }

        private static Marks Take(Dictionary<Instruction, Marks> map, Instruction instr)
        {
            return map.Remove(instr, out Marks marks) ? marks : new Marks();
        }
    }
}

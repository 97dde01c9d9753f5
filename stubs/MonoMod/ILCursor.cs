// Stand-in for MonoMod.Cil (host library): ILCursor walks and edits an ILContext's instruction list.
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After,
        AfterLabel,
    }

    public class ILCursor
    {
        public ILCursor(ILContext context)
        {
            Context = context;
        }

        public ILContext Context { get; }

        // Position between instructions: 0 is before the first, Instrs.Count after the last.
        public int Index { get; set; }

        public Instruction Next => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;

        // Finds, from the cursor onwards, the first run of consecutive instructions matching the
        // predicates in order. Before puts the cursor before the run, After after it.
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            if (moveType == MoveType.AfterLabel)
            {
                throw new NotSupportedException("MoveType.AfterLabel is not implemented by this stand-in.");
            }
            for (int start = Index; start + predicates.Length <= Context.Instrs.Count; start++)
            {
                if (predicates.Select((p, i) => p(Context.Instrs[start + i])).All(ok => ok))
                {
                    Index = moveType == MoveType.After ? start + predicates.Length : start;
                    return true;
                }
            }
            return false;
        }

        // Removes the instruction after the cursor. Its labels and exception blocks pass to the
        // instruction that then follows the gap (one emitted there next, else the old follower).
        public ILCursor Remove()
        {
            if (Next == null)
            {
                throw new InvalidOperationException("No instruction after the cursor to remove.");
            }
            Context.RemoveAt(Index);
            return this;
        }

        // Inserts the instruction at the cursor and moves the cursor past it.
        public ILCursor Emit(OpCode opcode, MethodInfo method)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = method;
            Context.Insert(Index, instr);
            Index++;
            return this;
        }
    }
}

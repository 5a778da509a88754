// Stand-in for MonoMod.Cil: a cursor over the Lib.Harmony instruction list of a method. Cecil
// opcodes map to System.Reflection.Emit ones by value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil.Cil;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public readonly List<CodeInstruction> Instrs;

        public ILContext(List<CodeInstruction> instrs)
        {
            Instrs = instrs;
        }
    }

    public class ILCursor
    {
        private readonly List<CodeInstruction> instrs;

        public ILCursor(ILContext context)
        {
            instrs = context.Instrs;
        }

        public int Index { get; set; }

        public ILCursor GotoNext(params Func<CodeInstruction, bool>[] predicates)
        {
            return GotoNext(MoveType.Before, predicates);
        }

        /// <summary>
        /// Moves to the first run of instructions from Index on that the predicates match, in
        /// order; throws when there is none.
        /// </summary>
        public ILCursor GotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates)
        {
            for (var i = Index; i + predicates.Length <= instrs.Count; i++)
            {
                if (predicates.Where((predicate, k) => predicate(instrs[i + k])).Count() < predicates.Length) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                return this;
            }

            throw new KeyNotFoundException("No instructions match the pattern");
        }

        public ILCursor Emit(OpCode opcode)
        {
            instrs.Insert(Index++, new CodeInstruction(ILPatternMatchingExt.ToEmit(opcode)));
            return this;
        }

        public void EmitDelegate<T>(T cb) where T : Delegate
        {
            instrs.Insert(Index++, CodeInstruction.CallClosure(cb));
        }

        public ILCursor Remove()
        {
            return RemoveRange(1);
        }

        /// <summary>
        /// Removes num instructions at Index; each hands its labels to the one that follows.
        /// </summary>
        public ILCursor RemoveRange(int num)
        {
            for (var i = 0; i < num; i++)
            {
                var removed = instrs[Index];
                instrs.RemoveAt(Index);
                instrs[Index].labels.AddRange(removed.labels);
            }

            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        private static readonly Dictionary<short, Emit.OpCode> emitOpCodes = typeof(Emit.OpCodes).GetFields()
            .Select(field => (Emit.OpCode)field.GetValue(null)).ToDictionary(opcode => opcode.Value);

        private static readonly Emit.OpCode[] ldlocs =
        {
            Emit.OpCodes.Ldloc_0, Emit.OpCodes.Ldloc_1, Emit.OpCodes.Ldloc_2, Emit.OpCodes.Ldloc_3,
            Emit.OpCodes.Ldloc_S, Emit.OpCodes.Ldloc
        };

        internal static Emit.OpCode ToEmit(OpCode opcode)
        {
            return emitOpCodes[opcode.Value];
        }

        public static bool Match(this CodeInstruction instr, OpCode opcode)
        {
            return instr.opcode.Value == opcode.Value;
        }

        public static bool Match<T>(this CodeInstruction instr, OpCode opcode, T value)
        {
            return instr.Match(opcode) && Equals(instr.operand, value);
        }

        public static bool MatchCall<T>(this CodeInstruction instr, string name)
        {
            return instr.opcode == Emit.OpCodes.Call && instr.operand is MethodBase method &&
                   method.DeclaringType == typeof(T) && method.Name == name;
        }

        public static bool MatchLdfld<T>(this CodeInstruction instr, string name)
        {
            return instr.opcode == Emit.OpCodes.Ldfld && IsField<T>(instr.operand, name);
        }

        public static bool MatchStfld<T>(this CodeInstruction instr, string name)
        {
            return instr.opcode == Emit.OpCodes.Stfld && IsField<T>(instr.operand, name);
        }

        /// <summary>
        /// Matches every form of ldloc that loads local n.
        /// </summary>
        public static bool MatchLdloc(this CodeInstruction instr, int n)
        {
            return ldlocs.Contains(instr.opcode) && instr.LocalIndex() == n;
        }

        private static bool IsField<T>(object operand, string name)
        {
            return operand is FieldInfo field && field.DeclaringType == typeof(T) && field.Name == name;
        }
    }
}

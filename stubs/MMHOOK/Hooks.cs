// Stand-in for the game's generated hook assembly (MMHOOK): the five events DiyEngi uses. An On
// hook runs in place of the method, and its orig runs the original body, called non-virtually; an
// IL hook rewrites the method's IL at once. Both go through Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MonoMod.Cil;
using Emit = System.Reflection.Emit;
using GameEntityState = EntityStates.EntityState;
using GameFireMines = EntityStates.Engi.EngiWeapon.FireMines;
using GamePaint = EntityStates.Engi.EngiMissilePainter.Paint;
using GamePlaceTurret = EntityStates.Engi.EngiWeapon.PlaceTurret;

namespace MMHOOK
{
    internal static class Hooks
    {
        private static readonly Harmony harmony = new Harmony("MMHOOK");
        private static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new();

        /// <summary>
        /// Gives original, a static method that takes the instance first, the method's original
        /// body, then makes hook the method's body.
        /// </summary>
        internal static void On<TSelf>(string name, Action<TSelf> original, Action<TSelf> hook)
        {
            var method = typeof(TSelf).GetMethod(name);
            Harmony.ReversePatch(method, new HarmonyMethod(original.Method));
            IL(method, il =>
            {
                il.Instrs.Clear();
                il.Instrs.Add(new CodeInstruction(Emit.OpCodes.Ldarg_0));
                il.Instrs.Add(CodeInstruction.CallClosure(hook));
                il.Instrs.Add(new CodeInstruction(Emit.OpCodes.Ret));
            });
        }

        internal static void IL(MethodBase method, ILContext.Manipulator manipulator)
        {
            manipulators[method] = manipulator;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(Hooks).GetMethod(nameof(Transpiler),
                BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            MethodBase original)
        {
            var context = new ILContext(instructions.ToList());
            manipulators[original](context);
            return context.Instrs;
        }

        internal static Exception Replaced()
        {
            return new InvalidOperationException("Replaced by the original body when hooked");
        }
    }
}

namespace On.EntityStates
{
    public static class EntityState
    {
        public delegate void orig_FixedUpdate(GameEntityState self);

        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, GameEntityState self);

        public static event hook_FixedUpdate FixedUpdate
        {
            add => MMHOOK.Hooks.On<GameEntityState>(nameof(FixedUpdate), Original, self => value(Original, self));
            // Unsubscribing throws in this stub; in MMHOOK, removing the handler undoes the hook.
            remove => throw new NotSupportedException();
        }

        private static void Original(GameEntityState self) => throw MMHOOK.Hooks.Replaced();
    }
}

namespace On.EntityStates.Engi.EngiWeapon
{
    public static class PlaceTurret
    {
        public delegate void orig_OnEnter(GamePlaceTurret self);

        public delegate void hook_OnEnter(orig_OnEnter orig, GamePlaceTurret self);

        public static event hook_OnEnter OnEnter
        {
            add => MMHOOK.Hooks.On<GamePlaceTurret>(nameof(OnEnter), Original, self => value(Original, self));
            remove => throw new NotSupportedException();
        }

        private static void Original(GamePlaceTurret self) => throw MMHOOK.Hooks.Replaced();
    }
}

namespace On.EntityStates.Engi.EngiMissilePainter
{
    public static class Paint
    {
        public delegate void orig_OnEnter(GamePaint self);

        public delegate void hook_OnEnter(orig_OnEnter orig, GamePaint self);

        public static event hook_OnEnter OnEnter
        {
            add => MMHOOK.Hooks.On<GamePaint>(nameof(OnEnter), Original, self => value(Original, self));
            remove => throw new NotSupportedException();
        }

        private static void Original(GamePaint self) => throw MMHOOK.Hooks.Replaced();
    }
}

namespace IL.EntityStates.Engi.EngiWeapon
{
    public static class FireMines
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => MMHOOK.Hooks.IL(typeof(GameFireMines).GetMethod(nameof(OnEnter)), value);
            remove => throw new NotSupportedException();
        }
    }

    public static class PlaceTurret
    {
        public static event ILContext.Manipulator GetPlacementInfo
        {
            add => MMHOOK.Hooks.IL(typeof(GamePlaceTurret).GetMethod(nameof(GetPlacementInfo)), value);
            remove => throw new NotSupportedException();
        }
    }
}

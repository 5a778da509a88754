// Stand-in for HarmonyX: the one member DiyEngi calls, handed to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            /// <summary>
            /// Makes a Harmony instance and applies the Harmony patches that the type declares.
            /// </summary>
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? type.FullName);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}

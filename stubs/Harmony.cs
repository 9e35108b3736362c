// SoulFly calls Harmony.UnpatchSelf, which Lib.Harmony 2.4.3 lacks: this hands on to the
// package's own unpatching of the instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

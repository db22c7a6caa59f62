// Stand-in for the two HarmonyX members the plug-in calls, which Lib.Harmony lacks: they hand the
// work to Lib.Harmony (patch one annotated class; remove every patch made under this Harmony's id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

// Stand-in for the UnpatchSelf call of the Harmony build the game's mod loader ships, which Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes the patches made under this instance's id only.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

/*
 * Two Harmony prefixes pass drop tables to AddMoldToLoot just before the game uses them: a
 * container's default items before they are filled in, and a destroyed object's drop list before
 * it drops.
 */
using HarmonyLib;

namespace NordCastCrafting
{
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    internal static class DualSwordMoldContainerLootPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Container __instance)
        {
            DualSwordMold.AddMoldToLoot(__instance.m_defaultItems);
        }
    }

    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    internal static class DualSwordMoldDestroyedLootPatch
    {
        [HarmonyPrefix]
        private static void Prefix(DropOnDestroyed __instance)
        {
            DualSwordMold.AddMoldToLoot(__instance.m_dropWhenDestroyed);
        }
    }
}

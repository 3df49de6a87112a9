/*
 * Runs after CookingStation.SetSlotVisual. For a slot showing SwordGoldDual, it replaces the plain
 * child object the station placed there with a copy of the weapon prefab's ground_model. It acts
 * only while the dedicated mould feature is enabled. It tags the copy with
 * DualSwordFoundryDisplayMarker, so a later call that finds the marker on the slot's first child
 * leaves the slot alone.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace NordCastCrafting
{
    [HarmonyPatch(typeof(CookingStation), "SetSlotVisual")]
    internal static class DualSwordFoundryVisualPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CookingStation __instance, object[] __args)
        {
            if (!DualSwordMold.IsFeatureEnabled() || __instance == null || __args == null || __args.Length < 2)
            {
                return;
            }

            // Arguments arrive untyped: the first is read as the slot index and the second as the
            // item name. A non-integer slot becomes -1, which the range check below rejects.
            var slot = __args[0] is int value ? value : -1;
            var itemName = __args[1] as string;
            if (itemName != "SwordGoldDual" || slot < 0 || __instance.m_slots == null || slot >= __instance.m_slots.Length)
            {
                return;
            }

            var slotTransform = __instance.m_slots[slot];
            // Proceeds only when the slot's first child is named after the item, since that child
            // is the object being replaced.
            if (slotTransform == null || slotTransform.childCount <= 0 || slotTransform.GetChild(0).name != itemName)
            {
                return;
            }

            var plainChild = slotTransform.GetChild(0).gameObject;
            if (plainChild.GetComponent<DualSwordFoundryDisplayMarker>() != null)
            {
                return;
            }

            var weaponPrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(itemName);
            var cookedModel = weaponPrefab == null ? null : weaponPrefab.transform.Find("ground_model");
            if (cookedModel == null)
            {
                // With no ground_model to copy, the existing child is kept and made visible
                // instead of being replaced.
                plainChild.SetActive(true);
                return;
            }

            // Passing false for worldPositionStays places the copy at the slot's local origin
            // rather than at the prefab's world position.
            var cookedChild = UnityEngine.Object.Instantiate(cookedModel.gameObject, slotTransform, false);
            // Instantiate adds a clone suffix to the name, so the copy is renamed to match the
            // name check made above.
            cookedChild.name = itemName;
            cookedChild.SetActive(true);
            cookedChild.AddComponent<DualSwordFoundryDisplayMarker>();
            foreach (var renderer in cookedChild.GetComponentsInChildren<Renderer>(true))
            {
                // Shadows are switched off on every renderer of the copy, including inactive ones,
                // because GetComponentsInChildren is called with true.
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            UnityEngine.Object.Destroy(plainChild);
        }
    }

    /// <summary>
    /// Empty component used only as a tag on the replacement model.
    /// </summary>
    internal sealed class DualSwordFoundryDisplayMarker : MonoBehaviour
    {
    }
}

/*
 * Replaces the icons of a fixed set of item prefabs with PNG images embedded in the assembly.
 * Apply walks the given prefabs, looks up each name in IconResources and asks LoadIcon for a
 * sprite. LoadIcon reads the manifest resource, decodes it through TryDecodePng and caches the
 * sprite in LoadedIcons by resource name, so later calls reuse one sprite per image. Prefabs with
 * no mapping, no ItemDrop, or an image that fails to load are skipped, and their existing icons
 * stay as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace NordCastCrafting
{
    internal static class CastIcons
    {
        internal static void Apply(IEnumerable<GameObject> itemPrefabs)
        {
            foreach (var itemPrefab in itemPrefabs)
            {
                var prefabName = itemPrefab?.name;
                // A null prefab yields a null name, so null entries in the sequence are skipped
                // here along with prefabs that have no icon mapping.
                if (string.IsNullOrEmpty(prefabName) || !IconResources.TryGetValue(prefabName, out var resourceName))
                {
                    continue;
                }

                var itemDrop = itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    Plugin.Log.LogWarning($"Could not apply cast icon to {prefabName}: prefab has no ItemDrop component.");
                    continue;
                }

                var sprite = LoadIcon(resourceName);
                if (sprite == null)
                {
                    continue;
                }

                // The whole icon array is replaced with a single sprite, so any other icon
                // variants the shared item data held are dropped.
                itemDrop.m_itemData.m_shared.m_icons = new[] { sprite };
                Plugin.Log.LogInfo($"Applied custom icon to {prefabName}.");
            }
        }

        private static Sprite LoadIcon(string resourceName)
        {
            // Only successes are cached, so a missing or undecodable resource is tried again, and
            // warned about again, on every call.
            if (LoadedIcons.TryGetValue(resourceName, out var cachedSprite))
            {
                return cachedSprite;
            }

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning($"Embedded cast icon resource was not found: {resourceName}.");
                    return null;
                }

                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // The 2x2 size is only a starting point, because a successful LoadImage resizes
                // the texture to the PNG's own dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!TryDecodePng(texture, bytes))
                {
                    // The unused texture is destroyed so that a failed decode does not leave a
                    // native texture object behind.
                    UnityEngine.Object.Destroy(texture);
                    Plugin.Log.LogWarning($"Could not decode embedded cast icon: {resourceName}.");
                    return null;
                }

                texture.name = Path.GetFileNameWithoutExtension(resourceName);
                // Point filtering keeps the icon's pixel edges sharp when it is scaled.
                texture.filterMode = FilterMode.Point;
                // The sprite covers the full decoded texture, pivots at its centre and uses 100
                // pixels per unit.
                var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = texture.name;
                LoadedIcons[resourceName] = sprite;
                return sprite;
            }
        }

        private static bool TryDecodePng(Texture2D texture, byte[] bytes)
        {
            // ImageConversion is looked up by name at run time, so no compile-time reference to
            // its module is needed. If the type or the (Texture2D, byte[], bool) overload is not
            // found, decoding counts as failed. Passing true as the last argument marks the
            // texture non-readable after upload.
            var type = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            var loadImage = type?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
            return loadImage != null && (bool)loadImage.Invoke(null, new object[] { texture, bytes, true });
        }

        /// <summary>
        /// Maps item prefab names to manifest resource names. The first four keys are literal
        /// prefab names, and the last two follow the constants in DualSwordMold.
        /// </summary>
        private static readonly Dictionary<string, string> IconResources = new Dictionary<string, string>
        {
            { "VAGold_dualaxes_cast", "NordCastCrafting.CustomIcons.DualAxesCastIcon.png" },
            { "VAGold_dualaxes_mold", "NordCastCrafting.CustomIcons.DualAxesMoldIcon.png" },
            { "VAknife_gold_cast", "NordCastCrafting.CustomIcons.DualDaggersCastIcon.png" },
            { "VAknife_gold_mold", "NordCastCrafting.CustomIcons.DualDaggersMoldIcon.png" },
            { DualSwordMold.CastPrefabName, "NordCastCrafting.CustomIcons.DualSwordsCastIcon.png" },
            { DualSwordMold.MoldPrefabName, "NordCastCrafting.CustomIcons.DualSwordsMoldIcon.png" }
        };
        private static readonly Dictionary<string, Sprite> LoadedIcons = new Dictionary<string, Sprite>();
    }
}

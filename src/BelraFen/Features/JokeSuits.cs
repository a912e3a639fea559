/*
 * Loads suit PNGs embedded in the assembly, registers each suit as an unlockable through
 * LethalLib, and gives each one a material when StartOfRound wakes. Register goes through
 * JokeSuitCatalog.Suits and logs each failing suit without stopping the rest. Each suit that loads
 * adds an Entry, which links suit, texture and item, and its item is exposed through Items. The
 * Awake postfix clones the first unlockable's suit material for each entry and applies the suit's
 * texture. TryGetPrice returns the point price of paid suits, matching by item reference first and
 * then by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BelraFen.Core;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace BelraFen.Features
{
    /// <summary>
    /// Class-level patch on StartOfRound.Awake; the method marked HarmonyPostfix below is the
    /// patch.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    public static class JokeSuits
    {
        /// <summary>
        /// Filled by RegisterOne and read by TryGetPrice and AwakePostfix.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<UnlockableItem> ItemList = new List<UnlockableItem>();

        /// <summary>
        /// Read-only view of the registered items, in registration order.
        /// </summary>
        public static IReadOnlyList<UnlockableItem> Items { get { return ItemList; } }

        public static void Register()
        {
            try
            {
                var assembly = typeof(JokeSuits).Assembly;
                foreach (var suit in JokeSuitCatalog.Suits)
                {
                    try { RegisterOne(assembly, suit); }
                    catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao registrar a roupa {0}: {1}", suit.Name, e)); }
                }
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao registrar as roupas: {0}", e)); }
        }

        private static void RegisterOne(Assembly assembly, JokeSuit suit)
        {
            byte[] png;
            using (Stream stream = assembly.GetManifestResourceStream(suit.ResourceName))
            {
                // A missing resource skips that suit only; nothing is added to Entries or
                // registered.
                if (stream == null)
                {
                    Plugin.Log.LogError("Recurso " + suit.ResourceName + " não encontrado na DLL; roupa " + suit.Name + " ignorada");
                    return;
                }
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    png = buffer.ToArray();
                }
            }

            // The 2x2 size is replaced by LoadImage with the PNG's size; mipmaps are requested.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // A PNG that cannot be decoded skips the suit before anything is registered.
            if (!ImageConversion.LoadImage(texture, png, false))
            {
                Plugin.Log.LogError("Não foi possível ler a PNG da roupa " + suit.Name);
                return;
            }
            texture.name = suit.Name;
            // The texture is referenced only from Entries, so it is marked to survive the engine's
            // unused-asset unloading.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.anisoLevel = 4;

            // Free suits start unlocked, while paid suits are always in stock and not placeable.
            // The material is filled in later by AwakePostfix.
            var item = new UnlockableItem
            {
                unlockableName = suit.Name,
                unlockableType = 0,
                alreadyUnlocked = suit.Free,
                alwaysInStock = !suit.Free,
                IsPlaceable = false,
                spawnPrefab = false,
                canBeStored = false,
                maxNumber = 1,
                suitMaterial = null
            };
            // Free suits get no store and price -1. Paid suits appear as ship upgrades with a
            // credit price of 0, and their point price comes from TryGetPrice.
            Unlockables.RegisterUnlockable(item, suit.Free ? StoreType.None : StoreType.ShipUpgrade, null, null, null, suit.Free ? -1 : 0);
            Entries.Add(new Entry { Suit = suit, Texture = texture, Item = item });
            ItemList.Add(item);
        }

        public static bool TryGetPrice(UnlockableItem item, out int pricePoints)
        {
            pricePoints = 0;
            try
            {
                // A null item has no price and returns false.
                if (item == null) return false;
                // First pass: the exact registered UnlockableItem instance.
                foreach (var entry in Entries)
                {
                    if (entry.Item == item && !entry.Suit.Free)
                    {
                        pricePoints = entry.Suit.PricePoints;
                        return true;
                    }
                }
                // Second pass, by unlockableName, finds an item that is a different object with
                // the same name. Free suits never return a price in either pass.
                foreach (var entry in Entries)
                {
                    if (!entry.Suit.Free && entry.Suit.Name == item.unlockableName)
                    {
                        pricePoints = entry.Suit.PricePoints;
                        return true;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha em JokeSuits.TryGetPrice: {0}", e)); }
            return false;
        }

        // Cada roupa ganha uma cópia do material da roupa laranja com a própria textura.
        [HarmonyPostfix]
        private static void AwakePostfix(StartOfRound __instance)
        {
            try
            {
                // The material of unlockable index 0 is the template every mod suit is cloned
                // from.
                Material baseMaterial = __instance.unlockablesList.unlockables[0].suitMaterial;
                if (baseMaterial == null)
                {
                    Plugin.Log.LogError("A roupa laranja não tem material; as roupas do mod ficam sem material");
                    return;
                }
                foreach (var entry in Entries)
                {
                    // The material of the previous Awake is marked never-unload, so it is released here.
                    if (entry.Item.suitMaterial != null) UnityEngine.Object.Destroy(entry.Item.suitMaterial);
                    // The clone keeps the template's shader and settings and is marked to survive
                    // unused-asset unloading, like the texture.
                    var material = new Material(baseMaterial)
                    {
                        name = "QuadenexSuit_" + entry.Suit.Name,
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                    // The texture is set on both the _BaseColorMap and _MainTex properties.
                    material.SetTexture("_BaseColorMap", entry.Texture);
                    material.SetTexture("_MainTex", entry.Texture);
                    entry.Item.suitMaterial = material;
                }
            }
            catch (Exception e) { Plugin.Log.LogError(string.Format("Falha ao montar os materiais das roupas: {0}", e)); }
        }

        private sealed class Entry
        {
            public JokeSuit Suit;
            public Texture2D Texture;
            public UnlockableItem Item;
        }
    }
}

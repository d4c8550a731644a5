/*
 * Harmony prefixes record resource, interactable and chest removals with BiomeExpansion before the
 * game removes them.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyPatch(typeof(ResourceManager), "RemoveItem")]
    internal static class BiomeRemovedResourcePatch
    {
        private static void Prefix(int id) => BiomeExpansion.NoteRemoved(id);
    }
    [HarmonyPatch(typeof(ResourceManager), "RemoveInteractItem")]
    internal static class BiomeRemovedSealPatch
    {
        private static void Prefix(int id) => BiomeExpansion.NoteRemoved(id);
    }
    [HarmonyPatch(typeof(ChestManager), "RemoveChest")]
    internal static class BiomeChestRemovalPatch
    {
        private static void Prefix([HarmonyArgument(0)] int id)
        {
            // Chests that the expansion doesn't own are left alone.
            if (!BiomeExpansion.OwnsChest(id))
                return;
            // Only the server owner records the removal for the run save.
            if (LocalClient.serverOwner)
                RunSaveService.TrackRemovedResource(id);
            BiomeExpansion.NoteRemoved(id);
            BiomeExpansion.ForgetContainer(id);
            // List and build entries under this ID are removed only when the stored object belongs
            // to the expansion, so other objects sharing the ID stay.
            if (ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(id, out GameObject originalTaken) && BiomeExpansion.OwnsObject(id, originalTaken))
                ResourceManager.Instance.list.Remove(id);
            if (ResourceManager.Instance?.builds != null && ResourceManager.Instance.builds.TryGetValue(id, out GameObject rebuiltTaken) && BiomeExpansion.OwnsObject(id, rebuiltTaken))
                ResourceManager.Instance.builds.Remove(id);
        }
    }
}

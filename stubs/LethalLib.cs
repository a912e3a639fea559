// Stand-in for LethalLib's unlockables module (LethalLib.Modules): it keeps what mods register and,
// when StartOfRound awakes, adds it to the ship's list after the game's own; a ship upgrade also
// gets a store entry in the terminal at its price.
using System.Collections.Generic;

namespace LethalLib.Modules
{
    public enum StoreType { None, ShipUpgrade }

    public static class Unlockables
    {
        private static readonly List<(UnlockableItem Item, StoreType Store, int Price)> Registered = new List<(UnlockableItem, StoreType, int)>();

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None, TerminalNode itemBuyNode = null, TerminalNode itemInfoNode = null, TerminalNode itemPurchasedNode = null, int price = -1)
        {
            Registered.Add((unlockable, storeType, price));
        }

        internal static void AddTo(StartOfRound round)
        {
            foreach (var (item, store, price) in Registered) round.AddUnlockable(item, store == StoreType.ShipUpgrade ? price : -1);
        }
    }
}

// Stand-in for the game itself (its classes in the global namespace): only the members the mod
// patches or calls and examples/Game drives, with plain bodies. What the mod patches is kept from
// being inlined, so its patches always run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType, maxNumber;
    public bool alreadyUnlocked, alwaysInStock, IsPlaceable, spawnPrefab, canBeStored, hasBeenUnlockedByPlayer;
    public Material suitMaterial;
    public TerminalNode shopSelectionNode;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class TerminalNode
{
    public string displayText;
    public bool buyUnlockable;
    public int shipUnlockableID, itemCost;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public bool isHostingGame;
    public string currentSaveFileName = "LCSaveFile1";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { Instance = this; }

    // The host keeps the crew's credits in the save.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (isHostingGame) ES3.Save("GroupCredits", Object.FindObjectOfType<Terminal>().groupCredits, currentSaveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        if (isHostingGame) ES3.Save("GroupCredits", Terminal.StartingCredits, currentSaveFileName);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public UnlockablesList unlockablesList;
    public bool inShipPhase = true, beganLoadingNewLevel, isChallengeFile;

    // The game's own list: the orange suit with its material at 0, and a suit the store sells.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        unlockablesList = new UnlockablesList();
        var orange = new Material { name = "OrangeSuit" };
        orange.SetTexture("_MainTex", new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "OrangeSuit" });
        AddUnlockable(new UnlockableItem { unlockableName = "Orange suit", alreadyUnlocked = true, suitMaterial = orange }, -1);
        AddUnlockable(new UnlockableItem { unlockableName = "Green suit", suitMaterial = new Material(orange) }, 60);
        Unlockables.AddTo(this);
    }

    internal void AddUnlockable(UnlockableItem item, int storePrice)
    {
        if (storePrice >= 0)
            item.shopSelectionNode = new TerminalNode { displayText = "Ordered the " + item.unlockableName + ". Your new balance is [playerCredits].", buyUnlockable = true, shipUnlockableID = unlockablesList.unlockables.Count, itemCost = storePrice };
        unlockablesList.unlockables.Add(item);
    }

    // Fired: what the crew bought is gone and the credits start over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        // Only purchases and credits are reset in this stub; the game's ResetShip also resets much
        // more of the ship's and the quota's state.
        foreach (UnlockableItem item in unlockablesList.unlockables) item.hasBeenUnlockedByPlayer = false;
        Object.FindObjectOfType<Terminal>().groupCredits = Terminal.StartingCredits;
        Console.WriteLine("The ship was reset.");
    }

    // Called on the host, the RPC is first sent (Send) and then its body runs (Execute), as the
    // netcode does; a client's request would travel to the host.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        // In this stub a call made on a client ends here and never reaches the host.
        if (!IsServer) return;
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __rpc_exec_stage = __RpcExecStage.Execute;
            BuyShipUnlockableServerRpc(unlockableID, newGroupCreditsAmount);
            __rpc_exec_stage = __RpcExecStage.Send;
            return;
        }
        UnlockShipObject(unlockableID);
        BuyShipUnlockableClientRpc(newGroupCreditsAmount, unlockableID);
    }

    // Unlockable -1: nothing was bought, the credits are only resent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyShipUnlockableClientRpc(int newGroupCreditsAmount, int unlockableID = -1)
    {
        // This runs only in the process that called it in this stub, whereas in the game a
        // ClientRpc runs on every client too, so clients here never see the new credits.
        Object.FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        Console.WriteLine("Credits: $" + newGroupCreditsAmount + (unlockableID == -1 ? " (nothing bought)" : ""));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UnlockShipObject(int unlockableID)
    {
        UnlockableItem item = unlockablesList.unlockables[unlockableID];
        item.hasBeenUnlockedByPlayer = true;
        Console.WriteLine(item.unlockableName + " unlocked.");
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public bool dungeonIsGenerating;

    private void Awake() { Instance = this; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    private void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine("[Tip] " + headerText + ": " + bodyText);
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
    // The values of the scrap on the desk.
    public List<int> itemsOnCounter = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItemsOnServer()
    {
        if (!IsServer) return;
        // The full value is added in this stub, while the game scales it by the company's buying
        // rate and tells clients through an RPC.
        int value = itemsOnCounter.Sum();
        itemsOnCounter.Clear();
        Object.FindObjectOfType<Terminal>().groupCredits += value;
        Console.WriteLine("Sold scrap worth $" + value + ".");
    }
}

// The ship's terminal: what the player typed goes through OnSubmit -> ParsePlayerSentence ->
// LoadNewNode or LoadNewNodeIfAffordable -> TextPostProcess, and the screen is printed.
public class Terminal : MonoBehaviour
{
    internal const int StartingCredits = 60;
    public int groupCredits;
    public string typedText = "";
    public string currentText = "";
    private readonly TerminalNode storeNode = new TerminalNode { displayText = "Welcome to the Company store.\n\n[unlockablesSelectionList]" };

    // The host reads the crew's credits from the save.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        GameNetworkManager game = GameNetworkManager.Instance;
        groupCredits = game.isHostingGame ? ES3.Load("GroupCredits", game.currentSaveFileName, StartingCredits) : StartingCredits;
    }

    public void OnSubmit()
    {
        TerminalNode node = ParsePlayerSentence();
        if (node.buyUnlockable) LoadNewNodeIfAffordable(node);
        else LoadNewNode(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string words = typedText.Trim();
        if (words.Equals("store", StringComparison.OrdinalIgnoreCase)) return storeNode;
        UnlockableItem item = StartOfRound.Instance.unlockablesList.unlockables.Find(u => u.shopSelectionNode != null && u.unlockableName.Equals(words, StringComparison.OrdinalIgnoreCase));
        return item?.shopSelectionNode ?? new TerminalNode { displayText = "[There was no action supplied with the word.]" };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        currentText = TextPostProcess(node.displayText, node);
        Console.WriteLine(currentText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        UnlockableItem item = StartOfRound.Instance.unlockablesList.unlockables[node.shipUnlockableID];
        if (item.hasBeenUnlockedByPlayer || item.alreadyUnlocked) { LoadNewNode(new TerminalNode { displayText = "You already have this." }); return; }
        if (groupCredits < node.itemCost) { LoadNewNode(new TerminalNode { displayText = "You could not afford these items!" }); return; }
        groupCredits -= node.itemCost;
        StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits);
        LoadNewNode(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        var store = new StringBuilder();
        foreach (UnlockableItem item in StartOfRound.Instance.unlockablesList.unlockables.Where(u => u.shopSelectionNode != null))
            store.AppendLine("* " + item.unlockableName + "  //  Price: $" + item.shopSelectionNode.itemCost);
        return modifiedDisplayText.Replace("[unlockablesSelectionList]", store.ToString()).Replace("[playerCredits]", "$" + groupCredits);
    }
}

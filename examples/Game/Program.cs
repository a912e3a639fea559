// examples/Game: starts the mod as the loader does and plays the game's part: it makes the game's
// objects, starts a game as host or client and runs one typed command a line.
using System;
using System.IO;
using BelraFen;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    private const string Commands = "commands: sell N | terminal WORDS | buy NAME | save | fired | quit";

    public static void Main(string[] args)
    {
        // Anything but host or client as the first argument prints the usage and ends without
        // starting anything.
        if (args.Length == 0 || (args[0] != "host" && args[0] != "client"))
        {
            Console.WriteLine("usage: host|client [--dir FOLDER] [--port N] [--save NAME]");
            return;
        }
        string dir = Option(args, "--dir", ".");
        Directory.CreateDirectory(dir);
        // The folder is set before Start because the plugin's config path is relative to the
        // current folder, and so is the save name handed to ES3; two processes given different
        // folders keep separate files.
        Directory.SetCurrentDirectory(dir);
        // A port that is not a number makes int.Parse throw before anything starts.
        Start(args[0] == "host", int.Parse(Option(args, "--port", "7777")), Option(args, "--save", "LCSaveFile1"));
        Console.WriteLine(Commands);
        // End of input counts as quit, so the network is still shut down.
        while (Run(Console.ReadLine() ?? "quit")) { }
    }

    private static string Option(string[] args, string name, string fallback)
    {
        int i = Array.IndexOf(args, name);
        // Index 0 holds the mode, so a match must come later; a name given last, with no value
        // after it, gets the fallback. For host --port 9000, i is 1 and the result is 9000.
        return i > 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }

    // The plugin first, as the loader; then the network and the ship's objects, as the game.
    public static void Start(bool host, int port, string save)
    {
        new GameObject().AddComponent<Plugin>();
        var network = new GameObject();
        NetworkManager manager = network.AddComponent<NetworkManager>();
        GameNetworkManager game = network.AddComponent<GameNetworkManager>();
        manager.Port = port;
        game.isHostingGame = host;
        game.currentSaveFileName = save;
        // The lock keeps callbacks on the network threads, such as a client joining the host, from
        // running before the ship's objects exist.
        lock (NetworkManager.CallbackLock)
        {
            if (host) manager.StartHost();
            else manager.StartClient();
            var ship = new GameObject();
            ship.AddComponent<StartOfRound>();
            ship.AddComponent<RoundManager>();
            ship.AddComponent<HUDManager>();
            ship.AddComponent<DepositItemsDesk>();
            ship.AddComponent<Terminal>();
        }
    }

    // Runs one typed command; false once the player quits.
    public static bool Run(string line)
    {
        // Splitting at the first space only keeps the rest whole: terminal Green suit gives
        // terminal and Green suit.
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        // Holding the lock here keeps a typed command from running at the same time as an incoming
        // message's handler.
        lock (NetworkManager.CallbackLock)
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            switch (words[0])
            {
                // A value that is not a number falls to the default case. On a client,
                // SellItemsOnServer returns at once, so the value stays on the counter.
                case "sell" when int.TryParse(rest, out int value):
                    var desk = Object.FindObjectOfType<DepositItemsDesk>();
                    desk.itemsOnCounter.Add(value);
                    desk.SellItemsOnServer();
                    break;
                case "terminal":
                    terminal.typedText = rest;
                    terminal.OnSubmit();
                    break;
                case "buy":
                    int id = StartOfRound.Instance.unlockablesList.unlockables.FindIndex(u => u.unlockableName.Equals(rest, StringComparison.OrdinalIgnoreCase));
                    if (id < 0) Console.WriteLine("No unlockable named " + rest);
                    else StartOfRound.Instance.BuyShipUnlockableServerRpc(id, terminal.groupCredits);
                    break;
                case "save":
                    GameNetworkManager.Instance.SaveGameValues();
                    break;
                case "fired":
                    StartOfRound.Instance.ResetShip();
                    GameNetworkManager.Instance.ResetSavedGameValues();
                    break;
                case "quit":
                    NetworkManager.Singleton.Shutdown();
                    return false;
                default:
                    Console.WriteLine(Commands);
                    break;
            }
        }
        return true;
    }
}

// The start: does the loader's and the game's part around the plug-in, and no more.
// Usage: Example "Lights,TV,,Shower,-" "1,9,0,1,2" "3,1" ...
// The first argument names the local unlockables (an empty name is a null unlockable, "-" one
// without a shop node); each further one is a host rotation of unlockable ids.
using System;
using System.Collections.Generic;
using System.Reflection;
using LocalStoreClientSyncFix;
using StoreRotationConfig.Networking;

internal static class Program
{
    private static void Main(string[] args)
    {
        // As BepInEx creates the plug-in and Unity calls its Awake.
        Plugin plugin = new Plugin();
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

        List<UnlockableItem> unlockables = new List<UnlockableItem>();
        foreach (string name in args[0].Split(','))
        {
            unlockables.Add(name.Length == 0 ? null : new UnlockableItem { shopSelectionNode = name == "-" ? null : new TerminalNode { name = name } });
        }
        StartOfRound.Instance = new StartOfRound { unlockablesList = new UnlockablesList { unlockables = unlockables } };
        StoreRotationNetworker.Instance = new StoreRotationNetworker { IsSpawned = true, IsClient = true, IsHost = false };

        Terminal terminal = new Terminal();
        for (int index = 1; index < args.Length; index++)
        {
            StoreRotationNetworker.Instance.StoreRotation = new List<StoreRotationEntry>(Array.ConvertAll(
                args[index].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                delegate(string id) { return new StoreRotationEntry { UnlockableID = int.Parse(id) }; }));
            if (index % 2 == 1) terminal.BeginUsingTerminal();
            else terminal.TextPostProcess("", null);
            Console.WriteLine(string.Format("Store: {0}", string.Join(", ", terminal.ShipDecorSelection.ConvertAll(delegate(TerminalNode node) { return node.name; }).ToArray())));
        }
    }
}

// Plain stand-in for the game (a Unity host program, not rebuilt) and its Unity.Netcode base
// class: only the members the plug-in and its start use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Terminal
{
    // Unity's serializer never leaves a serialized list null.
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();

    // Not inlined, so that a Harmony prefix on them runs under Mono.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node) { return modifiedDisplayText; }
}

public class TerminalNode
{
    // Unity's object name.
    public string name;
}

public class StartOfRound
{
    public static StartOfRound Instance;

    public UnlockablesList unlockablesList;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables;
}

public class UnlockableItem
{
    public TerminalNode shopSelectionNode;
}

namespace Unity.Netcode
{
    // The network sets these; the start sets them as it would.
    public class NetworkBehaviour
    {
        public bool IsSpawned { get; set; }

        public bool IsClient { get; set; }

        public bool IsHost { get; set; }
    }
}

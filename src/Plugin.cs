/*
 * On a non-host client, rebuilds the terminal's store list from the host's rotation before the
 * terminal is opened or its text is processed. Awake checks the StoreRotationConfig version, finds
 * both Terminal methods and the rotation backing field by reflection, and installs one prefix on
 * both methods. The prefix reads the rotation entries through IndexedListReader and maps each
 * unlockable ID to its local shop node with StoreSnapshot.Resolve. It replaces ShipDecorSelection
 * only when the result differs. Static fields keep the reflection handles and the last logged
 * results, so repeated refreshes don't repeat the same log lines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using StoreRotationConfig.Networking;
using Unity.Netcode;

namespace LocalStoreClientSyncFix
{
    [BepInPlugin("local.storeclient.syncfix", "Store Client Sync Fix", "1.0.1")]
    [BepInDependency("pacoito.StoreRotationConfig", "3.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private static ManualLogSource log;
        /// <summary>
        /// Comma-joined unresolved IDs from the last successful refresh, compared so that a warning
        /// is written only when the set changes.
        /// </summary>
        private static string lastUnresolved;
        /// <summary>
        /// Text of the last logged exception; a successful refresh clears it, so the same error is
        /// logged again if it returns.
        /// </summary>
        private static string lastError;
        /// <summary>
        /// Networker that the two fields above belong to; a different instance resets them.
        /// </summary>
        private static StoreRotationNetworker lastNetworker;
        private static FieldInfo rotationField;
        private static IndexedListReader<StoreRotationEntry> rotationReader;

        private void Awake()
        {
            log = Logger;
            Version version = typeof(StoreRotationNetworker).Assembly.GetName().Version;
            if (version != new Version(3, 0, 0, 0))
            {
                log.LogWarning("Store Client Sync Fix was built for StoreRotationConfig 3.0.0; this version is not patched.");
                return;
            }

            Harmony harmony = new Harmony("local.storeclient.syncfix");
            try
            {
                MethodInfo beginUsing = AccessTools.Method(typeof(Terminal), "BeginUsingTerminal", Type.EmptyTypes);
                MethodInfo textProcess = AccessTools.Method(typeof(Terminal), "TextPostProcess", new[] { typeof(string), typeof(TerminalNode) });
                MethodInfo prefix = AccessTools.Method(typeof(Plugin), "RefreshClientStore");
                rotationField = AccessTools.Field(typeof(StoreRotationNetworker), "<StoreRotation>k__BackingField");
                // Every lookup is checked before any patch is applied, so a missing member throws
                // here and nothing is patched.
                if (beginUsing == null) throw new MissingMethodException("Terminal.BeginUsingTerminal()");
                if (textProcess == null) throw new MissingMethodException("Terminal.TextPostProcess(string, TerminalNode)");
                if (prefix == null) throw new MissingMethodException("Plugin.RefreshClientStore(Terminal)");
                if (rotationField == null) throw new MissingFieldException("StoreRotationNetworker.StoreRotation backing field");
                // Built from the field's declared type, so the rotation container is read without
                // naming its concrete collection type.
                rotationReader = new IndexedListReader<StoreRotationEntry>(rotationField.FieldType);
                // Both methods share one prefix. It returns nothing, so the original method still
                // runs after each refresh.
                harmony.Patch(beginUsing, prefix: new HarmonyMethod(prefix));
                harmony.Patch(textProcess, prefix: new HarmonyMethod(prefix));
                log.LogInfo("Client store repair active: resolves host rotation before terminal use/text processing; retries unresolved items on every refresh.");
            }
            catch (Exception ex)
            {
                // Undoes any patch already applied, for example the first one if patching the
                // second method throws.
                harmony.UnpatchSelf();
                log.LogError("Could not enable client store repair: " + ex);
            }
        }

        private static void RefreshClientStore(Terminal __instance)
        {
            try
            {
                StoreRotationNetworker networker = StoreRotationNetworker.Instance;
                // The host's own list needs no rebuilding, so only spawned, non-host clients go
                // on.
                if (__instance == null || networker == null || !networker.IsSpawned || !networker.IsClient || networker.IsHost) return;
                if (!ReferenceEquals(networker, lastNetworker)) { lastNetworker = networker; lastUnresolved = null; lastError = null; }

                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.unlockablesList == null || round.unlockablesList.unlockables == null) return;
                List<UnlockableItem> unlockables = round.unlockablesList.unlockables;
                object container = rotationField.GetValue(networker);
                if (container == null) return;
                List<int> ids = new List<int>();
                foreach (StoreRotationEntry entry in rotationReader.Read(container)) ids.Add(entry.UnlockableID);

                List<int> unresolved;
                // Each host ID is used as an index into the local unlockables list. IDs out of
                // range, or whose item or shop node is null, are set aside as unresolved and not
                // shown.
                List<TerminalNode> desired = StoreSnapshot.Resolve(ids, unlockables.Count,
                    delegate(int id) { UnlockableItem item = unlockables[id]; return item == null ? null : item.shopSelectionNode; },
                    delegate(TerminalNode node) { return node != null; }, out unresolved);

                // Compared by reference and order, so the list is rewritten only when the resolved
                // nodes changed, not on every terminal call.
                if (!StoreSnapshot.Matches(__instance.ShipDecorSelection, desired))
                {
                    // The existing list is cleared and refilled in place, which keeps the same
                    // list object.
                    if (__instance.ShipDecorSelection == null) __instance.ShipDecorSelection = new List<TerminalNode>();
                    __instance.ShipDecorSelection.Clear();
                    __instance.ShipDecorSelection.AddRange(desired);
                    log.LogInfo(string.Format("Rebuilt client store: {0}/{1} host rotation entries resolved; {2} local unlockables. Prices and host stock choices retained.", desired.Count, ids.Count, unlockables.Count));
                }

                // Unresolved IDs 40 and 41 give "40,41"; an empty list gives an empty string.
                string unresolvedText = string.Join(",", unresolved.ConvertAll(delegate(int id) { return id.ToString(); }).ToArray());
                // A new non-empty set warns, and a change from a non-empty set to an empty one
                // logs the recovery.
                if (unresolvedText != lastUnresolved)
                {
                    if (unresolvedText.Length > 0) log.LogWarning("Unresolved host store IDs: " + unresolvedText + ". Excluded from this display only; will retry next terminal refresh. Persistent IDs require matching content/configs.");
                    else if (!String.IsNullOrEmpty(lastUnresolved)) log.LogInfo("All previously unresolved host store entries are now available.");
                    lastUnresolved = unresolvedText;
                }
                lastError = null;
            }
            catch (Exception ex)
            {
                // Exceptions are caught so that a failed refresh doesn't stop the terminal method.
                // Identical error text is logged once until a refresh succeeds.
                string error = ex.ToString();
                if (error != lastError) { log.LogError("Client store refresh failed: " + error); lastError = error; }
            }
        }
    }
}

/*
 * Exercises the client store repair plug-in with xUnit. The static constructor wakes Plugin once,
 * and each PluginTests case then drives the patched Terminal methods against a fixture built by
 * Client, which swaps in new StartOfRound and StoreRotationNetworker singletons. Capture redirects
 * the console so the stub logger's lines can be asserted. StoreRuleTests call
 * StoreSnapshot.Resolve, StoreSnapshot.Matches and the IndexedListReader constructor directly,
 * without the game singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using StoreRotationConfig.Networking;
using Xunit;

// The plug-in keeps its state in statics and Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalStoreClientSyncFix.Tests
{
    public sealed class PluginTests
    {
        /// <summary>
        /// Awake's console output, kept so the first test can check the start-up message even
        /// though Awake runs only once per run.
        /// </summary>
        private static readonly string awakeLog;

        // Created and woken once for the whole run, as the loader does, before the first test.
        static PluginTests()
        {
            awakeLog = Capture(delegate
            {
                // Awake is non-public, so it is called by reflection; constructing Plugin runs the
                // stub base constructor, which needs the BepInPlugin attribute to name the logger.
                typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);
            });
        }

        [Fact]
        public void AwakePatchesBothTerminalMethods()
        {
            Assert.Contains("Client store repair active", awakeLog);
            // Ids index the fixture list, so 1 then 0 give TV then Lights.
            Terminal first = Client(true, false, 1, 0);
            first.BeginUsingTerminal();
            Assert.Equal("TV,Lights", Names(first));
            // A terminal that never ran BeginUsingTerminal gets its store rebuilt through
            // TextPostProcess alone, and the text comes back unchanged.
            Terminal second = new Terminal();
            Assert.Equal("text", second.TextPostProcess("text", null));
            Assert.Equal("TV,Lights", Names(second));
        }

        [Fact]
        public void ClientStoreFollowsHostRotationInOrderWithDuplicates()
        {
            Terminal terminal = Client(true, false, 1, 0, 1);
            List<TerminalNode> list = terminal.ShipDecorSelection;
            string log = Capture(terminal.BeginUsingTerminal);
            Assert.Equal("TV,Lights,TV", Names(terminal));
            // The rebuild refills the existing list instance rather than assigning a new one.
            Assert.Same(list, terminal.ShipDecorSelection);
            // The local count of 4 includes the null unlockable and the one with no shop node.
            Assert.Contains("Rebuilt client store: 3/3 host rotation entries resolved; 4 local unlockables.", log);
            // A second call with an unchanged rotation writes nothing to the log.
            Assert.Equal("", Capture(terminal.BeginUsingTerminal));

            // A missing selection is rebuilt even though the rotation has not changed.
            terminal.ShipDecorSelection = null;
            terminal.BeginUsingTerminal();
            Assert.Equal("TV,Lights,TV", Names(terminal));
        }

        [Fact]
        public void UnresolvedIdsAreLeftOutAndWarnedOncePerSet()
        {
            // 9 is out of range, 2 a null unlockable, 3 one without a shop node.
            Terminal terminal = Client(true, false, 9, 0, 2, 3);
            // Unresolved ids are reported in host order, and only id 0 survives, giving Lights.
            Assert.Contains("Unresolved host store IDs: 9,2,3.", Capture(terminal.BeginUsingTerminal));
            Assert.Equal("Lights", Names(terminal));
            // The same unresolved set seen again is not reported again.
            Assert.DoesNotContain("Unresolved", Capture(terminal.BeginUsingTerminal));

            StoreRotationNetworker.Instance.StoreRotation = Rotation(2, 0);
            // A different unresolved set, here {2}, is reported afresh.
            Assert.Contains("Unresolved host store IDs: 2.", Capture(terminal.BeginUsingTerminal));
            StoreRotationNetworker.Instance.StoreRotation = Rotation(0);
            // Once nothing is unresolved, a single recovery message is logged.
            Assert.Contains("All previously unresolved host store entries are now available.", Capture(terminal.BeginUsingTerminal));

            // A new session warns again of a set it had already warned of.
            Client(true, false, 2);
            // Consumes the first warning of this session, so the next assertion can only pass if
            // the second session warns again.
            Capture(terminal.BeginUsingTerminal);
            Client(true, false, 2);
            Assert.Contains("Unresolved host store IDs: 2.", Capture(terminal.BeginUsingTerminal));
        }

        [Fact]
        public void RefreshFailureIsLoggedOnceAndTheTerminalStillRuns()
        {
            Terminal terminal = Client(true, false, 0);
            // A null entry makes the refresh throw a NullReferenceException.
            StoreRotationNetworker.Instance.StoreRotation = new List<StoreRotationEntry> { null };
            string result = null;
            // The failure is caught and logged on the TextPostProcess path, and the terminal text
            // is still returned.
            string log = Capture(delegate { result = terminal.TextPostProcess("text", null); });
            Assert.Contains("Client store refresh failed: System.NullReferenceException", log);
            Assert.Equal("text", result);
            // While the failure persists, it is not logged a second time.
            Assert.Equal("", Capture(terminal.BeginUsingTerminal));

            StoreRotationNetworker.Instance.StoreRotation = Rotation(0);
            // A successful refresh in between re-arms failure logging, so the next failure is
            // logged again.
            terminal.BeginUsingTerminal();
            StoreRotationNetworker.Instance.StoreRotation = new List<StoreRotationEntry> { null };
            Assert.Contains("Client store refresh failed", Capture(terminal.BeginUsingTerminal));
        }

        [Fact]
        public void HostUnspawnedOrNullRotationLeavesStoreUntouched()
        {
            // A host, an unspawned networker and a null rotation all leave the terminal's initial
            // empty selection alone.
            Terminal host = Client(true, true, 0);
            host.BeginUsingTerminal();
            Assert.Equal("", Names(host));
            Terminal unspawned = Client(false, false, 0);
            unspawned.BeginUsingTerminal();
            Assert.Equal("", Names(unspawned));
            Terminal noRotation = Client(true, false);
            StoreRotationNetworker.Instance.StoreRotation = null;
            Assert.Equal("", Capture(noRotation.BeginUsingTerminal));
            Assert.Equal("", Names(noRotation));
        }

        // Local unlockables: Lights, TV, a null one, one without a shop node.
        private static Terminal Client(bool spawned, bool host, params int[] ids)
        {
            List<UnlockableItem> unlockables = new List<UnlockableItem>
            {
                new UnlockableItem { shopSelectionNode = new TerminalNode { name = "Lights" } },
                new UnlockableItem { shopSelectionNode = new TerminalNode { name = "TV" } },
                null,
                new UnlockableItem(),
            };
            StartOfRound.Instance = new StartOfRound { unlockablesList = new UnlockablesList { unlockables = unlockables } };
            // IsClient is always true here; only the spawned and host flags vary between tests.
            StoreRotationNetworker.Instance = new StoreRotationNetworker { IsSpawned = spawned, IsClient = true, IsHost = host, StoreRotation = Rotation(ids) };
            return new Terminal();
        }

        private static List<StoreRotationEntry> Rotation(params int[] ids)
        {
            return new List<StoreRotationEntry>(Array.ConvertAll(ids, delegate(int id) { return new StoreRotationEntry { UnlockableID = id }; }));
        }

        private static string Names(Terminal terminal)
        {
            // Joins node names with commas, so an empty selection gives "".
            return string.Join(",", terminal.ShipDecorSelection.ConvertAll(delegate(TerminalNode node) { return node.name; }).ToArray());
        }

        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Restoring in finally keeps the console usable even when the action throws.
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }
    }

    public sealed class StoreRuleTests
    {
        [Fact]
        public void ResolveKeepsOrderAndDuplicatesAndSetsAsideWhatIsMissing()
        {
            List<int> unresolved;
            // With a limit of 5, ids -1 and 5 are out of range and id 1 maps to null, which the
            // predicate rejects; 2, 0 and 2 are kept in order, duplicates included, and the
            // rejects are listed in input order.
            List<string> values = StoreSnapshot.Resolve(new[] { 2, -1, 5, 0, 2, 1 }, 5,
                delegate(int id) { return id == 1 ? null : "v" + id; },
                delegate(string value) { return value != null; }, out unresolved);
            Assert.Equal(new[] { "v2", "v0", "v2" }, values);
            Assert.Equal(new[] { -1, 5, 1 }, unresolved);
        }

        [Fact]
        public void MatchesComparesReferencesSlotBySlot()
        {
            string a = "a";
            // Builds a distinct string instance with the same content, so the equal-valued copy
            // fails the reference comparison.
            string copy = new string('a', 1);
            // A null list never matches, even against an empty one.
            Assert.False(StoreSnapshot.Matches(null, new string[0]));
            Assert.False(StoreSnapshot.Matches(new[] { a }, new[] { a, a }));
            Assert.True(StoreSnapshot.Matches(new[] { a }, new[] { a }));
            Assert.False(StoreSnapshot.Matches(new[] { a }, new[] { copy }));
        }

        [Fact]
        public void IndexedListReaderRefusesTypesWithoutIntCountOrMatchingIndexer()
        {
            // An int[] has no public Count property.
            Assert.Throws<MissingMemberException>(delegate { new IndexedListReader<int>(typeof(int[])); });
            Assert.Throws<MissingMemberException>(delegate { new IndexedListReader<int>(typeof(LongCount)); });
            // The List<string> indexer returns string, not int.
            Assert.Throws<MissingMemberException>(delegate { new IndexedListReader<int>(typeof(List<string>)); });
        }

        private sealed class LongCount
        {
            /// <summary>
            /// The count is a long rather than an int, so the reader refuses this type.
            /// </summary>
            public long Count { get { return 0; } }

            public int this[int index] { get { return index; } }
        }
    }
}

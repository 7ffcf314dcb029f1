/*
 * Reads identity fields for squad players out of the engine's UI binding tree, with a worker
 * thread driving work that must run on the main thread. Fetch takes the SquadApi.Gate lock and
 * runs three main-thread steps through UiBridge.OnMain, polling with sleeps and time limits in
 * between. BeginListsOnMain binds the Players lists and CopyListItems clones each person's value.
 * StartCardsOnMain then creates one node per clone and binds PersonPaths under it, and ReadField
 * fills a CardSlot for each answer. The static lists hold one round's shared state, which
 * CleanupOnMain unbinds and removes both before a round starts and in Fetch's finally, while the
 * _round counter turns late callbacks from an earlier round into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using SI.Core;
using ValueChangedCallback = SI.Bindable.Bindings.ValueChangedCallback;

namespace FmFc
{
    /// <summary>
    /// Second source of identity data: the PersonReference objects already present in the UI binding
    /// tree. Each one is copied into a node of our own, and the person's field paths are bound under it.
    /// Every node created here is removed again on the main thread, so nothing outlives one round.
    /// </summary>
    internal static class PersonBind
    {
        /// <summary>Card-level identity paths, read off the child node created under each PersonReference.</summary>
        internal static readonly string[] PersonPaths =
        {
            "Name", "DateOfBirth", "Club", "Club.Name", "ContractClub.Name", "LoanClub.Name", "IsLoanIn",
            "NationalityText", "NationalitiesText", "Height", "Index",
        };

        /// <summary>
        /// Key and name of every node StartCardsOnMain created; CleanupOnMain removes only these
        /// entries, and only when the recorded name carries the FmFcId_ prefix.
        /// </summary>
        private static readonly List<ValueTuple<ulong, string>> OurNodes = new List<ValueTuple<ulong, string>>();
        /// <summary>
        /// One entry per PersonPaths bind, kept so binds still unanswered at cleanup can be unbound
        /// with the same delegate.
        /// </summary>
        private static readonly List<FieldAsk> OurFieldBinds = new List<FieldAsk>();
        /// <summary>
        /// The current round's list binds; Fetch polls whether all of them have Got set.
        /// </summary>
        private static readonly List<ListAsk> OurListBinds = new List<ListAsk>();

        // The first few DateOfBirth reads are logged with their raw shape.
        private static int _dobTypeLogged;

        /// <summary>
        /// Person id and cloned value pairs gathered from every list of the round; the position in
        /// this list becomes the suffix of the node name.
        /// </summary>
        private static readonly List<ValueTuple<int, TypedValue>> CopiedItems = new List<ValueTuple<int, TypedValue>>();
        /// <summary>
        /// Ids already cloned this round, so a person found in both lists is copied once.
        /// </summary>
        private static readonly HashSet<int> CopiedPids = new HashSet<int>();
        /// <summary>
        /// One CardSlot per created node; Fetch polls these slots and takes their cards at the end.
        /// </summary>
        private static readonly List<CardSlot> Slots = new List<CardSlot>();

        // ---------------------------------------------------------------
        // One round's working set (main thread only)
        // ---------------------------------------------------------------
        private sealed class ListAsk
        {
            /// <summary>
            /// The _round value at creation; the callback compares it with the current _round, so
            /// an answer arriving after a newer round began does nothing.
            /// </summary>
            public int Round;
            /// <summary>
            /// True for the human club's own list, which routes Ids into the mine set instead of
            /// opp.
            /// </summary>
            public bool IsMine;
            public ulong Key;
            /// <summary>
            /// Set by the first answer and also by a failed bind, so Got alone does not mean
            /// success; Error tells them apart.
            /// </summary>
            public volatile bool Got;
            public string Path = "";
            public string Error = "";
            /// <summary>
            /// Distinct positive person ids in list order, including people left uncopied by the
            /// budget.
            /// </summary>
            public List<int> Ids = new List<int>();
            /// <summary>
            /// The exact delegate passed to BindOneShot, which UnbindOneShot needs again.
            /// </summary>
            public ValueChangedCallback Cb;
        }

        private sealed class FieldAsk
        {
            /// <summary>
            /// Key returned by BindOneShot; zero means the bind never returned one.
            /// </summary>
            public ulong Key;
            public volatile bool Got;
            public ValueChangedCallback Cb;
        }

        /// <summary>
        /// Per-person accumulator: ReadField writes raw strings into Card and sets the matching Got
        /// flag.
        /// </summary>
        private sealed class CardSlot
        {
            public int Pid;
            public string NodeName = "";
            public ulong NodeKey;
            public Identity.BindingCard Card = new Identity.BindingCard();
            /// <summary>
            /// Incremented once per ReadField call; reaching PersonPaths.Length (11) means every
            /// path answered.
            /// </summary>
            public int GotCount;
            /// <summary>
            /// Club and Index set no flag, so they count only toward GotCount.
            /// </summary>
            public bool GotName, GotDob, GotClubName, GotContractClubName, GotLoanClubName, GotIsLoanIn,
                        GotNat, GotNats, GotHeight;
            /// <summary>
            /// Loan holds when the trimmed IsLoanIn text is "true" in any case or "1"; null or not
            /// yet answered counts as not on loan.
            /// </summary>
            public bool IsLoanTrue => (Card.RawIsLoanIn ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
                || (Card.RawIsLoanIn ?? "").Trim() == "1";
            /// <summary>
            /// Example: name, DOB, ContractClub.Name, NationalitiesText, Height and IsLoanIn
            /// "false" make a card ready; with IsLoanIn "True" it also waits for LoanClub.Name.
            /// </summary>
            public bool CoreReady => GotName && GotDob && (GotClubName || GotContractClubName) && (GotNat || GotNats) && GotHeight
                                     && (!IsLoanTrue || GotLoanClubName);
        }

        // ---------------------------------------------------------------
        // Cleanup (main thread only)
        // ---------------------------------------------------------------
        /// <summary>
        /// Remove every node this module created and unbind our reads. Only remembered nodes are removed,
        /// and the live name is checked against our tag first.
        /// </summary>
        private static int CleanupOnMain(SI.Bindable.Bindings b)
        {
            // Answered one-shot binds are skipped; only still-pending ones with a known key and
            // delegate are unbound, with failures ignored.
            foreach (var la in OurListBinds)
            {
                if (!la.Got && la.Cb != null && la.Key != 0)
                {
                    try { var k = new SI.Bindable.Bindings.Key(la.Key); b.UnbindOneShot(ref k, la.Cb); }
                    catch { }
                }
            }
            OurListBinds.Clear();
            foreach (var fa in OurFieldBinds)
            {
                if (!fa.Got && fa.Cb != null && fa.Key != 0)
                {
                    try { var k = new SI.Bindable.Bindings.Key(fa.Key); b.UnbindOneShot(ref k, fa.Cb); }
                    catch { }
                }
            }
            OurFieldBinds.Clear();
            // Clones from a round cut short are dropped too, so they cannot leak into the next
            // round's nodes.
            CopiedItems.Clear();
            CopiedPids.Clear();

            int removed = 0;
            // Reused as the out target of TryGetNode for every key.
            SI.Bindable.IReadOnlyNode n = default;
            foreach (var tup in OurNodes)
            {
                ulong key = tup.Item1; string name = tup.Item2;
                // Entries without a key or without our prefix are never touched.
                if (key == 0 || string.IsNullOrEmpty(name) || !name.StartsWith("FmFcId_", StringComparison.Ordinal)) continue;
                try
                {
                    var k = new SI.Bindable.Bindings.Key(key);
                    if (b.TryGetNode(ref k, ref n) && n != null)
                    {
                        // The node's current name is checked again; a key whose node no longer
                        // carries the prefix is logged and left in place.
                        string live = ""; try { live = n.Name ?? ""; } catch { }
                        // The count returned here is reported as prevCleaned before a round and as
                        // NodesRemoved at its end.
                        if (live.StartsWith("FmFcId_", StringComparison.Ordinal)) { b.Remove(ref k); removed++; }
                        else Plugin.L.LogWarning("idbind: skip removing key 0x" + key.ToString("X") + " (recorded '" + name + "', live '" + live + "')");
                    }
                }
                catch (Exception ex) { Plugin.L.LogWarning("idbind: removing " + name + " (0x" + key.ToString("X") + "): " + ex.Message); }
            }
            // Cleared even when some removals threw, so each key is attempted once.
            OurNodes.Clear();
            return removed;
        }

        // ---------------------------------------------------------------
        // Main-thread pieces
        // ---------------------------------------------------------------
        private static int _round;

        /// <summary>
        /// Returns null on success or a reason string; round, prevCleaned and allImmediate are set
        /// for the caller.
        /// </summary>
        private static string BeginListsOnMain(ulong humanKey, ulong oppNodeKey, bool askOpponent, HashSet<int> priorityIds, out int round,
            out int prevCleaned, out bool allImmediate)
        {
            round = 0;
            prevCleaned = 0;
            allImmediate = false;
            var b = SquadApi.B();
            if (b == null) return "no BindingSubsystem";
            // Leftovers from an earlier round are removed before new binds go out.
            prevCleaned = CleanupOnMain(b);
            Slots.Clear();
            round = ++_round;
            // The local function below cannot capture the out parameter round, so the round number
            // is copied into a local.
            int curRound = round;

            // Own squad list, read relative to the Human node.
            if (humanKey != 0) TryAskList(humanKey, "Human.Club.MainTeam.Players", true);
            if (askOpponent)
            {
                // Through the Human node when it exists, otherwise through the opponent node's own
                // Players path.
                if (humanKey != 0) TryAskList(humanKey, "Human.Club.MainTeam.NextMatchOpponent.Players", false);
                else if (oppNodeKey != 0) TryAskList(oppNodeKey, "Players", false);
            }
            // BindOneShot can fire during the call when the value is already there, so every list
            // may be answered by now.
            allImmediate = OurListBinds.All(x => x.Got);
            return null;

            void TryAskList(ulong rootKey, string path, bool isMine)
            {
                var la = new ListAsk { Round = curRound, IsMine = isMine, Path = path };
                OurListBinds.Add(la);
                try
                {
                    var root = new SI.Bindable.Bindings.Key(rootKey);
                    Il2CppSystem.ReadOnlySpan<char> pathSpan = Il2CppSystem.MemoryExtensions.AsSpan(path);
                    // Acts only on the first answer and only while this round is still current.
                    ValueChangedCallback cb = new Action<SI.Bindable.Bindings.Key, TypedValue>((k, v) => { if (!la.Got && la.Round == _round) CopyListItems(la, v, priorityIds); });
                    la.Cb = cb;
                    var key = b.BindOneShot(ref root, ref pathSpan, SquadApi.Owner, cb);
                    // The raw key is kept so cleanup can rebuild a Key and unbind.
                    la.Key = key.m_key;
                    // The value may already be present on the node.
                    try
                    {
                        var node = b.GetNode(ref key);
                        // The !la.Got check keeps a value already handled by the callback from
                        // being copied twice.
                        if (node != null && node.Value != null && !la.Got) CopyListItems(la, node.Value, priorityIds);
                    }
                    catch { }
                }
                catch (Exception ex) { la.Got = true; la.Error = "bind failed: " + ex.Message; }
            }
        }

        /// <summary>Collect a list's person ids and clone up to 220 of its values, lineup players first.</summary>
        private static void CopyListItems(ListAsk la, TypedValue v, HashSet<int> priorityIds)
        {
            // Set first, so even a value that turns out not to be a list counts as answered.
            la.Got = true;
            try
            {
                // The list arrives as a ReferenceTypedValue wrapping an IL2CPP List of TypedValue.
                var lst = v?.TryCast<ReferenceTypedValue>()?.m_value?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                if (lst == null) { la.Error = "not a list"; return; }
                var rest = new List<ValueTuple<int, int>>();
                for (int i = 0; i < lst.Count; i++)
                {
                    var tv = lst[i];
                    if (tv == null) continue;
                    var pr = tv.TryCast<ReferenceTypedValue>()?.m_value?.TryCast<FM.UI.PersonReference>();
                    // Entries that are not PersonReference, or whose index is zero or negative,
                    // are skipped.
                    if (pr == null || pr.m_index <= 0) continue;
                    int pid = pr.m_index;
                    // Every valid id is recorded for membership, even if another list already
                    // cloned that person.
                    if (!la.Ids.Contains(pid)) la.Ids.Add(pid);
                    if (CopiedPids.Contains(pid)) continue;
                    // Lineup players are cloned at once with no budget check; everyone else waits
                    // with their list position.
                    if (priorityIds != null && priorityIds.Contains(pid)) { CopiedPids.Add(pid); CopiedItems.Add((pid, TypedValue.CreateCopyFrom(tv))); }
                    else rest.Add((pid, i));
                }
                // The budget caps CopiedItems as a whole, priority clones included. Example: 30
                // lineup clones plus 170 others from the first list leave room for only 20 more
                // non-priority people from the second list.
                int budget = 220;
                foreach (var (pid, idx) in rest)
                {
                    if (CopiedItems.Count >= budget) break;
                    // HashSet.Add returns false for an id already cloned, so no duplicate is
                    // added.
                    if (CopiedPids.Add(pid)) CopiedItems.Add((pid, TypedValue.CreateCopyFrom(lst[idx])));
                }
            }
            catch (Exception ex) { la.Error = ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Create one child "FmFcId_&lt;round&gt;_&lt;i&gt;" per copied person and bind the identity paths
        /// under it.
        /// </summary>
        private static (string why, int nodes, HashSet<int> mine, HashSet<int> opp, List<string> log) StartCardsOnMain(int round)
        {
            var log = new List<string>();
            HashSet<int> mine = null, opp = null;
            var b = SquadApi.B();
            if (b == null) return ("no BindingSubsystem", 0, null, null, log);

            // Abandon whatever is still unanswered BEFORE anything new reaches the engine, so a late
            // answer can only ever be a no-op.
            foreach (var la in OurListBinds)
            {
                // Pending list binds are dropped before any node exists, so a late list answer
                // cannot add clones after this point.
                if (!la.Got && la.Cb != null && la.Key != 0)
                {
                    try { var k = new SI.Bindable.Bindings.Key(la.Key); b.UnbindOneShot(ref k, la.Cb); }
                    catch { }
                }
                // One log line per list: its path, whether it answered or timed out, any error and
                // how many ids it held.
                log.Add(la.Path + ": " + (la.Got ? "答了" : "超时没答") + (la.Error.Length > 0 ? " (" + la.Error + ")" : "") + "，" + la.Ids.Count + " 人");
                // Only answered, error-free lists produce a set; otherwise mine or opp stays null.
                if (la.Got && la.Error.Length == 0)
                {
                    if (la.IsMine) mine = new HashSet<int>(la.Ids);
                    else opp = new HashSet<int>(la.Ids);
                }
            }
            OurListBinds.Clear();

            int created = 0;
            try
            {
                for (int i = 0; i < CopiedItems.Count; i++)
                {
                    var kv = CopiedItems[i];
                    int pid = kv.Item1; TypedValue src = kv.Item2;
                    // Example: round 3, item 5 gives "FmFcId_3_5".
                    string nodeName = "FmFcId_" + round + "_" + i;
                    Il2CppSystem.ReadOnlySpan<char> nameSpan = Il2CppSystem.MemoryExtensions.AsSpan(nodeName);
                    // Creates a named node holding the clone, with the NeverSaved node flag and
                    // the NeverOverwrite set flag.
                    var nk = b.Set(ref nameSpan, src, SI.Bindable.Bindings.NodeFlags.NeverSaved, SI.Bindable.Bindings.SetFlags.NeverOverwrite);
                    // Recorded straight after creation so cleanup can remove the node even if a
                    // later bind throws.
                    OurNodes.Add((nk.m_key, nodeName));
                    created++;

                    var slot = new CardSlot { Pid = pid, NodeName = nodeName, NodeKey = nk.m_key };
                    Slots.Add(slot);

                    // One one-shot bind per identity path, read relative to the new node.
                    foreach (var path in PersonPaths)
                    {
                        var fa = new FieldAsk();
                        ValueChangedCallback cb = new Action<SI.Bindable.Bindings.Key, TypedValue>((k, val) =>
                        {
                            // Same guard as the list callback: first answer only, and only while
                            // this round is current.
                            if (!fa.Got && round == _round)
                            {
                                fa.Got = true;
                                ReadField(slot, path, val);
                            }
                        });
                        fa.Cb = cb;
                        OurFieldBinds.Add(fa);
                        Il2CppSystem.ReadOnlySpan<char> fspan = Il2CppSystem.MemoryExtensions.AsSpan(path);
                        // A local copy, because BindOneShot takes the parent key by ref.
                        var parentKey = nk;
                        var fk = b.BindOneShot(ref parentKey, ref fspan, SquadApi.Owner, cb);
                        fa.Key = fk.m_key;
                        try
                        {
                            var node = b.GetNode(ref fk);
                            // Reads a value already present, as with the lists; fa.Got stops the
                            // callback from reading it again.
                            if (node != null && node.Value != null && !fa.Got) { fa.Got = true; ReadField(slot, path, node.Value); }
                        }
                        catch { }
                    }
                }
                // mine or opp is null when its list was not asked, failed, or timed out.
                return (null, created, mine, opp, log);
            }
            catch (Exception ex) { CleanupOnMain(b); return ("create/bind FmFcId_ failed: " + ex.Message, created, mine, opp, log); }
            finally { CopiedItems.Clear(); CopiedPids.Clear(); }
        }

        // ---------------------------------------------------------------
        // Value read-out
        // ---------------------------------------------------------------
        /// <summary>
        /// Turn a single value into a display string: plain values via AsString, strings unmarshalled,
        /// record references as "Type index=N", anything else by its ToString.
        /// </summary>
        private static string ScalarString(TypedValue v)
        {
            // Used for the field values of a record inside ReadField.
            if (v == null) return "";
            try
            {
                var rv = v.TryCast<ReferenceTypedValue>();
                if (rv == null) return v.AsString() ?? "";
                var o = rv.m_value;
                if (o == null) return "";
                string t = o.GetIl2CppType()?.FullName ?? "";
                if (t == "System.String")
                    return Il2CppInterop.Runtime.IL2CPP.Il2CppStringToManaged(o.Pointer) ?? "";
                // The engine's null marker reads as an empty string.
                if (t == "SI.Bindable.NullReference") return "";
                var dr = o.TryCast<FM.UI.DatabaseRecordReference>();
                // Keeps only the last segment of the type name: a type A.B.Club with index 7 gives
                // "Club index=7"; with no dot, LastIndexOf is -1 and the whole name is kept.
                if (dr != null) return t.Substring(t.LastIndexOf('.') + 1) + " index=" + dr.m_index;
                return o.ToString() ?? t;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Grab every public property and non-null field off a date object. Emits "Prop=value" (up to
        /// eight) into diagParts and fills the passed dictionary with all of them.
        /// </summary>
        private static void InspectDateObject(object target, Dictionary<string, string> into, List<string> diagParts)
        {
            // Null input leaves both collections unchanged.
            if (target == null) return;
            try
            {
                var ot = target.GetType();
                foreach (var pi in ot.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                {
                    // Indexers need arguments and cannot be read this way.
                    if (pi.GetIndexParameters().Length > 0) continue;
                    string n = pi.Name;
                    // Skips the interop wrapper's own plumbing members.
                    if (n == "Pointer" || n == "ObjectClass" || n == "WasCollected") continue;
                    object val = null; try { val = pi.GetValue(target); } catch { }
                    if (val == null) continue;
                    string s = val.ToString() ?? "";
                    // Every non-null member goes into the dictionary; a field with the same name
                    // as a property overwrites it because fields are read second.
                    into[n] = s;
                    // The cap of eight counts entries already in diagParts, for properties and
                    // fields together.
                    if (diagParts.Count < 8) diagParts.Add(n + "=" + s);
                }
                foreach (var fi in ot.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                {
                    object val = null; try { val = fi.GetValue(target); } catch { }
                    if (val == null) continue;
                    string s = val.ToString() ?? "";
                    into[fi.Name] = s;
                    if (diagParts.Count < 8) diagParts.Add(fi.Name + "=" + s);
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns one bound value into a string and stores it on the slot's card by path, while for
        /// DateOfBirth it may also keep the value's members as a name-to-value dictionary.
        /// </summary>
        private static void ReadField(CardSlot slot, string path, TypedValue v)
        {
          try
          {
            string val = "";
            Dictionary<string, string> dobRecord = null;
            if (v != null)
            {
                // A plain value has no ReferenceTypedValue wrapper; reference values go to the
                // else branch.
                var rv = v.TryCast<ReferenceTypedValue>();
                if (rv == null)
                {
                    // Plain value: AsString() is the engine's own stringification.
                    try { val = v.AsString() ?? ""; } catch { }
                    // ToString is the fallback when AsString yields nothing.
                    if (val.Length == 0) { try { val = v.ToString() ?? ""; } catch { } }
                    if (path == "DateOfBirth")
                    {
                        string ilt = ""; try { ilt = v.GetIl2CppType()?.FullName ?? v.GetType().FullName ?? ""; } catch { }
                        // Only a DOB text that Identity.TryParseDate rejects gets its members
                        // collected.
                        if (!Identity.TryParseDate(val, out _))
                        {
                            dobRecord = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            var diag = new List<string>();
                            // Unbox the wrapper one level down before inspecting.
                            try
                            {
                                // Looks for a public Value property through reflection and
                                // inspects that inner object when present, otherwise the wrapper
                                // itself.
                                object inner = v.GetType().GetProperty("Value", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(v);
                                if (inner != null) InspectDateObject(inner, dobRecord, diag);
                                else InspectDateObject(v, dobRecord, diag);
                            }
                            catch { }
                            // Both log branches share one counter: odd values are logged while it
                            // is below 4, parsed samples only while it is below 2, so two early
                            // logs of either kind end the samples.
                            if (_dobTypeLogged < 4)
                            {
                                _dobTypeLogged++;
                                Plugin.L.LogInfo("idbind DateOfBirth non-standard value #" + _dobTypeLogged
                                    + ": il2cppType=" + ilt + " clrType=" + v.GetType().FullName
                                    + " raw=[" + val + "] members=[" + string.Join(",", diag) + "]");
                            }
                        }
                        else if (_dobTypeLogged < 2)
                        {
                            _dobTypeLogged++;
                            Plugin.L.LogInfo("idbind DateOfBirth sample #" + _dobTypeLogged + ": il2cppType=" + ilt + " raw=[" + val + "]");
                        }
                    }
                }
                else
                {
                    var o = rv.m_value;
                    if (o != null)
                    {
                        string t = ""; try { t = o.GetIl2CppType()?.FullName ?? ""; } catch { }
                        if (t == "System.String")
                        {
                            // IL2CPP strings are converted to managed strings through their
                            // pointer.
                            try { val = Il2CppInterop.Runtime.IL2CPP.Il2CppStringToManaged(o.Pointer) ?? ""; } catch { }
                        }
                        else if (t == "SI.Bindable.NullReference")
                        {
                            val = "";
                        }
                        else
                        {
                            var dr = o.TryCast<FM.UI.DatabaseRecordReference>();
                            if (dr != null)
                            {
                                // Same "Type index=N" form as ScalarString.
                                val = t.Substring(t.LastIndexOf('.') + 1) + " index=" + dr.m_index;
                            }
                            else
                            {
                                // A record: dump up to 30 of its fields, keyed by the engine's property names.
                                SI.Core.Record rec = null;
                                try { rec = o.TryCast<SI.Core.Record>(); } catch { }
                                if (rec != null)
                                {
                                    var kv = new List<ValueTuple<string, string>>();
                                    if (path == "DateOfBirth") dobRecord = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                    // The record is read as its dictionary from property id to
                                    // value.
                                    Il2CppSystem.Collections.Generic.Dictionary<uint, TypedValue> fields = rec;
                                    var en = fields.GetEnumerator();
                                    int taken = 0;
                                    // MoveNext runs before the count check, so at most 30 entries
                                    // are taken; on the 31st the enumerator advances but the entry
                                    // is dropped.
                                    while (en.MoveNext() && taken++ < 30)
                                    {
                                        var f = en.Current;
                                        string name = SquadApi.PropName(f.Key);
                                        // An id with no known name is written in hex instead.
                                        if (name.Length == 0) name = f.Key.ToString("X");
                                        string val2 = ScalarString(f.Value);
                                        kv.Add((name, val2));
                                        if (dobRecord != null) dobRecord[name] = val2;
                                    }
                                    // Example shape: "record{a=1,b=2}", in enumeration order.
                                    val = "record{" + string.Join(",", kv.Select(p => p.Item1 + "=" + p.Item2)) + "}";
                                }
                                else if (path == "DateOfBirth")
                                {
                                    // Not a record and not a scalar we understand: dump its members rather than stringify.
                                    dobRecord = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                    var diag = new List<string>();
                                    InspectDateObject(o, dobRecord, diag);
                                    // The member dump is appended to the object's ToString text,
                                    // or to its type name when ToString is null.
                                    val = (o.ToString() ?? t);
                                    if (diag.Count > 0) val += " {" + string.Join(",", diag) + "}";
                                }
                                else val = o.ToString() ?? t;
                            }
                        }
                    }
                }
            }

            var crd = slot.Card;
            // Counted before the switch for every path, so Club and Index also advance GotCount.
            slot.GotCount++;
            switch (path)
            {
                case "Name": crd.RawName = val; slot.GotName = true; break;
                case "Club": crd.RawClub = val; break;
                case "ContractClub.Name": crd.RawContractClubName = val; slot.GotContractClubName = true; break;
                case "NationalitiesText": crd.RawNationalitiesText = val; slot.GotNats = true; break;
                case "DateOfBirth": crd.RawDateOfBirth = val;
                    // Keep the record's own members too, so a date can be taken from any of them.
                    if (dobRecord != null && dobRecord.Count > 0) crd.DobRecord = dobRecord;
                    slot.GotDob = true; break;
                case "Club.Name": crd.RawClubName = val; slot.GotClubName = true; break;
                case "LoanClub.Name": crd.RawLoanClubName = val; slot.GotLoanClubName = true; break;
                case "IsLoanIn": crd.RawIsLoanIn = val; slot.GotIsLoanIn = true; break;
                case "NationalityText": crd.RawNationalityText = val; slot.GotNat = true; break;
                case "Height": crd.RawHeight = val; slot.GotHeight = true; break;
                case "Index": crd.RawIndex = val; break;
            }
          }
          catch (Exception ex) { Plugin.L.LogWarning("idbind ReadField #" + slot.Pid + " " + path + ": " + ex.Message); }
        }

        /// <summary>
        /// Binds run on the main thread; this (worker) thread waits for the answers in between.
        /// Everything created is removed again before returning.
        /// </summary>
        internal static PersonBindBatch Fetch(LineupCapture cap, bool askOpponent)
        {
            // Early exits return a batch with WhyNot set and Asked still false.
            var batch = new PersonBindBatch();
            if (cap == null) { batch.WhyNot = "没有阵容数据"; return batch; }
            // A cached lineup means the UI is closed, so there is no binding tree to read.
            if (cap.Cached) { batch.WhyNot = "使用的是缓存阵容（界面已关闭），跳过绑定层读取"; return batch; }
            // A round needs the Human node, or the opponent node when the opponent is asked for.
            if (cap.HumanParentKey == 0 && !(askOpponent && cap.OpponentNodeKey != 0))
            { batch.WhyNot = "界面绑定树里没有找到 Human 节点"; return batch; }

            // Lineup player ids are cloned first, ahead of the budget.
            var priorityIds = new HashSet<int>(cap.Slots.Where(s => s.Player > 0).Select(s => s.Player));
            // Serializes Fetch with other holders of SquadApi.Gate, since the round state is
            // static.
            lock (SquadApi.Gate)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    int round = 0, prevCleaned = 0;
                    bool listsDone = false;
                    // The out values are written to locals captured by the lambda and read after
                    // OnMain returns.
                    string why = UiBridge.OnMain(() =>
                        BeginListsOnMain(cap.HumanParentKey, cap.OpponentNodeKey, askOpponent, priorityIds, out round, out prevCleaned, out listsDone), 4000);
                    batch.Round = round; batch.Asked = true;
                    if (prevCleaned > 0) batch.Log.Add("开轮前清理上一轮残留 FmFcId_ 节点 " + prevCleaned + " 个");
                    if (why != null) { batch.WhyNot = why; batch.Log.Add("开轮失败: " + why); return batch; }

                    // Polls the lists every 60 ms on the main thread until all answer or 1200 ms
                    // have passed since the stopwatch started.
                    while (!listsDone && sw.ElapsedMilliseconds < 1200)
                    {
                        Thread.Sleep(60);
                        listsDone = UiBridge.OnMain(() => OurListBinds.All(x => x.Got), 3000);
                    }

                    // Runs even if some lists never answered; StartCardsOnMain unbinds those
                    // first.
                    var (why2, nodes, mine, opp, log) = UiBridge.OnMain(() => StartCardsOnMain(round), 4000);
                    batch.NodesCreated = nodes;
                    batch.MineSquadIds = mine;
                    batch.OppSquadIds = opp;
                    batch.Log.AddRange(log);
                    if (why2 != null) { batch.WhyNot = why2; batch.Log.Add(why2); return batch; }
                    // No nodes means neither list yielded a person reference.
                    if (nodes == 0)
                    {
                        batch.WhyNot = "两个 Players 列表都没有返回 PersonReference";
                        return batch;
                    }

                    // Wait until every card answered every path, or all cards have held their core
                    // fields for 160 ms, or 3.8 s have passed.
                    long coreReadySince = 0;
                    // Example: if every card is core-ready at 900 ms, coreReadySince becomes 900
                    // and the first check at or after 1060 ms ends the loop; coreReadySince is not
                    // reset if a later check fails.
                    while (sw.ElapsedMilliseconds < 3800)
                    {
                        var (allAnswered, allCore) = UiBridge.OnMain(() =>
                            (Slots.All(s => s.GotCount >= PersonPaths.Length), Slots.All(s => s.CoreReady)), 3000);
                        if (allAnswered) break;
                        if (allCore)
                        {
                            if (coreReadySince == 0) coreReadySince = sw.ElapsedMilliseconds;
                            if (sw.ElapsedMilliseconds - coreReadySince >= 160) break;
                        }
                        if (sw.ElapsedMilliseconds >= 3800) break;
                        Thread.Sleep(80);
                    }

                    // Only cards with at least one core flag and AnyAnswered are kept, keyed by
                    // person id.
                    UiBridge.OnMain(() =>
                    {
                        foreach (var s in Slots)
                            if ((s.GotName || s.GotDob || s.GotClubName || s.GotContractClubName || s.GotNat || s.GotNats || s.GotHeight) && s.Card.AnyAnswered)
                                batch.Cards[s.Pid] = s.Card;
                        return 0;
                    }, 3000);
                }
                catch (Exception ex)
                {
                    // A failure keeps the partial batch, and cleanup still runs in finally.
                    batch.WhyNot = ex.GetType().Name + ": " + ex.Message;
                    batch.Log.Add("异常: " + batch.WhyNot);
                    Plugin.L.LogWarning("PersonBind.Fetch: " + ex);
                }
                finally
                {
                    try
                    {
                        // Cleanup always runs, also clearing Slots so the next round starts empty.
                        batch.NodesRemoved = UiBridge.OnMain(() =>
                        {
                            var b = SquadApi.B();
                            int n = b != null ? CleanupOnMain(b) : 0;
                            Slots.Clear();
                            return n;
                        }, 5000);
                    }
                    catch (Exception ex) { Plugin.L.LogWarning("PersonBind cleanup error: " + ex.Message); }
                    // Covers the whole round, cleanup included.
                    batch.ElapsedMs = sw.ElapsedMilliseconds;
                    Plugin.L.LogInfo("idbind round #" + batch.Round + ": nodes " + batch.NodesCreated + " created / " + batch.NodesRemoved + " removed, cards " + batch.Cards.Count + ", mineList " + (batch.MineSquadIds?.Count.ToString() ?? "null") + ", oppList " + (batch.OppSquadIds?.Count.ToString() ?? "null") + ", " + batch.ElapsedMs + " ms" +
                                      (batch.WhyNot != null ? ", whyNot=" + batch.WhyNot : ""));
                    foreach (var l in batch.Log) Plugin.L.LogInfo("idbind: " + l);
                    foreach (var kv in batch.Cards)
                    {
                        var c = kv.Value;
                        // One line per kept card with every raw string as read.
                        Plugin.L.LogInfo("idbind raw #" + kv.Key + ": Index=[" + c.RawIndex + "] Name=[" + c.RawName + "] DOB=[" + c.RawDateOfBirth + "] Club=[" + c.RawClub + "] Club.Name=[" + c.RawClubName + "] ContractClub.Name=[" + c.RawContractClubName + "] LoanClub.Name=[" + c.RawLoanClubName + "] IsLoanIn=[" + c.RawIsLoanIn + "] Nat=[" + c.RawNationalityText + "] Nats=[" + c.RawNationalitiesText + "] Height=[" + c.RawHeight + "]");
                    }
                }
            }
            return batch;
        }
    }
}

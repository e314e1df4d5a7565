/*
 * Records bounded timing, queue, ping and ownership diagnostics in a BepInEx plugin. On a reviewed
 * dedicated-server build it may also run extra rounds of the game's send cycle after each native
 * one. Awake checks the game and network version in two tiers: polling-only observation, or
 * Harmony hooks on the send cycle, the per-peer send and the world save. Update drives the rest
 * each frame: it resets state when the ZNet instance changes, rechecks network-mod overlap and
 * samples peers each second, and writes a report at the configured interval. Hook callbacks feed
 * timestamps into shared RunningStats windows, and each report empties them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolvaVik.ServerSync
{
    /// <summary>
    /// Static hook classes reach this single instance through Current and do nothing while it is
    /// null.
    /// </summary>
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so ForeignOwner can tell this plugin's patches
        /// from other mods' patches, and CheckConflicts skips it by GUID.
        /// </summary>
        public const string PluginId = "com.selmelor.serversync";
        public const string PluginName = "SolvaVik ServerSync";
        public const string PluginVersion = "1.0.6";
        internal static Plugin Current;

        private ConfigEntry<SyncMode> mode;
        private ConfigEntry<bool> diagnostics;
        private ConfigEntry<int> reportSeconds;
        private ConfigEntry<int> maxCalls;
        private ConfigEntry<float> budgetMs;
        private ConfigEntry<float> maxFrameMs;
        private ConfigEntry<float> saveCooldownSeconds;
        private Harmony harmony;
        private BiomeWeatherPerformance biomeWeather;
        /// <summary>
        /// bindingsReady is set only after every patch is installed. observationReady allows
        /// polling diagnostics only, and it is also true on builds that get no native hooks.
        /// </summary>
        private bool bindingsReady;
        private bool observationReady;
        private bool ownershipFaulted;
        private bool wasTeleporting;
        /// <summary>
        /// Reset to -1000 so the three-second portal-arrival window in MeasureFrame cannot match
        /// before a real portal end.
        /// </summary>
        private double recentPortalEnd;
        private double nextSpikeLog;
        private ConfigEntry<float> spikeThreshold;
        private bool schedulerCompatible;
        /// <summary>
        /// schedulerFaulted, diagnosticFaulted and ownershipFaulted are only ever set and never
        /// cleared, so each stays off until the plugin reloads. overlappingPatches and
        /// otherNetworkPlugin are recomputed on every CheckConflicts call.
        /// </summary>
        private bool schedulerFaulted;
        private bool overlappingPatches;
        private bool otherNetworkPlugin;
        private bool diagnosticFaulted;
        private bool isServer;
        private bool isDedicated;
        private ZNet lastNet;
        private double nextReport;
        private double nextPeerSample;
        private double nextConflictCheck;
        private long extraCalls;
        private long reportSerial;
        /// <summary>
        /// Starts far in the past so the post-save pause in AfterNativeCycle is inactive until a
        /// save has actually finished.
        /// </summary>
        private double lastSave = -1e6;
        private readonly OwnershipObservation ownership = new OwnershipObservation();
        /// <summary>
        /// Now is in seconds, while Elapsed below returns milliseconds from a raw Stopwatch
        /// timestamp.
        /// </summary>
        internal static double Now { get { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; } }
        internal bool Measuring { get { return observationReady && diagnostics.Value && !diagnosticFaulted; } }
        /// <summary>
        /// Every gate must hold. It is re-read on each loop pass in AfterNativeCycle, so a gate
        /// that changes mid-update stops further rounds.
        /// </summary>
        private bool ExtraEnabled { get { return bindingsReady && schedulerCompatible && !schedulerFaulted && !overlappingPatches && !otherNetworkPlugin && isServer && isDedicated && mode.Value == SyncMode.BoundedScheduler; } }
        /// <summary>
        /// Per thread, and true only around the extra SendCycle.Invoke, so a nested
        /// AfterNativeCycle reached during that invoke returns at once instead of starting more
        /// rounds.
        /// </summary>
        [ThreadStatic] internal static bool ExtraInvocation;
        internal static MethodInfo SendCycle, SendOne, SaveWorld;
        internal static FieldInfo NextPeer, ZdoPeers, WrappedPeer;
        /// <summary>
        /// One shared argument array that passes a delta time of zero to each extra cycle.
        /// </summary>
        private static readonly object[] ZeroDt = new object[] { 0f };
        internal static readonly BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Peers are labelled peer1, peer2 and so on in first-seen order. The counter restarts at 1
        /// when the ZNet instance changes, so no identifying data reaches the log.
        /// </summary>
        private int nextLabel = 1;
        /// <summary>
        /// Empty so the first Update always logs the effective mode.
        /// </summary>
        private string lastEffectiveState = string.Empty;
        private readonly RunningStats frames = new RunningStats();
        private readonly RunningStats cycles = new RunningStats();
        private readonly RunningStats saveDispatch = new RunningStats();
        /// <summary>
        /// Keyed by peer object reference. GetStats caps it at 128 entries, and SamplePeers drops
        /// peers that have left.
        /// </summary>
        private readonly Dictionary<ZNetPeer, PeerStats> peers = new Dictionary<ZNetPeer, PeerStats>();
        /// <summary>
        /// Per-peer counters. Report clears the timing windows and counters after each line, while
        /// Label, Transport and LastQueue persist.
        /// </summary>
        internal sealed class PeerStats
        {
            internal string Label;
            internal int QueuePeak;
            internal int LastQueue;
            internal long QueueLimitedAttempts;
            internal long CallsWithoutData;
            internal string Transport;
            internal double NextTransportSample;
            internal TransportReading TransportReading = TransportReading.Unavailable("none", "not-sampled");
            internal readonly RunningStats PingWindow = new RunningStats();
            internal readonly RunningStats SendDuration = new RunningStats();
            internal readonly RunningStats VisitGap = new RunningStats();
            /// <summary>
            /// Stopwatch ticks at the previous send start for this peer, 0 before the first one.
            /// The difference between successive starts feeds VisitGap.
            /// </summary>
            internal long LastCycleStart;
        }
        private void Awake()
        {
            Current = this;
            mode = Config.Bind("General", "Mode", SyncMode.Observe, "Observe changes no sending decisions. BoundedScheduler is an UNVALIDATED dedicated-server experiment. Restart after editing.");
            diagnostics = Config.Bind("Diagnostics", "Enabled", true, "Record bounded summary lines in BepInEx/LogOutput.log. No player names, account IDs or IPs are emitted by this plugin.");
            // AcceptableValueRange bounds each setting. SchedulingRules.MayStep still rechecks the
            // call and budget limits itself.
            reportSeconds = Config.Bind("Diagnostics", "ReportIntervalSeconds", 10, new ConfigDescription("Summary interval, seconds.", new AcceptableValueRange<int>(5, 120)));
            maxCalls = Config.Bind("Scheduler", "MaxNativeCallsPerUpdate", 2, new ConfigDescription("Includes the original call. Never starts another round in the same update. Ignored in Observe.", new AcceptableValueRange<int>(1, 3)));
            budgetMs = Config.Bind("Scheduler", "StartBudgetMilliseconds", 2f, new ConfigDescription("Do not START another native call after this elapsed budget. A native call can overrun it; it cannot be interrupted.", new AcceptableValueRange<float>(0.1f, 5.0f)));
            maxFrameMs = Config.Bind("Scheduler", "SkipExtraCallsAboveFrameMilliseconds", 100f, new ConfigDescription("Do not add work on an already slow frame.", new AcceptableValueRange<float>(20f, 500f)));
            saveCooldownSeconds = Config.Bind("Scheduler", "PauseAfterSaveDispatchSeconds", 2f, new ConfigDescription("Pause additional work briefly after SaveWorld returns. This is not whole-save timing.", new AcceptableValueRange<float>(0f, 30f)));
            spikeThreshold = Config.Bind("Diagnostics", "SpikeMilliseconds", 75f, new ConfigDescription("Log an individual frame spike above this duration.", new AcceptableValueRange<float>(30f, 500f)));
            try
            {
                string gameVersion = Version.CurrentVersion.ToString();
                uint network = ReadRuntimeNetworkVersion();
                // On an unrecognised version nothing is hooked and observationReady stays false,
                // so Update returns immediately every frame.
                if (!CompatibilityRules.AllowsObservation(gameVersion, network))
                {
                    Logger.LogWarning("[BRIDARIO] Unsupported game/network version. No native hooks installed. game=" + gameVersion + " network=" + network + ". Reviewed native targets: 1.0.16/40, 1.0.17/40, 1.0.20/41 and 1.0.21/41. Polling target: 1.0.30/42.");
                    return;
                }
                observationReady = true;
                // Second tier: the version allows polling diagnostics but not native hooks, so
                // bindingsReady stays false and no extra rounds can run.
                if (!CompatibilityRules.IsSupported(gameVersion, network))
                {
                    // Weather tuning starts only in this branch and only when a graphics device
                    // exists, so headless processes skip it.
                    if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) TryInitializeBiomeWeather();
                    Logger.LogInfo("[BRIDARIO] " + PluginVersion + " loaded. game=" + gameVersion + " network=" + network + " diagnostic_mode=observe native_scheduler=disabled-unreviewed-build.");
                    return;
                }
                // Must run before Patch, which reads the static method fields it fills in.
                BindNativeMethods();
                schedulerCompatible = true;
                harmony = new Harmony(PluginId);
                Patch(SendCycle, typeof(CycleHooks));
                Patch(SendOne, typeof(SendHooks));
                // Without a save hook, lastSave never moves, so the post-save pause never applies.
                if (SaveWorld != null) Patch(SaveWorld, typeof(SaveHooks));
                bindingsReady = true;
                // Runs at once so any overlap is known before the first Update could allow extra
                // rounds.
                CheckConflicts();
                Logger.LogInfo("[BRIDARIO] " + PluginVersion + " loaded. game=" + gameVersion + " network=" + network + " configured_mode=" + mode.Value + " native_scheduler_guard=" + schedulerCompatible + " compatibility_checks=version-and-signatures compat=reviewed-1.0.16-1.0.17-1.0.20-1.0.21 mod_admission_enforcement=NOT_IMPLEMENTED. No queue limits, ownership, inventories or save contents are modified.");
            }
            catch (Exception ex)
            {
                // Clears both readiness flags so Update does nothing, marks the scheduler faulted
                // for good, and removes any patches already applied.
                bindingsReady = false;
                observationReady = false;
                schedulerFaulted = true;
                if (harmony != null) harmony.UnpatchAll(PluginId);
                Logger.LogError("[BRIDARIO] Initialization failed; this plugin's hooks were removed. " + ex);
            }
        }

        private void TryInitializeBiomeWeather()
        {
            try
            {
                biomeWeather = new BiomeWeatherPerformance(Config, Logger);
                Logger.LogInfo("[BRIDARIO] Biome weather optimization available on this client.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[BRIDARIO] Biome weather optimization unavailable: " + ex.Message);
            }
        }
        /// <summary>
        /// A const field is read with GetRawConstantValue and a static field with GetValue. A
        /// missing field throws into Awake's catch.
        /// </summary>
        private static uint ReadRuntimeNetworkVersion()
        {
            FieldInfo field = typeof(Version).GetField("c_networkVersion", BindingFlags.Public | BindingFlags.Static);
            if (field == null) throw new InvalidOperationException("Version.c_networkVersion was not found.");
            return Convert.ToUInt32(field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Copies the resolved members into statics shared by the hooks, AfterNativeCycle and
        /// GetStats. Any exception propagates to Awake's catch.
        /// </summary>
        private static void BindNativeMethods()
        {
            NativeBindings native = NativeBindings.Resolve(typeof(ZDOMan), typeof(ZNet), typeof(ZNetPeer));
            SendCycle = native.SendCycle; SendOne = native.SendOne; SaveWorld = native.SaveWorld;
            NextPeer = native.NextPeer; ZdoPeers = native.ZdoPeers; WrappedPeer = native.WrappedPeer;
        }
        /// <summary>
        /// Hook types are expected to expose static methods named Prefix and Postfix.
        /// </summary>
        private void Patch(MethodInfo method, Type hooks)
        {
            harmony.Patch(method,
                prefix: new HarmonyMethod(hooks, "Prefix"),
                postfix: new HarmonyMethod(hooks, "Postfix"));
        }
        internal static double Elapsed(long start) { return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency; }
        /// <summary>
        /// The first matching reason wins. For example, Observe mode on a dedicated server with an
        /// overlapping mod reports just "observe".
        /// </summary>
        private string EffectiveState()
        {
            if (!bindingsReady) return observationReady ? "observe:polling" : "inactive";
            if (mode.Value == SyncMode.Observe) return "observe";
            if (!isServer || !isDedicated) return "observe:not-dedicated-server";
            if (!schedulerCompatible) return "observe:method-guard-failed";
            if (schedulerFaulted) return "observe:scheduler-fault";
            if (overlappingPatches || otherNetworkPlugin) return "observe:network-overlap";
            return "bounded-scheduler:experimental";
        }
        private void Update()
        {
            if (!observationReady) return;
            try
            {
                ZNet net = ZNet.instance;
                // A new or vanished ZNet instance means a new session, so all windows, labels,
                // timers and counters restart and the next report is one interval away.
                if (net != lastNet)
                {
                    lastNet = net;
                    peers.Clear(); ownership.Reset(); wasTeleporting = false; recentPortalEnd = -1000; nextSpikeLog = 0; nextPeerSample = 0; nextLabel = 1; frames.Reset(); cycles.Reset(); saveDispatch.Reset(); extraCalls = 0; lastSave = -1e6; nextReport = Now + reportSeconds.Value;
                }
                isServer = net != null && net.IsServer();
                isDedicated = net != null && net.IsDedicated();
                // Weather ticks with true only while connected and not a dedicated server.
                if (biomeWeather != null) biomeWeather.Tick(net != null && !isDedicated);
                if (net == null) return;
                if (Measuring) MeasureFrame();
                double now = Now;
                // Conflict checks run only when hooks exist, at most once per second.
                if (bindingsReady && now >= nextConflictCheck) { nextConflictCheck = now + 1; CheckConflicts(); }
                string effective = EffectiveState();
                if (effective != lastEffectiveState) { Logger.LogInfo("[BRIDARIO] effective_mode=" + effective); lastEffectiveState = effective; }
                if (Measuring)
                {
                    // Peer and ownership sampling run at most once per second. Reports run once
                    // per ReportIntervalSeconds.
                    if (now >= nextPeerSample) { nextPeerSample = now + 1; SamplePeers(net); SampleOwnership(); }
                    if (now >= nextReport) { nextReport = now + reportSeconds.Value; Report(net); }
                }
            }
            catch (Exception ex) { DiagnosticFault(ex); }
        }
        private void MeasureFrame()
        {
            // Unscaled frame time in milliseconds, so game-time scaling does not distort it.
            double frame = Time.unscaledDeltaTime * 1000;
            frames.Add(frame);
            double now = Now;
            Player p = Player.m_localPlayer;
            // Always false on a dedicated server, where there is no local player to teleport.
            bool teleporting = !isDedicated && p != null && p.IsTeleporting();
            // Logs only the transitions. A transition to not-teleporting stamps recentPortalEnd
            // for the arrival phase.
            if (teleporting != wasTeleporting) { Logger.LogInfo("[BRIDARIO] utc=" + DateTime.UtcNow.ToString("O") + " event=" + (teleporting ? "portal-begin" : "portal-end")); if (!teleporting) recentPortalEnd = now; wasTeleporting = teleporting; }
            // At most one spike line per second. Nothing is logged when there is neither a local
            // player nor a tracked peer.
            if (frame >= spikeThreshold.Value && now >= nextSpikeLog && (p != null || peers.Count > 0))
            {
                nextSpikeLog = now + 1;
                // For example, a 120 ms frame 2 s after a portal ends is tagged portal-arrival; at
                // 4 s it is tagged gameplay.
                string phase = teleporting ? "portal-loading" : now - recentPortalEnd < 3 ? "portal-arrival" : "gameplay";
                Logger.LogInfo(FormattableString.Invariant($"[BRIDARIO] utc={DateTime.UtcNow:O} event=frame-spike role={(isServer ? "server" : "client")} phase={phase} frame_ms={frame:F2}"));
            }
        }
        private void SampleOwnership()
        {
            if (ownershipFaulted || ZDOMan.instance == null) return;
            try
            {
                // The callback maps an owner id to a tracked peer's label by linear search, or to
                // "other-peer" if the id is not tracked.
                ownership.Sample(ZDOMan.GetSessionID(), owner =>
                {
                    foreach (var pair in peers) if (pair.Key.m_uid == owner) return pair.Value.Label;
                    return "other-peer";
                });
            }
            catch (Exception ex)
            {
                // One failure turns ownership sampling off for the rest of the run and clears what
                // was gathered.
                ownershipFaulted = true; ownership.Reset();
                Logger.LogWarning("[BRIDARIO] Enemy ownership sampling unavailable: " + ex.GetBaseException().Message);
            }
        }
        private void CheckConflicts()
        {
            // An unresolved method counts as a foreign owner, which keeps the scheduler off.
            bool foreignOwners = ForeignOwner(SendCycle) || ForeignOwner(SendOne);
            bool networkPlugin = false;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Metadata.GUID == PluginId) continue;
                string identity = (info.Metadata.GUID + " " + info.Metadata.Name).ToLowerInvariant();
                // Detection is by substring of the lowercased GUID and name, plus an exact name
                // match on "Network".
                if (identity.Contains("ghettonetwork") || identity.Contains("vbnettweaks") || identity.Contains("valheimplus") || info.Metadata.Name.Equals("Network", StringComparison.OrdinalIgnoreCase)) { networkPlugin = true; break; }
            }
            // && binds tighter than ||, so the warning fires only when an overlap newly appears,
            // not on every one-second recheck.
            if (!overlappingPatches && foreignOwners || !otherNetworkPlugin && networkPlugin)
            {
                var owners = new List<string>();
                AddForeignOwners(SendCycle, owners); AddForeignOwners(SendOne, owners);
                Logger.LogWarning("[BRIDARIO] Networking overlap detected. Additional scheduling is disabled. Existing mods were not removed. owners=" + (owners.Count == 0 ? "name-detected-network-plugin" : string.Join(",", owners.ToArray())));
            }
            overlappingPatches = foreignOwners;
            otherNetworkPlugin = networkPlugin;
        }
        /// <summary>
        /// Returns true for a null method or for any patch owner other than this plugin.
        /// </summary>
        private static bool ForeignOwner(MethodBase method)
        { if (method == null) return true; Patches p = Harmony.GetPatchInfo(method); if (p == null) return false; foreach (string owner in p.Owners) if (owner != PluginId) return true; return false; }
        private static void AddForeignOwners(MethodBase method, List<string> owners)
        { if (method == null) return; Patches p = Harmony.GetPatchInfo(method); if (p == null) return; foreach (string owner in p.Owners) if (owner != PluginId && !owners.Contains(owner)) owners.Add(owner); }
        /// <summary>
        /// A start of 0 means no timestamp was taken. Nested calls made during an extra round are
        /// ignored so they neither count as cycles nor recurse.
        /// </summary>
        internal void AfterNativeCycle(ZDOMan instance, long start)
        {
            if (start == 0 || ExtraInvocation) return;
            double cycleMs = Elapsed(start);
            if (Measuring) cycles.Add(cycleMs);
            if (!ExtraEnabled) return;
            // Counts the native call that just finished. With MaxNativeCallsPerUpdate at 2, at
            // most one extra round runs.
            int callsThisUpdate = 1;
            while (true)
            {
                int nextPeer; int peerCount;
                try
                {
                    // Re-read on each pass because every extra cycle advances the game's own peer
                    // cursor.
                    nextPeer = (int)NextPeer.GetValue(instance);
                    var list = ZdoPeers.GetValue(instance) as System.Collections.IList;
                    peerCount = list == null ? 0 : list.Count;
                }
                catch (Exception ex)
                {
                    schedulerFaulted = true;
                    Logger.LogError("[BRIDARIO] Scheduler field access failed; disabled until restart. " + ex);
                    break;
                }
                // Elapsed(start) is measured from the original cycle's start, so its own duration
                // uses up the budget. With a 2 ms budget and a 1.5 ms native cycle, one more round
                // may start; a 2.1 ms cycle allows none.
                if (!SchedulingRules.MayStep(nextPeer, peerCount, callsThisUpdate, maxCalls.Value, Elapsed(start), budgetMs.Value, Time.unscaledDeltaTime * 1000.0, maxFrameMs.Value, Now - lastSave < saveCooldownSeconds.Value, ExtraEnabled, schedulerCompatible)) break;
                ExtraInvocation = true;
                // The error is logged, the scheduler is disabled, and the exception is rethrown to
                // the hooked caller.
                try { SendCycle.Invoke(instance, ZeroDt); extraCalls++; callsThisUpdate++; }
                catch (Exception ex) { schedulerFaulted = true; Logger.LogError("[BRIDARIO] Extra native call failed; optimization disabled until restart. " + ex); throw; }
                finally { ExtraInvocation = false; }
            }
        }
        internal PeerStats GetStats(object wrapped)
        {
            if (!Measuring || wrapped == null) return null;
            // Gets the peer from the hooked argument through the reflected WrappedPeer field.
            ZNetPeer peer = WrappedPeer.GetValue(wrapped) as ZNetPeer;
            return GetStats(peer);
        }
        private PeerStats GetStats(ZNetPeer peer)
        {
            if (peer == null) return null;
            PeerStats stats;
            if (!peers.TryGetValue(peer, out stats))
            {
                // Peers beyond 128 are not tracked, and their sends go unmeasured.
                if (peers.Count >= 128) return null;
                stats = new PeerStats();
                stats.Label = "peer" + nextLabel++;
                // Records the socket's runtime type name as the transport label.
                stats.Transport = peer.m_socket == null ? "unknown" : peer.m_socket.GetType().Name;
                peers.Add(peer, stats);
            }
            return stats;
        }
        internal void SendStarting(object wrapped, ref SendState state)
        {
            if (!Measuring) return;
            try
            {
                PeerStats stats = GetStats(wrapped);
                if (stats != null)
                {
                    // Queue size is read before the send, so the peak reflects the backlog each
                    // send starts with.
                    int queue = stats.LastQueue = ((ZNetPeer)WrappedPeer.GetValue(wrapped)).m_socket.GetSendQueueSize();
                    if (queue > stats.QueuePeak) stats.QueuePeak = queue;
                    // Counts sends that begin with more than 8192 bytes queued; nothing is limited
                    // here.
                    if (queue > 8192) stats.QueueLimitedAttempts++;
                    long start = Stopwatch.GetTimestamp();
                    if (stats.LastCycleStart != 0) stats.VisitGap.Add((start - stats.LastCycleStart) * 1000.0 / Stopwatch.Frequency);
                    stats.LastCycleStart = start;
                    // state travels from the prefix to the postfix through Harmony's __state
                    // parameter.
                    state.Stats = stats;
                    state.Start = start;
                }
            }
            catch (Exception ex) { DiagnosticFault(ex); }
        }
        internal void SendFinished(SendState state, bool sent)
        {
            if (Measuring && state.Start != 0 && state.Stats != null)
            {
                state.Stats.SendDuration.Add(Elapsed(state.Start));
                // A false return from the native send is counted as a call that had nothing to
                // send.
                if (!sent) state.Stats.CallsWithoutData++;
            }
        }
        internal void SaveFinished(long start)
        {
            // Set even when diagnostics are off, so the post-save pause still applies to
            // scheduling.
            lastSave = Now;
            if (Measuring && start != 0) saveDispatch.Add(Elapsed(start));
        }
        private void SamplePeers(ZNet net)
        {
            var live = net.GetPeers();
            var removed = new List<ZNetPeer>();
            // Collected first and removed afterward, because the dictionary cannot change while
            // its keys are being enumerated.
            foreach (ZNetPeer peer in peers.Keys) if (!live.Contains(peer)) removed.Add(peer);
            foreach (ZNetPeer peer in removed) peers.Remove(peer);
            foreach (ZNetPeer peer in live)
            {
                // Peers that are not ready or have no socket are skipped but not removed.
                if (peer == null || peer.m_socket == null || !peer.IsReady()) continue;
                PeerStats stats = GetStats(peer);
                if (stats == null) continue;
                stats.LastQueue = peer.m_socket.GetSendQueueSize();
                if (stats.LastQueue > stats.QueuePeak) stats.QueuePeak = stats.LastQueue;
                if (Now >= stats.NextTransportSample)
                {
                    stats.TransportReading = TransportDiagnostics.Read(peer.m_socket, isDedicated);
                    if (stats.TransportReading.Available) stats.PingWindow.Add(stats.TransportReading.PingMs);
                    // A working transport is sampled each second. An unavailable one is retried
                    // after 30 s.
                    stats.NextTransportSample = Now + (stats.TransportReading.Available ? 1 : 30);
                }
            }
        }
        private void Report(ZNet net)
        {
            reportSerial++;
            // -1 means not applicable: on a server, or when hooks are not bound.
            int localQueue = bindingsReady && !isServer && ZDOMan.instance != null ? ZDOMan.instance.GetClientChangeQueue() : -1;
            Logger.LogInfo(FormattableString.Invariant($"[BRIDARIO] utc={DateTime.UtcNow:O} sample={reportSerial} enemy_scan_candidates={ownership.CandidateCount} enemy_samples={ownership.Sampled} enemy_owners={(ownershipFaulted ? "unavailable" : ownership.Summary)} enemy_owner_changes={ownership.Changes}"));
            // Ownership changes are counted per report interval.
            ownership.ResetChangeCount();
            Logger.LogInfo(string.Format(CultureInfo.InvariantCulture, "[BRIDARIO] sample={0} role={1} mode={2} peers={3} frame_avg_ms={4:F2} frame_max_ms={5:F2} native_cycle_calls={6} native_cycle_avg_ms={7:F3} native_cycle_max_ms={8:F3} extra_native_calls={9} save_dispatch_calls={10} save_dispatch_max_ms={11:F2} local_change_queue={12}",
                reportSerial, isServer ? "server" : "client", EffectiveState(), peers.Count, frames.Mean, frames.Max, cycles.Count, cycles.Mean, cycles.Max, extraCalls, saveDispatch.Count, saveDispatch.Max, localQueue));
            foreach (PeerStats s in peers.Values)
            {
                Logger.LogInfo(string.Format(CultureInfo.InvariantCulture, "[BRIDARIO] sample={0} {1} transport={2} queue_now_bytes={3} queue_peak_observed_bytes={4} queue_limited_attempts={5} native_send_calls={6} native_send_avg_ms={7:F3} native_send_max_ms={8:F3} visit_gap_avg_ms={9:F2} visit_gap_max_ms={10:F2} calls_without_data={11} {12}",
                    reportSerial, s.Label, s.Transport, s.LastQueue, s.QueuePeak, s.QueueLimitedAttempts,
                    s.SendDuration.Count, s.SendDuration.Mean, s.SendDuration.Max,
                    s.VisitGap.Mean, s.VisitGap.Max, s.CallsWithoutData, s.TransportReading.Summary()));
                if (s.PingWindow.Count > 0) Logger.LogInfo(FormattableString.Invariant($"[BRIDARIO] sample={reportSerial} {s.Label} ping_samples={s.PingWindow.Count} ping_avg_ms={s.PingWindow.Mean:F1} ping_peak_ms={s.PingWindow.Max:F0}"));
                s.PingWindow.Reset(); s.SendDuration.Reset(); s.VisitGap.Reset();
                // The next window's peak starts from the current queue, clamped at 0, so a
                // persistent backlog is not reported as zero.
                s.QueuePeak = Math.Max(0, s.LastQueue); s.QueueLimitedAttempts = 0; s.CallsWithoutData = 0;
            }
            // Each report covers only the interval since the previous one.
            frames.Reset(); cycles.Reset(); saveDispatch.Reset(); extraCalls = 0;
        }
        private void DiagnosticFault(Exception ex)
        {
            // Acts only on the first failure, so later exceptions are neither logged again nor
            // repeated.
            if (!diagnosticFaulted) { diagnosticFaulted = true; schedulerFaulted = true; Logger.LogError("[BRIDARIO] Diagnostic failure; sampling and optimization disabled until restart. " + ex); }
        }
        private void OnDestroy()
        {
            // Restores weather settings before hooks are removed, and Current is cleared only if
            // it still points to this instance.
            if (biomeWeather != null) biomeWeather.Restore();
            bindingsReady = false;
            observationReady = false;
            if (harmony != null) harmony.UnpatchAll(PluginId);
            if (Current == this) Current = null;
        }
    }
    /// <summary>
    /// Accumulates count, sum and maximum without storing samples. Max starts at 0, so an empty
    /// window reports 0.
    /// </summary>
    internal sealed class RunningStats
    {
        internal long Count;
        internal double Sum;
        internal double Max;
        internal double Mean { get { return Count == 0 ? 0 : Sum / Count; } }
        /// <summary>
        /// NaN, infinite and negative values are dropped. For example, adding 3, -1 and 5 gives
        /// Count 2, Mean 4 and Max 5.
        /// </summary>
        internal void Add(double value) { if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) return; Count++; Sum += value; if (value > Max) Max = value; }
        internal void Reset() { Count = 0; Sum = 0; Max = 0; }
    }
    internal static class SaveHooks
    {
        /// <summary>
        /// The timestamp passes to the postfix through Harmony's __state, and SaveFinished turns it
        /// into dispatch time.
        /// </summary>
        public static void Prefix(ref long __state) { __state = Stopwatch.GetTimestamp(); }
        public static void Postfix(long __state) { if (Plugin.Current != null) Plugin.Current.SaveFinished(__state); }
    }
    internal static class SchedulingRules
    {
        /// <summary>
        /// A pure check with no side effects. Any invalid or non-finite input refuses a further
        /// round rather than throwing.
        /// </summary>
        internal static bool MayStep(int nextPeer, int peerCount, int callsThisUpdate, int maxCalls, double elapsedMs, double budgetMs, double frameMs, double maxFrameMs, bool savingRecently, bool enabled, bool compatible)
        {
            if (!enabled || !compatible || savingRecently) return false;
            // At least two peers are required, and the game's cursor must point inside the peer
            // list.
            if (peerCount < 2 || nextPeer < 0 || nextPeer >= peerCount) return false;
            if (maxCalls < 1 || maxCalls > 3 || callsThisUpdate >= maxCalls) return false;
            if (!Finite(elapsedMs) || !Finite(budgetMs) || !Finite(frameMs) || !Finite(maxFrameMs)) return false;
            // A budget outside (0, 5] refuses the step even if configuration let such a value
            // through.
            if (elapsedMs < 0 || budgetMs <= 0 || budgetMs > 5 || elapsedMs >= budgetMs) return false;
            return frameMs >= 0 && maxFrameMs > 0 && frameMs <= maxFrameMs;
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
    internal static class SendHooks
    {
        /// <summary>
        /// __0 is the hooked method's first argument. State is zeroed first so the postfix skips
        /// timing when nothing was measured.
        /// </summary>
        public static void Prefix(object __0, ref SendState __state)
        {
            __state = default(SendState);
            if (Plugin.Current != null) Plugin.Current.SendStarting(__0, ref __state);
        }
        /// <summary>
        /// __result is the native send's boolean return value, passed on as whether data was sent.
        /// </summary>
        public static void Postfix(SendState __state, bool __result)
        { if (Plugin.Current != null) Plugin.Current.SendFinished(__state, __result); }
    }
    /// <summary>
    /// Carries the peer's stats and the send's Stopwatch start from SendHooks.Prefix to its
    /// Postfix. A Start of 0 means nothing was measured.
    /// </summary>
    internal struct SendState
    {
        internal Plugin.PeerStats Stats;
        internal long Start;
    }
    /// <summary>
    /// Observe changes no sending decisions. BoundedScheduler lets AfterNativeCycle add rounds
    /// while every gate of ExtraEnabled holds.
    /// </summary>
    public enum SyncMode { Observe, BoundedScheduler }
}

/*
 * One test a job: each runs the example host, which creates the real plugin on a GameObject and
 * runs frames with the game's send cycle and save through the plugin's Harmony patches, then reads
 * the [BRIDARIO] lines of BepInEx/LogOutput.log. Runs that need a report last about six seconds,
 * since reports come every ReportIntervalSeconds (5 at least), so each is shared by a fixture.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using SolvaVik.ServerSync.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaVik.ServerSync.Tests {
  /// <summary>
  /// Every job drives the same example host through static state and one shared log file, which is
  /// why the assembly turns off test parallelization. Run resets the config and the log before each
  /// start.
  /// </summary>
  public static class Host {
    private const string Log = "BepInEx/LogOutput.log";

    public static string[] Run(string mode, params string[] args) {
      Directory.CreateDirectory("BepInEx/config");
      // The config must exist before Main, since the plugin's ConfigFile reads it only when the
      // plugin's constructor runs inside AddComponent. Mode picks the tier under test, and the
      // 5-second interval gives a run of about six seconds its report.
      File.WriteAllText("BepInEx/config/" + Plugin.PluginId + ".cfg", "[General]\nMode = " + mode + "\n[Diagnostics]\nReportIntervalSeconds = 5\n");
      // File.Delete does nothing when the log is missing; deleting it keeps lines from an earlier
      // run out of this one.
      File.Delete(Log);
      Program.Main(args);
      return File.ReadAllLines(Log).Where(line => line.Contains("[BRIDARIO]")).ToArray();
    }

    /// <summary>
    /// Assert.Single fails on no match and on several, so each part must pick out exactly one line.
    /// </summary>
    public static string Line(string[] lines, string part) { return Assert.Single(lines, line => line.Contains(part)); }
    /// <summary>
    /// For " ping_ms=30" this gives 30. The leading space stops a key from matching the tail of a
    /// longer key. A missing key leaves the group empty, and int.Parse then throws.
    /// </summary>
    public static int Value(string line, string key) { return int.Parse(Regex.Match(line, " " + key + "=(\\d+)").Groups[1].Value); }
  }

  public sealed class ObservedWorld {
    /// <summary>
    /// Pings follow 10 + 20k: peer1 has 30 ms, peer2 has none (noping=2) and peer3 has 70 ms, and
    /// peer3 leaves at frame 120. role=listen makes a server that is not dedicated.
    /// </summary>
    public readonly string[] Lines = Host.Run("Observe", "game=1.0.30", "net=42", "gfx=1", "role=listen", "peers=3", "noping=2", "leave=120", "frames=360",
      "monsters=12", "portal=150:190", "spike=200:120", "biome=AshLands", "weather=Ashrain");
  }

  public sealed class ObservationTierTests : IClassFixture<ObservedWorld> {
    private readonly string[] lines;
    public ObservationTierTests(ObservedWorld world) { lines = world.Lines; }

    [Fact]
    public void SamplesAndReportsWithoutPatches() {
      Host.Line(lines, "diagnostic_mode=observe native_scheduler=disabled-unreviewed-build");
      Host.Line(lines, "effective_mode=observe:polling");
      // The send cycle ran every frame, so a count of 0 shows that nothing was hooked.
      Assert.Equal(0, Host.Value(Host.Line(lines, "mode=observe:polling peers="), "native_cycle_calls"));
    }

    [Fact]
    public void LogsPortalAndFrameSpikeLines() {
      Host.Line(lines, "event=portal-begin");
      Host.Line(lines, "event=portal-end");
      // Frame 200 sleeps 120 ms, ten frames after teleporting stops (portal=150:190 covers frames
      // 150 to 189).
      Host.Line(lines, "event=frame-spike role=server phase=portal-arrival frame_ms=120.00");
    }

    [Fact]
    public void ReportsEachPeerWithTransportAndDropsDepartedPeers() {
      Assert.Equal(2, Host.Value(Host.Line(lines, "mode=observe:polling peers="), "peers"));
      // Three peers were created and the last one left, so 2 remain. peer1 pings 10 + 20 = 30 ms,
      // and a listen server is not dedicated, so the client API is named.
      Assert.EndsWith(" transport_api=client ping_ms=30", Host.Line(lines, " peer1 transport=ExampleSocket "));
      Assert.EndsWith(" ping_avg_ms=30.0 ping_peak_ms=30", Host.Line(lines, " peer1 ping_samples="));
      // peer2 was built with ping -1, which TransportDiagnostics turns into no-ping.
      Assert.EndsWith(" transport_api=client transport_unavailable=no-ping", Host.Line(lines, " peer2 transport="));
      Assert.DoesNotContain(lines, line => line.Contains(" peer3 "));
    }

    [Fact]
    public void SummarisesEnemyOwners() {
      // The dead monsters are indices 4 and 9 (i % 5 == 4) and the tamed one is index 6 (i % 7 ==
      // 6), so no monster is both.
      string line = Host.Line(lines, "enemy_scan_candidates=12");
      // Of 12 monsters two are dead and one is tamed.
      Assert.Equal(9, Host.Value(line, "enemy_samples"));
      var owners = Regex.Match(line, "enemy_owners=(\\S+)").Groups[1].Value.Split(',').Select(pair => pair.Split(':'));
      // Every 30 frames the host moves each monster to the next of 0, session 1 and the uids 1001
      // to 1003, so owners change during the run. The counts per label must add up to the 9
      // samples.
      Assert.All(owners, pair => Assert.Contains(pair[0], new[] { "unowned", "local", "peer1", "peer2", "other-peer" }));
      Assert.Equal(9, owners.Sum(pair => int.Parse(pair[1])));
      Assert.True(Host.Value(line, "enemy_owner_changes") > 0);
    }

    [Fact]
    public void BiomeWeatherReducesThenRestoresEmission() {
      // The third system has collision on and keeps its own rate.
      Host.Line(lines, "biome_weather=Ashrain density=0.60 systems=2");
      var systems = EnvMan.instance.GetCurrentEnvironment().m_psystems[0].GetComponentsInChildren<ParticleSystem>(true);
      // The fixture's run ended by destroying the plugin, so all three rates are back at 40, 20
      // and 30 when the test reads them.
      Assert.Equal(new[] { 40f, 20f, 30f }, systems.Select(system => system.emission.rateOverTimeMultiplier));
    }
  }

  public sealed class ScheduledWorld {
    /// <summary>
    /// With no noping argument every peer has a ping. The dedicated role makes the host both server
    /// and dedicated, so peer1 reads 30 ms through the gameserver API.
    /// </summary>
    public readonly string[] Lines = Host.Run("BoundedScheduler", "role=dedicated", "peers=3", "frames=360");
  }

  public sealed class FullTierTests : IClassFixture<ScheduledWorld> {
    private readonly string[] lines;
    public FullTierTests(ScheduledWorld world) { lines = world.Lines; }

    [Fact]
    public void PatchesSendCycleAndSendsAndLogsLoadedLine() {
      Host.Line(lines, "loaded. game=1.0.21 network=41 configured_mode=BoundedScheduler native_scheduler_guard=True");
      Assert.True(Host.Value(Host.Line(lines, "role=server mode="), "native_cycle_calls") > 0);
      string peer = Host.Line(lines, " peer1 transport=");
      Assert.True(Host.Value(peer, "native_send_calls") > 0);
      Assert.EndsWith(" transport_api=gameserver ping_ms=30", peer);
    }

    [Fact]
    public void SchedulerRunsExtraRoundsWhenAllowed() {
      Host.Line(lines, "effective_mode=bounded-scheduler:experimental");
      Assert.True(Host.Value(Host.Line(lines, "role=server mode="), "extra_native_calls") > 0);
    }

    [Fact]
    public void OnDestroyRemovesThePatches() {
      foreach (var method in new[] { AccessTools.Method(typeof(ZDOMan), "SendZDOToPeers2"), AccessTools.Method(typeof(ZDOMan), "SendZDOs"), AccessTools.Method(typeof(ZNet), "SaveWorld") })
        Assert.False(Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.PluginId) == true);
      Assert.Null(Plugin.Current);
    }
  }

  public sealed class JobTests {
    [Fact]
    public void UnsupportedVersionLoadsNothing() {
      string[] lines = Host.Run("BoundedScheduler", "game=0.9.9", "net=12", "peers=3", "frames=5");
      // Game 0.9.9 with network 12 passes neither tier, so the whole log holds only the one
      // refusal line.
      Assert.Contains("Unsupported game/network version", Assert.Single(lines));
    }

    /// <summary>
    /// The overlap comes either from a chainloader entry named Network or from the host's Harmony
    /// prefix on SendZDOs, owned by example.netpatch. Either one keeps the mode at observation.
    /// </summary>
    [Theory]
    [InlineData("plugin=some.mod:Network", "owners=name-detected-network-plugin")]
    [InlineData("foreign=1", "owners=example.netpatch")]
    public void WarnsOfNetworkOverlap(string other, string owners) {
      string[] lines = Host.Run("BoundedScheduler", other, "peers=3", "frames=5");
      Assert.Contains("Networking overlap detected", Host.Line(lines, owners));
      Host.Line(lines, "effective_mode=observe:network-overlap");
    }

    [Fact]
    public void SaveDispatchIsTimedAndPausesTheScheduler() {
      // With save=1, frame % 1 == 0 holds on every frame, so a save runs each frame and no extra
      // call is made.
      string report = Host.Line(Host.Run("BoundedScheduler", "role=dedicated", "peers=3", "frames=360", "save=1"), "role=server mode=");
      Assert.True(Host.Value(report, "save_dispatch_calls") > 0);
      Assert.Equal(0, Host.Value(report, "extra_native_calls"));
    }
  }
}

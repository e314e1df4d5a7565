/*
 * The rules that the jobs rest on: version tiers, the scheduler's refusals, the statistics window,
 * the ownership sampler, the reviewed-signature check and transport readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvaVik.ServerSync.Example;
using UnityEngine;
using Xunit;

namespace SolvaVik.ServerSync.Tests {
  public sealed class RuleTests {
    [Fact]
    public void CompatibilityRulesGiveTwoTiers() {
      // Of these pairs only 1.0.17 with network 40 is fully supported. Observation accepts 1.0.30
      // with 42 and 1.0.20 with 41, but refuses 1.0.30 with 41.
      Assert.True(CompatibilityRules.IsSupported("1.0.17", 40));
      Assert.False(CompatibilityRules.IsSupported("1.0.17", 41));
      Assert.False(CompatibilityRules.IsSupported("1.0.30", 42));
      Assert.True(CompatibilityRules.AllowsObservation("1.0.30", 42));
      Assert.True(CompatibilityRules.AllowsObservation("1.0.20", 41));
      Assert.False(CompatibilityRules.AllowsObservation("1.0.30", 41));
    }

    /// <summary>
    /// The defaults pass every gate, so each case below changes one or two arguments to show a
    /// single refusal.
    /// </summary>
    private static bool Step(int nextPeer = 0, int peerCount = 3, int calls = 1, int maxCalls = 2, double elapsed = 1, double budget = 2, double frame = 16,
      double maxFrame = 100, bool saving = false, bool enabled = true, bool compatible = true) {
      return SchedulingRules.MayStep(nextPeer, peerCount, calls, maxCalls, elapsed, budget, frame, maxFrame, saving, enabled, compatible);
    }

    [Fact]
    public void MayStepRefusesUnlessEveryGateHolds() {
      Assert.True(Step());
      Assert.False(Step(enabled: false));
      Assert.False(Step(compatible: false));
      Assert.False(Step(saving: true));
      // A single peer is refused even with a valid cursor.
      Assert.False(Step(peerCount: 1, nextPeer: 0));
      Assert.False(Step(nextPeer: 3));
      Assert.False(Step(nextPeer: -1));
      Assert.False(Step(calls: 2));
      // Three calls of four are refused just as two of two are, so staying below maxCalls is not
      // enough.
      Assert.False(Step(maxCalls: 4, calls: 3));
      Assert.False(Step(elapsed: double.NaN));
      // A budget of 6 is refused with only 1 spent, and elapsed equal to the budget is refused
      // too.
      Assert.False(Step(budget: 6, elapsed: 1));
      Assert.False(Step(elapsed: 2));
      Assert.False(Step(frame: 101));
      Assert.False(Step(frame: double.PositiveInfinity));
    }

    [Fact]
    public void RunningStatsDropsInvalidValues() {
      var stats = new RunningStats();
      foreach (double value in new[] { 3, -1, double.NaN, double.PositiveInfinity, 5 }) stats.Add(value);
      // -1, NaN and infinity are dropped, which leaves 3 and 5: count 2, mean 4, max 5.
      Assert.Equal((2L, 4.0, 5.0), (stats.Count, stats.Mean, stats.Max));
    }

    [Fact]
    public void OwnershipObservationMovesItsCursorAndCountsChanges() {
      BaseAI.Instances.Clear();
      var ownership = new OwnershipObservation();
      ownership.Sample(7, owner => "peer1");
      // With no AI instances the summary is none-loaded rather than an empty list.
      Assert.Equal("none-loaded", ownership.Summary);
      List<ZDO> zdos = Enumerable.Range(0, 257).Select(i => {
        var monster = new GameObject();
        monster.AddComponent<MonsterAI>();
        monster.AddComponent<Character>();
        return monster.AddComponent<ZNetView>().m_zdo = new ZDO { m_uid = new ZDOID(1, (uint)i) };
      }).ToList();
      zdos[256].SetOwner(7);
      ownership.Sample(7, owner => "peer1");
      // The first pass covers indices 0 to 255, all unowned. Index 256, owned by the local id 7,
      // is not reached.
      Assert.Equal("unowned:256", ownership.Summary);
      zdos[1].SetOwner(9);
      // The second call starts at the 257th monster, which the first call did not reach, then wraps.
      ownership.Sample(7, owner => "peer1");
      // Index 256 counts as local, and index 1, owned by 9, is named peer1 by the callback. Index
      // 1 is the one monster seen in both passes with a new owner, which gives one change.
      Assert.Equal("local:1,unowned:254,peer1:1", ownership.Summary);
      Assert.Equal(1, ownership.Changes);
      // BaseAI.Instances is static, so clearing it keeps these 257 monsters out of later tests.
      BaseAI.Instances.Clear();
    }

    /// <summary>
    /// It carries ZDOMan's member names, but SendZDOs returns void rather than bool, so Resolve
    /// must throw.
    /// </summary>
    private sealed class WrongManager {
      public sealed class ZDOPeer { public ZNetPeer m_peer; }
      public int m_nextSendPeer;
      public List<ZDOPeer> m_peers;
      public void SendZDOToPeers2(float dt) { }
      public void SendZDOs(ZDOPeer peer, bool flush) { }
    }

    [Fact]
    public void NativeBindingsRefuseWrongSignatures() {
      Assert.Throws<InvalidOperationException>(() => NativeBindings.Resolve(typeof(WrongManager), typeof(ZNet), typeof(ZNetPeer)));
      // ZDO given in place of the peer type is refused as well.
      Assert.Throws<InvalidOperationException>(() => NativeBindings.Resolve(typeof(ZDOMan), typeof(ZNet), typeof(ZDO)));
    }

    [Fact]
    public void TransportDiagnosticsReadThePingFromTheSocket() {
      // Ping 42 on a dedicated server reads through gameserver, and ping -1 on a client gives
      // no-ping.
      TransportReading reading = TransportDiagnostics.Read(new ExampleSocket(42), true);
      Assert.Equal((true, 42, "transport_api=gameserver ping_ms=42"), (reading.Available, reading.PingMs, reading.Summary()));
      reading = TransportDiagnostics.Read(new ExampleSocket(-1), false);
      Assert.Equal((false, "transport_api=client transport_unavailable=no-ping"), (reading.Available, reading.Summary()));
    }
  }
}

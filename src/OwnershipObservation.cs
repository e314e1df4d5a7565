/*
 * Samples up to 256 loaded AI instances per call. A cursor carries over between calls, so large
 * lists are covered round-robin. It counts live, untamed monsters by owner id and counts owner
 * changes since each one was last seen. Summary turns the counts into text, and the history is
 * emptied once it reaches 4096 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaVik.ServerSync {
  internal sealed class OwnershipObservation {
    private const int ScanBudget = 256;
    private const int HistoryLimit = 4096;
    private readonly Dictionary<ZDOID, long> lastOwners = new();
    private readonly Dictionary<long, int> counts = new();
    private int cursor;
    internal string Summary { get; private set; } = "not-sampled";
    internal int Changes { get; private set; }
    internal int Sampled { get; private set; }
    internal int CandidateCount { get; private set; }
    internal void Reset() { lastOwners.Clear(); counts.Clear(); cursor = 0; Changes = 0; Sampled = 0; CandidateCount = 0; Summary = "not-sampled"; }
    internal void Sample(long local, Func<long, string> label) {
      List<IUpdateAI> instances = BaseAI.Instances;
      CandidateCount = instances.Count;
      Sampled = 0;
      counts.Clear();
      // After clearing, the next sighting of each creature cannot register a change.
      if (lastOwners.Count >= HistoryLimit) lastOwners.Clear();
      int budget = Math.Min(CandidateCount, ScanBudget);
      for (int sampled = 0; sampled < budget; sampled++) {
        // The modulo wraps the cursor when the list shrinks. With zero candidates the budget is 0,
        // so this line never divides by zero.
        cursor %= CandidateCount;
        if (!(instances[cursor++] is MonsterAI ai) || !ai) continue;
        ZNetView view = ai.GetComponent<ZNetView>();
        Character creature = ai.GetComponent<Character>();
        if (!view || !view.IsValid() || !creature || creature.IsDead() || creature.IsTamed()) continue;
        ZDO zdo = view.GetZDO();
        long owner = zdo.GetOwner();
        // Changes accumulates across calls until ResetChangeCount or Reset.
        if (lastOwners.TryGetValue(zdo.m_uid, out long previous) && previous != owner) Changes++;
        lastOwners[zdo.m_uid] = owner;
        counts.TryGetValue(owner, out int ownerCount); counts[owner] = ownerCount + 1; Sampled++;
      }
      // Different ids can share a label, and the sum merges them. Counts {0:3, local:5} give
      // "unowned:3,local:5".
      Summary = string.Join(",", counts.GroupBy(pair => pair.Key == 0 ? "unowned" : pair.Key == local ? "local" : label(pair.Key))
        .Select(group => group.Key + ":" + group.Sum(pair => pair.Value)));
      // An empty join means no eligible monster was sampled.
      if (Summary.Length == 0) Summary = "none-loaded";
    }
    internal void ResetChangeCount() { Changes = 0; }
  }
}

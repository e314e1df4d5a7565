/*
 * Maps a game version string and a network version to support: full support for four listed pairs,
 * and observation also for network 42 with two 1.0.30 strings.
 */
namespace SolvaVik.ServerSync {
  internal static class CompatibilityRules {
    internal static bool IsSupported(string gameVersion, uint networkVersion) {
      return networkVersion == 40 && (gameVersion == "1.0.16" || gameVersion == "1.0.17") ||
             networkVersion == 41 && (gameVersion == "1.0.20" || gameVersion == "1.0.21");
    }

    internal static bool AllowsObservation(string gameVersion, uint networkVersion) {
      return IsSupported(gameVersion, networkVersion) ||
             networkVersion == 42 && (gameVersion == "1.0.30" || gameVersion == "l-1.0.30");
    }
  }
}

/*
 * Harmony prefix and postfix that time a ZDOMan call. The prefix stores a Stopwatch timestamp, or
 * 0 for an extra invocation or when there is no plugin, and the postfix passes it on.
 */
using System.Diagnostics;

namespace SolvaVik.ServerSync {
  internal static class CycleHooks {
    public static void Prefix(ref long __state) {
      __state = Plugin.ExtraInvocation || Plugin.Current == null ? 0 : Stopwatch.GetTimestamp();
    }

    public static void Postfix(ZDOMan __instance, long __state) {
      if (Plugin.Current != null) Plugin.Current.AfterNativeCycle(__instance, __state);
    }
  }
}

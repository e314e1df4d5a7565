/*
 * Thins continuous ash and snow weather particles on a gameplay client while the local player is
 * in Ashlands or Deep North under matching weather. The constructor binds a density setting and
 * checks by reflection that the weather members have the expected shapes, throwing if they don't.
 * Tick runs at most every half second and picks the active weather roots. When the target or the
 * density changes, it restores the old rates and then scales each eligible particle system. Each
 * system's original and reduced rates are kept so Restore can undo them, and any exception
 * restores the rates and turns the feature off for good.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SolvaVik.ServerSync {
  internal sealed class BiomeWeatherPerformance {
    private readonly ConfigEntry<float> density;
    private readonly FieldInfo activeWeatherParticles;
    private readonly ManualLogSource log;
    /// <summary>
    /// Keyed by particle system. Adjusted is kept so Restore only resets a rate that nothing else
    /// has changed since.
    /// </summary>
    private readonly Dictionary<ParticleSystem, (float Original, float Adjusted)> rates = new();
    /// <summary>
    /// Root array that is currently reduced. It is null when no reduction is applied, and Restore
    /// resets it to null.
    /// </summary>
    private GameObject[] activeRoots;
    private float activeDensity;
    private double nextPoll;
    private bool faulted;

    internal BiomeWeatherPerformance(ConfigFile config, ManualLogSource log) {
      this.log = log;
      density = config.Bind(
        "Biome Performance",
        "WeatherParticleDensity",
        0.6f,
        new ConfigDescription(
          "Continuous ash and snow particle emission on this PC. 1 = vanilla. Applies to Ashlands and Deep North weather on Valheim 1.0.30.",
          new AcceptableValueRange<float>(0.25f, 1f)));

      activeWeatherParticles = typeof(EnvMan).GetField("m_currentPSystems", Plugin.InstanceFlags);
      // A missing member yields null here, which also fails the type comparison, so the
      // constructor throws.
      if (activeWeatherParticles?.FieldType != typeof(GameObject[]) ||
          typeof(EnvMan).GetMethod("GetCurrentBiome", System.Type.EmptyTypes)?.ReturnType != typeof(Heightmap.Biome) ||
          typeof(EnvMan).GetMethod("GetCurrentEnvironment", System.Type.EmptyTypes)?.ReturnType != typeof(EnvSetup) ||
          typeof(EnvSetup).GetField("m_psystems")?.FieldType != typeof(GameObject[]) ||
          typeof(EnvSetup).GetField("m_name")?.FieldType != typeof(string)) {
        throw new System.NotSupportedException("Weather data does not match the supported game layout.");
      }
    }

    internal void Tick(bool gameplayClient) {
      if (faulted) return;
      double now = Plugin.Now;
      if (now < nextPoll) return;
      // Throttle: with a poll at t=10.0, calls before t=10.5 return at once.
      nextPoll = now + 0.5;

      try {
        float multiplier = density.Value;
        EnvMan env = EnvMan.instance;
        Player player = Player.m_localPlayer;
        GameObject[] roots = null;
        EnvSetup environment = null;

        // At density 1 roots stays null, which restores any earlier reduction.
        if (gameplayClient && multiplier < 1f && env && player) {
          Heightmap.Biome biome = env.GetCurrentBiome();
          if (biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth) {
            environment = env.GetCurrentEnvironment();
            if (environment != null && IsTargetWeather(biome, environment.m_name)) {
              GameObject[] currentRoots = (GameObject[])activeWeatherParticles.GetValue(env);
              // Reference comparison: roots are used only when EnvMan's active array is the very
              // array of the current environment.
              if (currentRoots == environment.m_psystems) roots = currentRoots;
            }
          }
        }

        // No work when the target and density are unchanged, or when there was and still is no
        // target. If the same roots go from 0.6 to 0.4, the code falls through and reapplies.
        if (roots == activeRoots && (roots == null || multiplier == activeDensity)) return;
        // Restoring first keeps reductions from compounding: 0.6 then 0.4 gives original×0.4, not
        // original×0.24.
        Restore();
        if (roots == null) return;
        activeRoots = roots;
        activeDensity = multiplier;
        foreach (GameObject root in roots)
          if (root)
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
              ReduceEmission(particles, multiplier);
        // environment is non-null here, because roots is only set after environment was checked.
        log.LogInfo(string.Format("[BRIDARIO] biome_weather={0} density={1:F2} systems={2}", environment.m_name, multiplier, rates.Count));
      } catch (System.Exception exception) {
        // Once faulted, Tick returns at its first line from then on.
        faulted = true;
        Restore();
        log.LogWarning("[BRIDARIO] Biome weather optimization disabled: " + exception.Message);
      }
    }

    private static bool IsTargetWeather(Heightmap.Biome biome, string name) {
      if (string.IsNullOrEmpty(name)) return false;
      // Strips separators so that "Ash_Rain" or "ash rain" contains "ashrain", matched
      // case-insensitively.
      string normalized = name.Replace("_", "").Replace("-", "").Replace(" ", "");
      return biome == Heightmap.Biome.AshLands
        ? Contains(normalized, "ashrain") || Contains(normalized, "ashstorm") || Contains(normalized, "firestorm")
        : Contains(normalized, "snow") || Contains(normalized, "blizzard");
    }

    private static bool Contains(string value, string part) {
      return value.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void ReduceEmission(ParticleSystem particles, float multiplier) {
      // A system already recorded is skipped, so a system reached twice is not scaled twice.
      if (!particles || rates.ContainsKey(particles)) return;
      // Systems with collision, trigger or sub-emitter modules enabled are left at their own rate.
      if (particles.collision.enabled || particles.trigger.enabled || particles.subEmitters.enabled) return;
      ParticleSystem.EmissionModule emission = particles.emission;
      float original = emission.rateOverTimeMultiplier;
      // Disabled or zero-rate emission is not recorded, so Restore never touches it.
      if (!emission.enabled || original <= 0f) return;
      // For example, a rate of 40 at density 0.6 becomes 24.
      float adjusted = original * multiplier;
      rates.Add(particles, (original, adjusted));
      emission.rateOverTimeMultiplier = adjusted;
    }

    internal void Restore() {
      foreach (KeyValuePair<ParticleSystem, (float Original, float Adjusted)> item in rates) {
        if (!item.Key) continue;
        ParticleSystem.EmissionModule emission = item.Key.emission;
        // A rate that differs from the stored adjusted value is left as it is.
        if (emission.rateOverTimeMultiplier == item.Value.Adjusted)
          emission.rateOverTimeMultiplier = item.Value.Original;
      }
      // All entries are dropped, including destroyed systems that were skipped above.
      rates.Clear();
      activeRoots = null;
    }
  }
}

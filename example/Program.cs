/*
 * Example host: does the chainloader's part and the game's part, and no more, so that the real
 * plugin runs its jobs here. It registers the plugin and creates it on a GameObject, builds a world
 * from key=value arguments (see README), then runs frames in real time: each frame drains the
 * sockets, calls Update on live components, saves now and then and runs the game's send cycle.
 * At the end it destroys the plugin's GameObject and removes the other mod's patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolvaVik.ServerSync.Example {
  public static class Program {
    public static void Main(string[] args) {
      Dictionary<string, string> options = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
      string Get(string key, string fallback) { return options.TryGetValue(key, out string value) ? value : fallback; }
      int Number(string key, int fallback) { return int.Parse(Get(key, fallback.ToString())); }
      int[] Span(string key) { return Get(key, "-1:-1").Split(':').Select(int.Parse).ToArray(); }

      Version.CurrentVersion = Get("game", "1.0.21");
      Version.c_networkVersion = uint.Parse(Get("net", "41"));
      SystemInfo.graphicsDeviceType = Get("gfx", "0") == "1" ? GraphicsDeviceType.Vulkan : GraphicsDeviceType.Null;
      string role = Get("role", "dedicated");

      // Another mod loaded first: its plugin entry and, on request, its patch on SendZDOs.
      Chainloader.PluginInfos.Clear();
      if (options.TryGetValue("plugin", out string other)) {
        string[] identity = other.Split(':');
        Chainloader.PluginInfos[identity[0]] = new PluginInfo { Metadata = new BepInPlugin(identity[0], identity[1], "1.0.0") };
      }
      var foreign = new Harmony("example.netpatch");
      if (Get("foreign", "0") == "1") foreign.Patch(AccessTools.Method(typeof(ZDOMan), "SendZDOs"), prefix: new HarmonyMethod(typeof(Program), nameof(ForeignPrefix)));
      Chainloader.PluginInfos[Plugin.PluginId] = new PluginInfo { Metadata = new BepInPlugin(Plugin.PluginId, Plugin.PluginName, Plugin.PluginVersion) };
      var manager = new GameObject();
      manager.AddComponent<Plugin>();

      // The world: peers with sockets (peer k pings 10 + 20k ms, peer "noping" reports none), the
      // object manager with session 1, monsters, the local player and the weather.
      var net = new ZNet(role != "client", role == "dedicated");
      var zdos = new ZDOMan(1);
      var sockets = new List<ExampleSocket>();
      for (int k = 1; k <= Number("peers", 2); k++) {
        var socket = new ExampleSocket(k == Number("noping", 0) ? -1 : 10 + 20 * k);
        var peer = new ZNetPeer { m_socket = socket, m_uid = 1000 + k };
        sockets.Add(socket);
        net.m_peers.Add(peer);
        zdos.m_peers.Add(new ZDOMan.ZDOPeer { m_peer = peer });
      }
      long[] owners = new long[] { 0, 1 }.Concat(net.m_peers.Select(peer => peer.m_uid)).ToArray();
      var monsters = new List<ZDO>();
      BaseAI.Instances.Clear();
      for (int i = 0; i < Number("monsters", 0); i++) {
        var monster = new GameObject();
        monster.AddComponent<MonsterAI>();
        monsters.Add(monster.AddComponent<ZNetView>().m_zdo = new ZDO { m_uid = new ZDOID(1, (uint)i + 1) });
        Character character = monster.AddComponent<Character>();
        // Every fifth monster is dead and every seventh tamed.
        if (i % 5 == 4) character.m_health = 0f;
        if (i % 7 == 6) character.m_tamed = true;
      }
      Player.m_localPlayer = role == "dedicated" ? null : new GameObject().AddComponent<Player>();
      EnvMan.instance = null;
      if (options.TryGetValue("biome", out string biome)) {
        EnvMan env = new GameObject().AddComponent<EnvMan>();
        var root = new GameObject();
        // Emission rates 40, 20 and 30; the last system has collision on.
        foreach (float rate in new[] { 40f, 20f, 30f }) {
          ParticleSystem.EmissionModule emission = root.AddComponent<ParticleSystem>().emission;
          emission.rateOverTimeMultiplier = rate;
        }
        ParticleSystem.Module collision = root.GetComponentsInChildren<ParticleSystem>(true)[2].collision;
        collision.enabled = true;
        env.m_currentBiome = Enum.Parse<Heightmap.Biome>(biome);
        env.m_currentEnv = new EnvSetup { m_name = Get("weather", "Clear"), m_psystems = new[] { root } };
        env.m_currentPSystems = env.m_currentEnv.m_psystems;
      }

      int frameMs = Number("ms", 16), save = Number("save", 0), leave = Number("leave", -1);
      int[] spike = Span("spike"), portal = Span("portal");
      for (int frame = 0; frame < Number("frames", 400); frame++) {
        int ms = frame == spike[0] ? spike[1] : frameMs;
        Thread.Sleep(ms);
        Time.unscaledDeltaTime = ms / 1000f;
        if (Player.m_localPlayer) Player.m_localPlayer.m_teleporting = frame >= portal[0] && frame < portal[1];
        // The last peer disconnects.
        if (frame == leave) { net.m_peers.RemoveAt(net.m_peers.Count - 1); zdos.m_peers.RemoveAt(zdos.m_peers.Count - 1); }
        // Every 30 frames each monster passes to the next owner.
        if (frame % 30 == 0) for (int i = 0; i < monsters.Count; i++) monsters[i].SetOwner(owners[(i + frame / 30) % owners.Length]);
        foreach (ExampleSocket socket in sockets) socket.Drain();
        MonoBehaviour.UpdateAll();
        if (save > 0 && frame % save == 0) net.SaveWorld(false);
        zdos.SendZDOToPeers2(Time.unscaledDeltaTime);
      }
      UnityEngine.Object.Destroy(manager);
      foreign.UnpatchAll(foreign.Id);
    }

    // The other mod's patch; only its presence matters.
    public static void ForeignPrefix() { }
  }

  public sealed class ExampleSocket : ISocket {
    private readonly int ping;
    private int queue;
    public ExampleSocket(int ping) { this.ping = ping; }
    public int GetSendQueueSize() { return queue; }
    public int GetPing() { return ping; }
    public void Send(int bytes) { queue += bytes; }
    // The connection carries 1024 bytes a frame, so a peer sent to often builds a backlog.
    public void Drain() { queue = Math.Max(0, queue - 1024); }
  }
}

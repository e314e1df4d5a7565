/*
 * Stand-in for the game's own types that the plugin reads and patches; the game and its server
 * are not on this machine. A host program builds the world with these: the version, the network
 * with its peers and their sockets, the object manager's send cycle, monsters, the local player
 * and the weather. The send cycle walks the peers from the cursor until one peer takes data, and
 * a peer whose send queue is above 10240 bytes takes none. The patched methods are not inlined.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public static class Version {
  public static string CurrentVersion = "1.0.21";
  public static uint c_networkVersion = 41;
}

public interface ISocket {
  int GetSendQueueSize();
  /// <summary>The connection's current round trip in milliseconds, negative when it reports none.</summary>
  int GetPing();
  void Send(int bytes);
}

public sealed class ZNetPeer {
  public ISocket m_socket;
  public long m_uid;
  public bool IsReady() { return m_socket != null; }
}

public sealed class ZNet {
  public static ZNet instance;
  public readonly List<ZNetPeer> m_peers = new();
  private readonly bool server, dedicated;

  public ZNet(bool server, bool dedicated) { this.server = server; this.dedicated = dedicated; instance = this; }
  public bool IsServer() { return server; }
  public bool IsDedicated() { return dedicated; }
  public List<ZNetPeer> GetPeers() { return m_peers; }

  // Stands for handing the world to the save thread; a synchronous save takes longer.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SaveWorld(bool sync) { Thread.Sleep(sync ? 20 : 2); }
}

public sealed class ZDOMan {
  public static ZDOMan instance;
  private static long sessionID;
  public int m_nextSendPeer;
  public List<ZDOPeer> m_peers = new();
  private readonly HashSet<ZDOID> clientChangeQueue = new();

  public sealed class ZDOPeer {
    public ZNetPeer m_peer;
  }

  public ZDOMan(long session) { sessionID = session; instance = this; }
  public static long GetSessionID() { return sessionID; }
  public int GetClientChangeQueue() { return clientChangeQueue.Count; }
  internal void QueueChange(ZDOID id) { clientChangeQueue.Add(id); }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SendZDOToPeers2(float dt) {
    for (int visited = 0; visited < m_peers.Count; visited++) {
      ZDOPeer peer = m_peers[m_nextSendPeer % m_peers.Count];
      m_nextSendPeer = (m_nextSendPeer + 1) % m_peers.Count;
      if (SendZDOs(peer, false)) return;
    }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private bool SendZDOs(ZDOPeer peer, bool flush) {
    ISocket socket = peer.m_peer.m_socket;
    if (!flush && socket.GetSendQueueSize() > 10240) return false;
    socket.Send(4096 + 64 * clientChangeQueue.Count);
    clientChangeQueue.Clear();
    return true;
  }
}

public readonly record struct ZDOID(long UserID, uint ID);

public sealed class ZDO {
  public ZDOID m_uid;
  private long owner;
  public long GetOwner() { return owner; }
  public void SetOwner(long value) {
    if (value == owner) return;
    owner = value;
    if (ZDOMan.instance != null) ZDOMan.instance.QueueChange(m_uid);
  }
}

public sealed class ZNetView : MonoBehaviour {
  public ZDO m_zdo;
  public bool IsValid() { return m_zdo != null; }
  public ZDO GetZDO() { return m_zdo; }
}

public class Character : MonoBehaviour {
  public float m_health = 100f;
  public bool m_tamed;
  public bool IsDead() { return m_health <= 0f; }
  public bool IsTamed() { return m_tamed; }
}

public sealed class Player : Character {
  public static Player m_localPlayer;
  public bool m_teleporting;
  public bool IsTeleporting() { return m_teleporting; }
}

public interface IUpdateAI { }

public class BaseAI : MonoBehaviour, IUpdateAI {
  public static List<IUpdateAI> Instances { get; } = new();
  private void Awake() { Instances.Add(this); }
  private void OnDestroy() { Instances.Remove(this); }
}

public sealed class MonsterAI : BaseAI { }

public sealed class EnvMan : MonoBehaviour {
  public static EnvMan instance;
  public Heightmap.Biome m_currentBiome;
  public EnvSetup m_currentEnv;
  public GameObject[] m_currentPSystems;
  private void Awake() { instance = this; }
  public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }
  public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
}

public sealed class EnvSetup {
  public string m_name;
  public GameObject[] m_psystems;
}

public sealed class Heightmap {
  public enum Biome { None, AshLands, DeepNorth }
}

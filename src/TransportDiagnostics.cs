/*
 * Reads a peer connection's current ping from the game socket. The transport names the side whose
 * networking API serves the reading: the game server's on a dedicated server, the client's in any
 * other process. A socket that reports no ping gives an unavailable reading with its reason, and
 * Summary turns either reading into the key=value text that ends a per-peer report line.
 */
namespace SolvaVik.ServerSync {
  internal sealed class TransportReading {
    private readonly string transport;
    private readonly string reason;
    internal bool Available { get; }
    internal int PingMs { get; }

    private TransportReading(string transport, bool available, int pingMs, string reason) {
      this.transport = transport; Available = available; PingMs = pingMs; this.reason = reason;
    }

    internal static TransportReading Unavailable(string transport, string reason) { return new TransportReading(transport, false, 0, reason); }
    internal static TransportReading Of(string transport, int pingMs) { return new TransportReading(transport, true, pingMs, null); }

    internal string Summary() {
      return "transport_api=" + transport + (Available ? " ping_ms=" + PingMs : " transport_unavailable=" + reason);
    }
  }

  internal static class TransportDiagnostics {
    internal static TransportReading Read(ISocket socket, bool isDedicated) {
      string transport = isDedicated ? "gameserver" : "client";
      int ping = socket.GetPing();
      // A negative ping means the connection has no reading yet.
      return ping < 0 ? TransportReading.Unavailable(transport, "no-ping") : TransportReading.Of(transport, ping);
    }
  }
}

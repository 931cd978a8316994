/*
 * Captures the server connection and session identity through Observe. CurrentGeneration then
 * reports the session generation only while that same connection, session id and world are still
 * in place, and returns -1 in every other case.
 */
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cylefen.Runtime;

internal sealed class CylefenSyncReceipt {
  private ZNet network;
  private ZRpc server;
  private string epoch = "";
  private long world;

  internal void Observe() {
    network = ZNet.instance;
    server = network != null && !network.IsServer() ? network.GetServerRPC() : null;
    epoch = "";
    world = 0;
    if (server != null && server.IsConnected() && Cyribex.Crucible.Plugin.IsReady) {
      var session = Cyribex.Crucible.Plugin.Session;
      if (session.Role == SessionRole.RemoteClient && !string.IsNullOrEmpty(session.SessionId) &&
          session.WorldId != 0) {
        epoch = session.SessionId;
        world = session.WorldId;
      }
    }
  }

  internal long CurrentGeneration {
    get {
      // A change of network object or server RPC since Observe, a lost connection, or becoming the
      // server makes the receipt invalid.
      if (!Cyribex.Crucible.Plugin.IsReady || network == null || server == null || !server.IsConnected() ||
          !ReferenceEquals(network, ZNet.instance) || network.IsServer() ||
          !ReferenceEquals(server, network.GetServerRPC())) return -1;
      var session = Cyribex.Crucible.Plugin.Session;
      if (session.Role != SessionRole.RemoteClient || !session.AuthorityReady ||
          session.WorldId == 0 || string.IsNullOrEmpty(session.SessionId)) return -1;
      // If Observe ran before the session had an id and a world, the first later call that sees
      // both pins them.
      if (epoch.Length == 0) {
        epoch = session.SessionId;
        world = session.WorldId;
      }
      if (epoch != session.SessionId || world != session.WorldId) return -1;
      return session.Generation;
    }
  }
}

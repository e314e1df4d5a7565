/*
 * Finds by reflection the manager's two send methods, the net type's SaveWorld method and three
 * peer fields, then checks their exact signatures and types. Resolve either returns a full set
 * with every member present and checked, or throws InvalidOperationException, so callers never get
 * a partial binding.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolvaVik.ServerSync {
  internal sealed class NativeBindings {
    internal MethodInfo SendCycle, SendOne, SaveWorld;
    internal FieldInfo NextPeer, ZdoPeers, WrappedPeer;

    internal static NativeBindings Resolve(Type manager, Type net, Type peer) {
      if (manager == null || net == null || peer == null) throw new InvalidOperationException("Required network types were not found.");
      // The nested wrapper type is needed because it is SendOne's parameter type, the element type
      // of the peer list and the owner of m_peer.
      Type wrapper = manager.GetNestedType("ZDOPeer", BindingFlags.NonPublic | BindingFlags.Public);
      if (wrapper == null) throw new InvalidOperationException("Required native peer wrapper was not found.");
      // DeclaredOnly rejects members that are inherited rather than declared on these exact types.
      var result = new NativeBindings {
        SendCycle = manager.GetMethod("SendZDOToPeers2", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(float) }, null),
        SendOne = manager.GetMethod("SendZDOs", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { wrapper, typeof(bool) }, null),
        SaveWorld = net.GetMethod("SaveWorld", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(bool) }, null),
        NextPeer = manager.GetField("m_nextSendPeer", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
        ZdoPeers = manager.GetField("m_peers", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
        WrappedPeer = wrapper.GetField("m_peer", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
      };
      // Return types, the int cursor, List<wrapper> and a peer field of exactly the given peer
      // type must all match, or the call throws.
      if (result.SendCycle == null || result.SendCycle.ReturnType != typeof(void) || result.SendOne == null || result.SendOne.ReturnType != typeof(bool) ||
          result.SaveWorld == null || result.SaveWorld.ReturnType != typeof(void) || result.NextPeer == null || result.NextPeer.FieldType != typeof(int) ||
          result.ZdoPeers == null || result.ZdoPeers.FieldType != typeof(List<>).MakeGenericType(wrapper) || result.WrappedPeer == null || result.WrappedPeer.FieldType != peer)
        throw new InvalidOperationException("Required reviewed network method/field signatures were not found.");
      return result;
    }
  }
}

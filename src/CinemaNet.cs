/*
 * Relays cinema control actions from clients to the server through named messages, applies them on
 * the server, and sends the resulting hall state to every other connected client. Register must
 * run once the NetworkManager is listening. It wires the request and state handlers plus those of
 * the other cinema subsystems, and on a pure client it asks for a Sync so a joining client gets
 * the catalog, glasses, lights and each hall's current state. On the server or offline, Request
 * skips the network and calls HandleRequest directly. Every state message carries the server time
 * at which the position was taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CinemaMod
{
    /// <summary>
    /// Синхронизация: запросы -> сервер -> состояние -> клиенты.
    /// Время всегда в шкале сервера -> при заходе видно, где идёт кино.
    /// </summary>
    internal static class CinemaNet
    {
        /// <summary>
        /// Both names must match on every peer, because a handler registered under one name never
        /// receives messages sent under another.
        /// </summary>
        const string RequestMsg = "dradetix.cinemamod.request2";
        const string StateMsg = "dradetix.cinemamod.state2";

        static NetworkManager Net => NetworkManager.Singleton;
        /// <summary>
        /// Guards against registering handlers twice. Unregister clears it so Register can run
        /// again in a later session.
        /// </summary>
        static bool _registered;
        static bool Online => Net != null && Net.IsListening;

        public static void Register()
        {
            // Does nothing before the network is listening, so a call made that early has to be
            // repeated later.
            if (_registered || !Online || Net.CustomMessagingManager == null) return;
            Net.CustomMessagingManager.RegisterNamedMessageHandler(RequestMsg, OnRequest);
            Net.CustomMessagingManager.RegisterNamedMessageHandler(StateMsg, OnState);
            CinemaTransfer.Register(Net.CustomMessagingManager);
            CinemaGlasses.Register(Net.CustomMessagingManager);
            CinemaPopcorn.Register(Net.CustomMessagingManager);
            CinemaItem.Register(Net.CustomMessagingManager);
            CinemaMoon.RegisterNet(Net.CustomMessagingManager);
            _registered = true;
            // Only a pure client asks for Sync, because the host already holds the state every
            // client needs.
            if (!Net.IsServer)
                Request(CinemaAction.Sync);
        }

        public static void Unregister()
        {
            if (!_registered) return;
            // Cleared before the null check so that, even after the NetworkManager is gone, the
            // class can register again.
            _registered = false;
            if (Net == null) return;
            Net.CustomMessagingManager?.UnregisterNamedMessageHandler(RequestMsg);
            Net.CustomMessagingManager?.UnregisterNamedMessageHandler(StateMsg);
            CinemaTransfer.Unregister(Net.CustomMessagingManager);
            CinemaGlasses.Unregister(Net.CustomMessagingManager);
            CinemaPopcorn.Unregister(Net.CustomMessagingManager);
            CinemaItem.Unregister(Net.CustomMessagingManager);
            CinemaMoon.UnregisterNet(Net.CustomMessagingManager);
        }

        /// <summary>Клиент просит у ведущего действие. В соло/на хосте — выполняется сразу.</summary>
        public static void Request(CinemaAction action, string file = "", double value = 0, int hall = 0)
        {
            // Offline or on the server the action runs locally with sender 0, so a Sync issued
            // here sends nothing.
            if (!Online || Net.IsServer)
            {
                HandleRequest(action, file, value, hall, 0);
                return;
            }

            using FastBufferWriter w = new FastBufferWriter(16 + (file?.Length ?? 0), Allocator.Temp, ushort.MaxValue);
            // Wire layout is hall byte, action byte, file string, value double; OnRequest must
            // read these fields in the same order. Hall is truncated to a byte.
            w.WriteValueSafe((byte)hall);
            w.WriteValueSafe((byte)action);
            w.WriteValueSafe(file ?? "");
            w.WriteValueSafe(value);
            Net.CustomMessagingManager.SendNamedMessage(RequestMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }

        // ---------- ведущий ----------

        static void OnRequest(ulong sender, FastBufferReader r)
        {
            // Requests that reach a peer which is not the server are ignored.
            if (!Net.IsServer) return;
            r.ReadValueSafe(out byte h);
            r.ReadValueSafe(out byte b);
            r.ReadValueSafe(out string file);
            r.ReadValueSafe(out double value);
            HandleRequest((CinemaAction)b, file, value, h, sender);
        }

        static void HandleRequest(CinemaAction action, string file, double value, int hall, ulong sender = 0)
        {
            if (action == CinemaAction.Sync)
            {
                // Sender 0 is the server's own client id, and the server needs nothing sent to
                // itself.
                if (sender == 0) return;
                // Every reply in this branch is addressed only to the requesting client, not
                // broadcast.
                CinemaTransfer.SendCatalog(new[] { sender });
                CinemaGlasses.Broadcast(sender);
                for (int h = 0; h < CinemaScreen.HallCount; h++)
                {
                    CinemaMoon.BroadcastLights(h, sender);
                    CinemaScreen sc = CinemaScreen.Get(h);
                    // ExpectedPosition is sampled together with CinemaScreen.Now, so the client
                    // learns where playback stood at that server moment.
                    if (sc != null) SendState(new[] { sender }, h, sc.CurrentFile, sc.IsPlaying, sc.ExpectedPosition, CinemaScreen.Now);
                }
                return;
            }

            CinemaScreen s = CinemaScreen.Get(hall);
            if (s == null) return;
            // Sampled before any change so that Pause and Resume keep the current playback point.
            double pos = s.ExpectedPosition;
            switch (action)
            {
                case CinemaAction.Play:
                    // Play always starts the given file from position 0 in the playing state.
                    ServerSetState(hall, file, true, 0);
                    break;
                case CinemaAction.Url:
                    // Link playback goes to CinemaLinks and does not pass through ServerSetState
                    // here.
                    CinemaLinks.HostPlay(file, hall);
                    break;
                case CinemaAction.Pause:
                    ServerSetState(hall, s.CurrentFile, false, pos);
                    break;
                case CinemaAction.Resume:
                    // Resume only plays when a file is loaded; with an empty CurrentFile the hall
                    // stays stopped.
                    ServerSetState(hall, s.CurrentFile, !string.IsNullOrEmpty(s.CurrentFile), pos);
                    break;
                case CinemaAction.Stop:
                    ServerSetState(hall, "", false, 0);
                    break;
                case CinemaAction.Seek:
                    // Seek keeps the file and the play or pause flag; negative targets clamp, so
                    // -5 becomes 0.
                    ServerSetState(hall, s.CurrentFile, s.IsPlaying, Math.Max(0, value));
                    break;
            }
        }

        /// <summary>Единственная точка истины: обновляет ведущего и шлёт всем подключённым.</summary>
        public static void ServerSetState(int hall, string file, bool playing, double position)
        {
            // One timestamp serves both the local apply and the broadcast, so host and clients
            // share the same reference point.
            double serverTime = CinemaScreen.Now;
            CinemaScreen.Get(hall)?.ApplyState(file, playing, position, serverTime);
            // Offline, only the local screen changes.
            if (!Online) return;

            // The server is excluded because it has already applied the state; an empty list sends
            // nothing.
            List<ulong> targets = Net.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToList();
            if (targets.Count > 0)
                SendState(targets, hall, file, playing, position, serverTime);
        }

        static void SendState(IReadOnlyList<ulong> targets, int hall, string file, bool playing, double position, double serverTime)
        {
            using FastBufferWriter w = new FastBufferWriter(64 + (file?.Length ?? 0), Allocator.Temp, ushort.MaxValue);
            // Field order must match the reads in OnState.
            w.WriteValueSafe((byte)hall);
            w.WriteValueSafe(file ?? "");
            w.WriteValueSafe(playing);
            w.WriteValueSafe(position);
            w.WriteValueSafe(serverTime);
            // Sequenced delivery keeps state messages in send order, so a stale state cannot
            // arrive after a newer one.
            Net.CustomMessagingManager.SendNamedMessage(StateMsg, targets, w, NetworkDelivery.ReliableSequenced);
        }

        static void OnState(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte h);
            r.ReadValueSafe(out string file);
            r.ReadValueSafe(out bool playing);
            r.ReadValueSafe(out double position);
            r.ReadValueSafe(out double serverTime);
            // An unknown hall index yields no screen, and the message is dropped.
            CinemaScreen.Get(h)?.ApplyState(file, playing, position, serverTime);
        }
    }
}

namespace CinemaMod
{
    /// <summary>Sent as one byte in requests.</summary>
    internal enum CinemaAction : byte
    {
        /// <summary>
        /// Values travel as raw bytes, so reordering these members changes what every already-sent
        /// byte means.
        /// </summary>
        Sync,
        Play,
        Url,
        Pause,
        Resume,
        Stop,
        Seek
    }
}

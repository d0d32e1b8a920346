// Plain stand-in for Photon PUN: no network. RaiseEvent records each event for the host and hands it
// to this client's EventReceived where the receivers include this client; the host hands events of
// other clients in through NetworkingClient.OnEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        /// <summary>Host only: an event arrives at this client.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public sealed class SentEvent
    {
        public byte Code;
        public object Content;
        public ReceiverGroup Receivers;
        public bool Reliable;
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        /// <summary>Host only: every event raised in a room, in order.</summary>
        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var receivers = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            SentEvents.Add(new SentEvent { Code = eventCode, Content = eventContent, Receivers = receivers, Reliable = sendOptions.Reliability });
            if (receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.OnEvent(new EventData { Code = eventCode, CustomData = eventContent });
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public static PhotonView Find(int viewID)
            => viewID == 0 ? null : Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => v.ViewID == viewID && v.gameObject.activeInHierarchy);
    }
}

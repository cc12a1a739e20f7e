// Stand-in for Photon PUN 2 and its realtime/transport types: one local client, no wire; views get unique ids.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>The connection state of the one local client. Not in a room means single-player.</summary>
    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; } = true;
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int nextId = 1;

        public int ViewID { get; set; }

        /// <summary>A view without an id, or whose id is held by another live view (a copied prefab), gets the next free one.</summary>
        private void Awake()
        {
            if (ViewID == 0 || views.TryGetValue(ViewID, out PhotonView other) && other && other != this)
            {
                while (views.TryGetValue(nextId, out PhotonView held) && held)
                {
                    nextId++;
                }
                ViewID = nextId++;
            }
            views[ViewID] = this;
        }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability;
    }
}

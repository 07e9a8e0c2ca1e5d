/*
 * Stand-in for Photon PUN, the game's networking. There are no other players here: the host sets
 * whether this game is the master client, and an RPC is recorded and printed instead of sent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; } = true;
    }

    public class PhotonView : MonoBehaviour
    {
        public readonly List<string> Sent = new List<string>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var rpc = $"{methodName} -> {target} ({string.Join(", ", parameters)})";
            Sent.Add(rpc);
            Console.WriteLine("RPC " + rpc);
        }
    }
}

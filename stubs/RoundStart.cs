/*
 * Stand-in of the game's round start: spawns the players, each with its network object, its body
 * and its skinned model. The model's bones are, per side, upper arm, forearm, hand and the three
 * links of five fingers; their bind poses are taken in a T-pose (arms straight out sideways,
 * fingers straight), and the idle animation lets the arms hang and bends hands and fingers.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class RoundStart
{
    /// <summary>
    /// Player n stands 3 m further along x, turned 90° more, with network object n + 1 owned by
    /// client n, and is entered in the network manager's spawned objects.
    /// </summary>
    public static PlayerControllerB[] SpawnPlayers(params string[] names)
    {
        var menu = new GameObject("QuickMenu", typeof(QuickMenuManager)).GetComponent<QuickMenuManager>();
        var players = new PlayerControllerB[names.Length];
        for (int n = 0; n < names.Length; n++)
        {
            var go = new GameObject("Player" + n, typeof(NetworkObject), typeof(PlayerControllerB));
            go.transform.position = new Vector3(3f * n, 0f, 0f);
            go.transform.rotation = Quaternion.AngleAxis(90f * n, new Vector3(0f, 1f, 0f));
            var netObj = go.GetComponent<NetworkObject>();
            netObj.NetworkObjectId = (ulong)n + 1;
            netObj.OwnerClientId = (ulong)n;
            if (NetworkManager.Singleton) NetworkManager.Singleton.SpawnManager.SpawnedObjects[netObj.NetworkObjectId] = netObj;
            PlayerControllerB p = players[n] = go.GetComponent<PlayerControllerB>();
            p.playerUsername = names[n];
            p.quickMenuManager = menu;
            p.thisPlayerBody = go.transform;
            BuildModel(p);
        }
        return players;
    }

    private static void BuildModel(PlayerControllerB p)
    {
        var bones = new List<Transform>();
        var spine = Bone("spine", p.thisPlayerBody, new Vector3(0f, 1.4f, 0f), null);
        var forward = new Vector3(0f, 0f, 1f);
        var across = new Vector3(1f, 0f, 0f);
        foreach (string side in new[] { "L", "R" })
        {
            // Each bone's y axis runs along it; the left arm points to -x, the right one to +x.
            float s = side == "L" ? -1f : 1f;
            var upper = Bone($"arm.{side}_upper", spine, new Vector3(0.2f * s, 0f, 0f), bones);
            upper.localRotation = Quaternion.AngleAxis(-90f * s, forward);
            var fore = Bone($"arm.{side}_lower", upper, new Vector3(0f, 0.3f, 0f), bones);
            var hand = Bone($"hand.{side}", fore, new Vector3(0f, 0.27f, 0f), bones);
            p.IdlePose.Add((upper, Quaternion.AngleAxis(-175f * s, forward)));
            p.IdlePose.Add((fore, Quaternion.AngleAxis(20f, across)));
            p.IdlePose.Add((hand, Quaternion.AngleAxis(15f, across)));
            // Thumb first, then index to little finger across the hand.
            float[] bases = { 0.04f, 0.03f, 0.01f, -0.01f, -0.03f };
            for (int i = 1; i <= 5; i++)
            {
                var link = Bone($"finger{i}.{side}", hand, new Vector3(0f, i == 1 ? 0.03f : 0.09f, bases[i - 1]), bones);
                var next = Bone($"finger{i}.{side}.001", link, new Vector3(0f, 0.035f, 0f), bones);
                Bone($"finger{i}.{side}.001_end", next, new Vector3(0f, 0.03f, 0f), bones);
                p.IdlePose.Add((link, Quaternion.AngleAxis(40f * -s, forward)));
                p.IdlePose.Add((next, Quaternion.AngleAxis(40f * -s, forward)));
            }
        }
        var model = new GameObject("PlayerModel", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        model.transform.SetParent(p.thisPlayerBody, false);
        model.bones = bones.ToArray();
        model.sharedMesh = new Mesh { bindposes = bones.ConvertAll(b => b.worldToLocalMatrix).ToArray() };
        p.thisPlayerModel = model;
    }

    private static Transform Bone(string name, Transform parent, Vector3 localPosition, List<Transform> bones)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        bones?.Add(t);
        return t;
    }
}

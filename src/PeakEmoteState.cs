/*
 * Per-player component that holds the emote flag and, from the player's LateUpdate, bends both
 * arms upward, opens the hands and rolls the forearms. ApplyPose moves a blend progress toward 1
 * or 0 and eases it into a weight that scales every bone step, so the pose fades in and out over
 * the set durations. The arm, hand and finger bones are looked up once, on the first frame the
 * pose shows, together with rest rotations for hand and finger bones that come from the mesh bind
 * poses. Arms are aimed first, and the hands are opened afterwards using the already moved joint
 * positions.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace AbsolutePeakEmote;

/// <summary>
/// Pro Spieler: hält den Emote-Zustand und überschreibt die Arm-Pose in LateUpdate.
/// </summary>
public class PeakEmoteState : MonoBehaviour
{
    /// <summary>
    /// Set by the input patches for the local player and by the network handler for others;
    /// ApplyPose clears it when the player is dead or not controlled.
    /// </summary>
    public bool Active;
    /// <summary>
    /// Blend position from 0 (animator pose only) to 1 (full emote pose).
    /// </summary>
    private float _progress;
    /// <summary>
    /// Seconds the pose has been visible; drives the arm sway and goes back to 0 once fully blended
    /// out.
    /// </summary>
    private float _time;
    private PlayerControllerB _player;
    private Transform _upperL, _foreL, _handL;
    private Transform _upperR, _foreR, _handR;
    /// <summary>
    /// When any of the six arm bones is missing, the pose is never applied to this player, because
    /// the search is not retried.
    /// </summary>
    private bool _bonesSearched;
    private bool _bonesValid;
    private Transform[][] _fingersL, _fingersR;

    /// <summary>
    /// Sucht die Fingerketten (Glied, Folgeglied, Spitze) unterhalb einer Hand.
    /// </summary>
    private static Transform[][] FindFingers(Transform hand, string side)
    {
        List<Transform[]> list = new List<Transform[]>();
        if (hand == null) return list.ToArray();
        // Checks fingers 1 to 5 and keeps a finger only when the bone, its .001 child and the _end
        // tip all exist, so a hand may give fewer than five chains or none.
        for (int i = 1; i <= 5; i++)
        {
            Transform bone = hand.Find(string.Format("finger{0}.{1}", i, side));
            Transform next = (bone != null) ? bone.Find(string.Format("finger{0}.{1}.001", i, side)) : null;
            Transform tip = (next != null) ? next.Find(string.Format("finger{0}.{1}.001_end", i, side)) : null;
            if (bone != null && next != null && tip != null) list.Add(new[] { bone, next, tip });
        }
        return list.ToArray();
    }

    /// <summary>
    /// The same eased weight that ApplyPose uses: progress 0.25 gives 3·0.0625 − 2·0.015625 =
    /// 0.156, and progress 0.5 stays 0.5.
    /// </summary>
    public float Weight => Mathf.SmoothStep(0f, 1f, _progress);

    public static PeakEmoteState Get(PlayerControllerB player)
    {
        PeakEmoteState state = player.GetComponent<PeakEmoteState>();
        if (state == null)
        {
            state = player.gameObject.AddComponent<PeakEmoteState>();
            // The player reference is set only here; a component added another way finds its
            // player in ApplyPose.
            state._player = player;
        }
        return state;
    }

    private void FindBones()
    {
        _bonesSearched = true;
        SkinnedMeshRenderer smr = _player.thisPlayerModel;
        // With no renderer or bone list the search still counts as done and the bones stay
        // invalid, so the pose is skipped from then on.
        if (smr == null || smr.bones == null) return;
        foreach (Transform bone in smr.bones)
        {
            if (bone == null) continue;
            // Arm bones accept two naming schemes each; hands accept one.
            switch (bone.name)
            {
                case "arm.L_upper":
                case "upper_arm.L":
                    _upperL = bone;
                    break;
                case "arm.R_upper":
                case "upper_arm.R":
                    _upperR = bone;
                    break;
                case "arm.L_lower":
                case "forearm.L":
                    _foreL = bone;
                    break;
                case "arm.R_lower":
                case "forearm.R":
                    _foreR = bone;
                    break;
                case "hand.L":
                    _handL = bone;
                    break;
                case "hand.R":
                    _handR = bone;
                    break;
            }
        }
        // Im Skinned Mesh die gesuchten Namen nicht enthalten: aus der Hierarchie ableiten.
        if (_foreL == null) _foreL = (_upperL != null) ? _upperL.Find("arm.L_lower") : null;
        if (_foreR == null) _foreR = (_upperR != null) ? _upperR.Find("arm.R_lower") : null;
        // Hands can only be found through the hierarchy once the forearm is known, so the forearm
        // fallbacks must run first.
        if (_handL == null) _handL = (_foreL != null) ? _foreL.Find("hand.L") : null;
        if (_handR == null) _handR = (_foreR != null) ? _foreR.Find("hand.R") : null;
        // Unity's bool conversion of a Transform is false for null or destroyed objects.
        _bonesValid = _upperL && _foreL && _handL && _upperR && _foreR && _handR;
       
        _fingersL = FindFingers(_handL, "L");
        _fingersR = FindFingers(_handR, "R");
        var handsBones = new List<Transform> { _handL, _handR };
        // Only the hands and the first two links of each finger get rest rotations; the tip only
        // proves that the chain is complete.
        foreach (Transform[] chain in _fingersL) { handsBones.Add(chain[0]); handsBones.Add(chain[1]); }
        foreach (Transform[] chain in _fingersR) { handsBones.Add(chain[0]); handsBones.Add(chain[1]); }
        ComputeRestPose(smr, handsBones.ToArray());
        if (Plugin.DebugLogging.Value)
            Plugin.Log.LogInfo(string.Format("Finger gefunden: L={0}, R={1}, Ruhepose für {2}/{3} Knochen.",
                _fingersL.Length, _fingersR.Length, _restLocal.Count, handsBones.Count));
        else if (_restLocal.Count < handsBones.Count)
            Plugin.Log.LogWarning(string.Format("Ruhepose nur für {0}/{1} Hand-Knochen verfügbar.", _restLocal.Count, handsBones.Count));
        // On failure every bone name containing "arm" or "hand" goes into the warning, showing
        // which naming the model uses.
        if (!_bonesValid)
        {
            List<string> names = new List<string>();
            foreach (Transform bone in smr.bones)
                if (bone != null && (bone.name.Contains("arm") || bone.name.Contains("hand"))) names.Add(bone.name);
            Plugin.Log.LogWarning("Arm-Knochen für Spieler " + _player.playerUsername +
                " nicht gefunden – Emote deaktiviert. Gefunden: " + string.Join(", ", names));
        }
        else if (Plugin.DebugLogging.Value)
        {
            Plugin.Log.LogInfo("Knochen gefunden für " + _player.playerUsername + ".");
        }
    }

    internal void ApplyPose()
    {
        if (_player == null) _player = GetComponent<PlayerControllerB>();
        if (_player == null) return;
        // An active emote is dropped here even for remote players whose last message said active.
        if (Active && (_player.isPlayerDead || !_player.isPlayerControlled)) Active = false;

        float dt = Time.deltaTime;
        if (Active)
            _progress = Mathf.MoveTowards(_progress, 1f, dt / Mathf.Max(0.05f, Plugin.BlendInSeconds.Value));
        else
            _progress = Mathf.MoveTowards(_progress, 0f, dt / Mathf.Max(0.05f, Plugin.BlendOutSeconds.Value));

        // At 0 no bone is touched, so the animator's pose stays as it is.
        if (_progress <= 0f)
        {
            _time = 0f;
            return;
        }

        _time += dt;
        if (!_bonesSearched) FindBones();
        if (!_bonesValid) return;

        float w = Weight;
        // The body gives the frame for left/right and up; without it this object's transform is
        // used.
        Transform body = _player.thisPlayerBody != null ? _player.thisPlayerBody : transform;
        // Arms are aimed before the hands, so OpenHand measures the forearm axis and finger
        // positions in their raised places.
        ApplyArm(body, _upperL, _foreL, _handL, w);
        ApplyArm(body, _upperR, _foreR, _handR, w);
        OpenHand(body, _foreL, _handL, _fingersL, w);
        OpenHand(body, _foreR, _handR, _fingersR, w);
    }

    /// <summary>
    /// Rest local rotations filled by ComputeRestPose; BlendToRest leaves bones without an entry
    /// unchanged.
    /// </summary>
    private readonly Dictionary<Transform, Quaternion> _restLocal
        = new Dictionary<Transform, Quaternion>();

    /// <summary>
    /// Öffnet die Hand (Ruhepose von Hand und Fingern) und richtet die Handfläche aus.
    /// </summary>
    private void OpenHand(Transform body, Transform fore, Transform hand, Transform[][] fingers, float w)
    {
        // With no complete finger the whole hand step is skipped, twist included.
        if (fingers == null || fingers.Length == 0) return;
        BlendToRest(hand, w);
        foreach (Transform[] chain in fingers)
        {
            BlendToRest(chain[0], w);
            BlendToRest(chain[1], w);
        }
        AlignPalmForward(body, fore, hand, fingers, w);
        // Optional: Unterarm zusätzlich um die eigene Achse drehen.
        float twist = Plugin.ForearmTwist.Value;
        if (Mathf.Abs(twist) > 0.01f)
        {
            // The sign mirrors the roll for the left and right arm, and the roll is scaled by the
            // weight.
            float sign = Mathf.Sign(body.InverseTransformPoint(fore.position).x);
            Vector3 axis = (hand.position - fore.position).normalized;
            fore.rotation = Quaternion.AngleAxis(twist * sign * w, axis) * fore.rotation;
        }
    }

    private static void AlignPalmForward(Transform body, Transform fore, Transform hand, Transform[][] fingers, float w)
    {
        // With fewer than three finger chains the forearm is left unrolled.
        if (fingers.Length < 3) return;
        Transform pinkie = null, index = null;
        float best = float.MaxValue;
        // The finger base closest to the hand joint marks one end of the finger row, and the base
        // farthest from that one marks the other end.
        foreach (Transform[] chain in fingers)
        {
            float d = (chain[0].position - hand.position).sqrMagnitude;
            if (d < best) { best = d; pinkie = chain[0]; }
        }
        best = -1f;
        foreach (Transform[] chain in fingers)
        {
            if (chain[0] == pinkie) continue;
            float d = (chain[0].position - pinkie.position).sqrMagnitude;
            if (d > best) { best = d; index = chain[0]; }
        }
        if (pinkie == null || index == null) return;
        Vector3 axis = (hand.position - fore.position).normalized;
        float sign = Mathf.Sign(body.InverseTransformPoint(fore.position).x);
        // A joint exactly on the body's midline gives sign 0 and is treated as positive.
        if (sign == 0f) sign = 1f;
        // Both vectors are projected onto the plane across the forearm, so a roll about that axis
        // alone can bring them together.
        Vector3 fingerDir = Vector3.ProjectOnPlane(index.position - pinkie.position, axis);
        Vector3 target = Vector3.ProjectOnPlane(body.right * sign, axis);
        if (fingerDir.sqrMagnitude < 1e-8f || target.sqrMagnitude < 1e-8f) return;
        float angle = Vector3.SignedAngle(fingerDir, target, axis);
        // If the finger row is 40° off the target and w is 0.5, the forearm rolls 20°.
        fore.rotation = Quaternion.AngleAxis(angle * w, axis) * fore.rotation;
    }

    private void BlendToRest(Transform bone, float w)
    {
        Quaternion rest;
        if (_restLocal.TryGetValue(bone, out rest))
            bone.localRotation = Quaternion.Slerp(bone.localRotation, rest, w);
    }

    /// <summary>
    /// Berechnet die lokale Ruherotation der Knochen relativ zum Elternknochen aus den Bind-Poses.
    /// </summary>
    private void ComputeRestPose(SkinnedMeshRenderer smr, Transform[] bonesToCompute)
    {
        // A bind pose maps world space into bone space at bind time, so bindPose[parent] ×
        // inverse(bindPose[bone]) is the bone's transform relative to its parent at rest; its z
        // and y columns are the rest forward and up axes.
        Mesh mesh = smr.sharedMesh;
        if (mesh == null) return;
        Matrix4x4[] bindPoses = mesh.bindposes;
        Transform[] bones = smr.bones;
        // Bind poses are paired with bones by index, so the counts must agree.
        if (bindPoses == null || bindPoses.Length != bones.Length) return;
        var indexOf = new Dictionary<Transform, int>();
        for (int i = 0; i < bones.Length; i++) if (bones[i] != null) indexOf[bones[i]] = i;
        foreach (Transform bone in bonesToCompute)
        {
            // A bone whose parent is not in the skin's bone list gets no rest entry.
            if (bone == null || bone.parent == null) continue;
            int boneIdx, parentIdx;
            if (!indexOf.TryGetValue(bone, out boneIdx) || !indexOf.TryGetValue(bone.parent, out parentIdx)) continue;
            Matrix4x4 localToParent = bindPoses[parentIdx] * bindPoses[boneIdx].inverse;
            Vector3 forward = localToParent.GetColumn(2);
            Vector3 up = localToParent.GetColumn(1);
            if (forward.sqrMagnitude < 1e-8f || up.sqrMagnitude < 1e-8f) continue;
            _restLocal[bone] = Quaternion.LookRotation(forward.normalized, up.normalized);
        }
    }

    private void ApplyArm(Transform body, Transform upper, Transform fore, Transform hand, float w)
    {
        // Seite des Arms relativ zum Körper.
        float sign = Mathf.Sign(body.InverseTransformPoint(upper.position).x);
        if (sign == 0f) sign = 1f;
        // Sways the lift by ±1° with a period of 2π / 1.6 ≈ 3.9 s.
        float wave = Mathf.Sin(_time * 1.6f) * 1.0f;
        float lift = (Plugin.UpperArmLift.Value + wave) * Mathf.Deg2Rad;
        float fwd = Plugin.ElbowForward.Value * Mathf.Deg2Rad;
        // Direction in body space: lift raises it above horizontal and fwd swings it toward the
        // body's forward axis; lift 60° and fwd 0° give (±0.5, 0.866, 0).
        Vector3 upperLocal = new Vector3(sign * Mathf.Cos(lift) * Mathf.Cos(fwd),
            Mathf.Sin(lift),
            Mathf.Cos(lift) * Mathf.Sin(fwd));
        Vector3 upperDir = body.TransformDirection(upperLocal.normalized);
        float outr = Plugin.ForearmOutward.Value * Mathf.Deg2Rad;
        // The forearm target leans outward from straight up by ForearmOutward degrees, within the
        // body's side-up plane.
        Vector3 foreDir = body.TransformDirection(new Vector3(sign * Mathf.Sin(outr), Mathf.Cos(outr), 0f).normalized);
        // Each bone is aimed by the segment to its child joint; the forearm's segment is measured
        // after the upper arm has moved it.
        Aim(upper, fore.position - upper.position, upperDir, w);
        Aim(fore, hand.position - fore.position, foreDir, w);
    }

    private static void Aim(Transform bone, Vector3 currentDir, Vector3 targetDir, float w)
    {
        // A zero-length segment has no direction to rotate from, so the bone is left alone.
        if (currentDir.sqrMagnitude < 1e-8f) return;
        Quaternion delta = Quaternion.FromToRotation(currentDir, targetDir);
        // Added in world space on top of the current rotation: w = 1 turns the segment fully onto
        // the target, w = 0 leaves it unchanged.
        bone.rotation = Quaternion.Slerp(Quaternion.identity, delta, w) * bone.rotation;
    }
}

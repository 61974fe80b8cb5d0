using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ZALDEDEX.EnderPearl
{
    /// <summary>
    /// Per-avatar pearl state: throw cooldown, a blocked-landing message, and a teleport guard. The
    /// owner calls BeginMove and later LocalMoveComplete, which sends PearlPoseReadyRPC to the
    /// others. On every other client, for up to 2 s after BeginMove, Guard and GuardCollision
    /// override incoming network updates sent before the move was confirmed, keeping the avatar at
    /// the target.
    /// </summary>
    public sealed class PearlUser : MonoBehaviour
    {
        internal readonly ThrowGate Gate = new ThrowGate();
        float landingBlockedUntil;
        int moveToken;
        Vector3 target;
        bool pending, crouchedLanding;
        double cutoff;
        float guardUntil;

        /// <summary>
        /// Shows the blocked-teleport message for 2.5 s, only in the main game state and only on
        /// the local player's avatar.
        /// </summary>
        internal void ShowBlockedLanding() { landingBlockedUntil = Time.time + 2.5f; }

        void OnGUI()
        {
            if (Time.time >= landingBlockedUntil || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main) return;
            var avatar = GetComponent<PlayerAvatar>();
            if (!avatar || !GameAccess.Local(avatar)) return;
            GUI.Box(new Rect(Screen.width / 2f - 210f, Screen.height - 105f, 420f, 30f), "Teleport blocked: not enough space at impact.");
        }

        /// <summary>
        /// Starts the guard window; token ties the later confirmation RPC to this move.
        /// </summary>
        internal void BeginMove(Vector3 rootPosition, int token, bool crouch)
        {
            moveToken = token;
            target = rootPosition;
            pending = true;
            crouchedLanding = crouch;
            guardUntil = Time.unscaledTime + 2f;
        }

        internal void LocalMoveComplete()
        {
            pending = false;
            // On the owner the cutoff is the current server time; remote clients use the RPC's
            // send time, so both are on the server clock.
            cutoff = PhotonNetwork.Time;
            if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("PearlPoseReadyRPC", RpcTarget.Others, moveToken, target);
        }

        [PunRPC]
        public void PearlPoseReadyRPC(int token, Vector3 rootPosition, PhotonMessageInfo info = default)
        {
            var view = GetComponent<PhotonView>();
            // Accepts the confirmation only from the view's owner, for the current token, with a
            // finite position within 3 units of the expected target.
            if (!SemiFunc.IsMultiplayer() || info.Sender == null || view.OwnerActorNr != info.Sender.ActorNumber || token != moveToken || !GameAccess.Finite(rootPosition) || Vector3.Distance(rootPosition, target) > 3f) return;
            target = rootPosition;
            cutoff = info.SentServerTime;
            pending = false;
        }

        /// <summary>
        /// True within the guard window on a remote avatar when no confirmation has arrived yet, or
        /// when the message was sent before the cutoff.
        /// </summary>
        bool Stale(PlayerAvatar avatar, PhotonMessageInfo info) { return Time.unscaledTime <= guardUntil && !GameAccess.Local(avatar) && (pending || info.SentServerTime < cutoff); }

        internal void Guard(PlayerAvatar avatar, PhotonMessageInfo info)
        {
            if (!Stale(avatar, info)) return;
            GameAccess.ClientPosition(avatar) = target;
            GameAccess.ClientCurrent(avatar) = target;
            avatar.transform.position = target;
            if (crouchedLanding) PearlCrouch.Apply(avatar);
        }

        internal void GuardCollision(PlayerAvatarCollision collision, PhotonMessageInfo info)
        {
            if (crouchedLanding && Stale(collision.PlayerAvatar, info)) collision.SetCrouch();
        }
    }
}

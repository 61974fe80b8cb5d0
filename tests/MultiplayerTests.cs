/*
 * Checks the networked pearl rules over Photon. The master throws only when every player's custom
 * property under Key holds the same build token. RPCs and state from senders without the right are
 * dropped. A client draws the pearl from the master's serialized states without moving backwards,
 * and a teleported remote avatar is held at its target until its owner confirms. RPCs are called
 * directly with a built PhotonMessageInfo, so the sender checks run in one process.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using ZALDEDEX.EnderPearl;

namespace EnderPearl.Tests
{
    [Collection("World")]
    public class MultiplayerTests
    {
        /// <summary>
        /// Custom property key that carries each player's build token.
        /// </summary>
        const string Key = "ZALDEDEX.EnderPearl";
        /// <summary>
        /// The second player in the room, used as the non-master sender.
        /// </summary>
        static Player Other => PhotonNetwork.PlayerList[1];
        /// <summary>
        /// Builds message info naming a chosen sender, stamped with the current network time.
        /// </summary>
        static PhotonMessageInfo From(Player sender) => new PhotonMessageInfo(sender, PhotonNetwork.Time);

        [Fact]
        public void MasterThrowsOnlyWhenEveryPlayerHasTheSameBuild()
        {
            GameObject stack = Host.Stack(roomMaster: 1);
            // The local player's build token must be published under Key.
            Assert.Equal(EnderPearlPlugin.BuildToken, PhotonNetwork.LocalPlayer.CustomProperties[Key]);
            // A different token on the other player must block throwing.
            Other.SetCustomProperties(new Hashtable { { Key, "5.0.0:another" } });
            Level.Aim(Level.FarWall);
            Level.Held.Add(InputKey.Grab);
            Engine.Frame();
            Assert.Empty(Host.Pearls());
            // Grab must yield no pearl and must show the build mismatch message.
            Assert.Contains("Every player needs the same EnderPearl 5.0.0 build.", GUI.Shown);
            Other.SetCustomProperties(new Hashtable { { Key, EnderPearlPlugin.BuildToken } });
            Host.Frames(.2f);
            // Once the tokens match, the held grab throws within 0.2 s, and the projectile's first
            // instantiation value is the thrower's view id.
            PearlProjectile pearl = Assert.Single(Host.Pearls());
            Assert.Equal(PlayerAvatar.instance.photonView.ViewID, pearl.photonView.InstantiationData[0]);
            Assert.Equal("Ender Pearls (15)", Host.Shown(stack));
        }

        [Fact]
        public void MasterIgnoresRequestsAndStateFromPlayersWithoutTheRight()
        {
            GameObject stack = Host.Stack(roomMaster: 1);
            Other.SetCustomProperties(new Hashtable { { Key, EnderPearlPlugin.BuildToken } });
            var pearls = stack.GetComponent<PearlStack>();
            PlayerAvatar player = PlayerAvatar.instance;
            int id = player.photonView.ViewID;
            Vector3 start = player.transform.position;
            // A throw request sent by the other player must be ignored by the master.
            pearls.RequestThrowRPC(id, Host.Eye, Vector3.forward, Vector3.zero, true, From(Other));
            Assert.Empty(Host.Pearls());
            // Count, thrown and reject RPCs from that same sender must change neither the count
            // nor the screen.
            pearls.CountRPC(3, From(Other));
            pearls.ThrownRPC(id, 2, Host.Eye, From(Other));
            pearls.RejectRPC("rejected", From(Other));
            Engine.Frame();
            Assert.Equal(16, pearls.Remaining);
            Assert.Empty(GUI.Shown);
            // Spawns a room projectile whose instantiation data names the local avatar, with zeros
            // for the remaining values.
            var pearl = PhotonNetwork.InstantiateRoomObject(PearlContent.Projectile.ResourcePath, Vector3.up, Quaternion.identity, 0, new object[] { id, 0.0, 0.0, 0.0 })
                .GetComponent<PearlProjectile>();
            Vector3 target = new Vector3(0f, 0f, 3f);
            // An impact sent by the other player must leave the avatar in place; the same impact
            // from the local master must move it to the target.
            pearl.ImpactRPC(target, id, Vector3.up, true, 0, Vector3.zero, target, false, From(Other));
            Assert.Equal(start, player.transform.position);
            pearl.ImpactRPC(target, id, Vector3.up, true, 0, Vector3.zero, target, false, From(PhotonNetwork.LocalPlayer));
            Assert.Equal(target, player.transform.position);
        }

        [Fact]
        public void ClientDrawsThePearlFromTheMastersStatesWithoutRewinding()
        {
            Level.Start();
            PhotonNetwork.JoinRoom(2, 2);
            int owner = PlayerAvatar.instance.photonView.ViewID;
            var pearl = Object.Instantiate(PearlContent.Projectile.Prefab, Vector3.zero, Quaternion.identity).GetComponent<PearlProjectile>();
            pearl.Initialize(owner, new DVec(0, 0, 1));
            double sent = PhotonNetwork.Time;
            // Feeds one serialized state as if read from the network: a 7-value double array with
            // z in the third slot, two flags and the owner's view id, sent at time at by from.
            void Receive(float z, double at, Player from)
            {
                var master = new PhotonStream(true);
                master.SendNext(new double[] { 0, 0, z, 0, 0, 1, 0 });
                master.SendNext(true);
                master.SendNext(false);
                master.SendNext(owner);
                pearl.OnPhotonSerializeView(new PhotonStream(false, master.ToArray()), new PhotonMessageInfo(from, at));
            }
            // Two in-order master states: z 1 at +0.05 s and z 2 at +0.10 s.
            Receive(1f, sent + .05, PhotonNetwork.MasterClient);
            Receive(2f, sent + .10, PhotonNetwork.MasterClient);
            // A late master state stamped +0.07, older than the accepted +0.10, must be dropped.
            Receive(-5f, sent + .07, PhotonNetwork.MasterClient);
            // A state from a non-master sender must be dropped, even though it is the newest.
            Receive(-5f, sent + .20, PhotonNetwork.LocalPlayer);
            float last = 0f;
            bool between = false;
            for (int frame = 0; frame < 30; frame++)
            {
                Engine.Frame();
                float z = pearl.transform.position.z;
                // Over 30 frames z must never decrease, so the pearl never rewinds.
                Assert.True(z >= last);
                // At least one frame must draw an interpolated z, not only the received 1 or the
                // end values.
                between |= z > .01f && z < 1.99f && z != 1f;
                last = z;
            }
            Assert.True(between);
            // Drawing must settle on the newest accepted state, z 2.
            Assert.Equal(2f, last);
        }

        [Fact]
        public void TeleportedRemoteAvatarIsHeldAtItsTargetUntilItsOwnerIsReady()
        {
            Level.Start();
            PhotonNetwork.JoinRoom(2, 1);
            PlayerAvatar remote = Level.CreatePlayer(new Vector3(2f, 0f, 2f), Other);
            int id = remote.photonView.ViewID;
            var pearl = PhotonNetwork.InstantiateRoomObject(PearlContent.Projectile.ResourcePath, Vector3.up, Quaternion.identity, 0, new object[] { id, 0.0, 0.0, 0.0 })
                .GetComponent<PearlProjectile>();
            Vector3 target = new Vector3(2f, 0f, 4f);
            // The master teleports the remote avatar, which places it at the target.
            pearl.ImpactRPC(target, id, Vector3.up, true, 0, Vector3.zero, target, false, From(PhotonNetwork.LocalPlayer));
            // Feeds a pose serialized by the remote avatar's owner.
            void Pose(Vector3 position)
            {
                var owner = new PhotonStream(true);
                owner.SendNext(position);
                remote.OnPhotonSerializeView(new PhotonStream(false, owner.ToArray()), From(Other));
            }
            // An owner pose that still shows the pre-teleport spot must be ignored while the
            // avatar is held.
            Pose(new Vector3(2f, 0f, 2f));
            Assert.Equal(target, remote.transform.position);
            var user = remote.GetComponent<PearlUser>();
            // A ready message from a player other than the owner must not release the hold.
            user.PearlPoseReadyRPC(pearl.photonView.ViewID, target, From(PhotonNetwork.LocalPlayer));
            Engine.Frame();
            Pose(new Vector3(2f, 0f, 2f));
            Assert.Equal(target, remote.transform.position);
            // The owner's ready message releases the hold, after which the next owner pose is
            // applied.
            user.PearlPoseReadyRPC(pearl.photonView.ViewID, target, From(Other));
            Engine.Frame();
            Pose(new Vector3(2f, 0f, 5f));
            Assert.Equal(new Vector3(2f, 0f, 5f), remote.transform.position);
        }
    }
}

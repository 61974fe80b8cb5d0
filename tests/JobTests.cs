/*
 * Exercises the pearl stack item end to end in the shared "World" collection. Each test sets up a
 * stack through Host, drives input and frames through Level, Host and Engine, and then checks the
 * stack's shown name, the saved per-stack counts, the spawned projectiles and where the player
 * ends up. The teleport tests chain throws, first to the far wall and then to the crawl space,
 * because later targets are checked from those positions. PeakHertzHalfway is a local helper that
 * finds the loudest frequency in the middle of a generated sound clip.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZALDEDEX.EnderPearl;

namespace EnderPearl.Tests
{
    [Collection("World")]
    public class JobTests
    {
        [Fact]
        public void LoadLogsInitializedAndLaterPlayersGetAPearlUser()
        {
            // The log captured by World must hold the startup line with the version and the start
            // of the build token.
            Assert.Contains("[Info   :EnderPearl] EnderPearl 5.0.0 initialized; build=5.0.0:", World.Log);
            Level.Start();
            // Avatars created after loading, here by starting a level, must receive a PearlUser
            // component.
            Assert.NotNull(PlayerAvatar.instance.GetComponent<PearlUser>());
        }

        [Fact]
        public void RunStartRegistersTheItemFromTheGrenadeAndKeepsSavedValues()
        {
            Level.Start();
            Item item = StatsManager.instance.itemDictionary["Item ZALDEDEX Ender Pearl"];
            // Name, value range and per-player and shop limits are compared as one tuple, so a
            // mismatch reports every field at once.
            Assert.Equal(("Ender Pearls", 5000f, 7000f, 2, 2), (item.itemName, item.value.valueMin, item.value.valueMax, item.maxAmount, item.maxAmountInShop));
            Assert.NotNull(item.prefab.Prefab.GetComponent<PearlStack>());
            // The item prefab is built from the grenade, yet it must carry PearlStack and no
            // ItemGrenadeExplosive.
            Assert.Null(item.prefab.Prefab.GetComponent<ItemGrenadeExplosive>());
            Assert.Equal("ZALDEDEX.EnderPearl.Projectile", PearlContent.Projectile.ResourcePath);
            Assert.NotNull(PearlContent.Projectile.Prefab.GetComponent<PearlProjectile>());
            // The saved purchase count of 2 must survive the item being registered.
            Assert.Equal(2, GameAccess.Stats(StatsManager.instance)["itemsPurchased"]["Item ZALDEDEX Ender Pearl"]);
        }

        [Fact]
        public void SavedCountNamesTheStackAndIsDrawnOnItsIcon()
        {
            GameObject stack = Host.Stack(saved: 3);
            var attributes = stack.GetComponent<ItemAttributes>();
            Assert.Equal("Ender Pearls (3)", attributes.ShownName);
            Color32[] pixels = attributes.icon.texture.GetPixels32();
            // Mask(3) is the count label layout. Cells equal to 2 must exist and be painted white
            // at the same index in the icon texture, so the mask and the icon share one pixel
            // order.
            byte[] mask = PearlCountLabel.Mask(3);
            Assert.Contains((byte)2, mask);
            for (int i = 0; i < mask.Length; i++)
                if (mask[i] == 2) Assert.Equal((255, 255, 255), (pixels[i].r, pixels[i].g, pixels[i].b));
            // Refreshing localizations must not put the plain item name back over the count.
            attributes.RefreshLocalizations();
            Assert.Equal("Ender Pearls (3)", attributes.ShownName);
        }

        [Fact]
        public void SavedZeroRemovesTheStackAndArenaStacksStartFull()
        {
            GameObject empty = Host.Stack(saved: 0);
            // Unity's bool conversion is false for a destroyed object, so a saved count of 0
            // leaves no stack, and its name is dropped from the saved counts.
            Assert.False(empty);
            Assert.DoesNotContain(Host.LastName, Host.Counts().Keys);
            GameObject arena = Host.Stack(LevelKind.Arena, saved: 3);
            // Arena stacks ignore the saved 3 and start at the full 16.
            Assert.Equal("Ender Pearls (16)", Host.Shown(arena));
        }

        [Fact]
        public void GrabThrowsOnePearlASecondFromTheEyeAlongTheAim()
        {
            GameObject stack = Host.Stack();
            Vector3 eye = Host.Eye;
            PearlProjectile pearl = Host.Launch(Level.FarWall);
            Vector3 aim = PlayerAvatar.instance.localCamera.transform.forward;
            Vector3 start = pearl.transform.position;
            // The pearl must spawn within 1 cm of a point 0.1 below the eye.
            Assert.True(Vector3.Distance(start, eye - Vector3.up * .1f) < .01f);
            Host.Frames(.1f);
            // After 0.1 s its travel direction must lie within about 18 degrees of the camera's
            // forward (cosine above 0.95).
            Assert.True(Vector3.Dot((pearl.transform.position - start).normalized, aim) > .95f);
            // The shown name and the saved count must drop together at the first throw.
            Assert.Equal("Ender Pearls (15)", Host.Shown(stack));
            Assert.Equal(15, Host.Counts()[Host.Name(stack)]);
            // With grab still held, no second pearl is spent at 0.9 s after the throw, and one is
            // spent by 1.1 s, which gives a rate of one per second.
            Host.Frames(.8f);
            Assert.Equal("Ender Pearls (15)", Host.Shown(stack));
            Host.Frames(.2f);
            Assert.Equal("Ender Pearls (14)", Host.Shown(stack));
        }

        [Fact]
        public void ThrowAndTeleportTonesSweepThroughTheirStatedPitchHalfway()
        {
            Host.Stack();
            Host.Launch(Level.FarWall);
            // The throw clip is taken after a launch; the teleport clip is taken after a throw
            // that lands.
            AudioClip thrown = Host.Clip("Pearl throw");
            Host.Throw(Level.FarWall);
            // Each tone's strongest frequency at mid-clip must lie within 40 Hz of 325 Hz (throw)
            // and 445 Hz (teleport).
            Assert.InRange(PeakHertzHalfway(thrown), 325 - 40, 325 + 40);
            Assert.InRange(PeakHertzHalfway(Host.Clip("Pearl teleport")), 445 - 40, 445 + 40);
        }

        static int PeakHertzHalfway(AudioClip clip)
        {
            // The clip's private samples field is read by reflection through Harmony's
            // AccessTools, because the test needs the raw sample values.
            var samples = (float[])HarmonyLib.AccessTools.Field(typeof(AudioClip), "samples").GetValue(clip);
            // Sets a 400-sample window centred on the middle of the clip; for 10000 samples it
            // spans indices 4800 to 5199.
            int start = samples.Length / 2 - 200, peak = 0;
            double best = 0;
            // Scans 20 to 1200 Hz in 5 Hz steps, which is 237 candidates.
            for (int hertz = 20; hertz <= 1200; hertz += 5)
            {
                double re = 0, im = 0;
                for (int i = start; i < start + 400; i++)
                {
                    // Correlates the window with a cosine and a sine at the candidate frequency,
                    // treating the samples as taken 22050 times a second.
                    re += samples[i] * Math.Cos(2 * Math.PI * hertz * i / 22050.0);
                    im += samples[i] * Math.Sin(2 * Math.PI * hertz * i / 22050.0);
                }
                // Takes the squared magnitude. The strict greater-than keeps the lower frequency
                // on a tie.
                double power = re * re + im * im;
                if (power > best) (best, peak) = (power, hertz);
            }
            return peak;
        }

        [Fact]
        public void ShopTrialSpendsAndSavesNothing()
        {
            GameObject stack = Host.Stack(LevelKind.Shop);
            Host.Launch(Level.FarWall);
            // In the shop the launch leaves the count at 16 and writes no saved count.
            Assert.Equal("Ender Pearls (16)", Host.Shown(stack));
            Assert.DoesNotContain(Host.Name(stack), Host.Counts().Keys);
        }

        [Fact]
        public void ThrowingTheLastPearlReleasesAndRemovesTheStack()
        {
            GameObject stack = Host.Stack(saved: 1);
            string name = Host.Name(stack);
            Host.Launch(Level.FarWall);
            // With one saved pearl, the throw destroys the stack, empties the grabber, and removes
            // the stack's name from both the saved counts and the item stats.
            Assert.False(stack);
            Assert.Null(GameAccess.HeldObject(PlayerAvatar.instance.physGrabber));
            Assert.DoesNotContain(name, Host.Counts().Keys);
            Assert.DoesNotContain(name, GameAccess.Stats(StatsManager.instance)["item"].Keys);
        }

        [Fact]
        public void ThrowRequestsWithABadAimEyeGrabOrEquipSpendNothing()
        {
            GameObject stack = Host.Stack();
            var pearls = stack.GetComponent<PearlStack>();
            PlayerAvatar player = PlayerAvatar.instance;
            int id = player.photonView.ViewID;
            // Each of the first four requests breaks one rule: an aim of length 2 instead of a
            // unit vector, an eye 3.5 above the real one, an equipped stack, and a stack that is
            // not held.
            pearls.RequestThrowRPC(id, Host.Eye, Vector3.forward * 2f, Vector3.zero, true);
            pearls.RequestThrowRPC(id, Host.Eye + Vector3.up * 3.5f, Vector3.forward, Vector3.zero, true);
            stack.GetComponent<ItemEquippable>().isEquipped = true;
            pearls.RequestThrowRPC(id, Host.Eye, Vector3.forward, Vector3.zero, true);
            stack.GetComponent<ItemEquippable>().isEquipped = false;
            player.physGrabber.ReleaseObject(-1, 0f);
            pearls.RequestThrowRPC(id, Host.Eye, Vector3.forward, Vector3.zero, true);
            // None of these requests spawns or spends a pearl.
            Assert.Empty(Host.Pearls());
            Assert.Equal(16, pearls.Remaining);
            // After regrabbing, the same valid arguments spawn exactly one pearl.
            player.physGrabber.Grab(stack.GetComponent<PhysGrabObject>());
            pearls.RequestThrowRPC(id, Host.Eye, Vector3.forward, Vector3.zero, true);
            Assert.Single(Host.Pearls());
        }

        [Fact]
        public void PearlThrownFromBesideAWallMissesItsThrowerAndIsRemovedBelowTheWorld()
        {
            Host.Stack();
            Host.Throw(Level.FarWall);
            PlayerAvatar player = PlayerAvatar.instance;
            Vector3 start = player.transform.position;
            // From the far wall, the pearl is aimed 2.4 up and 8 back from the eye so that it
            // passes near its thrower; releasing grab stops any further throws.
            PearlProjectile pearl = Host.Launch(Host.Eye + new Vector3(0f, 2.4f, -8f));
            Level.Held.Remove(InputKey.Grab);
            float lowest = 0f;
            // Steps up to 400 frames of 0.05 s (20 s) while the pearl exists; lowest keeps the
            // last height seen before the pearl was removed.
            for (int frame = 0; frame < 400 && pearl; frame++)
            {
                lowest = pearl.transform.position.y;
                Engine.Frame(.05f);
            }
            Assert.False(pearl);
            Assert.True(lowest < -200f);
            // The miss leaves the player where the first teleport put it, with health still at 95.
            Assert.Equal((start, 95), (player.transform.position, player.playerHealth.health));
        }

        [Fact]
        public void ThrowAtTheFarWallMovesPlayerControllerCameraAndHeldStack()
        {
            GameObject stack = Host.Stack();
            PlayerAvatar player = PlayerAvatar.instance;
            Transform camera = CameraPosition.instance.transform;
            Vector3 before = player.transform.position, cameraBefore = camera.position;
            Host.Throw(Level.FarWall);
            Vector3 after = player.transform.position, shift = after - before;
            // The landing must lie on the near side of the far wall, between z 4 and 5.7.
            Assert.InRange(after.z, 4f, 6f - .3f);
            Bounds body = PlayerController.instance.col.bounds;
            // Every solid collider overlapping the player's body box at the new position must be
            // one that PearlLanding.Ignore skips.
            Assert.All(Physics.OverlapBox(body.center, body.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore), c => Assert.True(PearlLanding.Ignore(c, player)));
            Assert.Equal(after, PlayerController.instance.transform.position);
            // The camera must move by the same offset as the player, within 1 mm.
            Assert.True(Vector3.Distance(camera.position, cameraBefore + shift) < 1e-3f);
            Assert.Equal(95, player.playerHealth.health);
            Assert.Same(stack.GetComponent<PhysGrabObject>(), GameAccess.HeldObject(player.physGrabber));
            // The held stack must come along, still grabbed, 0.5 to 1.5 from the player.
            Assert.InRange(Vector3.Distance(stack.transform.position, after), .5f, 1.5f);
            Assert.InRange(stack.transform.position.z, 4f, 6f);
        }

        [Fact]
        public void ThrowIntoTheCrawlSpaceLandsCrouched()
        {
            Host.Stack();
            Host.Throw(Level.FarWall);
            Host.Throw(Level.CrawlSpace);
            // The crawl space landing must set the crouch on both the controller and the avatar,
            // and put the player between x -11 and -3.5.
            Assert.True(PlayerController.instance.Crouching);
            Assert.True(GameAccess.Crouching(PlayerAvatar.instance));
            Assert.InRange(PlayerAvatar.instance.transform.position.x, -11f, -3.5f);
        }

        [Fact]
        public void ThrowIntoTheClosedCellIsBlockedWithAMessage()
        {
            Host.Stack();
            Host.Throw(Level.FarWall);
            Host.Throw(Level.CrawlSpace);
            PlayerAvatar player = PlayerAvatar.instance;
            Vector3 before = player.transform.position;
            const string blocked = "Teleport blocked: not enough space at impact.";
            // Throw returns the messages that were shown; the cell target must be rejected with
            // the blocked text.
            Assert.Contains(blocked, Host.Throw(Level.Cell));
            // Position must be unchanged and health must read 90 after two landed teleports, so
            // the blocked teleport took no health.
            Assert.Equal((before, 90), (player.transform.position, player.playerHealth.health));
            Assert.Contains(blocked, GUI.Shown);
            // The message must stay on screen, then be gone 2 s later.
            Host.Frames(2f);
            Assert.DoesNotContain(blocked, GUI.Shown);
        }
    }
}

/*
 * Covers the pure rules behind the pearl: launch velocity, per-tick motion, throw cooldown,
 * fixed-step clock, flight interpolation, count label, and saving item values across a failing
 * registration. PlacementTests uses the shared World to check stance fitting and the collision
 * cast against real colliders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using ZALDEDEX.EnderPearl;

namespace EnderPearl.Tests
{
    public class RuleTests
    {
        [Fact]
        public void LaunchRejectsZeroOrNonFiniteAim()
        {
            // Zero-length, NaN and infinite aims must each throw ArgumentException.
            foreach (var aim in new[] { new DVec(0, 0, 0), new DVec(double.NaN, 0, 1), new DVec(0, double.PositiveInfinity, 0) })
                Assert.Throws<ArgumentException>(() => PearlRules.Launch(aim, new DVec(0, 0, 0), true, () => .5));
        }

        [Fact]
        public void LaunchAddsPlayerMotionPerSecondAndIgnoresItsVerticalPartWhenGrounded()
        {
            // The expected values fit the player motion (1, 3, 2) scaled by 0.05, added to 0.6
            // along the normalized aim. That gives x 0.05 and z 0.6 + 0.1 = 0.7, with y 0 because
            // a grounded player's vertical motion is dropped.
            DVec grounded = PearlRules.Launch(new DVec(0, 0, 2), new DVec(1, 3, 2), true, () => .5);
            Assert.Equal((0.05, 0.0, 0.7), (Math.Round(grounded.X, 9), Math.Round(grounded.Y, 9), Math.Round(grounded.Z, 9)));
            DVec airborne = PearlRules.Launch(new DVec(0, 0, 2), new DVec(1, 3, 2), false, () => .5);
            // An airborne throw keeps the vertical part: 3 × 0.05 = 0.15.
            Assert.Equal(0.15, airborne.Y, 9);
        }

        [Fact]
        public void StepMovesBeforeDragAndGravity()
        {
            DVec position = new DVec(0, 0, 0), velocity = new DVec(1, 0, 0);
            PearlRules.Step(ref position, ref velocity);
            // Position advances by the full velocity of 1 first; applying drag before moving would
            // give 0.99.
            Assert.Equal((1.0, 0.0), (position.X, position.Y));
            // Velocity x is then scaled to 0.99, and 0.03 of gravity is taken from y.
            Assert.Equal((0.99, -0.03), (Math.Round(velocity.X, 6), Math.Round(velocity.Y, 6)));
        }

        [Fact]
        public void ThrowGateWaitsOneSecond()
        {
            var gate = new ThrowGate();
            Assert.True(gate.CanThrow(0));
            gate.Commit(10);
            // A commit at 10 blocks throwing until exactly 11, so 10.99 is still refused.
            Assert.False(gate.CanThrow(10.99));
            Assert.True(gate.CanThrow(11));
        }

        [Fact]
        public void ClockRejectsBadTimeAndKeepsTheFractionLeft()
        {
            var clock = new PearlClock();
            foreach (double bad in new[] { -0.01, double.NaN, double.PositiveInfinity })
                Assert.Throws<ArgumentOutOfRangeException>(() => clock.Advance(bad));
            // 0.12 s at a 0.05 s tick gives 2 ticks with 0.02 s left over, a fraction of 0.4.
            Assert.Equal(2, clock.Advance(0.12));
            Assert.Equal(0.4, clock.Fraction, 6);
            // The kept 0.02 plus 0.03 makes exactly one more tick with no remainder.
            Assert.Equal(1, clock.Advance(0.03));
            Assert.Equal(0.0, clock.Fraction, 6);
        }

        [Fact]
        public void FlightRenderDropsBadPacketsNeverRewindsAndHoldsAtTheNewest()
        {
            var render = new PearlFlightRender();
            render.Seed(new DVec(0, 0, 0), 1.0);
            Assert.True(render.Push(new DVec(0, 0, 1), 1.05, 1.05, 1.1));
            Assert.True(render.Push(new DVec(0, 0, 2), 1.10, 1.10, 1.15));
            // Rejected because its second time, 1.08, is older than the 1.10 already accepted.
            Assert.False(render.Push(new DVec(0, 0, -5), 1.20, 1.08, 1.2));
            // A NaN position must be rejected.
            Assert.False(render.Push(new DVec(0, 0, double.NaN), 1.30, 1.30, 1.3));
            double between = render.Sample(1.2).Z;
            Assert.InRange(between, 0.01, 1.99);
            // Asking for an earlier time must return the last drawn position, not an older one.
            Assert.Equal(between, render.Sample(1.0).Z);
            // Far past the newest sample, the render holds the last accepted position, z 2.
            Assert.Equal(2.0, render.Sample(9.0).Z);
        }

        [Fact]
        public void CountLabelClampsTheNameAndRightAlignsSixteen()
        {
            // The count in the name is clamped to 0 through 16.
            Assert.Equal(("Ender Pearls (0)", "Ender Pearls (16)"), (PearlCountLabel.Name(-3), PearlCountLabel.Name(40)));
            byte[] mask = PearlCountLabel.Mask(16);
            int first = 32;
            // Finds the leftmost lit column of the 32-wide mask.
            for (int i = 0; i < mask.Length; i++) if (mask[i] != 0) first = Math.Min(first, i % 32);
            // The label for 16 must start at column 17, placing it toward the right edge.
            Assert.Equal(17, first);
        }

        [Fact]
        public void SavedItemValuesAreWrittenBackWhenRegistrationThrows()
        {
            var stats = new SortedDictionary<string, Dictionary<string, int>>
            {
                ["itemsPurchased"] = new Dictionary<string, int> { ["Pearl"] = 4 },
                ["other"] = new Dictionary<string, int> { ["Pearl"] = 5 },
            };
            Assert.Throws<InvalidOperationException>(() => PearlSaveState.PreserveItemValues<int>(stats, "Pearl", () =>
            {
                // The callback zeroes both entries and then throws.
                stats["itemsPurchased"]["Pearl"] = stats["other"]["Pearl"] = 0;
                throw new InvalidOperationException();
            }));
            // The exception still escapes. Only itemsPurchased is restored to 4; the other entry
            // keeps the 0 the callback wrote.
            Assert.Equal((4, 0), (stats["itemsPurchased"]["Pearl"], stats["other"]["Pearl"]));
        }
    }

    [Collection("World")]
    public class PlacementTests
    {
        [Fact]
        public void StanceStandsFirstCrouchesAsTheFallbackAndFailsWithoutRoom()
        {
            Level.Start();
            PlayerAvatar player = PlayerAvatar.instance;
            PlayerCollision shape = PlayerController.instance.PlayerCollision;
            // Bounds of the player's collider at the stand and crouch scales, used as the two
            // candidate volumes.
            Bounds standing = PearlPlacement.WorldBoundsAtScale(PlayerController.instance.col, shape.transform, shape.StandCollision.localScale);
            Bounds crouched = PearlPlacement.WorldBoundsAtScale(PlayerController.instance.col, shape.transform, shape.CrouchCollision.localScale);
            Vector3 root = player.transform.position;
            (bool, bool) Stance(bool crouching, Vector3 contact, Vector3 normal) =>
                (PearlPlacement.TryPlayerStance(standing, crouched, crouching, root, contact + normal * .3f, contact, normal, c => PearlLanding.Ignore(c, player), out _, out bool crouch), crouch);
            // On open floor, a player who is not crouching must stand.
            Assert.Equal((true, false), Stance(false, new Vector3(0f, 0f, 3f), Vector3.up));
            // A player who is already crouching must stay crouched on the same floor.
            Assert.Equal((true, true), Stance(true, new Vector3(0f, 0f, 3f), Vector3.up));
            // At x -8 only the crouched shape fits, so the stance must fall back to crouching.
            Assert.Equal((true, true), Stance(false, new Vector3(-8f, 0f, 3f), Vector3.up));
            // This spot must fit neither shape, so no stance is found.
            Assert.Equal((false, false), Stance(false, new Vector3(-7f, .6f, 5.5f), Vector3.up));
        }

        [Fact]
        public void CastSkipsTheHeldStackAndTheThrowerUntilLeft()
        {
            GameObject stack = Host.Stack();
            PlayerAvatar player = PlayerAvatar.instance;
            stack.transform.position = new Vector3(3f, 1f, 3f);
            Vector3 before = stack.transform.position - Vector3.forward * .5f;
            // While the stack is held, a cast through it must miss it.
            Assert.False(PearlCollision.Cast(before, Vector3.forward, player, true, out _, out _, out _));
            player.physGrabber.ReleaseObject(-1, 0f);
            // Once the stack is released, the same cast must hit it.
            Assert.True(PearlCollision.Cast(before, Vector3.forward, player, true, out _, out _, out Collider hit));
            Assert.Same(stack, hit.GetComponentInParent<PearlStack>().gameObject);
            Vector3 behind = new Vector3(0f, 1f, -1f);
            // From behind the player, the cast must skip the thrower when the flag is false and
            // hit its avatar when the flag is true.
            Assert.False(PearlCollision.Cast(behind, Vector3.forward * .5f, player, false, out _, out _, out _));
            Assert.True(PearlCollision.Cast(behind, Vector3.forward * .5f, player, true, out _, out _, out hit));
            Assert.Same(player, PearlCollision.Avatar(hit));
        }
    }
}

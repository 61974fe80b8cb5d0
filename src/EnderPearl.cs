/*
 * Holds the engine-free core of an ender-pearl item plus its plugin entry point. PearlRules turns
 * an aim and player velocity into a per-tick launch velocity and advances it one tick at a time.
 * PearlClock converts elapsed seconds into whole ticks and an interpolation fraction, and
 * ThrowGate enforces the cooldown between throws. PearlFlightRender buffers networked positions
 * and plays them back behind a smoothed delay. PearlModelData builds a textured sphere mesh,
 * PearlCountLabel builds a name and a digit bitmap for a stack count, and PearlSaveState keeps
 * per-item stat values intact across a registration call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using REPOLib.Modules;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using UnityEngine;

namespace ZALDEDEX.EnderPearl
{
    /// <summary>
    /// Builds the display name and a 32x32 digit mask for a pearl count, both clamped to
    /// 0..StackSize.
    /// </summary>
    public static class PearlCountLabel
    {
        /// <summary>
        /// Glyph table indexed by digit value; each entry is read as 5 rows of 3 characters,
        /// row-major, where '1' marks a painted cell.
        /// </summary>
        static readonly string[] Digits = { "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001", "111100111001111", "111100111101111", "111001010010010", "111101111101111", "111101111001111" };

        public static string Name(int count)
        {
            return "Ender Pearls (" + Math.Max(0, Math.Min(PearlRules.StackSize, count)).ToString() + ")";
        }

        /// <summary>
        /// Returns a 32x32 byte grid, index y*32+x, where 0 is empty, 1 is an offset copy of the
        /// digits and 2 is the digits themselves.
        /// </summary>
        public static byte[] Mask(int count)
        {
            var bytes = new byte[32 * 32];
            // The clamp keeps the text to one or two digits, so the mask width below always fits
            // the grid.
            string text = Math.Max(0, Math.Min(PearlRules.StackSize, count)).ToString(CultureInfo.InvariantCulture);
            const int paintedScale = 2;
            // Right-aligns the text with each digit 8 pixels apart: for "16", start = 31-(16-2) =
            // 17, so digits begin at x 17 and 25, and the last pixel lands at 25+5+1 = 31.
            int start = 31 - (text.Length * 8 - 2);
            // Pass 0 writes value 1 shifted one pixel right and one down in y, then pass 1 writes
            // value 2 in place, overwriting wherever the two overlap.
            for (int scale = 0; scale < 2; scale++)
                for (int index = 0; index < text.Length; index++)
                    for (int row = 0; row < 5; row++)
                        for (int column = 0; column < 3; column++)
                            if (Digits[text[index] - '0'][row * 3 + column] == '1')
                                for (int y = 0; y < paintedScale; y++)
                                    for (int x = 0; x < paintedScale; x++)
                                    {
                                        int pixelX = start + index * 8 + column * paintedScale + x + (scale == 0 ? 1 : 0);
                                        // Rows are flipped so glyph row 0 lands at the largest y
                                        // (10..11) and row 4 at the smallest (2..3).
                                        int pixelY = 2 + (4 - row) * paintedScale + y - (scale == 0 ? 1 : 0);
                                        bytes[pixelY * 32 + pixelX] = (byte)(scale + 1);
                                    }
            return bytes;
        }
    }

    public sealed class PearlFlightRender
    {
        /// <summary>
        /// Time-ordered position samples, strictly increasing in time and capped at 32 entries.
        /// </summary>
        readonly List<(double Time, DVec Position)> samples = new List<(double Time, DVec Position)>();
        /// <summary>
        /// delay is how far behind the present playback runs; lastPacket is the newest accepted
        /// send time, NaN until one arrives; lastRenderTime keeps playback from moving backward.
        /// </summary>
        double delay = 0.125, lastPacket = double.NaN, lastRenderTime = double.NegativeInfinity;

        public static DVec Between(DVec from, DVec to, double fraction)
        {
            double clamped = Math.Max(0.0, Math.Min(1.0, fraction));
            return from * (1.0 - clamped) + to * clamped;
        }

        /// <summary>
        /// Resets the buffer to a single starting sample and clears timing, so playback begins at
        /// that point.
        /// </summary>
        public void Seed(DVec position, double time)
        {
            samples.Clear();
            samples.Add((time, position));
            delay = 0.125;
            lastPacket = double.NaN;
            lastRenderTime = double.NegativeInfinity;
        }

        /// <summary>
        /// Accepts a sample only if all inputs are finite and sentTime is newer than the last
        /// accepted packet, then updates the playback delay; returns false when the sample is not
        /// stored.
        /// </summary>
        public bool Push(DVec position, double sampleTime, double sentTime, double receivedTime)
        {
            if (!position.Finite || double.IsNaN(sampleTime) || double.IsInfinity(sampleTime) || double.IsNaN(sentTime) || double.IsInfinity(sentTime) || double.IsNaN(receivedTime) || double.IsInfinity(receivedTime)) return false;
            if (!double.IsNaN(lastPacket) && sentTime <= lastPacket) return false;
            // The spacing between packets is clamped to 0.05..0.3 s; for the first packet a 0.1 s
            // spacing is assumed.
            double interval = double.IsNaN(lastPacket) ? 0.1 : Math.Max(0.05, Math.Min(0.3, sentTime - lastPacket));
            double target = Math.Max(0.0, receivedTime - sentTime) + interval + 0.025;
            // The delay rises at once to a larger target but decays slowly: with delay 0.2 and
            // target 0.15 it becomes max(0.15, 0.18+0.015) = 0.195.
            delay = double.IsNaN(lastPacket) ? target : Math.Max(target, delay * 0.9 + target * 0.1);
            lastPacket = sentTime;
            // A sample not newer than the last one is dropped, except that a lone sample playback
            // has not yet passed is replaced; lastPacket has already advanced either way.
            if (samples.Count > 0 && sampleTime <= samples[samples.Count - 1].Time)
            {
                if (samples.Count != 1 || lastRenderTime > sampleTime) return false;
                samples.Clear();
            }
            samples.Add((sampleTime, position));
            if (samples.Count > 32) samples.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Returns the interpolated position at now minus the delay, or the zero vector when empty.
        /// </summary>
        public DVec Sample(double now)
        {
            if (samples.Count == 0) return default;
            // Playback time never moves backward even if the delay grows between calls.
            double renderTime = Math.Max(lastRenderTime, now - delay);
            // Clamping to the newest sample means the position is held, never extrapolated.
            renderTime = Math.Min(renderTime, samples[samples.Count - 1].Time);
            lastRenderTime = renderTime;
            while (samples.Count > 2 && samples[1].Time <= renderTime) samples.RemoveAt(0);
            if (samples.Count == 1 || renderTime <= samples[0].Time) return samples[0].Position;
            var from = samples[0];
            var to = samples[1];
            // The divisor is positive because stored sample times strictly increase.
            return Between(from.Position, to.Position, (renderTime - from.Time) / (to.Time - from.Time));
        }
    }

    /// <summary>
    /// Immutable mesh and texture arrays for a UV sphere of radius 0.5, plus fixed material values.
    /// </summary>
    public sealed class PearlModelData
    {
        public readonly float[] Positions, Normals, UV;
        public readonly int[] Triangles;
        public readonly byte[] Pixels;
        public const int Segments = 96, Rings = 48, TextureWidth = 128, TextureHeight = 64;
        public const float Metallic = 0.32f, Smoothness = 0.62f, Emission = 0.055f;

        PearlModelData(float[] p, float[] n, float[] u, int[] t, byte[] px)
        {
            Positions = p;
            Normals = n;
            UV = u;
            Triangles = t;
            Pixels = px;
        }

        public static PearlModelData Create()
        {
            // With 48 rings and 96 segments: 49*97 = 4753 vertices and 47*96*2 = 9024 triangles,
            // because each pole band gets one triangle per segment instead of two.
            int vertices = (Rings + 1) * (Segments + 1), triangles = (Rings - 1) * Segments * 2;
            var pos = new float[vertices * 3];
            var normal = new float[vertices * 3];
            var uv = new float[vertices * 2];
            int[] tri = new int[triangles * 3];
            int t = 0;
            for (int ring = 0; ring <= Rings; ring++)
                for (int segment = 0; segment <= Segments; segment++)
                {
                    int index = ring * (Segments + 1) + segment;
                    // The last segment reuses the angle of segment 0 so the seam vertices share a
                    // position while their u differs (1 versus 0).
                    double theta = Math.PI * ring / Rings, phi = 2.0 * Math.PI * (segment % Segments) / Segments;
                    // Both pole rings collapse to a single point with normal (0, ±1, 0).
                    double radius = ring == 0 || ring == Rings ? 0.0 : Math.Sin(theta);
                    normal[index * 3] = (float)(radius * Math.Sin(phi));
                    normal[index * 3 + 1] = (float)Math.Cos(theta);
                    normal[index * 3 + 2] = (float)(-radius * Math.Cos(phi));
                    for (int axis = 0; axis < 3; axis++) pos[index * 3 + axis] = normal[index * 3 + axis] * 0.5f;
                    uv[index * 2] = segment / (float)Segments;
                    // v runs from 1 at the top pole (ring 0) to 0 at the bottom.
                    uv[index * 2 + 1] = 1.0f - ring / (float)Rings;
                    if (ring == Rings || segment == Segments) continue;
                    int below = index + Segments + 1;
                    // The triangle touching the top pole is skipped on ring 0 and the one touching
                    // the bottom pole on the last band, since both would be degenerate.
                    if (ring > 0)
                    {
                        tri[t++] = index;
                        tri[t++] = index + 1;
                        tri[t++] = below;
                    }
                    if (ring < Rings - 1)
                    {
                        tri[t++] = index + 1;
                        tri[t++] = below + 1;
                        tri[t++] = below;
                    }
                }

            var colors = new[] { 0x092c32, 0x103f43, 0x165851, 0x207265, 0x2d8e7d, 0x43aa96, 0x68c6b0, 0x9edbcc };
            var pixels = new byte[TextureWidth * TextureHeight * 4];
            for (int y = 0; y < TextureHeight; y++)
                for (int x = 0; x < TextureWidth; x++)
                {
                    // Texture row 0 maps to the bottom pole, matching v = 0 on the mesh; sampling
                    // at pixel centers avoids the exact poles.
                    double lat = Math.PI * (1.0 - (y + 0.5) / TextureHeight), lon = 2.0 * Math.PI * (x + 0.5) / TextureWidth;
                    double v = Math.Cos(lat), r = Math.Sin(lat);
                    double intensity = 0.40 + 0.17 * v + 0.25 * Math.Cos(2.0 * lon + 3.4 * v + 0.5 * Math.Sin(5.0 * v)) * r;
                    intensity += 0.26 * Math.Exp(-Math.Pow((v - 0.40 - 0.22 * Math.Sin(2.0 * lon)) / 0.14, 2.0)) * r;
                    // Intensity is rounded to one of the 8 palette entries and clamped, so values
                    // outside 0..1 use the end colors.
                    int index = Math.Max(0, Math.Min(colors.Length - 1, (int)Math.Round(intensity * (colors.Length - 1))));
                    int color = colors[index], pixel = (y * TextureWidth + x) * 4;
                    // Palette entries are 0xRRGGBB split into R, G, B bytes with alpha fixed at
                    // 255.
                    pixels[pixel] = (byte)(color >> 16);
                    pixels[pixel + 1] = (byte)(color >> 8);
                    pixels[pixel + 2] = (byte)color;
                    pixels[pixel + 3] = 255;
                }
            return new PearlModelData(pos, normal, uv, tri, pixels);
        }
    }

    public readonly struct DVec
    {
        public readonly double X, Y, Z;
        public DVec(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool Finite => !double.IsNaN(X) && !double.IsInfinity(X) && !double.IsNaN(Y) && !double.IsInfinity(Y) && !double.IsNaN(Z) && !double.IsInfinity(Z);
        /// <summary>
        /// Returns the zero vector for lengths up to 1e-12 and for NaN lengths, since the negated
        /// comparison is true for NaN.
        /// </summary>
        public DVec Normalized => !(Length > 1e-12) ? default(DVec) : this * (1.0 / Length);
        public static DVec operator +(DVec a, DVec b) { return new DVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static DVec operator *(DVec a, double b) { return new DVec(a.X * b, a.Y * b, a.Z * b); }
    }

    public static class PearlRules
    {
        /// <summary>
        /// Speed and Gravity are per tick, not per second: velocity is measured in units per
        /// TickSeconds.
        /// </summary>
        public const double TickSeconds = 0.05, Speed = 0.6, Gravity = 0.03, Spread = 0.0172275, AirDrag = 0.99f, WaterDrag = 0.8f, CooldownSeconds = 1.0;
        public const int StackSize = 16, Damage = 5;

        /// <summary>
        /// Returns the launch velocity per tick; throws on a non-finite or near-zero aim or a
        /// non-finite player velocity.
        /// </summary>
        public static DVec Launch(DVec aim, DVec playerMetersPerSecond, bool grounded, Func<double> random)
        {
            if (!aim.Finite || !playerMetersPerSecond.Finite || aim.Length < 1e-9) throw new ArgumentException("Invalid launch vector");
            // Each axis gets the difference of two draws scaled by Spread.
            DVec noise = new DVec((random() - random()) * Spread, (random() - random()) * Spread, (random() - random()) * Spread);
            // Player velocity in m/s becomes per-tick; the vertical part is ignored when grounded.
            // Aim (0,0,1), no noise, airborne at (2,1,0) m/s gives (0.1, 0.05, 0.6).
            DVec player = new DVec(playerMetersPerSecond.X, grounded ? 0.0 : playerMetersPerSecond.Y, playerMetersPerSecond.Z) * TickSeconds;
            return (aim.Normalized + noise) * Speed + player;
        }

        /// <summary>
        /// Moves by the old velocity first, then applies drag and gravity: from rest in air,
        /// velocity y becomes -0.03 after one step.
        /// </summary>
        public static void Step(ref DVec position, ref DVec velocity, bool water = false)
        {
            position += velocity;
            velocity = velocity * (water ? WaterDrag : AirDrag) + new DVec(0, -Gravity, 0);
        }
    }

    /// <summary>
    /// Cooldown gate: Commit blocks throws for CooldownSeconds from the given time, and the initial
    /// -infinity allows the first throw.
    /// </summary>
    public sealed class ThrowGate
    {
        public bool CanThrow(double now) { return now >= readyAt; }
        public void Commit(double now) { readyAt = now + PearlRules.CooldownSeconds; }
        public double Remaining(double now) { return Math.Max(0.0, readyAt - now); }
        double readyAt = double.NegativeInfinity;
    }

    /// <summary>
    /// Fixed-step accumulator that turns arbitrary frame times into whole ticks, keeping the
    /// leftover time.
    /// </summary>
    public sealed class PearlClock
    {
        double remainder;
        public double Fraction { get { return Math.Max(0.0, Math.Min(1.0, remainder / PearlRules.TickSeconds)); } }
        public int Advance(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) throw new ArgumentOutOfRangeException("seconds");
            remainder += seconds;
            // The 1e-9 slack keeps floating-point rounding from losing a tick, for example at
            // exactly 0.1 s; any slightly negative remainder is clamped to 0 by Fraction.
            int steps = (int)Math.Floor((remainder + 1e-9) / PearlRules.TickSeconds);
            remainder -= steps * PearlRules.TickSeconds;
            return steps;
        }
    }

    static class PearlSaveState
    {
        internal const string CountKey = "ZALDEDEX.EnderPearl.Count";

        /// <summary>
        /// Gets the count dictionary stored under CountKey, creating and adding it when absent.
        /// </summary>
        internal static Dictionary<string, int> Counts(IDictionary<string, Dictionary<string, int>> stats)
        {
            Dictionary<string, int> counts;
            if (!stats.TryGetValue(CountKey, out counts)) stats.Add(CountKey, counts = new Dictionary<string, int>());
            return counts;
        }

        /// <summary>
        /// Records itemName's value in every stats row whose key starts with "item", runs register,
        /// then writes those values back even if register throws; rows that lacked the item are not
        /// touched.
        /// </summary>
        internal static T PreserveItemValues<T>(IDictionary<string, Dictionary<string, int>> stats, string itemName, Func<T> register)
        {
            var values = new List<(Dictionary<string, int> Values, int Value)>();
            foreach (var row in stats)
                if (row.Key.StartsWith("item", StringComparison.Ordinal) && row.Value.TryGetValue(itemName, out var value))
                    values.Add((row.Value, value));
            try { return register(); }
            finally { foreach (var value in values) value.Values[itemName] = value.Value; }
        }
    }

    [BepInEx.BepInPlugin(Guid, Name, Version)]
    [BepInEx.BepInDependency("REPOLib", "4.3.0")]
    public sealed class EnderPearlPlugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "ZALDEDEX.EnderPearl", Name = "EnderPearl", Version = "5.0.0";
        /// <summary>
        /// Combines Version with the assembly's module version id, so rebuilds with the same
        /// Version still produce different tokens.
        /// </summary>
        internal static readonly string BuildToken = Version + ":" + typeof(EnderPearlPlugin).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Enables pearl logic only if validation and every patch succeed; otherwise it logs the
        /// error and disables this component.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            try
            {
                GameAccess.Validate();
                new Harmony(Guid).PatchAll(typeof(EnderPearlPlugin).Assembly);
                PearlRuntime.Enabled = true;
            }
            catch (Exception exception)
            {
                Logger.LogError("EnderPearl initialization failed: " + exception);
                enabled = false;
                return;
            }
            Logger.LogInfo("EnderPearl " + Version + " initialized; build=" + BuildToken + ". All players must install the same build.");
        }
    }
}

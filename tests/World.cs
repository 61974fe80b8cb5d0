/*
 * Builds one shared test world per process: the console is captured while the plug-in loads on a
 * persistent manager object, and a level starts with a saved purchase count of 2 under the pearl
 * item's name. Tests join the "World" collection to share that fixture. Host helpers start a fresh
 * level, spawn and grab a stack, then aim, throw and step frames while recording what the GUI
 * showed. Shared static state such as Log and LastName is why tests must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using ZALDEDEX.EnderPearl;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnderPearl.Tests
{
    /// <summary>One static world a process: the plug-in is loaded once, as BepInEx would, with a saved item value.</summary>
    public sealed class World
    {
        public static string Log;
        public World()
        {
            // The original writer is kept so the console can be restored once loading finishes;
            // everything written in between ends up in Log.
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<EnderPearlPlugin>();
            Engine.Frame();
            Level.Start(save: new Dictionary<string, Dictionary<string, int>> { ["itemsPurchased"] = new Dictionary<string, int> { ["Item ZALDEDEX Ender Pearl"] = 2 } });
            Console.SetOut(console);
            Log = log.ToString();
        }
    }

    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<World> { }

    static class Host
    {
        /// <summary>A fresh level with a stack spawned before the player (its count saved first, if given) and grabbed.</summary>
        public static GameObject Stack(LevelKind kind = LevelKind.Normal, int? saved = null, int? roomMaster = null)
        {
            Level.Start(kind);
            // The fixed seed makes random rolls after the level starts repeat from run to run.
            UnityEngine.Random.InitState(7);
            if (roomMaster.HasValue)
            {
                PhotonNetwork.JoinRoom(2, roomMaster.Value);
                // About 66 frames at 60 Hz pass before the stack spawns.
                Frames(1.1f);
            }
            GameObject stack = Level.SpawnItem(PearlContent.Item, new Vector3(.4f, 1f, .8f));
            LastName = Name(stack);
            // The saved count is written under the spawned stack's instance name, before the grab.
            if (saved.HasValue) Counts()[LastName] = saved.Value;
            PlayerAvatar.instance.physGrabber.Grab(stack.GetComponent<PhysGrabObject>());
            Engine.Frame();
            return stack;
        }

        public static string LastName;
        public static Dictionary<string, int> Counts() => PearlSaveState.Counts(GameAccess.Stats(StatsManager.instance));
        public static string Name(GameObject stack) => GameAccess.InstanceName(stack.GetComponent<ItemAttributes>());
        public static string Shown(GameObject stack) => stack.GetComponent<ItemAttributes>().ShownName;
        public static PearlProjectile[] Pearls() => Engine.FindAll<PearlProjectile>().ToArray();
        public static AudioClip Clip(string name) => Engine.FindAll<AudioSource>().Select(s => s.clip).FirstOrDefault(c => c && c.name == name);
        public static Vector3 Eye => PlayerAvatar.instance.localCamera.transform.position;

        public static void Frames(float seconds)
        {
            // Each step is one 60 Hz frame, so 0.5 seconds runs about 30 frames; float
            // accumulation can add one.
            for (float t = 0f; t < seconds; t += 1f / 60f) Engine.Frame();
        }

        /// <summary>Aims and holds Grab until a pearl leaves; Grab stays held.</summary>
        public static PearlProjectile Launch(Vector3 target)
        {
            Level.Aim(target);
            Level.Held.Add(InputKey.Grab);
            // Waits up to 120 frames, 2 seconds; Assert.Single then fails on zero pearls or more
            // than one.
            for (int frame = 0; frame < 120 && Pearls().Length == 0; frame++) Engine.Frame();
            return Assert.Single(Pearls());
        }

        /// <summary>Throws at the target, lets go of Grab and runs frames until the pearl is gone; returns what the screen showed.</summary>
        public static List<string> Throw(Vector3 target)
        {
            Launch(target);
            Level.Held.Remove(InputKey.Grab);
            var shown = new List<string>();
            // Stops after 600 frames, 10 seconds, even if a pearl remains; GUI text is appended on
            // every frame, so repeated lines repeat.
            for (int frame = 0; frame < 600 && Pearls().Length > 0; frame++)
            {
                Engine.Frame();
                shown.AddRange(GUI.Shown);
            }
            return shown;
        }
    }
}

// The start: does the host's part (the loader, the level, the player's hands and aim) and prints
// what the plug-in's code produced.
using System;
using System.Linq;
using UnityEngine;
using ZALDEDEX.EnderPearl;

static class Program
{
    static void Main()
    {
        // A fixed seed makes any UnityEngine.Random draws, and so the printed results, repeat from
        // run to run.
        UnityEngine.Random.InitState(7);
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<EnderPearlPlugin>();
        Engine.Frame();

        Level.Start();
        Item item = null;
        // Polls for up to 120 frames until an item named "Ender Pearls" is in the stats
        // dictionary; if none appears, item stays null and the next line throws.
        for (int frame = 0; frame < 120 && item == null; frame++, Engine.Frame())
            item = StatsManager.instance.itemDictionary.Values.FirstOrDefault(i => i.itemName == "Ender Pearls");
        Console.WriteLine($"Shop entry: {item.itemName}, value {item.value.valueMin}-{item.value.valueMax}, max {item.maxAmountInShop} in shop");

        GameObject stack = Level.SpawnItem(item, new Vector3(.4f, 1f, .8f));
        PlayerAvatar.instance.physGrabber.Grab(stack.GetComponent<PhysGrabObject>());
        Engine.Frame();
        Console.WriteLine("Holding: " + stack.GetComponent<ItemAttributes>().ShownName);

        Throw("far wall", Level.FarWall, stack);
        Throw("crawl space", Level.CrawlSpace, stack);
        Throw("closed cell", Level.Cell, stack);
    }

    static void Throw(string name, Vector3 target, GameObject stack)
    {
        PlayerAvatar player = PlayerAvatar.instance;
        Vector3 before = player.transform.position;
        Level.Aim(target);
        Level.Held.Add(InputKey.Grab);
        // Holds the grab key until a PearlProjectile exists, giving up after 120 frames, and then
        // lets go.
        for (int frame = 0; frame < 120 && !Engine.FindAll<PearlProjectile>().Any(); frame++) Engine.Frame();
        Level.Held.Remove(InputKey.Grab);
        var shown = Enumerable.Empty<string>();
        // Steps up to 600 frames while any projectile is left, so the player's position, health
        // and stack are printed once no projectile remains.
        for (int frame = 0; frame < 600 && Engine.FindAll<PearlProjectile>().Any(); frame++)
        {
            Engine.Frame();
            // Copies the on-screen texts on each frame where there are any, so the last non-empty
            // set is kept even if later frames show none.
            if (GUI.Shown.Count > 0) shown = GUI.Shown.ToArray();
        }
        Console.WriteLine($"Throw at the {name}: player {before} -> {player.transform.position}, health {player.playerHealth.health}, " +
            $"crouched {PlayerController.instance.Crouching}, stack {stack.GetComponent<ItemAttributes>().ShownName}");
        foreach (string text in shown) Console.WriteLine("  Screen: " + text);
    }
}

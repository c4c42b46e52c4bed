using System;
using System.IO;
using TamedCreatureXP.Example;
using UnityEngine;

// Starts a small world in a fresh config folder, with the interface in English, and has a tamed
// Wolf kill wild creatures while frames run, so the plug-in's patches and Update do their work.
var configPath = Path.Combine(Path.GetTempPath(), "TamedCreatureXP-example-" + Environment.ProcessId);
Directory.CreateDirectory(configPath);
File.WriteAllText(Path.Combine(configPath, "ElraRen.TamedCreatureXP.cfg"), "[Display]\nFrench Interface = false\n");
World.Start(configPath);
Host.Run(1f);

var wolf = World.Spawn("Wolf", tamed: true);
foreach (var (prefab, level) in new[] { ("Greydwarf", 1), ("Boar", 2), ("Troll", 3), ("Troll", 3), ("Troll", 3), ("Bonemass", 3), ("Bonemass", 3), ("Bonemass", 3), ("Bonemass", 3), ("Bonemass", 3) })
{
    var victim = World.Spawn(prefab, tamed: false, level);
    Console.WriteLine($"-- A {prefab} (level {level}) bites the Wolf, and the Wolf kills it");
    World.Hit(victim, wolf, 30f);
    World.Hit(wolf, victim, victim.GetHealth());
    Host.Run(5f);
}

World.Player.m_hovering = wolf.gameObject;
Console.WriteLine("-- Hovering the Wolf: " + wolf.GetComponent<Tameable>().GetHoverText());

// The host's part: loads the plug-in as the BepInEx loader does, then plays the game's screens
// frame by frame on the stand-ins and prints what happens.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using MultiAbilitySlots;
using UnityEngine;

string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "bepinex-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(root);
Console.WriteLine("BepInEx root: " + root);
Chainloader.Start(root, typeof(MultiAbilityPlugin).Assembly);
Engine.Frames(3);

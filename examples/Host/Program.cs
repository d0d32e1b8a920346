// Example host: does the game's part for one run of the plugin. With the current directory as the
// game folder it loads BepInEx/plugins through the loader stand-in, runs the menu for 3 s, then one
// level for the given seconds at 60 frames a second, pressing each named key in turn, one a second.
//   dotnet run --project examples/Host -- [seconds] [keys...]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 30f;
var keys = args.Skip(1).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();

GameHost.StartMenu();
GameHost.LoadEnemies();
Chainloader.Start(Directory.GetCurrentDirectory());
Engine.Run(3f);

GameHost.StartLevel(4);
for (int frame = 0; frame < seconds * 60f; frame++)
{
    if (frame % 60 == 0 && frame / 60 < keys.Length) Input.Press(keys[frame / 60]);
    Engine.Step(1f / 60f);
}

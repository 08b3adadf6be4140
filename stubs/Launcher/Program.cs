// Stand-in for the game's executable with BepInEx 5: boots the game stand-in, loads every plug-in in
// BepInEx/plugins onto its own GameObject as BepInEx's chainloader does, runs Unity's frame loop and
// reads the player's typed commands (one per line; '#' starts a comment).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

static class Program
{
    static void Main()
    {
        GameContent.Install();
        LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
        EngineLoop.Run(0.1f);
        var commands = new Commands();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            int comment = line.IndexOf('#');
            var text = (comment >= 0 ? line[..comment] : line).Trim();
            if (text.Length == 0) continue;
            Console.WriteLine("> " + text);
            try { commands.Run(text.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception error) { Console.WriteLine("! " + (error.InnerException ?? error).Message); }
        }
    }

    static void LoadPlugins(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.GetFiles(folder, "*.dll"))
        {
            Type[] types;
            try { types = Assembly.LoadFrom(file).GetTypes(); }
            catch (Exception error) { Console.WriteLine($"[Error  :   BepInEx] Could not load {Path.GetFileName(file)}: {error.Message}"); continue; }
            foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                var host = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent(type);
            }
        }
    }
}

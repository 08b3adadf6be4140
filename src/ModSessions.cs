/*
 * Prepares a Fusion runner for modded content before it starts. It copies the project config and
 * prefab table and adds the mod's prefabs. For shared mode it also makes the room private and
 * replaces the Photon app version with a hash of the build and catalogue, so only peers with an
 * identical hash are matched. Other code checks AllowsContent before acting.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Fusion;
using Fusion.Photon.Realtime;
using UnityEngine;

namespace CoolStuffMod;

/// <summary>Keeps Photon rooms compatible only with peers using this exact catalogue.</summary>
internal static class ModSessions
{
    /// <summary>
    /// Only membership matters; the stored object is a placeholder marker.
    /// </summary>
    static readonly ConditionalWeakTable<NetworkRunner, object> PreparedRunners = new();

    /// <summary>
    /// Content is allowed only while the runner is running and has passed through Prepare.
    /// </summary>
    internal static bool AllowsContent(NetworkRunner runner)
        => runner && runner.IsRunning && IsPrepared(runner);

    internal static bool IsPrepared(NetworkRunner runner)
        => PreparedRunners.TryGetValue(runner, out _);

    internal static string Prepare(NetworkRunner runner, ref StartGameArgs args,
                                   System.Collections.Generic.IEnumerable<SkillLeaflet> leaflets,
                                   System.Collections.Generic.IEnumerable<HideoutFurniture> furnishings,
                                   System.Collections.Generic.IEnumerable<GoldenCard> cards)
    {
        // In shared mode, a runner that is already cloud-ready throws instead of being prepared.
        if (args.GameMode == GameMode.Shared && runner.IsCloudReady)
            throw new InvalidOperationException("BetterCrime needs a new Fusion runner before connecting to an online room.");
        var database = ES3PrefabDatabase.Instance;
        if (!database) throw new InvalidOperationException("The game's save prefab database could not be loaded.");

        // The original config is copied through Fusion's non-public Copy, so the global config
        // itself is not changed.
        var original = args.Config ?? NetworkProjectConfig.Global;
        var copyMethod = typeof(NetworkProjectConfig).GetMethod("Copy", BindingFlags.Instance | BindingFlags.NonPublic)
                         ?? throw new InvalidOperationException("Fusion's project config copy method could not be found.");
        var config = (NetworkProjectConfig)copyMethod.Invoke(original, null);
        // Game prefabs are copied first, so the mod's entries are appended after them and existing
        // IDs stay the same.
        var table = CopyPrefabTable(original.PrefabTable);
        foreach (var leaflet in leaflets) leaflet.RegisterLeaflet(table, database);
        foreach (var furniture in furnishings) furniture.Register(table, database);
        foreach (var card in cards) card.Register(table, database);
        config.PrefabTable = table;
        args.Config = config;

        string modded = null;
        // Only shared mode gets a private room and a modded app version; otherwise the method
        // returns null.
        if (args.GameMode == GameMode.Shared)
        {
            RestrictRoom(ref args);
            FusionAppSettings photon = (args.CustomPhotonAppSettings ?? PhotonAppSettings.Global.AppSettings).GetCopy();
            // The game build combines the application version with the game assembly's module ID,
            // so a rebuilt game changes the key.
            var gameBuild = Application.version + "/" + typeof(WorldManager).Module.ModuleVersionId.ToString("N");
            modded = CreateAppVersion(photon.AppVersion, gameBuild, typeof(ModSessions).Module.ModuleVersionId,
                table.GetEntries().Select(entry => entry.Item2.AssetGuid.ToString("N")));
            photon.AppVersion = modded;
            args.CustomPhotonAppSettings = photon;
        }
        // Add throws if the same runner is prepared twice.
        PreparedRunners.Add(runner, new object());
        return modded;
    }

    internal static NetworkPrefabTable CopyPrefabTable(NetworkPrefabTable original)
    {
        var copy = new NetworkPrefabTable { Options = original.Options };
        foreach (var (prefabId, source) in original.GetEntries())
        {
            // AddSource returns the assigned ID; re-adding in the original order must reproduce
            // every ID, otherwise the method throws.
            if (copy.AddSource(source) != prefabId)
                throw new InvalidOperationException("The copy of the game's Fusion prefab table changed a prefab ID.");
        }
        return copy;
    }

    internal static void RestrictRoom(ref StartGameArgs args)
    {
        if (string.IsNullOrWhiteSpace(args.SessionName))
            throw new InvalidOperationException("BetterCrime online rooms require a room code.");
        // Client session creation is enabled only when the properties contain a "version" key and
        // IsOpen is explicitly true.
        args.EnableClientSessionCreation = args.SessionProperties?.ContainsKey("version") == true
                                           && args.IsOpen == true;
        // A private room disappears from the public list but can still be
        // joined by the exact code from a compatible client.
        args.IsVisible = false;
    }

    /// <summary>A change in the game, this mod, or its ordered gameplay catalogue changes the key.</summary>
    internal static string CreateAppVersion(string originalVersion, string installedGame,
                                            Guid modBuild, System.Collections.Generic.IEnumerable<string> orderedGuids)
    {
        // Newline-joined fields feed the hash, so both the GUIDs and their order matter.
        var fingerprint = string.Join("\n", new[] { originalVersion, installedGame, modBuild.ToString("N") }.Concat(orderedGuids));
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(fingerprint));
        // The first 16 bytes of the SHA-256 hash become 32 lowercase hex characters after the
        // "coolstuff-" prefix.
        return "coolstuff-" + BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
    }
}

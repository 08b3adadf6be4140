/*
 * Binds a prefab to a fixed Easy Save prefab ID and a fixed Fusion GUID. SetTemplate stamps both
 * onto the prefab and must run before Register. Register then adds it to a prefab table and the
 * save database, checking for conflicts. GetRegistered reports whether a runner knows it.
 */
using System.Linq;
using ES3Internal;
using Fusion;
using UnityEngine;

namespace CoolStuffMod;

/// <summary>A shared prefab whose save ID and network GUID are stable.</summary>
internal sealed class RegisteredPrefab
{
    readonly long saveId;
    readonly NetworkObjectGuid guid;
    ES3Prefab savePrefab;

    internal RegisteredPrefab(long saveId, string guid)
    {
        this.saveId = saveId;
        this.guid = new NetworkObjectGuid(guid);
    }

    internal NetworkObject Template { get; private set; }

    internal void SetTemplate(GameObject prefab)
    {
        var networkObject = prefab.GetComponent<NetworkObject>();
        var savePrefab = prefab.GetComponent<ES3Prefab>();
        if (!networkObject || !savePrefab)
            throw new System.InvalidOperationException($"The prefab {prefab.name} must have Fusion and ES3 components.");

        var metadata = prefab.GetComponent<NetworkObjectPrefabData>();
        if (!metadata) metadata = prefab.AddComponent<NetworkObjectPrefabData>();
        metadata.Guid = guid;
        // The network type ID is reset to its default value.
        networkObject.NetworkTypeId = default;
        savePrefab.prefabId = saveId;
        this.savePrefab = savePrefab;
        Template = networkObject;
    }

    /// <summary>Register the item in both save prefabs and predicted-spawn prefabs.</summary>
    internal void Register(NetworkPrefabTable table, ES3PrefabDatabase database)
    {
        bool HasSaveId(ES3Prefab prefab) => prefab && prefab.prefabId == saveId;

        // A database entry with this save ID is accepted only if it is this same prefab; any other
        // holder throws.
        var existingSave = database.prefabs.FirstOrDefault(HasSaveId);
        if (existingSave && existingSave != savePrefab)
            throw new System.InvalidOperationException($"ES3 prefab ID {saveId} is already in use.");

        var source = table.GetSource(guid);
        if (source == null)
        {
            // A GUID not yet in the table gets a static source pointing at Template.
            table.AddSource(new NetworkPrefabSourceStatic { AssetGuid = guid, Object = Template });
        }
        else if (source is not NetworkPrefabSourceStatic existingNetworkPrefab
                 || existingNetworkPrefab.Object != Template)
        {
            throw new System.InvalidOperationException($"Fusion prefab GUID {guid} is already in use.");
        }

        // The database is only updated after the table checks pass, so a GUID conflict leaves it
        // unchanged; a repeated Register adds nothing.
        if (!existingSave) database.prefabs.Add(savePrefab);
    }

    /// <summary>
    /// Returns null when there is no template or the runner's table lacks this GUID.
    /// </summary>
    internal NetworkObject GetRegistered(NetworkRunner runner)
        => Template && runner.Prefabs.GetId(guid).IsValid ? Template : null;
}

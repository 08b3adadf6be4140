// Stand-in for Photon Fusion 2 (Single and Shared modes, with an in-process Photon cloud) and Fusion.Photon.Realtime.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Fusion.Photon.Realtime;
using UnityEngine;

namespace Fusion.Photon.Realtime
{
    public class FusionAppSettings
    {
        public string AppVersion;
        public FusionAppSettings GetCopy() => (FusionAppSettings)MemberwiseClone();
    }

    public class PhotonAppSettings
    {
        public static PhotonAppSettings Global { get; } = new PhotonAppSettings();
        public FusionAppSettings AppSettings = new FusionAppSettings();
    }
}

namespace Fusion
{
    /// <summary>
    /// Only Single and Shared exist here; Fusion also has Server, Host, Client and AutoHostOrClient
    /// modes.
    /// </summary>
    public enum GameMode { Single = 1, Shared }

    public enum ShutdownReason { Ok, Error, IncompatibleConfiguration, GameNotFound, GameClosed, AlreadyRunning }

    public struct StartGameArgs
    {
        public GameMode GameMode;
        public NetworkProjectConfig Config;
        public string SessionName;
        public Dictionary<string, SessionProperty> SessionProperties;
        public bool? IsOpen;
        public bool? IsVisible;
        public bool? EnableClientSessionCreation;
        public FusionAppSettings CustomPhotonAppSettings;
    }

    public class StartGameResult
    {
        /// <summary>
        /// The stack trace argument is dropped, so unlike Fusion's StartGameResult there is no
        /// StackTrace to read back.
        /// </summary>
        internal StartGameResult(ShutdownReason reason, string errorMessage, string stackTrace)
        {
            ShutdownReason = reason;
            ErrorMessage = errorMessage;
        }
        public bool Ok => ShutdownReason == ShutdownReason.Ok;
        public ShutdownReason ShutdownReason { get; }
        public string ErrorMessage { get; }
    }

    public class SessionProperty
    {
        public object PropertyValue { get; private set; }
        public static implicit operator SessionProperty(bool value) => new SessionProperty { PropertyValue = value };
        public static implicit operator SessionProperty(int value) => new SessionProperty { PropertyValue = value };
        public static implicit operator SessionProperty(string value) => new SessionProperty { PropertyValue = value };
    }

    public struct PlayerRef : IEquatable<PlayerRef>
    {
        internal PlayerRef(int id) => PlayerId = id;
        public int PlayerId { get; }
        public bool Equals(PlayerRef other) => PlayerId == other.PlayerId;
        public override bool Equals(object obj) => obj is PlayerRef other && Equals(other);
        public override int GetHashCode() => PlayerId;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a.PlayerId == b.PlayerId;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a.PlayerId != b.PlayerId;
        public override string ToString() => $"[Player:{PlayerId}]";
    }

    public struct NetworkId
    {
        public uint Raw;
        public bool IsValid => Raw != 0;
        public override string ToString() => $"[Id:{Raw}]";
    }

    public struct NetworkObjectGuid : IEquatable<NetworkObjectGuid>
    {
        readonly Guid value;
        public NetworkObjectGuid(string guid) => value = Guid.Parse(guid);
        public string ToString(string format) => value.ToString(format);
        public override string ToString() => value.ToString("N");
        public bool Equals(NetworkObjectGuid other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkObjectGuid other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(NetworkObjectGuid a, NetworkObjectGuid b) => a.value == b.value;
        public static bool operator !=(NetworkObjectGuid a, NetworkObjectGuid b) => a.value != b.value;
    }

    public struct NetworkPrefabId : IEquatable<NetworkPrefabId>
    {
        internal NetworkPrefabId(uint raw) => RawValue = raw;
        public uint RawValue { get; }
        public bool IsValid => RawValue != 0;
        public bool Equals(NetworkPrefabId other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is NetworkPrefabId other && Equals(other);
        public override int GetHashCode() => (int)RawValue;
        public static bool operator ==(NetworkPrefabId a, NetworkPrefabId b) => a.RawValue == b.RawValue;
        public static bool operator !=(NetworkPrefabId a, NetworkPrefabId b) => a.RawValue != b.RawValue;
        public override string ToString() => $"[Prefab:{RawValue}]";
    }

    public interface INetworkPrefabSource
    {
        NetworkObjectGuid AssetGuid { get; }
    }

    public class NetworkPrefabSourceStatic : INetworkPrefabSource
    {
        public NetworkObjectGuid AssetGuid { get; set; }
        public NetworkObject Object;
    }

    public struct NetworkPrefabTableOptions { }

    public class NetworkPrefabTable
    {
        public NetworkPrefabTableOptions Options;
        readonly List<INetworkPrefabSource> sources = new List<INetworkPrefabSource>();

        public NetworkPrefabId AddSource(INetworkPrefabSource source)
        {
            if (GetSource(source.AssetGuid) != null) throw new ArgumentException($"Prefab GUID {source.AssetGuid} is already in the table.");
            sources.Add(source);
            return new NetworkPrefabId((uint)sources.Count);
        }

        public INetworkPrefabSource GetSource(NetworkObjectGuid guid) => sources.Find(s => s.AssetGuid == guid);

        public NetworkPrefabId GetId(NetworkObjectGuid guid) => new NetworkPrefabId((uint)(sources.FindIndex(s => s.AssetGuid == guid) + 1));

        public IEnumerable<(NetworkPrefabId, INetworkPrefabSource)> GetEntries()
            => sources.Select((s, i) => (new NetworkPrefabId((uint)(i + 1)), s)).ToList();
    }

    public class NetworkProjectConfig
    {
        public static NetworkProjectConfig Global { get; } = new NetworkProjectConfig();
        public NetworkPrefabTable PrefabTable = new NetworkPrefabTable();
        internal NetworkProjectConfig Copy() => (NetworkProjectConfig)MemberwiseClone();
    }

    public class NetworkObjectPrefabData : MonoBehaviour
    {
        public NetworkObjectGuid Guid;
    }

    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized] internal NetworkRunner runner;
        [NonSerialized] internal bool stateAuthority;
        [NonSerialized] internal NetworkId networkId;
        public NetworkPrefabId NetworkTypeId;
        public NetworkRunner Runner => runner;
        public NetworkId Id => networkId;
        public bool IsValid => runner && runner.IsRunning;
        public bool HasStateAuthority => IsValid && stateAuthority;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] protected bool InvokeRpc;
        public NetworkObject Object => GetComponentInParent<NetworkObject>(true);
        public NetworkRunner Runner { get { var o = Object; return o ? o.Runner : null; } }
        public bool HasStateAuthority { get { var o = Object; return o && o.HasStateAuthority; } }
        public virtual void Spawned() { }
    }

    // One Photon room; the static list stands in for the Photon cloud.
    internal sealed class Room
    {
        /// <summary>
        /// Rooms are matched inside this process by app version and session name, with no
        /// connection to Photon's servers, so only runners in the same process can meet.
        /// </summary>
        internal static readonly Dictionary<(string, string), Room> Cloud = new Dictionary<(string, string), Room>();
        internal (string, string)? Key;
        internal string Name;
        internal bool IsOpen, IsVisible;
        internal readonly Dictionary<string, SessionProperty> Properties;
        internal readonly ReadOnlyDictionary<string, SessionProperty> View;
        internal readonly List<NetworkRunner> Runners = new List<NetworkRunner>();
        internal int LastPlayer;

        internal Room(string name, StartGameArgs args)
        {
            Name = name;
            IsOpen = args.IsOpen ?? true;
            IsVisible = args.IsVisible ?? true;
            Properties = args.SessionProperties == null ? new Dictionary<string, SessionProperty>() : new Dictionary<string, SessionProperty>(args.SessionProperties);
            View = new ReadOnlyDictionary<string, SessionProperty>(Properties);
        }

        internal void Leave(NetworkRunner runner)
        {
            Runners.Remove(runner);
            if (Runners.Count == 0 && Key.HasValue) Cloud.Remove(Key.Value);
        }
    }

    public class SessionInfo
    {
        readonly NetworkRunner runner;
        internal SessionInfo(NetworkRunner runner) => this.runner = runner;
        Room Room => runner.room;
        public bool IsValid => Room != null;
        public string Name => Room?.Name;
        public bool IsVisible => Room?.IsVisible ?? false;
        public IReadOnlyDictionary<string, SessionProperty> Properties => Room?.View;

        // Photon takes custom room properties from the master client only.
        public bool UpdateCustomProperties(Dictionary<string, SessionProperty> properties)
        {
            var room = Room;
            if (room == null || room.Runners.Count == 0 || room.Runners[0] != runner) return false;
            foreach (var pair in properties)
                if (pair.Value == null) room.Properties.Remove(pair.Key);
                else room.Properties[pair.Key] = pair.Value;
            return true;
        }
    }

    public class NetworkRunner : MonoBehaviour
    {
        [NonSerialized] internal Room room;
        [NonSerialized] bool gameStarted;
        [NonSerialized] uint lastId;
        [NonSerialized] SessionInfo sessionInfo;
        readonly List<NetworkObject> objects = new List<NetworkObject>();

        public GameMode GameMode { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsCloudReady { get; private set; }
        public NetworkPrefabTable Prefabs { get; private set; }
        public PlayerRef LocalPlayer { get; private set; }
        public bool IsSinglePlayer => GameMode == GameMode.Single;
        public bool IsSharedModeMasterClient => IsRunning && GameMode == GameMode.Shared && room.Runners[0] == this;
        public SessionInfo SessionInfo => sessionInfo ??= new SessionInfo(this);
        public IEnumerable<PlayerRef> ActivePlayers => room == null ? Enumerable.Empty<PlayerRef>() : room.Runners.Select(r => r.LocalPlayer).ToList();

        static Task<StartGameResult> Result(ShutdownReason reason, string message)
            => Task.FromResult(new StartGameResult(reason, message, null));

        /// <summary>
        /// The returned task is already complete when StartGame returns, with no network round
        /// trip, whereas Fusion's StartGame completes asynchronously after connecting.
        /// </summary>
        public Task<StartGameResult> StartGame(StartGameArgs args)
        {
            if (gameStarted) return Result(ShutdownReason.AlreadyRunning, "This NetworkRunner was already started; a runner starts once.");
            gameStarted = true;
            Room joined;
            if (args.GameMode == GameMode.Single)
                joined = new Room(args.SessionName, args);
            else if (args.GameMode == GameMode.Shared)
            {
                var app = (args.CustomPhotonAppSettings ?? PhotonAppSettings.Global.AppSettings).AppVersion;
                var name = string.IsNullOrEmpty(args.SessionName) ? Guid.NewGuid().ToString() : args.SessionName;
                var key = (app, name);
                if (Room.Cloud.TryGetValue(key, out joined))
                {
                    if (!joined.IsOpen) return Result(ShutdownReason.GameClosed, $"Session {name} is closed.");
                }
                else if (args.EnableClientSessionCreation == false)
                    return Result(ShutdownReason.GameNotFound, $"Session {name} was not found.");
                else
                    Room.Cloud[key] = joined = new Room(name, args) { Key = key };
                IsCloudReady = true;
            }
            else return Result(ShutdownReason.Error, $"Game mode {args.GameMode} is not supported.");
            joined.Runners.Add(this);
            room = joined;
            LocalPlayer = new PlayerRef(++joined.LastPlayer);
            GameMode = args.GameMode;
            Prefabs = (args.Config ?? NetworkProjectConfig.Global).PrefabTable;
            IsRunning = true;
            return Result(ShutdownReason.Ok, null);
        }

        void Attach(NetworkObject obj, bool authority)
        {
            obj.runner = this;
            obj.stateAuthority = authority;
            obj.networkId = new NetworkId { Raw = ++lastId };
            objects.Add(obj);
            foreach (var behaviour in obj.GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.Spawned();
        }

        public NetworkObject Spawn(NetworkObject prefab, Vector3? position = null, Quaternion? rotation = null)
        {
            var data = prefab ? prefab.GetComponent<NetworkObjectPrefabData>() : null;
            var id = IsRunning && data ? Prefabs.GetId(data.Guid) : default;
            if (!id.IsValid)
            {
                Debug.LogError($"Cannot spawn {(prefab ? prefab.name : "null")}: it is not in the runner's prefab table" + (IsRunning ? "." : ", or the runner is not running."));
                return null;
            }
            var copy = Instantiate(prefab);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.NetworkTypeId = id;
            Attach(copy, true);
            return copy;
        }

        public void RegisterSceneObjects(IEnumerable<NetworkObject> sceneObjects)
        {
            foreach (var obj in sceneObjects.ToList())
                if (obj && !objects.Contains(obj)) Attach(obj, IsSinglePlayer || IsSharedModeMasterClient);
        }

        public List<NetworkObject> GetAllNetworkObjects()
        {
            objects.RemoveAll(o => !o);
            return new List<NetworkObject>(objects);
        }

        /// <summary>
        /// Leaves the room at once and returns an already completed task, whereas Fusion's shutdown
        /// runs asynchronously.
        /// </summary>
        public Task Shutdown(bool destroyGameObject = true)
        {
            Leave();
            if (destroyGameObject && this) Destroy(gameObject);
            return Task.CompletedTask;
        }

        void Leave()
        {
            room?.Leave(this);
            room = null;
            IsRunning = false;
            IsCloudReady = false;
        }

        void OnDestroy() => Leave();
    }
}

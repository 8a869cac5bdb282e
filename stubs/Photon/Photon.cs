// Stand-in for Photon PUN classic and its cloud (a game server that can't be had here): offline rooms
// as PUN makes them, and an in-process stand-in of the cloud for online play, with no network traffic.
// Callbacks go to every active PunBehaviour. PhotonCloud holds the stand-in's knobs that a test or the
// host's cloud commands use to play the server's part (other clients, a lost connection, failures).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ExitGames.Client.Photon
{
    /// <summary>Its indexer gives null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { object value; TryGetValue(key, out value); return value; }
            set { base[key] = value; }
        }
        public void Merge(Hashtable other)
        {
            foreach (KeyValuePair<object, object> pair in other) base[pair.Key] = pair.Value;
        }
    }
}

namespace Photon
{
    public class PunBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView { get { return GetComponent<PhotonView>(); } }

        public virtual void OnConnectedToMaster() { }
        public virtual void OnFailedToConnectToPhoton(DisconnectCause cause) { }
        public virtual void OnConnectionFail(DisconnectCause cause) { }
        public virtual void OnDisconnectedFromPhoton() { }
        public virtual void OnPhotonMaxCccuReached() { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnPhotonCreateRoomFailed(object[] codeAndMsg) { }
        public virtual void OnPhotonJoinRoomFailed(object[] codeAndMsg) { }
        public virtual void OnPhotonRandomJoinFailed(object[] codeAndMsg) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer) { }
        public virtual void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer) { }
        public virtual void OnPhotonCustomRoomPropertiesChanged(Hashtable propertiesThatChanged) { }
        public virtual void OnPhotonPlayerPropertiesChanged(object[] playerAndUpdatedProps) { }
    }
}

public enum DisconnectCause { None, ExceptionOnConnect, DisconnectByServerTimeout, DisconnectByServerLogic, MaxCcuReached }

public enum PhotonTargets { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

public enum PhotonNetworkingMessage
{
    OnConnectedToMaster, OnFailedToConnectToPhoton, OnConnectionFail, OnDisconnectedFromPhoton, OnPhotonMaxCccuReached,
    OnCreatedRoom, OnPhotonCreateRoomFailed, OnPhotonJoinRoomFailed, OnPhotonRandomJoinFailed, OnJoinedRoom, OnLeftRoom,
    OnPhotonPlayerConnected, OnPhotonPlayerDisconnected, OnPhotonCustomRoomPropertiesChanged, OnPhotonPlayerPropertiesChanged
}

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute { }

public class TypedLobby { }

public class NetworkingPeer
{
    public string CloudRegion { get { return PhotonNetwork.offlineMode ? "none" : "local"; } }
}

public class PhotonPlayer
{
    public readonly int ID;
    public string NickName;
    public string UserId;
    public bool IsInactive;
    public PhotonPlayer(int id, string nickName)
    {
        ID = id;
        NickName = nickName;
        UserId = Guid.NewGuid().ToString("N");
    }
    public bool IsLocal { get { return this == PhotonNetwork.player; } }
    public override string ToString() { return "#" + ID + " '" + NickName + "'"; }
}

public class RoomOptions
{
    public byte MaxPlayers;
    public int PlayerTtl;
    public int EmptyRoomTtl;
    public bool PublishUserId;
    public bool IsOpen = true;
    public bool IsVisible = true;
    public Hashtable CustomRoomProperties;
}

public class Room
{
    internal readonly List<PhotonPlayer> players = new List<PhotonPlayer>();
    internal PhotonPlayer master;
    internal readonly int playerTtl;
    public string Name { get; private set; }
    public byte MaxPlayers;
    public bool IsOpen = true;
    public bool IsVisible = true;
    public Hashtable CustomProperties = new Hashtable();

    internal Room(string name, RoomOptions options)
    {
        // PublishUserId and EmptyRoomTtl are not kept here, so a cloud room with no players left
        // is dropped at once instead of waiting EmptyRoomTtl.
        Name = name;
        MaxPlayers = options.MaxPlayers;
        IsOpen = options.IsOpen;
        IsVisible = options.IsVisible;
        playerTtl = options.PlayerTtl;
        if (options.CustomRoomProperties != null) CustomProperties.Merge(options.CustomRoomProperties);
    }
    public int PlayerCount { get { return players.FindAll(p => !p.IsInactive).Count; } }
    internal bool Full { get { return MaxPlayers > 0 && PlayerCount >= MaxPlayers; } }

    /// <summary>Merges the properties and raises OnPhotonCustomRoomPropertiesChanged, as the server's echo.</summary>
    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
        // A key set to null stays here with a null value; PUN strips keys with null values from
        // the properties.
        CustomProperties.Merge(propertiesToSet);
        PhotonNetwork.Raise("OnPhotonCustomRoomPropertiesChanged", propertiesToSet);
        return true;
    }
}

public struct PhotonMessageInfo
{
    public PhotonPlayer sender;
    public double timestamp;
}

public interface IPunObservable
{
    void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
}

public class PhotonStream
{
    readonly List<object> data = new List<object>();
    int readIndex;
    public PhotonStream(bool write, object[] incoming)
    {
        isWriting = write;
        if (incoming != null) data.AddRange(incoming);
    }
    public bool isWriting { get; private set; }
    public bool isReading { get { return !isWriting; } }
    /// <summary>
    /// Writing to a stream that is being read adds the value here; PUN logs an error and ignores
    /// it.
    /// </summary>
    public void SendNext(object obj) { data.Add(obj); }
    public object ReceiveNext() { return data[readIndex++]; }
    public object[] ToArray() { return data.ToArray(); }
}

public class PhotonView : UnityEngine.MonoBehaviour
{
    /// <summary>The owner's actor number times 1000 plus a count, as the network gives it.</summary>
    public int viewID;
    public List<Component> ObservedComponents = new List<Component>();

    public PhotonPlayer owner { get { return PhotonNetwork.FindPlayer(viewID / 1000); } }
    public bool isMine { get { return owner == null ? PhotonNetwork.isMasterClient : owner.IsLocal; } }

    /// <summary>Calls the [PunRPC] methods of that name on this object; no other client is here to reach.</summary>
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        if (target == PhotonTargets.Others || target == PhotonTargets.OthersBuffered) return;
        if (target == PhotonTargets.MasterClient && !PhotonNetwork.isMasterClient) return;
        // Methods are looked up on this object and its children, inactive ones too, and a name
        // with no [PunRPC] method is skipped silently; PUN searches only the object's own
        // MonoBehaviours and logs an error. AllViaServer runs at once here.
        foreach (UnityEngine.MonoBehaviour script in GetComponents())
        {
            foreach (MethodInfo m in script.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name == methodName && m.IsDefined(typeof(PunRPC), true)) m.Invoke(script, parameters);
            }
        }
    }

    UnityEngine.MonoBehaviour[] GetComponents() { return gameObject.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true); }

    List<IPunObservable> Observed()
    {
        List<IPunObservable> observed = new List<IPunObservable>();
        // An empty ObservedComponents list falls back to every IPunObservable on the object; PUN
        // serializes nothing then.
        foreach (Component c in ObservedComponents.Count > 0 ? ObservedComponents.ToArray() : gameObject.GetComponents<Component>())
        {
            if (c is IPunObservable) observed.Add((IPunObservable)c);
        }
        return observed;
    }

    /// <summary>What the owner sends: the observed scripts write their state.</summary>
    public object[] Serialize()
    {
        PhotonStream stream = new PhotonStream(true, null);
        foreach (IPunObservable o in Observed()) o.OnPhotonSerializeView(stream, new PhotonMessageInfo { sender = owner, timestamp = PhotonNetwork.time });
        return stream.ToArray();
    }

    /// <summary>What another client's copy receives: the observed scripts read the owner's state.</summary>
    public void Deserialize(object[] data)
    {
        PhotonStream stream = new PhotonStream(false, data);
        foreach (IPunObservable o in Observed()) o.OnPhotonSerializeView(stream, new PhotonMessageInfo { sender = owner, timestamp = PhotonNetwork.time });
    }
}

public static class SceneManagerHelper
{
    public static string ActiveSceneName { get { return SceneManager.GetActiveScene().name; } }
}

public static class PhotonNetwork
{
    enum State { Disconnected, Connecting, ConnectedToMaster, Joined }

    static bool offline;
    static State state;
    static int nextViewID = 1;
    static bool reconnecting;
    internal static Room lastRoom;

    /// <summary>
    /// Ignored here: connecting always ends in OnConnectedToMaster, whereas PUN with this set joins
    /// the lobby and calls OnJoinedLobby instead.
    /// </summary>
    public static bool autoJoinLobby = true;
    public static bool automaticallySyncScene;
    public static readonly NetworkingPeer networkingPeer = new NetworkingPeer();
    public static PhotonPlayer player = new PhotonPlayer(1, "Player");
    public static Room room { get; private set; }

    public static bool offlineMode
    {
        get { return offline; }
        set
        {
            if (value == offline) return;
            if (value && connected)
            {
                Debug.LogError("Can't start OFFLINE mode while connected!");
                return;
            }
            offline = value;
            room = null;
            if (offline) Raise("OnConnectedToMaster");
        }
    }

    /// <summary>As PUN has it, a reconnect (not the first connect) counts as connected while it runs.</summary>
    public static bool connected
    {
        get { return offline || state == State.ConnectedToMaster || state == State.Joined || (state == State.Connecting && reconnecting); }
    }
    public static bool inRoom { get { return room != null; } }
    public static PhotonPlayer masterClient { get { return room == null ? null : room.master; } }
    public static bool isMasterClient { get { return offline || (room != null && room.master == player); } }
    public static PhotonPlayer[] playerList
    {
        get { return room == null ? new PhotonPlayer[0] : room.players.FindAll(p => !p.IsInactive).ToArray(); }
    }
    /// <summary>0 offline; online the stand-in's server clock in milliseconds.</summary>
    public static int ServerTimestamp { get { return offline ? 0 : 1000000 + (int)(Time.unscaledTime * 1000f); } }
    public static double time { get { return offline ? Time.time : ServerTimestamp / 1000.0; } }

    internal static PhotonPlayer FindPlayer(int id)
    {
        if (id == player.ID) return player;
        return room == null ? null : room.players.Find(p => p.ID == id);
    }

    /// <summary>Calls the callback on every active PunBehaviour (a script's exception is logged).</summary>
    internal static void Raise(string callback, params object[] args)
    {
        foreach (GameObject go in Engine.SceneObjects())
        {
            if (!go.activeInHierarchy) continue;
            // Only enabled PunBehaviour scripts get callbacks here; PUN uses SendMessage on active
            // objects, reaching any MonoBehaviour with a method of that name.
            foreach (Photon.PunBehaviour b in go.GetComponents<Photon.PunBehaviour>())
            {
                if (b.enabled) Engine.Send(b, callback, args);
            }
        }
    }

    public static void SendMonoMessage(PhotonNetworkingMessage message, params object[] args) { Raise(message.ToString(), args); }

    /// <summary>
    /// The game version is ignored, so all clients share the same rooms; PUN matches only clients
    /// with the same version.
    /// </summary>
    public static bool ConnectUsingSettings(string gameVersion)
    {
        if (offline || state != State.Disconnected) return false;
        state = State.Connecting;
        reconnecting = false;
        PhotonCloud.Later(PhotonCloud.connectDelay, () =>
        {
            if (state != State.Connecting) return;
            if (!PhotonCloud.reachable)
            {
                state = State.Disconnected;
                Raise("OnFailedToConnectToPhoton", DisconnectCause.ExceptionOnConnect);
                Raise("OnDisconnectedFromPhoton");
            }
            else if (PhotonCloud.ccuFull)
            {
                state = State.Disconnected;
                Raise("OnPhotonMaxCccuReached");
                Raise("OnDisconnectedFromPhoton");
            }
            else
            {
                state = State.ConnectedToMaster;
                Raise("OnConnectedToMaster");
            }
        });
        return true;
    }

    public static void Disconnect()
    {
        if (offline)
        {
            offline = false;
            room = null;
            Raise("OnDisconnectedFromPhoton");
            return;
        }
        if (state == State.Disconnected) return;
        LeaveCloudRoom(false);
        state = State.Disconnected;
        Raise("OnDisconnectedFromPhoton");
    }

    public static bool LeaveLobby() { return connected; }

    public static bool JoinRandomRoom()
    {
        // Offline, a room already entered is replaced here; PUN logs an error and returns false
        // until that room is left.
        if (offline) return CreateRoom(null, new RoomOptions(), null);
        if (state != State.ConnectedToMaster) return false;
        Room found = PhotonCloud.rooms.Find(r => r.IsOpen && r.IsVisible && !r.Full);
        if (found == null) Raise("OnPhotonRandomJoinFailed", (object)new object[] { (short)32760, "No match found" });
        else Join(found);
        return true;
    }

    public static bool CreateRoom(string roomName, RoomOptions options, TypedLobby typedLobby)
    {
        options = options ?? new RoomOptions();
        if (offline)
        {
            room = new Room(roomName ?? "offline room", options);
            room.players.Add(player);
            room.master = player;
            Raise("OnCreatedRoom");
            Raise("OnJoinedRoom");
            return true;
        }
        if (state != State.ConnectedToMaster) return false;
        if (roomName != null && PhotonCloud.rooms.Exists(r => r.Name == roomName))
        {
            Raise("OnPhotonCreateRoomFailed", (object)new object[] { (short)32766, "A game with the specified id already exist." });
            return true;
        }
        Room created = new Room(roomName ?? Guid.NewGuid().ToString("N"), options);
        PhotonCloud.rooms.Add(created);
        created.master = player;
        // Online, OnCreatedRoom and OnJoinedRoom are raised before this returns; PUN raises them
        // on a later frame, after the server answers.
        Raise("OnCreatedRoom");
        Join(created);
        return true;
    }

    static void Join(Room target)
    {
        player.IsInactive = false;
        if (!target.players.Contains(player)) target.players.Add(player);
        if (target.master == null || target.master.IsInactive) target.master = player;
        room = target;
        lastRoom = target;
        state = State.Joined;
        Raise("OnJoinedRoom");
        // automaticallySyncScene: a joining client loads the level that the master loaded, unless it is loaded.
        string level = target.CustomProperties["curScn"] as string;
        if (automaticallySyncScene && target.master != player && level != null && level != SceneManagerHelper.ActiveSceneName)
        {
            SceneManager.LoadSceneAsync(level);
        }
    }

    public static bool LeaveRoom(bool becomeInactive = true)
    {
        if (room == null) return false;
        if (offline)
        {
            room = null;
            Raise("OnLeftRoom");
            return true;
        }
        // becomeInactive is ignored: the player always leaves the cloud room for good, while PUN
        // keeps an inactive slot for the room's PlayerTtl when it is true.
        LeaveCloudRoom(false);
        state = State.ConnectedToMaster;
        Raise("OnLeftRoom");
        PhotonCloud.Later(0, () => { if (state == State.ConnectedToMaster) Raise("OnConnectedToMaster"); });
        return true;
    }

    /// <summary>Leaves the cloud's room; an inactive player keeps the slot for the room's PlayerTtl.</summary>
    internal static void LeaveCloudRoom(bool inactive)
    {
        if (room == null) return;
        Room left = room;
        room = null;
        if (inactive && left.playerTtl > 0) player.IsInactive = true;
        else left.players.Remove(player);
        // The cloud's other clients run no game: a master whose slot waits for its rejoin stays master.
        if (left.master == player && !player.IsInactive)
        {
            left.master = left.players.Find(p => !p.IsInactive);
        }
        if (left.players.Count == 0) PhotonCloud.rooms.Remove(left);
    }

    public static bool ReconnectAndRejoin()
    {
        if (offline || state != State.Disconnected || lastRoom == null || !PhotonCloud.reachable) return false;
        state = State.Connecting;
        reconnecting = true;
        PhotonCloud.Later(PhotonCloud.connectDelay, () =>
        {
            if (state != State.Connecting) return;
            reconnecting = false;
            state = State.ConnectedToMaster;
            if (PhotonCloud.rooms.Contains(lastRoom) && lastRoom.players.Contains(player)) Join(lastRoom);
            else Raise("OnPhotonJoinRoomFailed", (object)new object[] { (short)32758, "Game does not exist" });
        });
        return true;
    }

    public static bool SetMasterClient(PhotonPlayer masterClientPlayer)
    {
        // Any client, offline too, sets the master at once here, with no OnMasterClientSwitched
        // callback; PUN returns false offline and otherwise asks the server.
        if (room == null) return false;
        room.master = masterClientPlayer;
        return true;
    }

    public static AsyncOperation LoadLevelAsync(string levelName)
    {
        if (!offline && room != null && isMasterClient) room.CustomProperties["curScn"] = levelName;
        return SceneManager.LoadSceneAsync(levelName);
    }

    /// <summary>Clones the prefab from Resources, its views owned by the local player.</summary>
    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group)
    {
        // The group is ignored and no room or connection is needed; PUN logs an error and returns
        // null when the client is not in a room.
        return PhotonCloud.InstantiateFor(player, prefabName, position, rotation);
    }

    /// <summary>Drops the connection; a lost one keeps the room's slot, a reset forgets everything.</summary>
    internal static void ResetState(bool lost)
    {
        if (lost) LeaveCloudRoom(true);
        else
        {
            offline = false;
            lastRoom = null;
            player.IsInactive = false;
        }
        room = null;
        state = State.Disconnected;
    }

    /// <summary>
    /// One counter serves every owner and wraps without checking IDs in use: the 1000th call for
    /// actor 2 gives 2000. PUN allocates 1 to 999 per player, skipping used IDs.
    /// </summary>
    internal static int NextViewID(PhotonPlayer owner) { return owner.ID * 1000 + nextViewID++ % 1000; }
}

/// <summary>The stand-in's cloud: its rooms, the clients it holds and its failures.</summary>
public static class PhotonCloud
{
    internal static readonly List<Room> rooms = new List<Room>();
    static readonly List<KeyValuePair<float, Action>> queue = new List<KeyValuePair<float, Action>>();
    static int nextActor = 2;

    public static bool reachable = true;
    public static bool ccuFull;
    /// <summary>Seconds (unscaled) that connecting to the cloud takes.</summary>
    public static float connectDelay = 0.5f;

    static PhotonCloud()
    {
        Engine.FrameStarted += () =>
        {
            foreach (KeyValuePair<float, Action> item in queue.ToArray())
            {
                if (item.Key > Time.unscaledTime) continue;
                queue.Remove(item);
                item.Value();
            }
        };
    }

    /// <summary>Runs on a later frame, once the delay has passed.</summary>
    internal static void Later(float delay, Action action)
    {
        queue.Add(new KeyValuePair<float, Action>(Time.unscaledTime + Math.Max(delay, 1e-4f), action));
    }

    internal static GameObject InstantiateFor(PhotonPlayer owner, string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = Resources.Load(prefabName) as GameObject;
        if (prefab == null)
        {
            Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Verify the Prefab is in a Resources folder.");
            return null;
        }
        PhotonView[] views = prefab.GetComponentsInChildren<PhotonView>(true);
        foreach (PhotonView v in views) v.viewID = PhotonNetwork.NextViewID(owner);
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        foreach (PhotonView v in views) v.viewID = 0;
        return go;
    }

    /// <summary>Another client enters the local player's room; null when the room is closed or full.</summary>
    public static PhotonPlayer AddRemotePlayer(string nickName)
    {
        if (!PhotonNetwork.room.IsOpen || PhotonNetwork.room.Full) return null;
        PhotonPlayer other = new PhotonPlayer(nextActor++, nickName);
        PhotonNetwork.room.players.Add(other);
        PhotonNetwork.Raise("OnPhotonPlayerConnected", other);
        return other;
    }

    /// <summary>That client's PhotonNetwork.Instantiate, as this client sees it.</summary>
    public static GameObject InstantiateRemote(PhotonPlayer owner, string prefabName, Vector3 position)
    {
        return InstantiateFor(owner, prefabName, position, Quaternion.identity);
    }

    /// <summary>Another client leaves: its objects are destroyed here, then OnPhotonPlayerDisconnected.</summary>
    public static void RemoveRemotePlayer(PhotonPlayer other)
    {
        PhotonNetwork.room.players.Remove(other);
        if (PhotonNetwork.room.master == other) PhotonNetwork.room.master = PhotonNetwork.player;
        foreach (GameObject go in Engine.SceneObjects())
        {
            PhotonView v = go.GetComponent<PhotonView>();
            if (v != null && v.viewID / 1000 == other.ID) UnityEngine.Object.Destroy(go);
        }
        PhotonNetwork.Raise("OnPhotonPlayerDisconnected", other);
    }

    /// <summary>The connection to the server is lost; the player's slot stays for the room's PlayerTtl.
    /// False when there is no connection to lose.</summary>
    public static bool DropConnection()
    {
        if (PhotonNetwork.offlineMode || !PhotonNetwork.connected) return false;
        PhotonNetwork.ResetState(true);
        PhotonNetwork.Raise("OnConnectionFail", DisconnectCause.DisconnectByServerTimeout);
        PhotonNetwork.Raise("OnDisconnectedFromPhoton");
        return true;
    }

    /// <summary>Forgets every room and queued answer: a fresh cloud for a test.</summary>
    public static void Reset()
    {
        rooms.Clear();
        queue.Clear();
        reachable = true;
        ccuFull = false;
        PhotonNetwork.ResetState(false);
    }
}

// Stand-in for Facepunch.Steamworks: no Steam here. Client.Instance is null unless the host's part
// sets one up; its lobby keeps the members and their member data in memory.
using System.Collections.Generic;
using System.Linq;

namespace Facepunch.Steamworks
{
    public class Client
    {
        public static Client Instance;

        public ulong SteamId { get; }
        public Lobby Lobby { get; }
        public Friends Friends { get; } = new Friends();

        /// <summary>Stand-in: the local Steam user, known to Friends under its name.</summary>
        public Client(ulong steamId, string name)
        {
            SteamId = steamId;
            Friends.Names[steamId] = name;
            Lobby = new Lobby(Friends);
        }
    }

    public class Friends
    {
        internal readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        public string GetName(ulong steamId) => Names.TryGetValue(steamId, out string n) ? n : "[unknown]";
    }

    public class Lobby
    {
        private readonly Dictionary<ulong, Dictionary<string, string>> _members = new Dictionary<ulong, Dictionary<string, string>>();
        /// <summary>The local user's id, so SetMemberData writes its own row.</summary>
        private ulong _self;
        private readonly Friends _friends;

        internal Lobby(Friends friends) => _friends = friends;

        public ulong CurrentLobby { get; private set; }
        public ulong Owner { get; private set; }
        public bool IsValid => CurrentLobby != 0;

        /// <summary>Stand-in: the local user (self) is in lobby id, owned by owner.</summary>
        public void Join(ulong lobbyId, ulong owner, ulong self)
        {
            CurrentLobby = lobbyId;
            Owner = owner;
            _self = self;
            AddMember(self, null);
        }

        /// <summary>Stand-in: another member's arrival, with the member data it published.</summary>
        public void AddMember(ulong id, string name, string key = null, string value = null)
        {
            if (name != null) _friends.Names[id] = name;
            if (!_members.ContainsKey(id)) _members[id] = new Dictionary<string, string>();
            if (key != null) _members[id][key] = value;
        }

        public ulong[] GetMemberIDs() => _members.Keys.ToArray();

        public void SetMemberData(string key, string value) => AddMember(_self, null, key, value);

        public string GetMemberData(ulong steamIdUser, string key)
            => _members.TryGetValue(steamIdUser, out var data) && data.TryGetValue(key, out string v) ? v : "";
    }
}

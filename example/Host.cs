// The host's part: what the mod loader and the game do around the plug-in. It registers the
// game's content, loads the plug-in as the loader does, and plays a script of game events, one a
// line, running frames in between (the lines are listed in the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Items;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using SteamClient = Facepunch.Steamworks.Client;

namespace DpsMeter.Example;

/// <summary>
/// Drives the game the way its loader and engine would, so the plug-in can be exercised without
/// either. Play first strips comments from the script and decides from the whole script whether to
/// load the plug-in. It then registers the catalogs once from content.txt and feeds each line
/// through Step, which calls Do and then runs one frame. Characters live in three collections:
/// players with their network users, allies, and enemies created the first time Find names them. In
/// host or client role, join and player-list messages keep each copy's players in step. Hits are
/// built from line options and delivered through one of the Sites.
/// </summary>
public sealed class Host
{
    /// <summary>The game's own messages: a joiner's player (client to host) and the player list
    /// (host to each client, naming the client's own player).</summary>
    public const short JoinMsg = 70, UsersMsg = 71;
    /// <summary>
    /// Steam id of this copy's own user; it also owns the lobby unless the role is client.
    /// </summary>
    private const ulong LocalSteamId = 1;

    /// <summary>
    /// Script errors and screen dumps all go through this delegate, so replacing it captures them
    /// instead of printing.
    /// </summary>
    public Action<string> Output = System.Console.WriteLine;

    /// <summary>
    /// One of "single", "host" or "client", set by a role line. EnsureSession reads it only once,
    /// so a role line must come before the first player, run or session-starting line. Wait reads
    /// it on every call.
    /// </summary>
    private string _role = "single";
    private int _port;
    /// <summary>
    /// Set by the first EnsureSession; every later call returns at once.
    /// </summary>
    private bool _session;
    private NetworkClient _client;
    /// <summary>
    /// Client role only: the player this copy asks the host for. Because of ??=, the first player
    /// line wins.
    /// </summary>
    private string _localName, _localBody;
    /// <summary>
    /// Ids are handed out from 1 upward by SpawnPlayer on the host; a client takes its ids from the
    /// host's list instead.
    /// </summary>
    private uint _nextNetId = 1;
    /// <summary>
    /// Each lobby line takes the next id, starting at 100. In client role the first of them is also
    /// the lobby owner.
    /// </summary>
    private ulong _nextSteamId = 100;

    private readonly List<Character> _players = new();
    private readonly List<Character> _allies = new();
    /// <summary>
    /// Keyed by the resolved body name, e.g. "Foo" becomes "FooBody". There is one enemy per body,
    /// so every line naming the same body reaches the same enemy.
    /// </summary>
    private readonly Dictionary<string, Character> _enemies = new();
    /// <summary>
    /// A non-null _stage means a stage is underway; Stage counts a clear only then, and End resets
    /// it.
    /// </summary>
    private GameObject _run, _stage, _hud, _bossGroup;

    /// <summary>
    /// Ties a master, its live body and, for players, a network user together. Minions lets Despawn
    /// remove them along with their owner, and lets a hit's via option reuse them.
    /// </summary>
    private sealed class Character
    {
        public string Name;
        public CharacterMaster Master;
        public CharacterBody Body;
        public NetworkUser User;
        public readonly List<Character> Minions = new();
        public GameObject BodyObject => Body.gameObject;
    }

    /// <summary>
    /// Static, so every Host in the process shares one registration of content.
    /// </summary>
    private static bool _contentLoaded;

    /// <summary>The game's content, registered in its catalogs once per process.</summary>
    public static void LoadContent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        // Each line is a kind, a name and optional free text. Splitting into at most three parts
        // keeps the spaces in the text, e.g. "item Foo Big Foo" gives ["item", "Foo", "Big Foo"].
        foreach (string raw in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "content.txt")))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            string[] w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string text = w.Length > 2 ? w[2] : null;
            switch (w[0])
            {
                // The token is built from the name, e.g. Foo gives ITEM_FOO_NAME. Text registers a
                // language string only when the line has text.
                case "item": Text(ItemCatalog.Register(w[1], "ITEM_" + w[1].ToUpperInvariant() + "_NAME").nameToken, text); break;
                case "equip": Text(EquipmentCatalog.Register(w[1], "EQUIPMENT_" + w[1].ToUpperInvariant() + "_NAME").nameToken, text); break;
                case "buff": BuffCatalog.Register(w[1]); break;
                case "dot":
                {
                    // The name must be a DotController.DotIndex member, or Enum.Parse throws. Its
                    // buff takes the name plus "Buff" and a blank 16×16 icon.
                    BuffDef buff = BuffCatalog.Register(w[1] + "Buff");
                    buff.iconSprite = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
                    DotController.RegisterDotDef(Enum.Parse<DotController.DotIndex>(w[1]), buff);
                    break;
                }
                case "projectile": ProjectileCatalog.Register(w[1]); break;
                case "body":
                {
                    // A body line needs text: with none, text is null and LastIndexOf throws. Text
                    // ending in " #rrggbb" sets a colour. E.g. "Hunter #FF8000" gives the name
                    // "Hunter" and rgb 0xFF8000, which becomes Color32(255, 128, 0, 255). Each
                    // byte cast keeps only the low 8 bits of its shift.
                    string name = text, color = null;
                    int hash = text.LastIndexOf(" #", StringComparison.Ordinal);
                    if (hash >= 0) { name = text[..hash]; color = text[(hash + 1)..]; }
                    CharacterBody body = BodyCatalog.Register(w[1], w[1].ToUpperInvariant() + "_NAME");
                    Text(body.baseNameToken, name);
                    body.portraitIcon = new Texture2D(64, 64);
                    if (color != null)
                    {
                        uint rgb = Convert.ToUInt32(color[1..], 16);
                        body.bodyColor = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
                    }
                    break;
                }
                case "skill":
                {
                    // Words are body, slot, skill name and display text; splitting into five keeps
                    // spaces in the text. The body must come from an earlier body line, since its
                    // prefab is looked up here. E.g. "FooBody primary Shoot" gives the token
                    // FOOBODY_PRIMARY_NAME.
                    string[] s = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
                    GameObject prefab = BodyCatalog.FindBodyPrefab(s[1]);
                    string token = s[1].ToUpperInvariant() + "_" + s[2].ToUpperInvariant() + "_NAME";
                    Text(token, s[4]);
                    SkillLocator locator = prefab.GetComponent<SkillLocator>();
                    // A passive gets no GenericSkill, only its name token.
                    if (s[2] == "passive")
                    {
                        locator.passiveSkill = new SkillLocator.PassiveSkill { skillNameToken = token };
                        break;
                    }
                    GenericSkill slot = prefab.AddComponent<GenericSkill>();
                    slot.skillDef = new SkillDef { name = s[3], skillName = s[3], skillNameToken = token };
                    switch (s[2])
                    {
                        case "primary": locator.primary = slot; break;
                        case "secondary": locator.secondary = slot; break;
                        case "utility": locator.utility = slot; break;
                        // Any slot word other than primary, secondary or utility lands in special.
                        default: locator.special = slot; break;
                    }
                    break;
                }
                case "scene":
                {
                    // A scene line is name, SceneType member, and title text.
                    string[] s = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                    Text(SceneCatalog.Register(s[1], "MAP_" + s[1].ToUpperInvariant() + "_TITLE", Enum.Parse<SceneType>(s[2])).nameToken, s[3]);
                    break;
                }
                default: throw new InvalidDataException("content.txt: unknown kind " + w[0]);
            }
        }
        // Runs once, after every content line has been registered.
        ContentManager.PopulateStatics();

        static void Text(string token, string text)
        {
            if (!string.IsNullOrEmpty(text)) Language.Register(token, text);
        }
    }

    /// <summary>Plays the whole script: a `mod off` line anywhere keeps the plug-in out, as the
    /// loader decides before the game starts.</summary>
    public void Play(IEnumerable<string> script)
    {
        // Everything after '#' is dropped and the rest trimmed, so "mod off  # note" still
        // matches. The check covers all lines before any is played, so the line's position makes
        // no difference.
        var lines = script.Select(l => { int c = l.IndexOf('#'); return (c >= 0 ? l[..c] : l).Trim(); }).ToList();
        Start(!lines.Contains("mod off"));
        foreach (string line in lines) Step(line);
    }

    public void Start(bool mod = true)
    {
        LoadContent();
        // Content loads either way; only the plug-in depends on mod.
        if (mod) LoadPlugins();
    }

    /// <summary>One script line, then a frame.</summary>
    public void Step(string line)
    {
        // Blank and "mod off" lines skip the frame too.
        line = line.Trim();
        if (line.Length == 0 || line == "mod off") return;
        try
        {
            Do(line);
        }
        catch (Exception e)
        {
            // An error is printed with the line and the script goes on; the frame below still
            // runs.
            Output("! " + line + ": " + e.Message);
        }
        HostLoop.Frame();
    }

    /// <summary>The loader's part: every [BepInPlugin] class beside this program gets added, as a
    /// component, to the loader's own GameObject.</summary>
    public void LoadPlugins()
    {
        // Only files named exactly DpsMeter.dll in the program folder are scanned. Every class
        // carrying BepInPlugin becomes a component of one shared GameObject.
        var manager = new GameObject("BepInEx_Manager");
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "DpsMeter.dll"))
            foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                if (type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);
    }

    public void Shutdown()
    {
        HostLoop.Reset();
        NetworkClient.ShutdownAll();
        NetworkServer.Shutdown();
        SteamClient.Instance = null;
    }

    private void Do(string line)
    {
        // w[0] is the command. A missing argument throws IndexOutOfRangeException, which Step
        // reports.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            // A role line always needs a port word, even for single, since w[2] is parsed.
            case "role": _role = w[1]; _port = int.Parse(w[2]); break;
            case "lobby": Lobby(w[1], w.Length > 2 ? w[2] : null); break;
            case "player": Player(w[1], w.Length > 2 ? w[2] : "CommandoBody"); break;
            case "minion": Minion(Find(w[1]), w[2]); break;
            // The body name doubles as the ally's name, so Find reaches it by body with or without
            // "Body".
            case "ally": _allies.Add(Spawn(w[1], TeamIndex.Player, w[1])); break;
            case "run": Run(); break;
            case "stage": Stage(w[1]); break;
            case "item": Item(w[1], w[2], w.Length > 3 ? int.Parse(w[3]) : 1); break;
            case "equip": Find(w[1]).Master.inventory.SetEquipmentIndex(EquipmentIndex(w[2])); break;
            case "hit": Hit(w); break;
            case "blast": Blast(Find(w[1]), Find(w[2]), float.Parse(w[3])); break;
            case "boss": Boss(w[1] == "start"); break;
            case "hud": _hud.GetComponent<HUD>().mainContainer.SetActive(w[1] == "on"); break;
            case "key": Input.PressKey(Enum.Parse<KeyCode>(w[1], true)); break;
            case "wheel": Input.Scroll(float.Parse(w[1])); break;
            // Passes everything after "con " verbatim. The user is the local player's, or null
            // when there is none.
            case "con": RoR2.Console.instance.SubmitCmd(Local()?.User, line[4..]); break;
            case "wait": Wait(float.Parse(w[1])); break;
            // A null or empty description prints the placeholder.
            case "screen": Output(HostLoop.DescribeScreen() is { Length: > 0 } s ? s : "(nothing on screen)\n"); break;
            case "gameover": GameOver(); break;
            case "end": End(); break;
            default: throw new ArgumentException("unknown line");
        }
    }

    /// <summary>Frames for that long; in real time when another copy plays the same game.</summary>
    private void Wait(float seconds)
    {
        // In single role, HostLoop.Run handles the whole span. In other roles frames are paced at
        // 60 per second against the wall clock. E.g. 0.5 s gives 30 frames, with frame 30 due at
        // 30*1000/60 = 500 ms; a frame that finishes early sleeps the difference. A zero or tiny
        // wait still runs one frame.
        if (_role == "single")
        {
            HostLoop.Run(seconds);
            return;
        }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 1; frame <= Math.Max(1, (int)(seconds * 60f)); frame++)
        {
            HostLoop.Frame();
            int ahead = (int)(frame * 1000 / 60 - clock.ElapsedMilliseconds);
            if (ahead > 0) System.Threading.Thread.Sleep(ahead);
        }
    }

    // ---- the session: a single-player game hosts itself; a client joins a host on this machine

    private void EnsureSession()
    {
        if (_session) return;
        _session = true;
        // The client connects to a host on this machine and sends its join once connected.
        if (_role == "client")
        {
            _client = new NetworkClient();
            _client.RegisterHandler(MsgType.Connect, _ => SendJoin());
            _client.RegisterHandler(UsersMsg, OnUsers);
            _client.Connect("127.0.0.1", _port);
            return;
        }
        // Single role listens on port 0 and host role on its own port. ConnectLocalServer then
        // makes the host's own client connection 0, which Player binds to the local player and
        // SendUsers skips.
        NetworkServer.Listen(_role == "host" ? _port : 0);
        NetworkServer.RegisterHandler(JoinMsg, OnJoin);
        NetworkServer.RegisterHandler(MsgType.Disconnect, OnLeave);
        ClientScene.ConnectLocalServer();
    }

    private void SendJoin()
    {
        // Needs both a player name and a live connection. Whichever comes last, the Connect
        // handler or a player line, sends the join.
        if (_localName != null && _client.isConnected)
            _client.Send(JoinMsg, new JoinMessage { Name = _localName, Body = _localBody });
    }

    /// <summary>The host gives a joiner its player: a network user on that connection, a master
    /// and a body.</summary>
    private void OnJoin(NetworkMessage msg)
    {
        var join = msg.ReadMessage<JoinMessage>();
        // Remote joiners are never the local player on the host.
        _players.Add(SpawnPlayer(join.Name, join.Body, msg.conn, false));
        SendUsers();
    }

    private void OnLeave(NetworkMessage msg)
    {
        // ToList takes a snapshot, because removing from _players while the query enumerates it
        // would throw.
        foreach (Character p in _players.Where(p => p.User.connectionToClient == msg.conn).ToList())
        {
            _players.Remove(p);
            Despawn(p);
        }
        SendUsers();
    }

    private void SendUsers()
    {
        foreach (NetworkConnection conn in NetworkServer.connections)
        {
            // Skips empty slots and connection 0, the host's own local client.
            if (conn == null || conn.connectionId == 0) continue;
            var users = new UsersMessage();
            foreach (Character p in _players)
            {
                // Every client gets the full list in _players order, and You holds the net id of
                // that client's own user.
                users.Users.Add((p.User.netId.Value, p.User.userName, (int)p.User.bodyIndexPreference));
                if (p.User.connectionToClient == conn) users.You = p.User.netId.Value;
            }
            conn.Send(UsersMsg, users);
        }
    }

    /// <summary>A client's copy of the host's players: their network users, masters and bodies.</summary>
    private void OnUsers(NetworkMessage msg)
    {
        var users = msg.ReadMessage<UsersMessage>();
        // Each message rebuilds everything: old copies and their minions are despawned and fresh
        // ones spawned.
        foreach (Character old in _players) Despawn(old);
        _players.Clear();
        foreach (var (netId, name, body) in users.Users)
        {
            Character p = Spawn(BodyCatalog.GetBodyName((BodyIndex)body), TeamIndex.Player, name);
            NetworkUser user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            user.netId = new NetworkInstanceId(netId);
            user.userName = name;
            user.bodyIndexPreference = (BodyIndex)body;
            // The entry matching You becomes local, which is what Local() looks for.
            user.isLocalPlayer = netId == users.You;
            user.master = p.Master;
            p.User = user;
            _players.Add(p);
        }
    }

    private void Lobby(string name, string data)
    {
        if (SteamClient.Instance == null)
        {
            SteamClient.Instance = new SteamClient(LocalSteamId, "You");
            // A joiner's lobby belongs to its first other member; anyone else owns the lobby.
            SteamClient.Instance.Lobby.Join(1, _role == "client" ? _nextSteamId : LocalSteamId, LocalSteamId);
        }
        // Data of the form key=value is split at the first '='. E.g. "mode=fast" gives key "mode"
        // and value "fast". No '=', or one at the start, passes null for both.
        int eq = data?.IndexOf('=') ?? -1;
        SteamClient.Instance.Lobby.AddMember(_nextSteamId++, name, eq > 0 ? data[..eq] : null, eq > 0 ? data[(eq + 1)..] : null);
    }

    // ---- characters

    private void Player(string name, string body)
    {
        // A client spawns nothing itself; it records its choice and asks the host. If the session
        // is already up it sends now; otherwise EnsureSession connects and the Connect handler
        // sends.
        if (_role == "client")
        {
            _localName ??= name;
            _localBody ??= body;
            if (_session) SendJoin();
            EnsureSession();
            return;
        }
        EnsureSession();
        // The first player on host or single is the local one, bound to connection 0. Later
        // players have no connection, so SendUsers never names them as any client's You.
        bool local = _players.Count == 0;
        _players.Add(SpawnPlayer(name, body, local ? NetworkServer.connections[0] : null, local));
        SendUsers();
    }

    private Character SpawnPlayer(string name, string body, NetworkConnection conn, bool local)
    {
        Character p = Spawn(body, TeamIndex.Player, name);
        // The controller must exist before networkUser is set on it below.
        p.Master.gameObject.AddComponent<PlayerCharacterMasterController>();
        NetworkUser user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
        user.netId = new NetworkInstanceId(_nextNetId++);
        user.userName = name;
        user.isLocalPlayer = local;
        user.connectionToClient = conn;
        user.bodyIndexPreference = p.Body.bodyIndex;
        user.master = p.Master;
        p.Master.playerCharacterMasterController.networkUser = user;
        p.User = user;
        return p;
    }

    private static Character Minion(Character owner, string body)
    {
        // A minion's name is its body name, which is how Find and via match it.
        Character m = Spawn(body, TeamIndex.Player, body);
        m.Master.ownerMaster = owner.Master;
        owner.Minions.Add(m);
        return m;
    }

    /// <summary>A master with its inventory and a live body copied from the body prefab.</summary>
    private static Character Spawn(string bodyName, TeamIndex team, string name)
    {
        // Accepts "Foo" or "FooBody".
        GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName) ?? BodyCatalog.FindBodyPrefab(bodyName + "Body")
            ?? throw new ArgumentException("no body " + bodyName);
        CharacterBody from = prefab.GetComponent<CharacterBody>();
        // The master is named by swapping "Body" for "Master", e.g. FooBody becomes
        // FooMaster(Clone).
        var masterObject = new GameObject(prefab.name.Replace("Body", "Master") + "(Clone)");
        masterObject.AddComponent<Inventory>();
        CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
        master.teamIndex = team;
        var bodyObject = new GameObject(prefab.name + "(Clone)");
        CharacterBody body = bodyObject.AddComponent<CharacterBody>();
        body.bodyIndex = from.bodyIndex;
        body.baseNameToken = from.baseNameToken;
        body.portraitIcon = from.portraitIcon;
        body.bodyColor = from.bodyColor;
        body.teamIndex = team;
        body.master = master;
        bodyObject.AddComponent<HealthComponent>();
        // Each slot gets its own GenericSkill on the new body but shares the prefab's SkillDef;
        // the passive is copied as a value.
        SkillLocator locator = bodyObject.AddComponent<SkillLocator>(), fromLocator = prefab.GetComponent<SkillLocator>();
        locator.passiveSkill = fromLocator.passiveSkill;
        locator.primary = Copy(fromLocator.primary);
        locator.secondary = Copy(fromLocator.secondary);
        locator.utility = Copy(fromLocator.utility);
        locator.special = Copy(fromLocator.special);
        body.skillLocator = locator;
        master.body = body;
        return new Character { Name = name, Master = master, Body = body };

        GenericSkill Copy(GenericSkill skill)
        {
            // Empty slots on the prefab stay null on the copy.
            if (skill == null) return null;
            GenericSkill copy = bodyObject.AddComponent<GenericSkill>();
            copy.skillDef = skill.skillDef;
            return copy;
        }
    }

    private static void Despawn(Character c)
    {
        // Minions go first and recursively, then the user, body and master.
        foreach (Character m in c.Minions) Despawn(m);
        if (c.User != null) UnityEngine.Object.Destroy(c.User.gameObject);
        UnityEngine.Object.Destroy(c.Body.gameObject);
        UnityEngine.Object.Destroy(c.Master.gameObject);
    }

    /// <summary>
    /// Null when there is no local player, e.g. a client before the host's list arrives.
    /// </summary>
    private Character Local() => _players.FirstOrDefault(p => p.User.isLocalPlayer);

    /// <summary>A player by name, a minion or ally by body, else an enemy of that body (spawned
    /// the first time it is named).</summary>
    private Character Find(string name)
    {
        // Lookup order is players by exact name, then minions and allies by body, then enemies. A
        // player named like a body therefore shadows it.
        Character c = _players.FirstOrDefault(p => p.Name == name)
            ?? _players.SelectMany(p => p.Minions).FirstOrDefault(m => Is(m, name))
            ?? _allies.FirstOrDefault(a => Is(a, name));
        if (c != null) return c;
        // E.g. "Foo", when only FooBody is registered, resolves to the key "FooBody".
        string key = BodyCatalog.FindBodyIndex(name) != BodyIndex.None ? name : name + "Body";
        if (!_enemies.TryGetValue(key, out c)) _enemies[key] = c = Spawn(key, TeamIndex.Monster, key);
        return c;

        static bool Is(Character c, string n) => c.Name == n || c.Name == n + "Body";
    }

    private void Item(string who, string name, int count)
    {
        ItemIndex index = ItemCatalog.FindItemIndex(name);
        if (index == ItemIndex.None) throw new ArgumentException("no item " + name);
        Inventory inventory = Find(who).Master.inventory;
        // A negative count removes items, e.g. -2 removes two.
        if (count >= 0) inventory.GiveItem(index, count);
        else inventory.RemoveItem(index, -count);
    }

    private static EquipmentIndex EquipmentIndex(string name)
    {
        EquipmentIndex index = EquipmentCatalog.FindEquipmentIndex(name);
        // The word none is accepted and gives whatever the catalog returns for it; any other
        // unknown name throws.
        return index != RoR2.EquipmentIndex.None || name == "none" ? index : throw new ArgumentException("no equipment " + name);
    }

    // ---- the run

    private void Run()
    {
        EnsureSession();
        // The HUD viewer is bound to whoever is local at this moment. A hud line before run finds
        // _hud null and throws, which Step reports.
        _run = new GameObject("Run");
        _run.AddComponent<Run>();
        _hud = new GameObject("HUD");
        HUD hud = _hud.AddComponent<HUD>();
        hud.mainContainer = new GameObject("MainContainer");
        hud.mainContainer.transform.SetParent(_hud.transform, false);
        hud.localUserViewer = new LocalUser { currentNetworkUser = Local()?.User };
    }

    /// <summary>A new stage: the one being left counts as cleared and its Stage goes, a new one begins.</summary>
    private void Stage(string scene)
    {
        SceneDef def = SceneCatalog.FindSceneDef(scene) ?? throw new ArgumentException("no scene " + scene);
        // The first stage counts no clear. Each later stage adds one before its predecessor and
        // any teleporter are destroyed. This needs a Run already in place.
        if (_stage != null)
        {
            RoR2.Run.instance.stageClearCount++;
            UnityEngine.Object.Destroy(_stage);
            if (TeleporterInteraction.instance != null) UnityEngine.Object.Destroy(TeleporterInteraction.instance.gameObject);
        }
        _stage = new GameObject("Stage");
        _stage.AddComponent<Stage>().sceneDef = def;
    }

    private void Boss(bool start)
    {
        // Reuses the current teleporter when one exists.
        TeleporterInteraction tele = TeleporterInteraction.instance ?? new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        tele.isCharging = start;
        if (start)
        {
            _bossGroup = new GameObject("BossGroup");
            _bossGroup.AddComponent<BossGroup>();
            return;
        }
        // Ending a boss needs an earlier boss start line; otherwise _bossGroup is null.
        _bossGroup.GetComponent<BossGroup>().OnDefeatedServer();
        UnityEngine.Object.Destroy(_bossGroup);
    }

    private void GameOver()
    {
        new GameObject("GameOverController").AddComponent<GameOverController>();
        // The controller is created before the run reports game over.
        RoR2.Run.instance.OnClientGameOver(new RunReport());
    }

    private void End()
    {
        foreach (GameObject go in new[] { _run, _stage, _hud, _bossGroup })
            if (go != null) UnityEngine.Object.Destroy(go);
        if (TeleporterInteraction.instance != null) UnityEngine.Object.Destroy(TeleporterInteraction.instance.gameObject);
        if (GameOverController.instance != null) UnityEngine.Object.Destroy(GameOverController.instance.gameObject);
        // Only _stage is reset, so the first stage line after an end counts no clear.
        _stage = null;
    }

    // ---- hits

    /// <summary>The sites a hit can be dealt in: each runs the patched game method with the hit.</summary>
    private static readonly Dictionary<string, Action<DamageInfo, HealthComponent>> Sites = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GlobalEventManager.OnHitAllProcess"] = GlobalEventManager.OnHitAllProcess,
        ["GlobalEventManager.OnCharacterDeath"] = GlobalEventManager.OnCharacterDeath,
        ["GlobalEventManager.ProcIgniteOnKill"] = GlobalEventManager.ProcIgniteOnKill,
        ["CharacterBody.CmdDoHitOnJumpDamage"] = (d, v) => d.attacker.GetComponent<CharacterBody>().CmdDoHitOnJumpDamage(d, v),
        ["JumpDamageStrikeBodyBehavior.DischargeEffects"] = (d, v) => On<JumpDamageStrikeBodyBehavior>(d).DischargeEffects(d, v),
        ["BigmanController.TryTriggerLandingBlast"] = (d, v) => On<BigmanController>(d).TryTriggerLandingBlast(d, v),
        ["RigidbodyMotor.OnCollisionEnter"] = (d, v) => On<RigidbodyMotor>(d).OnCollisionEnter(d, v),
        ["NanoBugOrb.OnArrival"] = (d, v) => new NanoBugDebuffController.NanoBugOrb { damageInfo = d, target = v }.OnArrival(),
        ["VileCenserTendrilOrb.OnArrival"] = (d, v) => new VileCenserTendrilOrb { damageInfo = d, target = v }.OnArrival(),
        // Dealt by the controller's next physics tick.
        ["VileCenserDamageController.FixedUpdate"] = (d, v) =>
        {
            // Only stores the hit and target, so the damage arrives later. The same controller on
            // the attacker is reused, and each such hit overwrites the previous one's damageInfo
            // and target.
            var c = On<VileCenserDamageController>(d);
            c.damageInfo = d;
            c.target = v;
        },
    };

    /// <summary>
    /// Gets or adds the component on the attacker's body. This needs an attacker, so these sites
    /// throw for an attacker of "-".
    /// </summary>
    private static T On<T>(DamageInfo d) where T : Component
        => d.attacker.GetComponent<T>() ?? d.attacker.AddComponent<T>();

    private static Action<DamageInfo, HealthComponent> Site(string name)
    {
        // An exact key wins. Otherwise the name must end exactly one key after a dot:
        // "FixedUpdate" picks one site, while "OnArrival" matches two and throws.
        if (Sites.TryGetValue(name, out var site)) return site;
        var matches = Sites.Where(s => s.Key.EndsWith("." + name, StringComparison.OrdinalIgnoreCase)).ToList();
        return matches.Count == 1 ? matches[0].Value : throw new ArgumentException("no single site " + name);
    }

    private void Hit(string[] w)
    {
        // Client copies cannot deal hits.
        if (!NetworkServer.active) throw new InvalidOperationException("hits are dealt on the host");
        // "-" deals the hit with no attacker.
        Character attacker = w[1] == "-" ? null : Find(w[1]);
        HealthComponent victim = Find(w[2]).Body.healthComponent;
        var d = new DamageInfo { damage = float.Parse(w[3]) };
        // With no in option the hit goes straight through TakeDamage.
        Action<DamageInfo, HealthComponent> site = (di, v) => v.TakeDamage(di);
        string inflictor = null;
        // Options from the fifth word on are flags or key=value pairs, applied left to right.
        foreach (string option in w.Skip(4))
        {
            int eq = option.IndexOf('=');
            string key = eq < 0 ? option : option[..eq], value = eq < 0 ? null : option[(eq + 1)..];
            switch (key)
            {
                case "crit": d.crit = true; break;
                case "boss": victim.body.isBoss = true; break;
                // Flags are ORed, so several skill options combine.
                case "skill": d.damageType.damageSource |= Enum.Parse<DamageSource>(value, true); break;
                case "proc": foreach (string p in value.Split(',')) d.procChainMask.AddProc(Enum.Parse<ProcType>(p, true)); break;
                case "color": d.damageColorIndex = Enum.Parse<DamageColorIndex>(value, true); break;
                // '|' becomes ',' because Enum.Parse reads comma-separated flags, e.g. type=A|B
                // parses as "A,B".
                case "type": d.damageType.damageType = Enum.Parse<DamageType>(value.Replace('|', ','), true); break;
                case "ext": d.damageType.damageTypeExtended = Enum.Parse<DamageTypeExtended>(value.Replace('|', ','), true); break;
                case "dot": d.dotIndex = Enum.Parse<DotController.DotIndex>(value, true); break;
                case "inflictor": inflictor = value; break;
                // Replaces the attacker with a minion of the current attacker, spawning one if
                // none matches, so it must follow a real attacker. Later options see the new
                // attacker.
                case "via":
                    attacker = attacker.Minions.FirstOrDefault(m => m.Name == value || m.Name == value + "Body")
                        ?? Minion(attacker, value);
                    break;
                case "in": site = Site(value); break;
                case "proc_coefficient": d.procCoefficient = float.Parse(value); break;
                default: throw new ArgumentException("unknown option " + option);
            }
        }
        // Set after the options so that via changes both the attacker and the default inflictor.
        d.attacker = attacker?.BodyObject;
        // With no inflictor option the inflictor is the attacker's body; "-" gives null; any other
        // name builds a new object.
        d.inflictor = inflictor == null ? d.attacker : inflictor == "-" ? null : Inflictor(inflictor);
        site(d, victim);
    }

    /// <summary>A projectile of that prefab when the catalog has one, else a plain object of that name.</summary>
    private static GameObject Inflictor(string prefab)
    {
        var go = new GameObject(prefab + "(Clone)");
        int index = ProjectileCatalog.FindProjectileIndex(prefab);
        // A negative index means the catalog has no projectile of that name.
        if (index >= 0) go.AddComponent<ProjectileController>().catalogIndex = index;
        return go;
    }

    private static void Blast(Character owner, Character victim, float amount)
    {
        // Only sets up the blast; nothing here sets it off.
        DelayBlast blast = new GameObject("DelayBlast").AddComponent<DelayBlast>();
        blast.attacker = owner.BodyObject;
        blast.victim = victim.Body.healthComponent;
        blast.baseDamage = amount;
    }

    // ---- the game's messages

    public sealed class JoinMessage : MessageBase
    {
        public string Name, Body;

        /// <summary>
        /// Deserialize must read the fields in this same order.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Name);
            writer.Write(Body);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Name = reader.ReadString();
            Body = reader.ReadString();
        }
    }

    private sealed class UsersMessage : MessageBase
    {
        /// <summary>
        /// On the wire: You, the count, then netId, name and body for each user. Deserialize
        /// appends to Users and never clears it.
        /// </summary>
        public readonly List<(uint NetId, string Name, int Body)> Users = new();
        public uint You;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(You);
            writer.Write(Users.Count);
            foreach (var (netId, name, body) in Users)
            {
                writer.Write(netId);
                writer.Write(name);
                writer.Write(body);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            You = reader.ReadUInt32();
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) Users.Add((reader.ReadUInt32(), reader.ReadString(), reader.ReadInt32()));
        }
    }
}

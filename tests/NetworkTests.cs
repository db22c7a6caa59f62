/*
 * Checks the multiplayer path. A host and a client, either two real copies of the example or one
 * copy facing a bare NetworkClient or raw TCP peer, exchange hello and snapshot messages, and each
 * side warns when the other lacks the mod or speaks another protocol. Nothing drives the loop
 * while these tests wait, so Until and OtherCopy keep calling HostLoop.Frame themselves. The last
 * tests round-trip MeterSnapshotMessage through NetworkWriter and NetworkReader with no
 * connection, and check how many sources and taken hits the view keeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DpsMeter.Example;
using DpsMeter.Net;
using DpsMeter.Tracking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace DpsMeter.Tests;

public class NetworkTests
{
    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port, which is then released for the
    /// game to take.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Frames, a few milliseconds apart, until done (10 s at most).</summary>
    private static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 10)
        {
            HostLoop.Frame();
            Thread.Sleep(5);
        }
        Assert.True(done());
    }

    /// <summary>The example as a second copy of the game playing that script, while this copy
    /// keeps running frames in real time; what the other copy printed.</summary>
    private static string OtherCopy(params string[] script)
    {
        // The peer runs in its own temp folder with its own script file.
        string dir = Directory.CreateTempSubdirectory("dpsmeter-peer-").FullName;
        File.WriteAllLines(Path.Combine(dir, "script.txt"), script);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DpsMeter.Example.dll"));
        start.ArgumentList.Add("script.txt");
        using Process peer = Process.Start(start);
        // Standard output is read asynchronously while frames run, so the peer does not stall on a
        // full pipe; the result is taken only after the peer exits.
        var output = peer.StandardOutput.ReadToEndAsync();
        var clock = Stopwatch.StartNew();
        for (int frame = 1; !peer.HasExited; frame++)
        {
            // A peer still running after 60 s is killed, which also ends the loop.
            if (clock.Elapsed.TotalSeconds > 60) peer.Kill();
            HostLoop.Frame();
            // Frames are paced at 60 a second: frame 60 is due at 1000 ms, so at 990 ms elapsed
            // this sleeps 10 ms, and when behind it does not sleep.
            int ahead = (int)(frame * 1000 / 60 - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
        return output.Result;
    }

    /// <summary>
    /// Writes a hello with any protocol byte and version, so a test can pose as a joiner with
    /// another plug-in version.
    /// </summary>
    private sealed class RawHello(byte protocol, string version) : MessageBase
    {
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(MeterSnapshotMessage.KindHello);
            writer.Write(protocol);
            writer.Write(version);
        }
    }

    private static NetworkClient Joiner(int port, string name, MessageBase hello)
    {
        var client = new NetworkClient();
        // On connect, the joiner sends the host's join message, then the hello if one was given; a
        // null hello stands for a joiner without the mod.
        client.RegisterHandler(MsgType.Connect, _ =>
        {
            client.Send(Host.JoinMsg, new Host.JoinMessage { Name = name, Body = "HuntressBody" });
            if (hello != null) client.Send(MeterNetwork.MsgType, hello);
        });
        client.Connect("127.0.0.1", port);
        return client;
    }

    [Fact]
    public void TwoCopies_TheClientShowsTheHostsNumbers()
    {
        int port = FreePort();
        using var host = new Game().Play($"role host {port}", "player Alice CommandoBody", "run", "stage golemplains",
            "hit Alice Beetle 1200 skill=primary", "hit Alice Beetle 300 dot=Bleed", "minion Alice Drone1",
            "hit Alice Beetle 200 dot=Bleed via=Drone1", "hit Beetle Alice 25");
        // Alice deals 1200 + 300 + 200 = 1700, so Primary is 1200/1700 = 70.6%. Bleed's 500 is
        // 29.4%, from 2 hits averaging 250, split By 60% Alice and 40% the drone. The client has
        // these numbers only through the host's snapshots.
        string client = OtherCopy($"role client {port}", "player Bob HuntressBody", "run", "stage golemplains", "wait 2",
            "key F6", "wait 0.5", "screen", "key F11", "wait 0.5", "screen", "key F7", "key F7", "wait 0.5", "screen");
        Assert.Contains("Primary (Double Tap)  70.6%  1.20k", client);
        Assert.Contains("Bleed  500  29.4%  2  0%  250  60%  40%", client);
        Assert.Contains("Damage taken  Alice", client);
        Assert.Contains("Beetle  25", client);
    }

    [Fact]
    public void TwoCopies_AClientOfAHostWithoutTheMod_WaitsAndWarnsBeforeTheRun()
    {
        int port = FreePort();
        // The client never gets a hello from this host: within its 9 s wait it warns, and after
        // the run starts it shows that it is waiting for the host.
        using var host = new Game(mod: false).Play($"role host {port}", "player Alice");
        string client = OtherCopy($"role client {port}", "player Bob HuntressBody", "wait 9", "screen", "run", "wait 1", "screen");
        Assert.Contains("The host does not have DPS Meter: nobody will see the meter.", client);
        Assert.Contains("waiting for host (needs the mod)", client);
    }

    [Fact]
    public void Host_ListsAJoinerWithAnotherProtocol_AndForgetsItsHelloWhenItLeaves()
    {
        int port = FreePort();
        using var game = new Game().Play($"role host {port}", "player Alice");
        NetworkClient carol = Joiner(port, "Carol", new RawHello(3, "0.10.0"));
        Until(() => MeterNetwork.ClientHellos.Count == 1);
        // The host keeps one hello per connection, recording protocol 3, and its warning compares
        // Carol's 0.10.0 with its own 0.11.0.
        Assert.Equal(3, MeterNetwork.ClientHellos.Values.Single().Protocol);
        Until(() => game.Screen().Contains("Carol has DPS Meter 0.10.0, which cannot talk to your 0.11.0: they will not see the meter."));
        carol.Disconnect();
        Until(() => MeterNetwork.ClientHellos.Count == 0);
    }

    [Fact]
    public void Host_WarnsOfAJoinerWithoutTheModAfterTheGrace_AndOnlyBeforeTheRun()
    {
        int port = FreePort();
        using var game = new Game().Play($"role host {port}", "player Alice");
        Joiner(port, "Dave", null);
        // The two users are the host's own and Dave's. Dave sends no hello, so there is no warning
        // after 6 s but there is one by 10 s, and once the run starts the warning canvas is gone.
        Until(() => NetworkUser.readOnlyInstancesList.Count == 2);
        HostLoop.Run(6f);
        Assert.DoesNotContain("Dave does not have DPS Meter", game.Screen());
        HostLoop.Run(4f);
        Assert.Contains("Dave does not have DPS Meter: they will not see the meter.", game.Screen());
        game.Play("run");
        HostLoop.Run(1f);
        Assert.DoesNotContain("DpsCompatCanvas", game.Screen());
    }

    [Fact]
    public void Client_OfAHostWithAnotherProtocol_ShowsTheMismatchAndWarnsOnce()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener poses as the host, so the game's client connection is accepted here.
        using var game = new Game().Play($"role client {((IPEndPoint)listener.LocalEndpoint).Port}", "player Bob", "run");
        using TcpClient peer = listener.AcceptTcpClient();
        listener.Stop();
        // Two snapshots of protocol 3, framed as the stand-in transport frames a message:
        // [ushort msgType][int length][payload].
        byte[] payload = { MeterSnapshotMessage.KindSnapshot, 3, 0, 0 };
        // The payload is the snapshot kind, protocol 3, then two zero bytes.
        var frame = BitConverter.GetBytes(MeterNetwork.MsgType).Concat(BitConverter.GetBytes(payload.Length)).Concat(payload).ToArray();
        peer.GetStream().Write(frame.Concat(frame).ToArray());
        Until(() => game.Screen().Contains("host has a different mod version"));
        HostLoop.Run(1f);
        // The same frame arrives twice, yet the disable line is logged only once.
        Assert.Single(game.Log, l => l == "host is running a different DPS Meter version; meter disabled");
    }

    [Theory]
    [InlineData("single", "Carol: no DPS Meter 0.8 or newer found. With an older version or none they will not see the meter.", "Dave has DPS Meter 0.12.0")]
    [InlineData("client", "The host (Carol): no DPS Meter 0.8 or newer found. With an older version or none you will not see the meter.", "Dave")]
    public void Lobby_TheHostChecksEveryMember_AJoinerOnlyTheHost(string role, string seen, string unseenOrSeen)
    {
        // As single, this copy hosts the lobby and checks every member; as client, it checks only
        // the host, Carol, who is first and has no dpsmeter data. Dave reports protocol 5, so only
        // the host names him. Erin reports 4, the local protocol that the Hello test reads, so she
        // raises no warning in either role.
        using var game = new Game().Play($"role {role} 1", "lobby Carol", "lobby Dave dpsmeter=5|0.12.0", "lobby Erin dpsmeter=4|0.11.0", "wait 10");
        string screen = game.Screen();
        Assert.Contains(seen, screen);
        Assert.Equal(role == "single", screen.Contains(unseenOrSeen));
        Assert.DoesNotContain("Erin", screen);
    }

    [Fact]
    public void Snapshot_RoundTripsPlayersSourcesCarriersAndTaken()
    {
        // Every field of each row type gets its own value, so a field read from the wrong place
        // fails the equality checks.
        var view = new MeterView { BossEncounterActive = true };
        MeterView.PlayerView pv = view.Add();
        pv.NetId = 7;
        MeterView.ScopeView boss = pv.Scopes[(int)DamageScope.TeleporterBoss];
        boss.Total = 50f;
        boss.Dps = 5f;
        boss.StageIndex = 2;
        boss.Sources.Add(new SourceRow { Key = 9, Damage = 50f, Hits = 2, Crits = 1 });
        boss.Carriers.Add(new CarrierRow { SourceKey = 9, Body = 3, Damage = 20f, Hits = 1 });
        pv.Taken.Add(new IncomingEvent { Id = 4, Time = 1.5f, AttackerBody = 5, SourceKey = 6, Damage = 12f, Count = 2, Crit = true });
        pv.TakenTotal = 12f;
        pv.TakenSources.Add(new TakenRow { AttackerBody = 5, SourceKey = 6, Damage = 12f, Hits = 2 });

        MeterSnapshotMessage read = Read(Write(new MeterSnapshotMessage { Source = view }));
        Assert.False(read.ProtocolMismatch);
        Assert.True(read.View.BossEncounterActive);
        MeterView.PlayerView got = Assert.Single(read.View.Players);
        Assert.Equal(7u, got.NetId);
        MeterView.ScopeView gotBoss = got.Scopes[(int)DamageScope.TeleporterBoss];
        Assert.Equal((50f, 5f, 2), (gotBoss.Total, gotBoss.Dps, gotBoss.StageIndex));
        Assert.Equal(boss.Sources, gotBoss.Sources);
        Assert.Equal(boss.Carriers, gotBoss.Carriers);
        Assert.Equal(pv.Taken, got.Taken);
        Assert.Equal(pv.TakenSources, got.TakenSources);
        Assert.Equal(12f, got.TakenTotal);

        // A snapshot without the carrier tail (one count byte a scope, one 20-byte row) still
        // reads every player, with no carriers.
        byte[] whole = Write(new MeterSnapshotMessage { Source = view });
        // Scopes[1] is the Boss scope, the one holding source 9.
        MeterSnapshotMessage noTail = Read(whole[..^(2 + 20)]);
        Assert.Equal(9, Assert.Single(noTail.View.Players).Scopes[1].Sources[0].Key);
        Assert.Empty(noTail.View.Players[0].Scopes[1].Carriers);
    }

    [Fact]
    public void Hello_CarriesProtocolAndVersion_AndAnotherProtocolParsesNoFurther()
    {
        // A default hello writes this build's protocol 4 and version 0.11.0 and reads back with no
        // mismatch; a hello of only the kind and protocol 3 reads an empty version and flags the
        // mismatch.
        MeterSnapshotMessage hello = Read(Write(new MeterSnapshotMessage { Kind = MeterSnapshotMessage.KindHello }));
        Assert.Equal((MeterSnapshotMessage.KindHello, (byte)4, "0.11.0", false), (hello.Kind, hello.RemoteProtocol, hello.RemoteVersion, hello.ProtocolMismatch));
        MeterSnapshotMessage bare = Read(new byte[] { MeterSnapshotMessage.KindHello, 3 });
        Assert.Equal(("", true), (bare.RemoteVersion, bare.ProtocolMismatch));

        var keep = new MeterSnapshotMessage { View = new MeterView() };
        keep.View.Add().NetId = 1;
        // A snapshot of another protocol sets the flag and stops reading, leaving the view it was
        // given with its one player.
        keep.Deserialize(new NetworkReader(new byte[] { MeterSnapshotMessage.KindSnapshot, 3, 0, 0 }));
        Assert.True(keep.ProtocolMismatch);
        Assert.Single(keep.View.Players);
    }

    [Fact]
    public void View_KeepsTheBiggestSourcesAndTheNewestHitsTaken()
    {
        using var game = new Game().Play("player Alice", "run", "stage golemplains");
        // These are 26 dot sources of damage 1 to 26. The view keeps the 24 biggest, so 1 and 2
        // drop and the smallest kept is 3.
        for (int i = 0; i < 26; i++) game.Play($"hit Alice Beetle {i + 1} dot={i}");
        // The attackers alternate, so no hits merge. The view keeps the newest 16 of the 20 hits,
        // newest first at 20, plus two taken sources, Beetle and Lemurian.
        for (int i = 0; i < 20; i++) game.Play($"hit {(i % 2 == 0 ? "Beetle" : "Lemurian")} Alice {i + 1}");
        game.Play("wait 0.5");
        MeterView.PlayerView alice = Assert.Single(MeterNetwork.View.Players);
        Assert.Equal(24, alice.Scopes[0].Sources.Count);
        Assert.Equal(3f, alice.Scopes[0].Sources.Min(s => s.Damage));
        Assert.Equal(16, alice.Taken.Count);
        Assert.Equal(20f, alice.Taken[0].Damage);
        Assert.Equal(2, alice.TakenSources.Count);
    }

    private static byte[] Write(MessageBase msg)
    {
        var writer = new NetworkWriter();
        msg.Serialize(writer);
        return writer.ToArray();
    }

    private static MeterSnapshotMessage Read(byte[] bytes)
    {
        var msg = new MeterSnapshotMessage();
        msg.Deserialize(new NetworkReader(bytes));
        return msg;
    }
}

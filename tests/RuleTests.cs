using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules that play rests on, met with packets and announcements made here.
/// </summary>
public class RuleTests : SceneTests
{
    [Fact]
    public void AnnouncementWithANameLengthOutOfRangeIsSkipped()
    {
        using (UdpClient udp = new UdpClient())
        {
            byte[] bad = Announcement("Bad", 5000), good = Announcement("Good", 4);
            for (int i = 0; i < 20; i++)
            {
                udp.Send(bad, bad.Length, "127.0.0.1", 7142);
                Scene.Frames(2);
            }
            Scene.WaitUntil(() => udp.Send(good, good.Length, "127.0.0.1", 7142) > 0 && Program.Show().Contains("[Good]\n"));
        }
    }

    [Fact]
    public void ClientRemovesPlayersWithTheirObjectsAndIgnoresUnknownIngots()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 7430);
        server.Start();
        Scene.Do("type 2 7430", "click Connect");
        using (Socket socket = server.AcceptSocket())
        {
            server.Stop();
            // Players 5 and 6 beside a picked ingot, then this player's own record, 9, in two pieces.
            byte[] packet = Packet(0, new[] { 3, 0, 1, 3 }, 5, 6, 9);
            socket.Send(packet, 5, SocketFlags.None);
            Thread.Sleep(100);
            socket.Send(packet, 5, 1019, SocketFlags.None);
            Assert.True(Turn(socket, null));
            Scene.WaitUntil(() => GlobalScript.worldObjects.Count == 2);
            Scene.WaitFor("You are player 9");
            int ingots = GameObject.FindGameObjectsWithTag("GoldIgnot").Length;

            // Both removed, and an ingot id that no ingot has.
            Assert.True(Turn(socket, Packet(0, new[] { 1, 2, 5, 6, 1, 99 }, 9)));
            Scene.WaitUntil(() => GlobalScript.worldObjects.Count == 0);
            Assert.Empty(ClientScript.clients);
            Assert.DoesNotContain("OtherPlayer(Clone)", Program.Show());
            Assert.Equal(ingots, GameObject.FindGameObjectsWithTag("GoldIgnot").Length);
        }
    }

    [Theory]
    [InlineData(0, 1, 0, 300)] // a player packet with more ingot ids than it can hold
    [InlineData(1, 5000)]      // a chat message longer than the packet
    [InlineData(7)]            // an unknown packet type
    public void PacketThatCannotBeReadStopsTheSession(int type, params int[] values)
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 7431);
        server.Start();
        Scene.Do("type 2 7431", "click Connect");
        using (Socket socket = server.AcceptSocket())
        {
            server.Stop();
            Assert.True(Turn(socket, Packet(0, new[] { 1, 0, 0 }, 9)));
            Assert.False(Turn(socket, Packet((byte)type, values)));
            Scene.WaitUntil(() => !NetworkMenu.isConnected);
        }
    }

    [Fact]
    public void ServerReadsAPacketThatArrivesInPieces()
    {
        Scene.Do("type 3 7433", "click Host");
        using (TcpClient player = new TcpClient("127.0.0.1", 7433))
        {
            Assert.True(Turn(player.Client, null));
            // Position (1, 2, 3), no rotation, no ingots.
            byte[] packet = Packet(0, new int[7]);
            for (int i = 0; i < 3; i++) BitConverter.GetBytes(i + 1f).CopyTo(packet, 1 + 4 * i);
            player.Client.Send(packet, 5, SocketFlags.None);
            Thread.Sleep(100);
            player.Client.Send(packet, 5, 1019, SocketFlags.None);
            Scene.WaitUntil(() => GlobalScript.server.clientThreads.Exists(client => client.position.ToString() == "(1.0, 2.0, 3.0)"));
        }
    }

    [Fact]
    public void ServerRefusesIngotsThatCannotFitInAPlayerPacket()
    {
        using (Game.Host(7432))
        {
            using (TcpClient picker = new TcpClient("127.0.0.1", 7432))
            using (TcpClient other = new TcpClient("127.0.0.1", 7432))
            {
                Assert.True(Turn(picker.Client, null));
                Assert.True(Turn(other.Client, null));
                // Position and rotation, then 247 ingot ids: they fit in this packet, but not in a
                // player packet beside two players' records.
                Assert.False(Turn(picker.Client, Packet(0, new[] { 0, 0, 0, 0, 0, 0, 247 })));
                Assert.True(Turn(other.Client, Packet(0, new int[7])));
            }
        }
    }

    /// <summary>
    /// Sends a packet, if any, and tells whether a packet comes back within a second.
    /// </summary>
    static bool Turn(Socket socket, byte[] packet)
    {
        if (packet != null) socket.Send(packet);
        socket.ReceiveTimeout = 1000;
        try
        {
            return socket.Receive(new byte[1024]) > 0;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// A packet: its type, 4-byte values, then a 29-byte record for each player id.
    /// </summary>
    static byte[] Packet(byte type, int[] values, params int[] playerIds)
    {
        byte[] bytes = new byte[1024];
        bytes[0] = type;
        for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(bytes, 1 + 4 * i);
        for (int i = 0; i < playerIds.Length; i++) BitConverter.GetBytes(playerIds[i]).CopyTo(bytes, 1 + 4 * values.Length + 29 * i);
        return bytes;
    }

    // Key, port, players, slots, then the length-prefixed server and map names.
    static byte[] Announcement(string name, int nameLength)
    {
        byte[] bytes = new byte[1024];
        BitConverter.GetBytes((short)7000).CopyTo(bytes, 4);
        BitConverter.GetBytes(nameLength).CopyTo(bytes, 14);
        Encoding.ASCII.GetBytes(name).CopyTo(bytes, 18);
        return bytes;
    }
}

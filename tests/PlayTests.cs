/*
 * Each test drives this process's scene with the start's text commands (type into a numbered
 * field, click a label, key, axis) and checks its screen text, while `Game` objects run other
 * players or hosts whose screens and logs are read the same way. Menu fields are numbered as
 * drawn: 2 is the connect port, 3 the host port, 5 the server name and 6 the map name. Every test
 * uses its own port, so tests cannot join each other's hosts. `JoinAfter` fixes the join order, so
 * this scene is player 2.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// One test for each thing a player does in the game: this scene plays a host or a player, and
/// processes of the start the others.
/// </summary>
public class PlayTests : SceneTests
{
    [Fact]
    public void StartShowsTheMenu()
    {
        using (Game game = new Game())
            game.WaitFor("[Connect to server]\n<1: 127.0.0.1>\n<2: 7337>\n[Connect]\nHost Info\nPort: \n<3: 7337>\n"
                + "Slots: \n<4: 16>\nServer name: \n<5: Hello World>\nMap name: \n<6: C++>\n[Host]\nLobby\n");
    }

    [Fact]
    public void HostListensAndShowsItsConnections()
    {
        // The port is taken first, so hosting on it must fail and leave the menu with its Host
        // button.
        TcpListener taken = new TcpListener(IPAddress.Any, 7411);
        taken.Start();
        Scene.Do("type 3 7411", "click Host");
        taken.Stop();
        Assert.Contains("[Host]", Program.Show());

        Scene.Do("type 3 7412", "click Host");
        Scene.WaitFor("Connections: 0\n[Stop]");
        using (new TcpClient("127.0.0.1", 7412))
            Scene.WaitFor("Connections: 1");
    }

    [Fact]
    public void HostedGameAppearsInTheLobbyAndIsUpdatedInPlace()
    {
        using (Game.Host(7413, "type 5 Announced", "type 6 Island"))
        {
            // A lobby entry is the server name as a button, followed by its address, port, player
            // count, slots and map.
            Scene.WaitFor("[Announced]\nServer IP: 127.0.0.1\nPort: 7413\nPlayers: 0\nSlots: 16\nMap: Island\n");
            using (Game.Join(7413))
                Scene.WaitFor("Players: 1");
            // After the player count changes, the name must still appear only once, so the entry
            // was updated rather than added again.
            Assert.Single(Regex.Matches(Program.Show(), "Announced"));
        }
    }

    [Fact]
    public void JoinFromTheLobbyAndRemoveAHostThatNoLongerAnswers()
    {
        using (Game.Host(7414, "type 5 Lobby Host"))
        {
            Scene.WaitFor("[Lobby Host]");
            Scene.Do("click Lobby Host");
            Scene.WaitFor("You are player 1 with score 0");
            Scene.Do("click Stop");
            Scene.WaitFor("[Lobby Host]");
        }
        // The host has stopped, so this click fails to connect; the entry must then be dropped
        // while the menu stays.
        Scene.Do("click Lobby Host");
        Scene.Frames(1);
        Assert.DoesNotContain("Lobby Host", Program.Show());
        Assert.Contains("[Host]", Program.Show());
    }

    [Fact]
    public void JoinDirectlyByTheFieldsOrTheServerAddressSetting()
    {
        using (Game.Host(7415))
        {
            // Nothing listens on 7416, so Connect must fail and leave the menu shown.
            Scene.Do("type 2 7416", "click Connect");
            Assert.Contains("[Host]", Program.Show());
            Scene.Do("type 2 7415", "type 2 port", "click Connect");
            Scene.WaitFor("You are player");
            // `Connect to server` uses the address that the start was given, not the typed fields.
            Scene.Do("click Stop", "click Connect to server");
            Scene.WaitFor("You are player");
        }
    }

    [Fact]
    public void MovesReachTheServerAndEveryOtherPlayer()
    {
        Scene.Do("type 3 7417", "click Host");
        using (Game mover = Game.Join(7417))
        using (Game other = Game.Join(7417))
        {
            mover.WaitFor("OtherPlayer(Clone)");
            mover.Do("axis Horizontal 1", "axis Horizontal 0");
            // Waits until the mover's player has left the origin, then captures the position shown
            // for it.
            string moved = Regex.Match(mover.WaitFor(screen => !screen.Contains("\nPlayer at (0.0, 0.0, 0.0)")), "\nPlayer at (.*)").Groups[1].Value;
            // The server's record for some client must reach exactly that position before the
            // other player is checked.
            Scene.WaitUntil(() => GlobalScript.server.clientThreads.Exists(client => client.position.ToString() == moved));
            other.WaitFor("OtherPlayer(Clone) at " + moved);
        }
    }

    [Fact]
    public void PickedIngotDisappearsForEveryPlayerAndScoresThePicker()
    {
        using (Game.Host(7418))
        using (Game other = Game.Join(7418))
        {
            // Ingots sit at y = 5, 10 and 15, and a trigger fires within one unit. Moving up from
            // 0 to y ≥ 4 therefore reaches GoldIgnot1 at (0, 5, 0) only.
            Global.player.transform.position = Vector3.zero;
            JoinAfter(other, 7418);
            Scene.Do("axis Vertical 1");
            Scene.WaitUntil(() => Global.player.transform.position.y >= 4);
            Scene.Do("axis Vertical 0");
            // The other process joined first, so this scene is player 2 and holds the point.
            Scene.WaitFor("You are player 2 with score 1");
            Assert.DoesNotContain("GoldIgnot1", Program.Show());
            Assert.Contains("GoldIgnot2", Program.Show());

            string screen = other.WaitFor("Player 2's score: 1");
            Assert.DoesNotContain("GoldIgnot1", screen);
            Assert.Contains("GoldIgnot2", screen);
            // The other player hears the pickup at the first ingot's position.
            Assert.Contains("PlayClipAtPoint pickupSound at (0.0, 5.0, 0.0)", other.log.ToString());
        }
    }

    [Fact]
    public void ScoreBoardShowsEveryPlayerFromTheFirstPacket()
    {
        Scene.Do("type 3 7419", "click Host");
        using (Game first = Game.Join(7419))
        {
            first.WaitFor("You are player 1 with score 0");
            using (Game second = Game.Join(7419))
            {
                second.WaitFor("You are player 2 with score 0\nPlayer 1's score: 0");
                first.WaitFor("Player 2's score: 0");
                first.Do("key Tab");
                // The scoreboard area draws its background texture as `(scoreBackground)` just
                // above the player's line.
                first.WaitFor("(scoreBackground)\nYou are player 1");
            }
        }
    }

    [Fact]
    public void ChatReachesEveryPlayerOnce()
    {
        using (Game.Host(7420))
        using (Game other = Game.Join(7420))
        {
            JoinAfter(other, 7420);
            Scene.Do("key Return", "type 2 hi all", "key Return");
            other.Do("key Return");
            other.WaitFor("hi all");
            // The wait gives a duplicate message time to arrive before the count is taken.
            Thread.Sleep(500);
            Assert.Single(Regex.Matches(other.WaitFor("<1: "), "hi all"));
            Assert.Single(Regex.Matches(Global.chatHistory, "hi all"));

            // Return opens the chat again and Escape must close it without drawing its input
            // field, field 2.
            Scene.Do("key Return", "key Escape");
            Assert.False(Global.isChatting);
            Assert.DoesNotContain("<2: ", Program.Show());
        }
    }

    [Fact]
    public void EscapeFreesOrLocksTheCursorAndMouseLook()
    {
        using (Game.Host(7421))
        {
            Scene.Do("type 2 7421", "click Connect");
            Scene.WaitUntil(() => Screen.lockCursor);
            Scene.Do("key Escape");
            // Two frames cover both steps: the key's KeyDown reaches OnGUI in one frame and its
            // release reaches Update in the next.
            Scene.Frames(2);
            Assert.False(Screen.lockCursor);
            Assert.False(Global.mainCamera.GetComponent<MouseLook>().enabled);
            Scene.Do("key Escape");
            Scene.Frames(2);
            Assert.True(Screen.lockCursor);
            Assert.True(Global.player.GetComponent<MouseLook>().enabled);
        }
    }

    [Fact]
    public void LeavingTakesThePlayerBackToTheLobbyAndOthersRemoveIt()
    {
        using (Game.Host(7422, "type 5 Left"))
        using (Game other = Game.Join(7422))
        {
            JoinAfter(other, 7422);
            other.WaitFor("OtherPlayer(Clone)");
            Scene.Do("click Stop");
            Scene.WaitFor("[Left]");
            other.WaitFor(screen => !screen.Contains("OtherPlayer(Clone)"));
        }
    }

    [Fact]
    public void ServerStopTakesEveryPlayerBackAndEndsTheAnnouncements()
    {
        Scene.Do("type 3 7423", "type 5 Stopping", "click Host");
        using (Game first = new Game())
        using (Game second = Game.Join(7423))
        {
            first.WaitFor("[Stopping]");
            first.Do("type 2 7423", "click Connect");
            first.WaitFor("You are player");
            second.WaitFor("You are player");
            Scene.Do("click Stop");
            first.WaitFor("[Host]");
            second.WaitFor("[Host]");
            // This pause leaves time for any further announcement to arrive; the lobby must still
            // not list the stopped server.
            Thread.Sleep(2000);
            Assert.DoesNotContain("Stopping", first.WaitFor("Lobby"));
        }
    }

    [Fact]
    public void DroppedPlayerIsNoticedByTheServerAndRemovedByTheOthers()
    {
        Scene.Do("type 3 7424", "click Host");
        using (Game first = Game.Join(7424))
        {
            using (Game second = Game.Join(7424))
            {
                first.WaitFor("OtherPlayer(Clone)");
                Scene.WaitFor("Connections: 2");
            }
            // Disposing `second` ends that player without a Stop, so the server must notice the
            // drop by itself.
            Scene.WaitFor("Connections: 1");
            first.WaitFor(screen => !screen.Contains("OtherPlayer(Clone)"));
        }
    }

    /// <summary>
    /// Joins this scene, as the second player, to the host that the other player has joined.
    /// </summary>
    static void JoinAfter(Game other, int port)
    {
        // The other process must be player 1 before this scene joins, which makes this scene
        // player 2.
        other.WaitFor("You are player 1");
        Scene.Do("type 2 " + port, "click Connect");
        Scene.WaitFor("You are player 2");
    }
}

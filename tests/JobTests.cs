using UnityEngine;
using Xunit;

[Collection("Scene")]
public class JobTests
{
    [Fact]
    public void ServerCountsTheConnectionAndReceivesThePlayersPosition()
    {
        GlobalScript.broadcastHost.hostInfo.serverName = "Test";
        GlobalScript.broadcastHost.hostInfo.mapName = "Map";
        ServerScript server = new ServerScript();
        Assert.True(server.Begin("127.0.0.1", 7401));
        Assert.True(GlobalScript.client.Begin("127.0.0.1", 7401));
        Global.player.transform.position = new Vector3(1, 2, 3);

        Scene.WaitUntil(() => server.clientThreads.Count == 1 && server.clientThreads[0].position.y == 2);

        GlobalScript.client.Stop();
        GlobalScript.broadcastClient.Stop();
        server.Stop();
    }
}

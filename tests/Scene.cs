using System;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The scene as the start builds it, once for the test process, run frame by frame.
/// </summary>
public class Scene : IDisposable
{
    public Scene()
    {
        Program.BuildScene("127.0.0.1");
        Program.Frame();
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Program.Frame();
            Thread.Sleep(20);
        }
    }

    public static void WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++) Frames(1);
        Assert.True(condition());
    }

    public void Dispose()
    {
        GlobalScript.broadcastClient.Stop();
    }
}

[CollectionDefinition("Scene")]
public class SceneCollection : ICollectionFixture<Scene> { }

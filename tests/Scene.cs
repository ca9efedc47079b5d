using System;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The scene as the start builds it, once for the test process, run frame by frame on the test's
/// thread and fed with the start's own commands.
/// </summary>
public class Scene : IDisposable
{
    public Scene()
    {
        Program.BuildScene("127.0.0.1");
        Program.Frame();
    }

    /// <summary>
    /// Carries out the commands, one frame each, as the start does.
    /// </summary>
    public static void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            Program.Command(command);
            Frames(1);
        }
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
        Assert.True(condition(), Program.Show());
    }

    public static void WaitFor(string text)
    {
        WaitUntil(() => Program.Show().Contains(text));
    }

    public void Dispose()
    {
        GlobalScript.broadcastClient.Stop();
    }
}

[CollectionDefinition("Scene")]
public class SceneCollection : ICollectionFixture<Scene> { }

/// <summary>
/// Tests on the scene; each one that leaves it hosting or joined is stopped, back to the menu.
/// </summary>
[Collection("Scene")]
public abstract class SceneTests : IDisposable
{
    public void Dispose()
    {
        if (NetworkMenu.isConnected) Scene.Do("click Stop");
        Input.axes.Clear();
    }
}

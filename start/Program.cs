// The start: the Unity player's part and nothing more. It builds the scene that the scripts look up by
// name and tag, runs the frames about 50 times a second and takes the player's input from standard
// input, one command a line: show, click LABEL, type N TEXT, key Return|Escape|Tab,
// axis Vertical|Horizontal VALUE, wait SECONDS, quit. Its one argument is the address that
// "Connect to server" and the announcements go to (127.0.0.1 by default).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

public static class Program
{
    const float kFrameTime = 0.02f;

    static HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
    static HashSet<GameObject> touching = new HashSet<GameObject>();
    static KeyCode keyDown;

    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (sender, e) => Debug.LogError(e.ExceptionObject);
        BuildScene(args.Length > 0 ? args[0] : "127.0.0.1");

        BlockingCollection<string> commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.Add("quit");
        }) { IsBackground = true }.Start();

        DateTime waitUntil = DateTime.Now;
        while (true)
        {
            Frame();
            string command;
            if (DateTime.Now >= waitUntil && commands.TryTake(out command))
                waitUntil = Command(command);
            Thread.Sleep((int)(kFrameTime * 1000));
        }
    }

    /// <summary>
    /// The scene: the scripts' object, the player, the two cameras and three gold ingots on the path
    /// that the Vertical axis moves the player along.
    /// </summary>
    public static void BuildScene(string address)
    {
        GameObject scripts = new GameObject("Scripts");
        GlobalScript globalScript = scripts.AddComponent<GlobalScript>();
        globalScript.playerPrefab = new GameObject("OtherPlayer");
        GameObject.scene.Remove(globalScript.playerPrefab);
        globalScript.pickupSound = new AudioClip { name = "pickupSound" };
        scripts.AddComponent<ClientScript>();
        scripts.AddComponent<NetworkMenu>().serverIP = address;
        scripts.AddComponent<Global>().scoreBackground = new Texture { name = "scoreBackground" };
        GlobalScript.broadcastHost.broadcastAddress = address;
        GlobalScript.broadcastHost.subnetBroadcastAddress = address;

        GameObject player = new GameObject("Player");
        player.AddComponent<Player>();
        player.AddComponent<PlayerScript>();
        player.AddComponent<MouseLook>();
        player.AddComponent<AudioSource>();
        player.AddComponent<Collider>();

        new GameObject("MenuCamera");
        new GameObject("Main Camera").AddComponent<MouseLook>();

        for (int id = 1; id <= 3; id++)
        {
            GameObject ignot = new GameObject("GoldIgnot" + id);
            ignot.tag = "GoldIgnot";
            ignot.transform.position = new Vector3(0, 5 * id, 0);
            ignot.AddComponent<Ignot>().itemId = id;
            ignot.AddComponent<Collider>();
        }
    }

    /// <summary>
    /// Carries out one command and returns the time until which the next one waits.
    /// </summary>
    public static DateTime Command(string command)
    {
        string[] words = command.Split(new[] { ' ' }, 3);
        switch (words[0])
        {
            case "show": Console.Write(Show()); break;
            case "click": GUI.clicked = command.Substring(6); break;
            case "type": GUI.typed[int.Parse(words[1])] = words.Length > 2 ? words[2] : ""; break;
            case "key": keyDown = (KeyCode)Enum.Parse(typeof(KeyCode), words[1]); break;
            case "axis": Input.axes[words[1]] = float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture); break;
            case "wait": return DateTime.Now.AddSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
            case "quit": Environment.Exit(0); break;
            default: Console.WriteLine("unknown command: " + command); break;
        }
        return DateTime.Now;
    }

    /// <summary>
    /// The last frame's GUI lines, each active object with its position, and whether the cursor is
    /// locked.
    /// </summary>
    public static string Show()
    {
        StringBuilder screen = new StringBuilder();
        foreach (string line in GUI.lines) screen.AppendLine(line);
        foreach (GameObject g in GameObject.scene)
            if (g.activeSelf) screen.AppendLine(g.name + " at " + g.transform.position);
        return screen.AppendLine("cursor locked: " + Screen.lockCursor).ToString();
    }

    /// <summary>
    /// One frame as Unity runs it: Start once, Update, OnTriggerEnter on an object that the player has
    /// come within one unit of, then OnGUI, with a key's KeyDown event there and its release in the next
    /// frame's Update.
    /// </summary>
    public static void Frame()
    {
        Time.smoothDeltaTime = kFrameTime;
        Send("Start");
        Send("Update");
        Input.keyUp = KeyCode.None;

        GameObject player = GameObject.Find("Player");
        foreach (GameObject g in GameObject.scene.ToArray())
        {
            if (player == null || g == player || !g.activeSelf || g.GetComponent<Collider>() == null) continue;
            Vector3 d = g.transform.position + player.transform.position * -1;
            if (d.x * d.x + d.y * d.y + d.z * d.z > 1) touching.Remove(g);
            else if (touching.Add(g))
                foreach (MonoBehaviour script in g.GetComponents<MonoBehaviour>())
                    Call(script, "OnTriggerEnter", player.GetComponent<Collider>());
        }

        GUI.lines.Clear();
        GUI.fields = 0;
        Event.current = new Event { type = keyDown == KeyCode.None ? EventType.Repaint : EventType.KeyDown, keyCode = keyDown };
        Send("OnGUI");
        Input.keyUp = keyDown;
        keyDown = KeyCode.None;
        GUI.clicked = null;
        GUI.typed.Clear();
    }

    // Calls a message on every enabled script of the active objects; Start only once a script.
    static void Send(string message)
    {
        foreach (GameObject g in GameObject.scene.ToArray())
            foreach (MonoBehaviour script in g.GetComponents<MonoBehaviour>())
                if (g.activeSelf && script.enabled && (message != "Start" || started.Add(script)))
                    Call(script, message, null);
    }

    // What a script throws is logged and the frames go on.
    static void Call(MonoBehaviour script, string message, object argument)
    {
        MethodInfo method = script.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (method == null) return;
        try
        {
            method.Invoke(script, argument == null ? null : new[] { argument });
        }
        catch (TargetInvocationException e)
        {
            Debug.LogError(e.InnerException);
        }
    }
}

/*
 * Immediate-mode menu rebuilt on every OnGUI call. While not connected, it offers a fixed-address
 * connect, a direct connect to a typed address and port, fields and a button for hosting, and a
 * lobby listing hosts found by the broadcast client. A connection counts only when the chosen
 * Begin call returns true; then isConnected and isServer record the mode. Once connected, it shows
 * the host's connection count and a Stop button that shuts down whichever side isServer names.
 */
using UnityEngine;
using System; // Required for Converting

public class NetworkMenu: MonoBehaviour
{
    /// <summary>
    /// Kept across calls because BeginScrollView returns the updated offset each time.
    /// </summary>
    private Vector2 scrollPosition = new Vector2(400, 0);
    private string[] possibleMaps = {"2fort", "bloodgulch"};

    /// <summary>
    /// Static so the direct-connect and hosting values persist between menu instances and can be
    /// read without a reference.
    /// </summary>
    public static string connectionIP = "127.0.0.1";
    public static short directHostPort = 7337;
    public static bool isServer = true;
    public static bool isConnected = false;

    /// <summary>
    /// Target of the "Connect to server" button.
    /// </summary>
    public string serverIP = "203.0.113.10";
    public short hostPort = 7337;
    public int hostSlots = 16;
    public string hostName = "Hello World";
    public string hostMapName = "C++";

    /// <summary>
    /// Pixel sizes passed to GUILayout.Width and GUILayout.Height.
    /// </summary>
    const int kButtonWidth = 70;
    const int kShortTextFieldWidth = 100;
    const int kLongTextFieldWidth = 200;
    const int kLobbyHeight = 300;
    const int kLobbyWidth = 300;
    const int kLabelWidth = 100;

    void Start() 
    {

    }

    /// <summary>
    /// Unity can call OnGUI several times per frame, once per GUI event, so every control is drawn
    /// again and its value re-read on each call.
    /// </summary>
    void OnGUI()
    {  
		    if (!isConnected) 
		    {
			       // This button connects to serverIP, not to connectionIP, but it uses the port
			       // typed into the field below.
			       if (GUILayout.Button("Connect to server", GUILayout.Width(140)))
                if (GlobalScript.client.Begin(serverIP, directHostPort))
                {
                    isConnected = true;
					         isServer = false;
                }
            
            connectionIP = GUILayout.TextField(connectionIP, GUILayout.Width(kShortTextFieldWidth));
            short parsedDirectPort;
            // An entry that does not parse leaves the port unchanged, for example "70000" exceeds
            // short's limit of 32767. The field then shows the old value again on the next call.
            if (short.TryParse(GUILayout.TextField(directHostPort.ToString(), GUILayout.Width(kShortTextFieldWidth)), out parsedDirectPort))
                directHostPort = parsedDirectPort;
			       if (GUILayout.Button("Connect", GUILayout.Width(kButtonWidth)))
                if (GlobalScript.client.Begin(connectionIP, directHostPort))
                {
                    isConnected = true;
					         isServer = false;
                }

            GUILayout.Label("Host Info", GUILayout.Width(kShortTextFieldWidth));
            // Wrapped in try because short.Parse throws on text that is empty or not a number.
            // The catch ends the row, or the exception would leave BeginHorizontal unmatched for
            // that frame.
            try 
			      {
				        GUILayout.BeginHorizontal();
				        GUILayout.Label("Port: ", GUILayout.Width(kShortTextFieldWidth));
                // Overflow also lands in the catch, so "70000" keeps the previous hostPort.
                hostPort = short.Parse(GUILayout.TextField(hostPort.ToString(), GUILayout.Width(kShortTextFieldWidth)));
				        GUILayout.EndHorizontal();
			      }
            catch( Exception ) 
			      {
				        GUILayout.EndHorizontal();
			      }

            try 
			      {
				        GUILayout.BeginHorizontal();
				        GUILayout.Label("Slots: ", GUILayout.Width(kShortTextFieldWidth));
                // Same pattern as the port row, but parsed as an int.
                hostSlots = int.Parse(GUILayout.TextField(hostSlots.ToString(), GUILayout.Width(kShortTextFieldWidth)));
				        GUILayout.EndHorizontal();
			      }
            catch( Exception ) 
			      {
				        GUILayout.EndHorizontal();
			      }

			      GUILayout.BeginHorizontal();
		        GUILayout.Label("Server name: ", GUILayout.Width(kShortTextFieldWidth));
            hostName = GUILayout.TextField(hostName, GUILayout.Width(kLongTextFieldWidth));
			      GUILayout.EndHorizontal();

			      GUILayout.BeginHorizontal();
			      GUILayout.Label("Map name: ", GUILayout.Width(kShortTextFieldWidth));
			      hostMapName = GUILayout.TextField(hostMapName, GUILayout.Width(kLongTextFieldWidth));
			      GUILayout.EndHorizontal();

            if (GUILayout.Button("Host", GUILayout.Width(kButtonWidth)))
            {
                GlobalScript.server = new ServerScript();
                // The server is handed connectionIP, the same field used for joining, and listens on
                // every interface. The broadcast info is filled in before Begin, which starts the
                // broadcast thread that reads it.
                GlobalScript.broadcastHost.hostInfo.port = hostPort;
                GlobalScript.broadcastHost.hostInfo.numberOfSlots = hostSlots;
                GlobalScript.broadcastHost.hostInfo.serverName = hostName;
                GlobalScript.broadcastHost.hostInfo.mapName = hostMapName;
                // If Begin fails, isConnected stays false and the menu stays in its unconnected
                // state, but GlobalScript.server keeps the new object.
                if (GlobalScript.server.Begin(connectionIP, hostPort))
                {
                    isConnected = true;
					          isServer = true;
                }
            }

            GUILayout.Label("Lobby", GUILayout.Width(kShortTextFieldWidth));
            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Width(kLobbyWidth), GUILayout.Height(kLobbyHeight));
            // The lock is held for the whole loop, so the hosts list stays stable while it is
            // indexed and pruned here.
            lock (BroadcastClient.hostsLock)
            {
                for (int h = 0; h < GlobalScript.broadcastClient.hosts.Count; h++)
                {
                    if (GUILayout.Button(GlobalScript.broadcastClient.hosts[h].serverName, GUILayout.Width(140)))
                    {
                        // On success, break leaves the loop immediately. A host that fails is
                        // removed, and h-- keeps the next host from being skipped: removing index
                        // 1 shifts index 2 down, and the loop rechecks 1.
                        if (GlobalScript.client.Begin(GlobalScript.broadcastClient.hosts[h].hostIp, GlobalScript.broadcastClient.hosts[h].port))
                        {
                            isConnected = true;
                            isServer = false;
                            break;
                        }
                        Debug.LogError("Dead host removed.");
                        GlobalScript.broadcastClient.hosts.RemoveAt(h);
                        h--;
                    }
                    else
                    {
                        // Details are drawn only for hosts whose button was not clicked on this
                        // call.
                        GUILayout.Label("Server IP: " + GlobalScript.broadcastClient.hosts[h].hostIp +
                                        "\nPort: " + GlobalScript.broadcastClient.hosts[h].port +
                                        "\nPlayers: " + GlobalScript.broadcastClient.hosts[h].numberOfPlayers +
                                        "\nSlots: " + GlobalScript.broadcastClient.hosts[h].numberOfSlots +
                                        "\nMap: " + GlobalScript.broadcastClient.hosts[h].mapName,
                                        GUILayout.Width(140));
                    }
                }
            }
            // Outside the lock and after the loop, so a break still reaches the call that matches
            // BeginScrollView.
            GUILayout.EndScrollView();
        } 
		    else // Is connected
		    {
            // Shown only in host mode, once the server has its clientThreads list.
            if (GlobalScript.server != null && GlobalScript.server.clientThreads != null) {
	              GUILayout.Label("Connections: " + GlobalScript.server.clientThreads.Count);
				}

            if (GUILayout.Button("Stop", GUILayout.Width(kButtonWidth)))
            {
                // isServer picks the side to stop; only the server reference is cleared afterward.
                if (!isServer)
                {
                    Debug.LogError("Trying to stop client.");
                    GlobalScript.client.Stop();
                    Debug.LogError("Client apparently stopped.");
                }
                else if (GlobalScript.server != null)
                {
                    GlobalScript.server.Stop();
                    GlobalScript.server = null;
                }
			      }
		    }
    }
}

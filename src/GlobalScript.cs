/*
 * Scene-wide hub whose static fields give other scripts the server, client, broadcast helpers and
 * lists of spawned players and gold ignots. Start registers every ignot tagged in the scene and
 * starts the broadcast client. Clients waiting to be spawned arrive through a queue shared under
 * ClientScript.clientsLock. Each Update spawns player prefabs for queued entries, copies network
 * positions onto live players and destroys anything flagged dead. MarkIgnotById only sets a flag,
 * so an ignot disappears and its pickup sound plays on the next Update.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Net.Sockets;

public class GlobalScript : MonoBehaviour {
	public static ServerScript server = null;
  public static ClientScript client = null;
  public static Queue<ClientScript.UnitializedClientData> uninstantiatedClients = new Queue<ClientScript.UnitializedClientData>();
  public static List<WorldGameObject> worldObjects = new List<WorldGameObject>();
  public static List<WorldIgnotObject> ignotObjects = new List<WorldIgnotObject>();
  public static BroadcastClient broadcastClient = new BroadcastClient();
  public static BroadcastHost broadcastHost = new BroadcastHost();
  /// <summary>
  /// Null until Start creates it.
  /// </summary>
  public static System.Random random = null;
  public GameObject playerPrefab;
  public AudioClip pickupSound;

  private void Start() 
  {
    random = new System.Random();
    // Keeps Update running while the window lacks focus, so network state is still applied.
    Application.runInBackground = true;
    // Expects a ClientScript on this same GameObject.
    client = this.GetComponent<ClientScript>();
    AddIgnots();
    // Started last, after the ignot list is filled.
    broadcastClient.Begin();
  }
	
  private void AddIgnots() 
  {
    // Each object tagged GoldIgnot must carry an Ignot component, whose itemId becomes the key
    // MarkIgnotById searches for.
    GameObject[] ignots = GameObject.FindGameObjectsWithTag("GoldIgnot");
    foreach (GameObject g in ignots)
    {
      WorldIgnotObject worldObject = new WorldIgnotObject();
      worldObject.gameObject = g;
      worldObject.dead = false;
      worldObject.ignotId = g.GetComponent<Ignot>().itemId;
      ignotObjects.Add(worldObject);
    }
	}

	/// <summary>
	/// Flags only the first ignot with a matching id; an id that matches nothing changes nothing.
	/// </summary>
	public static void MarkIgnotById(int ignotId) 
	{
    for (int k = 0; k < ignotObjects.Count; k++)
    {
      if (ignotObjects[k].ignotId == ignotId)
      {
        Debug.LogError("Destroying ignot: " + ignotId);
        ignotObjects[k].dead = true;
        break;
      }
    }
	}

	private void Update()
	{
    // Create new clients if any are waiting to be spawned.
    while (uninstantiatedClients.Count > 0)
    {
      ClientScript.UnitializedClientData data;
      // The network thread enqueues under the same lock.
      lock (ClientScript.clientsLock)
        data = uninstantiatedClients.Dequeue();
      Debug.LogError("Got unit data.");
      // Entries of any other type are dequeued and dropped without spawning anything.
      if (data.type == ClientScript.UnitializedClientType.kPlayer)
      {
        Debug.LogError("Trying to make new client.");
        WorldGameObject worldGameObject = new WorldGameObject();
        worldGameObject.dead = false;
        worldGameObject.gameObject = Instantiate(playerPrefab);
        worldObjects.Add(worldGameObject);
      }
    }
    // Update all game objects to the position given by the network
    for (int i = 0; i < worldObjects.Count; i++)
    {
      // worldObjects[i] and ClientScript.clients[i] are read as the same player, so both lists
      // must keep the same order.
      if (!worldObjects[i].dead)
      {
        lock (ClientScript.clientsLock)
        {
          worldObjects[i].gameObject.transform.position =
            ClientScript.clients[i].position;
          worldObjects[i].gameObject.transform.eulerAngles =
            ClientScript.clients[i].rotation;
        }
      }
      else // Delete dead objects
      {
        Debug.LogError("World object dead!!!");
        Destroy(worldObjects[i].gameObject);
        worldObjects.RemoveAt(i);
        // Stepping back revisits the element that shifted into slot i: removing index 2 moves
        // index 3 to 2, and i-- then i++ checks 2 again.
        i--;
      }
    }
    // Check for marked ignots to be deleted.
    for (int k = 0; k < ignotObjects.Count; k++)
    {
      if (ignotObjects[k].dead)
      {
        Debug.LogError("Ignot was picked up by a player!");
        // The sound is placed at the ignot's position before Destroy removes the object.
        AudioSource.PlayClipAtPoint(pickupSound, ignotObjects[k].gameObject.transform.position, 0.5f);
        Destroy(ignotObjects[k].gameObject);
        ignotObjects.RemoveAt(k);
        // Same step-back as in the player loop, so no flagged ignot is skipped.
        k--;
      }
    }
	}

  /// <summary>
  /// Flagged entries are destroyed and removed from their list on the next Update.
  /// </summary>
  public class WorldGameObject
  {
    public GameObject gameObject;
    public bool dead;
  }
  
  public class WorldIgnotObject : WorldGameObject 
  {
    public int ignotId;
  }
}

using UnityEngine;

public class Ignot : MonoBehaviour {
  
  public int itemId;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

  /// <summary>
  /// Matches on the exact object name "Player", so a renamed player object will not collect ingots.
  /// The id is only queued under the lock; marking and removal happen elsewhere.
  /// </summary>
  void OnTriggerEnter(Collider other) 
  {
    if (other.gameObject.name == "Player") 
    {
      Debug.LogError("Should be here");
      lock(ClientScript.ignotIdsLock)
      {
        ClientScript.ignotIds.Add(itemId);
        Debug.LogError("Found ignot: " + itemId);
      }
    }
  }
}

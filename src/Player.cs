/*
 * Each frame, copies this object's position and Euler rotation into static fields that code
 * without a reference can read. Releasing Escape, Tab or Return toggles a flag on Global. GetKeyUp
 * fires once per release, so each press flips its flag exactly once.
 */
using UnityEngine;

public class Player : MonoBehaviour {

	public static Vector3 position;
	public static Vector3 rotation;
	public static byte score;
	public static uint playerId;
	
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () 
  {
	  position = this.transform.position;
	  rotation = this.transform.rotation.eulerAngles;

    if (Input.GetKeyUp(KeyCode.Escape))
    {
      Debug.LogError ("Escape pressed.");
      Global.disableMouseCursor = !Global.disableMouseCursor;
    }

    if (Input.GetKeyUp(KeyCode.Tab))
    {
      Debug.LogError ("Tab pressed.");
      Global.enableScoreBackground = !Global.enableScoreBackground;
    }

    if (Input.GetKeyUp(KeyCode.Return))
    {
      Debug.LogError ("Enter pressed.");
      Global.isChatting = !Global.isChatting;
    }
	}
}

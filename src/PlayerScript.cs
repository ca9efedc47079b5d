/*
 * The first instance to run Start becomes Instance, and only that one moves. It moves along its
 * own up and right axes by input axes, scaled by speed and smoothed frame time.
 */
using UnityEngine;

public class PlayerScript : MonoBehaviour {

	public static PlayerScript Instance;
	
	private float speed = 20f;
	
	// Use this for initialization
	void Start () 
	{
		if (Instance == null)
        {
            Instance = this;  
        }
	}
	
	// Update is called once per frame
	void Update () 
	{
		if (this == Instance)
		{		
			transform.position += transform.up * (Input.GetAxis("Vertical") * (speed * Time.smoothDeltaTime));
			transform.position += transform.right * (Input.GetAxis("Horizontal") * (speed * Time.smoothDeltaTime));
		}
	}
}

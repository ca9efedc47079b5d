/*
 * Data holder pairing a client with its player GameObject.
 */
using UnityEngine;

public class Client {
	public GameObject player;
}

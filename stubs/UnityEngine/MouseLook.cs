// A stand-in for MouseLook, the Unity Standard Assets script that turns the view with the mouse: there
// is no mouse here, and the game only turns it on and off.
using UnityEngine;

public class MouseLook : MonoBehaviour
{
}

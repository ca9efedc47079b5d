/*
 * Holds static flags shared by the menu, the chat box and the network threads, and draws the
 * in-game GUI. Update makes the cursor, mouse look, player audio and the player and menu camera
 * objects follow disableMouseCursor and inGameMode. OnGUI draws the local and remote scores from
 * ClientScript.clients, plus the chat history and input box while chatting. Pressing Return sets
 * canSendChatDataToServer, and ClientScript reads that flag on its next turn to send
 * currentTypedText instead of position data.
 */
using UnityEngine;

public class Global : MonoBehaviour {
	public Texture scoreBackground;
	public static bool disableMouseCursor = false;
	public static bool enableScoreBackground = false;
	
	public static GameObject player = null;
	public static GameObject menuCamera = null;
	public static GameObject mainCamera = null;
	public static bool inGameMode = false;
	
	private const int kLongTextFieldWidth = 200;
	public static int scoreWidth = kLongTextFieldWidth;
	public static Rect scoreRect;
	
	private GUIStyle style;
	
	// Chat things
	public static bool isChatting = false;
	public static string currentTypedText = string.Empty;
	public static object currentTypedTextLock = new object();
	public static bool canSendChatDataToServer = false;
	public static object canSendChatDataToServerLock = new object();
	public static string chatHistory = "Chat history";
	private Vector2 scrollPosition = new Vector2( 0, 400 );
	
	void Start()
	{
		// The objects must exist under these exact names, because Update uses the results without
		// null checks.
		player = GameObject.Find( "Player" );
		menuCamera = GameObject.Find( "MenuCamera" );
		mainCamera = GameObject.Find( "Main Camera" );
		
		// Starts in menu mode: after the first Update the player object is inactive and the menu
		// camera is shown.
		EnableGameMode( false );
		
		scoreRect.x = 0;
		scoreRect.y = 20;
		scoreRect.width = 400;
		scoreRect.height = 400;
		
		style = new GUIStyle();
		style.fontSize = 24;
	}
	
	public static void EnableGameMode( bool enable )
	{
		inGameMode = enable;
	}
	
	void Update()
	{
		// Locking the cursor and enabling mouse look go together; while chatting, OnGUI clears
		// disableMouseCursor, which frees the cursor and turns mouse look off here.
		Screen.showCursor = !disableMouseCursor;
		Screen.lockCursor = disableMouseCursor;
		
		player.GetComponent< MouseLook >().enabled = disableMouseCursor;
		mainCamera.GetComponent< MouseLook >().enabled = disableMouseCursor;
		
		if( inGameMode )
		{
			// Audio starts only when it is not already playing and stops only when it is playing,
			// so it isn't restarted every frame.
			if( player.GetComponent< AudioSource >().isPlaying == false )
			{
				player.GetComponent< AudioSource >().enabled = true;
				player.GetComponent< AudioSource >().Play();
			}
		}
		else
		{
			if( player.GetComponent< AudioSource >().isPlaying == true )
			{
				player.GetComponent< AudioSource >().enabled = false;
				player.GetComponent< AudioSource >().Stop();
			}
		}
		
		player.SetActive( inGameMode );
		menuCamera.SetActive( !inGameMode );
	}
	
	void OnGUI()
	{
		if( inGameMode )
		{
			GUILayout.BeginArea( scoreRect, enableScoreBackground ? scoreBackground : null );
				
				style.normal.textColor = Color.yellow;
				GUILayout.Label( "You are player " + Player.playerId + " with score " + Player.score, style, GUILayout.Width( scoreWidth ) );
				
				// Held while drawing because the client thread adds, replaces and removes entries
				// in this list.
				lock( ClientScript.clientsLock )
				{
					for( int i = 0; i < ClientScript.clients.Count; ++i )
					{
						string resultString = "Player " + ClientScript.clients[ i ].playerId + "'s score: " + ClientScript.clients[ i ].score;
						
						style.normal.textColor = Color.red;
				GUILayout.Label( resultString, style, GUILayout.Width( scoreWidth ) );
					}
				}
			GUILayout.EndArea();
			
			if( isChatting )
			{
				player.GetComponent< MouseLook >().enabled = false;
				mainCamera.GetComponent< MouseLook >().enabled = false;
				
				GUI.SetNextControlName( "PromptField" );
				
				lock( currentTypedTextLock )
				{
					// Return only raises the flag; ClientScript reads the text and sends it on its
					// next turn.
					if( Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return )
					{
						lock( canSendChatDataToServerLock )
						{
							canSendChatDataToServer = true;
						}
					}
					
					if( Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape )
					{
						// Escape ends chatting and re-locks the cursor; the early return skips
						// drawing the chat box for this event.
						isChatting = !isChatting;
						
						disableMouseCursor = true;
						return;
					}
					
					GUILayout.BeginArea( new Rect( kLongTextFieldWidth, 100, 300, 200 ) );
					
					scrollPosition = GUILayout.BeginScrollView( scrollPosition, GUILayout.Width( 200 ), GUILayout.Height( 200 ) );
					
					GUILayout.TextArea( chatHistory, GUILayout.Width( kLongTextFieldWidth ) );
					
					GUILayout.EndScrollView();
					
					GUILayout.EndArea();

					GUI.SetNextControlName("TextInfo");
					// Focus moves to the input on every GUI pass, so typing always goes into it.
					GUI.FocusControl("TextInfo");
					currentTypedText = GUI.TextArea( new Rect( kLongTextFieldWidth, 400, 200, 200 ), currentTypedText );
				}
				
				GUI.FocusControl( "TextInfo" );
				
				disableMouseCursor = false;
			}
		}
	}
}

/*
 * Runs the joining player's side of a game session over TCP. Begin creates the socket and
 * connects. On success, ConnectToServer starts two threads, switches the game into play mode and
 * stops host discovery. ClientThread then takes strict turns: it receives one fixed-size packet
 * and answers with one. The answer is a chat message when Global has flagged one, and otherwise
 * the local player's position, rotation and picked-up ignot ids. Player packets update the shared
 * clients list, which Global's GUI reads, and mark world objects dead when players leave.
 * ConnectionCheckThread polls the socket every second. Either thread or the caller can end the
 * session through Stop, which restarts discovery and resets the shared state.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

public class ClientScript : MonoBehaviour {
	/// <summary>
	/// One remote player's latest state, stored in clients in the order the server lists players.
	/// </summary>
	public struct ClientData
	{
		public uint playerId;
		public Vector3 position;
		public Vector3 rotation;
		public byte score;
	}
	
	/// <summary>
	/// Queued in GlobalScript.uninstantiatedClients when a new player appears; only kPlayer is
	/// queued in this file.
	/// </summary>
	public enum UnitializedClientType
	{
		kPlayer,
		kProjectile
	};
	
	public struct UnitializedClientData
	{
		public UnitializedClientType type;
	}
	
	private const int kTimeout = 10;
	private const int kMaxNumberOfPlayers = 50;
	/// <summary>
	/// Each packet this side sends is this size, and each received packet is read into a buffer of
	/// this size.
	/// </summary>
	private const uint kPacketSize = 1024;
	
	private Socket clientSocket;
	private bool isRunning;
	/// <summary>
	/// The largest player id seen so far; ids above it count as new players. Stop resets it to 0.
	/// </summary>
	private uint highestPlayerId = 0; 
	private Thread clientThread;
	private Thread connectionCheckThread;
	/// <summary>
	/// One-byte target for the peek in IsClientConnected; peeked data stays in the socket for
	/// ClientThread.
	/// </summary>
	private static byte[] connectionTestBuffer = new byte[ 1 ];
	
	/// <summary>
	/// Global.OnGUI reads this list while the client thread writes it, so every access takes
	/// clientsLock.
	/// </summary>
	public static List<ClientData> clients = new List<ClientData>();
	public static object clientsLock = new object();
	
	/// <summary>
	/// Drained by SendChangeInPosition under ignotIdsLock, which sends each id once.
	/// </summary>
	public static List<int> ignotIds = new List<int>();
	public static object ignotIdsLock = new object();
	
	private int lastNumberOfPlayers = 1;
	Vector3 previousPosition = Vector3.zero;
	
	/// <summary>
	/// Initialize must run first because ConnectToServer uses the socket it creates; a false result
	/// from either step ends Begin early.
	/// </summary>
	public bool Begin( string serverIp, short portNumber )
	{
		if( !Initialize() ) return false;
		
		if( !ConnectToServer( serverIp, portNumber ) ) return false;
		
		return true;
	}
	
	public bool Initialize()
	{
		try
		{
        	clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// One-second timeouts make a stalled send or receive throw a SocketException instead
			// of waiting forever, and that exception ends ClientThread.
			clientSocket.SendTimeout = 1000;
			clientSocket.ReceiveTimeout = 1000;
		}
		catch( Exception )
		{
			return false;
		}
		
		return true;
	}
	
	public bool ConnectToServer( string serverIp, short portNumber )
	{
		isRunning = true;
		
        try
        {
            IPAddress ipAddress = IPAddress.Parse(serverIp);
            IPEndPoint endPoint = new IPEndPoint(ipAddress, portNumber);
            clientSocket.Connect(endPoint);
			
			// Both threads start only after Connect succeeds; they loop while isRunning, which is
			// set above.
			connectionCheckThread = new Thread( new ParameterizedThreadStart( ConnectionCheckThread ) );
			connectionCheckThread.Start();
			
			clientThread = new Thread( new ParameterizedThreadStart( ClientThread ) );
			clientThread.Start();
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            isRunning = false;
            clientSocket.Close();
            return false;
        }
		
		Global.EnableGameMode( true );
		Global.disableMouseCursor = true;
        // Discovery stays off while connected, and Stop begins it again.
        GlobalScript.broadcastClient.Stop();
		
		return true;
	}
	
	public void Stop()
	{
		isRunning = false;
		
		// Ended here, or it would stop the session a second time on seeing the closed socket, even
		// after the player has hosted or joined again.
		if( connectionCheckThread != Thread.CurrentThread ) connectionCheckThread.Abort();
		
		// Host discovery resumes as soon as the session ends.
		GlobalScript.broadcastClient.Begin();
		
		try
		{
			Debug.LogError( "Client socket shutdown." );
		}
		catch( Exception )
		{
		}
		
		clientSocket.Close( kTimeout );
		Debug.LogError( "Client closed." );
		
		isRunning = false;

        Debug.LogError("All other players are cleared");
		lock( clientsLock )
		{
			clients.Clear();
		}
		
		// Every world object is marked dead, not only those of remote players.
		for( int i = 0; i < GlobalScript.worldObjects.Count; ++i )
		{
			GlobalScript.worldObjects[ i ].dead = true;
		}
		
		// Reset so that the next session's players are recognised as new even if their ids start
		// low again.
		highestPlayerId = 0;

        NetworkMenu.isConnected = false;
		
		Global.disableMouseCursor = false;
		Global.EnableGameMode( false );
	}
	
    void ConnectionCheckThread(System.Object param)
	{
		while( isRunning )
		{
	        // Sleeps before checking, so a dropped connection is noticed about a second after it
	        // happens.
	        Thread.Sleep(1000);
	
	        if (!IsClientConnected(ref clientSocket))
	        {
				Debug.LogError("Client disconnected because server shut down.");
	            // Stop runs on this thread and skips aborting it; this loop then ends because Stop
	            // has cleared isRunning.
	            Stop();
	
				isRunning = false;
	        }
		}

        Debug.LogError("Connection check thread stopped.");
	}

    /// <summary>
    /// A socket counts as closed when it is null, not connected, or readable with zero bytes to
    /// peek, which is how a graceful close by the peer appears. A readable socket with data waiting
    /// is still open.
    /// </summary>
    bool IsClientConnected(ref Socket client)
    {
        if( client != null && client.Connected )
        {
            if (client.Poll(0, SelectMode.SelectRead) && client.Receive(connectionTestBuffer, SocketFlags.Peek) == 0) return false;
        }
		else
		{
			return false;
		}

        return true;
    }

    /// <summary>
    /// Strict turns: one packet is received before each one is sent; any failure ends the loop and
    /// stops the session.
    /// </summary>
    void ClientThread(System.Object param)
    {
		while( isRunning )
		{
		    try
		    {
				if( !ReceivePacket() ) break;
		        if( !SendPacket() ) break;
		    }
		    catch (SocketException e)
	        {
				Debug.LogError( e.Message );
		        Debug.LogError("Client thread died.");
		        break;
		    }
		}
		
		// Stopped here unless the player already did, or the check thread would leave the session
		// open with no one swapping packets.
		if( isRunning ) Stop();
		
		Debug.LogError("Client thread stopped.");
    }

    bool ReceivePacket()
    {
        byte[] bytes = new byte[kPacketSize];

        int currentBufferIndex = 0;
		
		if( !ServerScript.ReceiveWholePacket( clientSocket, bytes ) ) return false;

		// The first byte selects the layout. Any type other than player or chat data, stats
		// included, returns false and ends the session.
		PacketType packetType = (PacketType)bytes[currentBufferIndex];
		currentBufferIndex += 1;

		if( packetType == PacketType.kPlayer )
		{
			return ReceiveAllPositions( ref bytes, ref currentBufferIndex );
		}
		else if( packetType == PacketType.kChat )
		{
			return ReceiveChat( ref bytes, ref currentBufferIndex );
		}
		else if( packetType == PacketType.kStats )
		{
			return ReceiveStats( ref bytes, ref currentBufferIndex );
		}
		
        return false;
    }
	
	/// <summary>
	/// Player packet layout after the type byte: player count, removed count and removed ids,
	/// removed-ignot count and ids, then count - 1 records for other players and one for the local
	/// player. Each record is a 4-byte id, three position floats, three rotation floats and a score
	/// byte: 4 + 12 + 12 + 1 = 29 bytes.
	/// </summary>
	bool ReceiveAllPositions( ref byte[] bytes, ref int currentBufferIndex )
	{		
		int numberOfPlayers = BitConverter.ToInt32( bytes, currentBufferIndex );
		currentBufferIndex += 4;
		
		int numberOfRemovedPlayers = BitConverter.ToInt32( bytes, currentBufferIndex );
		currentBufferIndex += 4;
		
		// A removed id clears the matching entry and its world object: the one at the same index
		// once the dead ones that Update has not yet removed are skipped.
		for( int i = 0; i < numberOfRemovedPlayers; ++i )
		{
			if( !HasBytes( bytes, currentBufferIndex, 4 ) ) return false;
			
			Debug.LogError("Player disconnected.");
			uint currentPlayerId = BitConverter.ToUInt32( bytes, currentBufferIndex );
			currentBufferIndex += 4;

			lock( clientsLock )
            {
                for( int j = 0; j < clients.Count; ++j )
                {
                    if( clients[ j ].playerId == currentPlayerId )
                    {
                        int objectIndex = j;
                        // Example: with world objects [alive, dead, alive] and j = 1, step k = 1
                        // finds a dead object and raises objectIndex to 2, so the object at index
                        // 2 is marked.
                        for( int k = 0; k <= objectIndex; ++k )
                            if( GlobalScript.worldObjects[ k ].dead ) ++objectIndex;
                        GlobalScript.worldObjects[ objectIndex ].dead = true;
                        clients.RemoveAt( j );
                        // Stepped back so that the entry sliding into slot j is checked too.
                        --j;
                        continue;
                    }
                }
            }
		}
		
		if( !HasBytes( bytes, currentBufferIndex, 4 ) ) return false;
		
		int numberOfRemovedIgnots = BitConverter.ToInt32( bytes, currentBufferIndex );
		currentBufferIndex += 4;
		
		for( int i = 0; i < numberOfRemovedIgnots; ++i )
		{
			if( !HasBytes( bytes, currentBufferIndex, 4 ) ) return false;
			
			Debug.LogError( "Player picked up ignot." );
			int ignotId = BitConverter.ToInt32( bytes, currentBufferIndex );
			currentBufferIndex += 4;

			GlobalScript.MarkIgnotById( ignotId );
		}
		
		// Remote records arrive in the same order as clients, so record i updates clients[i]; a
		// record with no matching entry fails the whole packet.
		for( int i = 0; i < numberOfPlayers - 1; ++i )
		{
			if( !HasBytes( bytes, currentBufferIndex, 29 ) ) return false;
			
		    uint currentPlayerId = BitConverter.ToUInt32( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			
			// A new player is known only by an id above any seen before, so ids must grow.
			if( highestPlayerId < currentPlayerId )
			{
				Debug.LogError("Player added.");
				ClientData newClient = new ClientData();
				newClient.playerId = currentPlayerId;
				
				lock( clientsLock )
				{
					clients.Add( newClient );
				}
				
				UnitializedClientData newClientData = new UnitializedClientData();
				newClientData.type = UnitializedClientType.kPlayer;
				lock( clientsLock )
				{
					GlobalScript.uninstantiatedClients.Enqueue( newClientData );
				}
				
				highestPlayerId = currentPlayerId;
			}
			
			ClientData currentClientData;
			
			lock( clientsLock )
			{
				if( i >= clients.Count ) return false;
				
				currentClientData = clients[ i ];
			}
			
			// ClientData is a struct, so the copy is changed and then written back at clients[i];
			// assigning clients[i].position directly would not compile.
			currentClientData.position.x = BitConverter.ToSingle( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			currentClientData.position.y = BitConverter.ToSingle( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			currentClientData.position.z = BitConverter.ToSingle( bytes, currentBufferIndex );
			currentBufferIndex += 4;

			currentClientData.rotation.x = BitConverter.ToSingle( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			currentClientData.rotation.y = BitConverter.ToSingle( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			currentClientData.rotation.z = BitConverter.ToSingle( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			
			currentClientData.score = bytes[ currentBufferIndex ];
			currentBufferIndex += 1;
			
			lock( clientsLock )
			{
				clients[ i ] = currentClientData;
			}
		}
		
		lock( clientsLock )
		{
			if( numberOfPlayers > 0 )
			{
				// The last record is the local player's. Its id and score are kept and its 24
				// bytes of position and rotation are skipped, so the local position is never set
				// from the server.
				if( !HasBytes( bytes, currentBufferIndex, 29 ) ) return false;
				
				Player.playerId = BitConverter.ToUInt32( bytes, currentBufferIndex );
				
				currentBufferIndex += 4;
				
				currentBufferIndex += 24;
				
				Player.score = bytes[ currentBufferIndex ];
				currentBufferIndex += 1;
			}
		}
		
		lastNumberOfPlayers = numberOfPlayers;

		return true;
	}
	
	bool ReceiveChat( ref byte[] bytes, ref int currentBufferIndex )
	{
		// A negative or overlong length fails HasBytes and the packet. Otherwise the text is
		// appended to the chat history, followed by a newline.
		int messageLength = BitConverter.ToInt32( bytes, currentBufferIndex );
		currentBufferIndex += 4;
		
		if( !HasBytes( bytes, currentBufferIndex, messageLength ) ) return false;
		
		Global.chatHistory += ASCIIEncoding.ASCII.GetString( bytes, currentBufferIndex, messageLength );
		Global.chatHistory += '\n';
		
		currentBufferIndex += messageLength;
		
		return true;
	}
	
	bool ReceiveStats( ref byte[] bytes, ref int currentBufferIndex )
	{
		return false;
	}
	
	private static bool HasBytes( byte[] bytes, int index, int count )
	{
		// Compares count with the space left instead of adding index and count, so a large count
		// can't overflow. Example: a 1024-byte buffer at index 1000 has 24 bytes left, so a
		// 29-byte record fails.
		return count >= 0 && index >= 0 && index <= bytes.Length && count <= bytes.Length - index;
	}

    bool SendPacket()
    {
		// Holding this lock across the send keeps the flag from changing between the check and
		// SendChat. SendChat takes the same lock again, which C# lock allows on the same thread.
		lock( Global.canSendChatDataToServerLock )
		{
			if( Global.canSendChatDataToServer ) 
			{
				Debug.LogError( "Trying to send chat message." );
				return SendChat();
			}
			else
			{
		        return SendChangeInPosition();
			}
		}
    }
	
	bool SendChat()
	{
		byte[] bytes = new byte[kPacketSize];
        int currentBufferIndex = 0;

        bytes[currentBufferIndex] = (byte)PacketType.kChat;
        currentBufferIndex += 1;

		lock( Global.currentTypedTextLock )
		{
			// An empty message still sends a chat packet, with length 0.
			if( Global.currentTypedText != String.Empty )
			{
				byte[] messageBytes = ASCIIEncoding.ASCII.GetBytes( Global.currentTypedText );
		        Array.Copy(BitConverter.GetBytes(messageBytes.Length), 0, bytes, currentBufferIndex, 4);
				currentBufferIndex += 4;
				
		        Array.Copy(messageBytes, 0, bytes, currentBufferIndex, messageBytes.Length);
				currentBufferIndex += messageBytes.Length;
			}
			else
			{
				Array.Copy(BitConverter.GetBytes(0), 0, bytes, currentBufferIndex, 4);
				currentBufferIndex += 4;
			}
						
			lock( Global.canSendChatDataToServerLock )
			{
				// Cleared so that the next turn sends position data again.
				Global.canSendChatDataToServer = false;
			}
		}
		
		clientSocket.Send(bytes);
		
		return true;
	}
	
	bool SendChangeInPosition()
	{
		byte[] bytes = new byte[kPacketSize];
        int currentBufferIndex = 0;

        bytes[currentBufferIndex] = (byte)PacketType.kPlayer;
        currentBufferIndex += 1;

        // Layout: type byte, three position floats, three rotation floats, then the count of
        // queued ignot ids and each id.
        Array.Copy(BitConverter.GetBytes(Player.position.x), 0, bytes, currentBufferIndex, 4);
        currentBufferIndex += 4;
        Array.Copy(BitConverter.GetBytes(Player.position.y), 0, bytes, currentBufferIndex, 4);
        currentBufferIndex += 4;
        Array.Copy(BitConverter.GetBytes(Player.position.z), 0, bytes, currentBufferIndex, 4);
        currentBufferIndex += 4;
		
        Array.Copy(BitConverter.GetBytes(Player.rotation.x), 0, bytes, currentBufferIndex, 4);
        currentBufferIndex += 4;
        Array.Copy(BitConverter.GetBytes(Player.rotation.y), 0, bytes, currentBufferIndex, 4);
        currentBufferIndex += 4;
        Array.Copy(BitConverter.GetBytes(Player.rotation.z), 0, bytes, currentBufferIndex, 4);
        currentBufferIndex += 4;

		lock( ignotIdsLock )
		{
	        Array.Copy(BitConverter.GetBytes(ignotIds.Count), 0, bytes, currentBufferIndex, 4);
	        currentBufferIndex += 4;

	        // i never advances. Each pass removes the first id, so the loop drains the whole list
	        // and sends every id once.
	        for (int i = 0; i < ignotIds.Count; )
	        {
				Debug.LogError("We picked up: " + ignotIds.Count + " and sending.");
	            Array.Copy(BitConverter.GetBytes(ignotIds[i]), 0, bytes, currentBufferIndex, 4);
	            currentBufferIndex += 4;
				ignotIds.RemoveAt(i);
	        }
		}
		
		clientSocket.Send( bytes );
		
		previousPosition = Player.position;
		
		return true;
	}
}

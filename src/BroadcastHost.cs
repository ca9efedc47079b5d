/*
 * Announces a hosted game on the local network until stopped. Begin resets the player count and
 * starts a thread. On each pass the thread opens a UDP socket with broadcast enabled, packs
 * hostInfo into a 1024-byte buffer, sends it to the subnet broadcast address and to
 * broadcastAddress, closes the socket and sleeps. hostInfo is read afresh on every pass, so
 * changes to its fields go out with the next announcement. BroadcastClient parses this layout.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;

public class BroadcastHost
{
	/// <summary>
	/// Unlike BroadcastClient's version this has no address, because receivers take the address
	/// from the datagram's source.
	/// </summary>
	public struct HostInfo
	{
		public short port;
		public int numberOfPlayers;
		public int numberOfSlots;
        public string serverName;
        public string mapName;
	}
	
	private const int kTimeout = 10;
	private static int kBufferSize = 1024;
	
	private Thread broadcastHostThread;
	private Socket broadcastHostSocket;
	private bool isRunning;
	private short portNumber = 7142;
	public string broadcastAddress = "224.5.6.7";
	public string subnetBroadcastAddress = "255.255.255.255";
	private byte[] kPrivateKey = new byte[] { 0, 0, 0, 0 };
	/// <summary>
	/// HostInfo is a struct, so callers must assign through this field directly; changing a copy
	/// would not alter what is sent.
	/// </summary>
	public HostInfo hostInfo = new HostInfo();
	
	public void Begin()
	{
        Debug.LogError("Starting to broadcast.");
		// Each hosting session starts announcing zero players; a later change to the count is
		// picked up on the next pass.
		hostInfo.numberOfPlayers = 0;
		
		isRunning = true;
		
		broadcastHostThread = new Thread( new ParameterizedThreadStart( BroadcastHostThread ) );
		broadcastHostThread.Start();

        Debug.LogError("Broadcast should be started.");
	}
	
	public void Stop()
	{
		isRunning = false;
		
		if( broadcastHostThread != null )
		{
			broadcastHostThread.Abort();		
			
			try
			{
				try
				{
					broadcastHostSocket.Shutdown( SocketShutdown.Both );
					
					Debug.LogError( "Server socket shutdown." );
				}
				catch( Exception )
				{
					Debug.LogError( "Stop error 4." );
				}
				
				broadcastHostSocket.Close( kTimeout );
				
				Debug.LogError( "Socket closed." );
			}
			catch( Exception e )
			{
				Debug.LogError( e.Message );
			}
			
			broadcastHostSocket = null;
		}
	}
	
    void BroadcastHostThread(System.Object param)
    {
        Debug.LogError("In host broadcast thread.");
		while( isRunning )
		{
            Debug.LogError("Looping host broadcast.");
	        broadcastHostSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
	        IPEndPoint subnetBroadcastEndPoint = new IPEndPoint( IPAddress.Parse( subnetBroadcastAddress ), portNumber );
	        IPAddress broadcastIpAddress = IPAddress.Parse(broadcastAddress);
	
	        // Without this option the socket refuses to send to the subnet broadcast address.
	        broadcastHostSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
	
	        // The whole buffer is sent, so every datagram is 1024 bytes whatever the names'
	        // lengths, and unused bytes stay zero.
	        byte[] bytes = new byte[ kBufferSize ];
	
			int currentBufferIndex = 0;
	
            // Layout: key, port (2 bytes), player count (4), slot count (4), server name length
            // (4) and its ASCII bytes, then map name length (4) and its ASCII bytes. For a
            // 6-character server name and an 8-character map name the data ends at 4+2+4+4+4+6+4+8
            // = 36.
            Array.Copy(kPrivateKey, 0, bytes, currentBufferIndex, kPrivateKey.Length);
			currentBufferIndex += kPrivateKey.Length;
			
			Array.Copy( BitConverter.GetBytes( hostInfo.port ), 0, bytes, currentBufferIndex, 2 );
			currentBufferIndex += 2;
			
			Array.Copy( BitConverter.GetBytes( hostInfo.numberOfPlayers ), 0, bytes, currentBufferIndex, 4 );
			currentBufferIndex += 4;
			
			Array.Copy( BitConverter.GetBytes( hostInfo.numberOfSlots ), 0, bytes, currentBufferIndex, 4 );
			currentBufferIndex += 4;
			
            // serverName and mapName must be set before Begin. ASCII GetBytes throws on a null
            // string, and this step sits outside the try, so the thread would end. Characters
            // outside ASCII become '?'.
            byte[] serverNameBytes = ASCIIEncoding.ASCII.GetBytes(hostInfo.serverName);
            Array.Copy(BitConverter.GetBytes(serverNameBytes.Length), 0, bytes, currentBufferIndex, 4);
			currentBufferIndex += 4;
			
            Array.Copy(serverNameBytes, 0, bytes, currentBufferIndex, serverNameBytes.Length);
			currentBufferIndex += serverNameBytes.Length;
			
            byte[] mapNameBytes = ASCIIEncoding.ASCII.GetBytes(hostInfo.mapName);
            Array.Copy(BitConverter.GetBytes(mapNameBytes.Length), 0, bytes, currentBufferIndex, 4);
			currentBufferIndex += 4;
			
            Array.Copy(mapNameBytes, 0, bytes, currentBufferIndex, mapNameBytes.Length);
			currentBufferIndex += mapNameBytes.Length;
			
            Debug.LogError("Sending broadcast messages.");
			// A failed send is logged, and the next pass tries again.
			try
			{
				// Each pass sends one copy to the subnet broadcast address and one to
				// broadcastAddress, both on portNumber.
				broadcastHostSocket.SendTo(bytes, subnetBroadcastEndPoint);
				
				IPEndPoint broadcastEndPoint = new IPEndPoint( broadcastIpAddress, portNumber );
				broadcastHostSocket.SendTo(bytes, broadcastEndPoint);
			}
			catch( Exception e )
			{
				Debug.LogError( e.Message );
			}
			
			// Closed whether or not the sends succeeded, since the next pass opens a new socket.
			broadcastHostSocket.Close();
            Debug.LogError("Broadcast messages should be sent.");
		
			Thread.Sleep( GlobalScript.random.Next( 250, 500 ) );
		}

        Debug.LogError("Host broadcast stopped.");
    }
}

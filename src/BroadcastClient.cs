/*
 * Listens for host announcement datagrams and keeps a list of the hosts heard so far. Begin starts
 * a background thread. On each pass it opens a UDP socket on the announcement port and waits for
 * one datagram. It then closes the socket, parses the sender's port, player counts, server name
 * and map name, and merges the result into hosts under hostsLock. The record layout read here is
 * the one BroadcastHost writes. Stop aborts the thread, closes the current socket and empties the
 * list, so Begin can be called again afterwards, as ClientScript does when a session ends.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

public class BroadcastClient
{
	/// <summary>
	/// One discovered host: hostIp comes from the datagram's sender address, and every other field
	/// comes from its payload.
	/// </summary>
	public class HostInfo
	{
		public string hostIp;
		public short port;
		public int numberOfPlayers;
		public int numberOfSlots;
        public string serverName;
        public string mapName;
	}
	
	private const int kTimeout = 10;
	private static int kBufferSize = 1024;
	
	private Thread broadcastClientThread;
	private Socket broadcastClientSocket;
	private bool isRunning;
	private short portNumber = 7142;
	private string broadcastAddress = "224.5.6.7";
	private byte[] kPrivateKey = new byte[] { 0, 0, 0, 0 };
	
	/// <summary>
	/// Written by the receive thread and cleared by Stop; any reader has to hold hostsLock too.
	/// </summary>
	public List<HostInfo> hosts = new List<HostInfo>();
	public static object hostsLock = new object();
	
	public void Begin()
	{
        Debug.LogError("Broadcast client started!");
		
		isRunning = true;
		
		broadcastClientThread = new Thread( new ParameterizedThreadStart( BroadcastClientThread ) );
		broadcastClientThread.Start();
	}
	
	public void Stop()
	{
		// Cleared before the abort so that the receive loop's outer check fails as well.
		isRunning = false;
		
		if( broadcastClientThread != null )
		{
			broadcastClientThread.Abort();
			
			try
			{
				try
				{
					broadcastClientSocket.Shutdown( SocketShutdown.Both );
					
					Debug.LogError( "Server socket shutdown." );
				}
				catch( Exception )
				{
					Debug.LogError( "Stop error 4." );
				}
				
				broadcastClientSocket.Close( kTimeout );
				
				Debug.LogError( "Socket closed." );
			}
			catch( Exception e )
			{
				Debug.LogError( e.Message );
			}
			
			broadcastClientSocket = null;
		}
		
        Debug.LogError("Broadcast clients cleared!");
		lock( hostsLock )
		{
			hosts.Clear();
		}
	}

    void Initialize()
    {
		
    }

    void BroadcastClientThread(System.Object param)
    {
		while( isRunning )
		{
	        // A fresh socket is made on every pass because the previous pass closed its socket
	        // after a single receive.
	        broadcastClientSocket = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
	        // Bound to every local address on the same port number BroadcastHost sends to.
	        IPEndPoint localEndPoint = new IPEndPoint( IPAddress.Any, portNumber );
	        IPAddress broadcastIpAddress = IPAddress.Parse( broadcastAddress );
	
	        byte[] bytes = new byte[ kBufferSize ];
	
			int currentBufferIndex = 0;
			
			EndPoint senderEndpoint = new IPEndPoint( IPAddress.Any, 0 );
			
			while( true )
			{
				try
				{
			        if( !broadcastClientSocket.IsBound ) broadcastClientSocket.Bind(localEndPoint);
			        // Blocks until one datagram arrives and fills senderEndpoint with its source,
			        // which later supplies hostIp; parsing relies on the length checks below
			        // rather than on the received size.
			        broadcastClientSocket.ReceiveFrom( bytes, ref senderEndpoint );
					
					broadcastClientSocket.Close();
				}
				catch( Exception )
				{
					// On any failure, such as the port being in use, this waits a few milliseconds
					// and retries with the same socket.
					Thread.Sleep( GlobalScript.random.Next( 4, kTimeout ) );
					
					continue;
				}
				
				break;
			}
			
			byte[] privateKey = null;
			
			if( bytes.Length > kPrivateKey.Length )
			{
				privateKey = new byte[ kPrivateKey.Length ];
		        
	        	Array.Copy( bytes, currentBufferIndex, privateKey, 0, kPrivateKey.Length );
			}
			else
			{
				continue;
			}
			
			// Skips the leading key field. The fixed fields follow: port (2 bytes), player count
			// (4), slot count (4), then a 4-byte name length.
			currentBufferIndex += kPrivateKey.Length;
			
			HostInfo hostInfo = new HostInfo();
			hostInfo.port = BitConverter.ToInt16( bytes, currentBufferIndex );
			currentBufferIndex += 2;
			
			hostInfo.numberOfPlayers = BitConverter.ToInt32( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			
			hostInfo.numberOfSlots = BitConverter.ToInt32( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			
			int stringLength = BitConverter.ToInt32( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			
			// Leaves room for the map name's own 4-byte length. Example: after the fixed fields
			// the index is 18, so in the 1024-byte buffer the name may be at most 1024 - 18 - 4 =
			// 1002 bytes. A negative or larger length drops this datagram, and the pass starts
			// over.
			if( stringLength < 0 || stringLength > bytes.Length - currentBufferIndex - 4 )
			{
				continue;
			}
			
			hostInfo.serverName = ASCIIEncoding.ASCII.GetString( bytes, currentBufferIndex, stringLength );
			currentBufferIndex += stringLength;
			
			stringLength = BitConverter.ToInt32( bytes, currentBufferIndex );
			currentBufferIndex += 4;
			
			// The map name may use the rest of the buffer; a bad length again discards the
			// datagram.
			if( stringLength < 0 || stringLength > bytes.Length - currentBufferIndex )
			{
				continue;
			}
			
			hostInfo.mapName = ASCIIEncoding.ASCII.GetString( bytes, currentBufferIndex, stringLength );
			currentBufferIndex += stringLength;
			
			hostInfo.hostIp = (senderEndpoint as IPEndPoint).Address.ToString();
			
			// A host is keyed by address and port together. A match has its counts and names
			// refreshed in place, so the list holds one entry per host however often it announces.
			lock( hostsLock )
			{
				if( hosts.Count > 0 )
				{
					bool foundHost = false;
					for( int i = 0; i < hosts.Count; ++i )
					{
						if( hostInfo.hostIp == hosts[ i ].hostIp && hostInfo.port == hosts[ i ].port )
						{
							hosts[ i ].numberOfPlayers = hostInfo.numberOfPlayers;
							hosts[ i ].numberOfSlots = hostInfo.numberOfSlots;
							hosts[ i ].serverName = hostInfo.serverName;
							hosts[ i ].mapName = hostInfo.mapName;
							
							foundHost = true;
							break;
						}
					}
					
					if( !foundHost )
					{
                        Debug.LogError("New host found!");
						hosts.Add( hostInfo );
					}
				}
				else
				{
					hosts.Add( hostInfo );
				}
			}
		
			// Uses the same 250 to 500 ms range as BroadcastHost's pause between announcements.
			Thread.Sleep( GlobalScript.random.Next( 250, 500 ) );
		}
		
		Debug.LogError("Client broadcast stopped.");
    }
}

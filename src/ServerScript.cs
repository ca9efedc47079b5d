/*
 * Runs a TCP game server on the given port. One thread accepts connections and starts a thread per
 * client, and another thread checks every second for dropped clients and publishes the player
 * count. Each client thread trades fixed 1024-byte packets in lockstep. It sends one packet,
 * either a player packet with every client's id, position, rotation and score or a pending chat
 * message, then reads one back carrying that client's position, picked-up ignots or chat. The
 * client list is guarded by clientThreadsLock. The static chat and ignot broadcast state is marked
 * as delivered by each client thread and resets once the delivery count reaches the client count.
 */
using UnityEngine;
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

/// <summary>
/// Values are written as the first byte of every packet, in both directions, and select how the
/// rest is read.
/// </summary>
public enum PacketType
{
    kPlayer = 0,   // Each Client responsible for their own position update packet.
    kChat = 1,
    kStats = 2,
}


public class ServerScript
{
    /// <summary>
    /// Passed to Socket.Close as seconds, letting queued data go out before the socket closes.
    /// </summary>
    private const int kTimeout          = 10;
    /// <summary>
    /// Backlog of pending connections handed to Listen.
    /// </summary>
    private const int kMaxQueueSize     = 4;   
    /// <summary>
    /// Every packet sent or read is exactly this size, with unused space left zero;
    /// IgnotIdsFitInPlayerPacket checks player packets against it.
    /// </summary>
    private const uint kPacketSize      = 1024; 

    private Socket serverSocket;
    /// <summary>
    /// One-byte target for the peek in IsClientConnected; only the returned byte count is used,
    /// never the contents.
    /// </summary>
    private static byte[] connectionTestBuffer = new byte[1];
    private bool isRunning;
    private Thread serverThread;    
    private Thread connectionCheckThread;      
    /// <summary>
    /// Next id handed out by ServiceClients; it starts at 1, grows once per accepted connection and
    /// is never reused.
    /// </summary>
    private uint currentPlayerId = 1;
    /// <summary>
    /// Ids of removed clients, written into player packets for clients whose anyClientsDisconnected
    /// flag is set; ConnectionCheckThread clears it once no client has that flag.
    /// </summary>
    private List<uint> clientsThatDisconnected = new List<uint>();
    /// <summary>
    /// Picked-up ignot ids waiting to be broadcast, guarded by ClientScript.ignotIdsLock and
    /// emptied once every client has been sent them.
    /// </summary>
    private List<int> ignotIds = new List<int>();

    public static object ignotCountLock = new object();
    /// <summary>
    /// Number of clients sent the current ignot ids; the broadcast ends when it reaches the client
    /// count.
    /// </summary>
    public static int ignotCount = 0;
    public static bool sendIgnotToPlayers = false;

    public static object clientThreadsLock = new object();
    public List<ServerClient> clientThreads;

    /// <summary>
    /// Last chat text received; each client is sent it once, and it is cleared when chatCount
    /// reaches the client count.
    /// </summary>
    public static string chatMessage = string.Empty;
    public static int chatCount = 0;
    public static object chatCountLock = new object();
    public static bool sendChatMessageToPlayers = false;

    /// <summary>
    /// Per-connection state: the socket and thread serving it, the last reported position, rotation
    /// and score, and flags for which broadcasts this client has been sent.
    /// </summary>
    public class ServerClient : Client
    {
        public Vector3 position;
        public Vector3 rotation;
        public Thread thread;
        public Socket socket;
        public uint playerId = 0;      
        /// <summary>
        /// Set on every remaining client by RemoveClient and cleared by SendPlayerPacket once the
        /// disconnected ids have gone out.
        /// </summary>
        public bool anyClientsDisconnected;  // If clients are disconnected set this bool.
        public byte score = 0;     
        /// <summary>
        /// Whether the current ignot broadcast went to this client; cleared on all clients when new
        /// ids arrive.
        /// </summary>
        public bool notificationReceived = false;
        /// <summary>
        /// Same as notificationReceived, for the current chat message.
        /// </summary>
        public bool chatReceived = false;
       
        public ServerClient(Thread thread, Socket socket, Vector3 position, Vector3 rotation, uint playerId)
        {
            this.position = position;
            this.rotation = rotation;
            this.thread = thread;
            this.socket = socket;        
            this.playerId = playerId;  
            this.anyClientsDisconnected = false;
            this.score = 0;

        }
    }

    public struct Ignot
    {
        int ignotId;
    }

    /// <summary>
    /// Returns false without starting any thread when the socket cannot be set up.
    /// </summary>
    public bool Begin(string serverIp, short portNumber)
    {
        if (!Initialize(serverIp, portNumber))
            return false;                  

        WaitForClients();      

        return true;
    }

    public bool Initialize(string serverIp, short portNumber)
    {
        // Recreated before the socket is made, so the list exists for Stop even after a failed
        // start.
        lock (clientThreadsLock)
            clientThreads = new List<ServerClient>();
                
        serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        try
        {   
            IPAddress.Parse(serverIp); // Text that is not an address fails here.
            // Binds on every local interface at the port; serverIp is only parsed, not used for
            // binding.
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, portNumber);

            serverSocket.Bind(localEndPoint);
            serverSocket.Listen(kMaxQueueSize);
        }
        catch (Exception)
        {
            Debug.LogError("Exception making server socket");
            serverSocket.Close();
            return false;
        }

        // Reached only on success: discovery switches from looking for hosts to advertising this
        // one, and Stop reverses it.
        GlobalScript.broadcastClient.Stop();
        GlobalScript.broadcastHost.Begin();

        Global.EnableGameMode(false);

        return true;
    }

    public void WaitForClients()
    {     
        // Set before either thread starts, since both loop only while it is true.
        isRunning = true;
       
        connectionCheckThread = new Thread(ConnectionCheckThread);
        connectionCheckThread.Start();

        serverThread = new Thread(ServiceClients);
        serverThread.Start();        
    }

    public void Stop()
    {
        // Ends the check and client threads' loops at their next pass; the accept thread is
        // aborted and the listening socket closed below.
        isRunning = false;

        GlobalScript.broadcastHost.Stop();
        GlobalScript.broadcastClient.Begin();

        lock (clientThreadsLock)
        {        
            for (int i = 0; i < clientThreads.Count; i++)
            {
                try
                {
                    // Each client gets shutdown, close and thread abort, each step in its own try
                    // so one failure does not skip the rest.
                    clientThreads[i].socket.Shutdown(SocketShutdown.Both);

                    Debug.LogError("Client thread socket shutdown.");
                }
                catch (Exception)
                {
                    Debug.LogError("Stop error 1.");
                }

                try
                {
                    clientThreads[i].socket.Close(kTimeout);
                }
                catch (Exception)
                {
                    Debug.LogError("Stop error 2.");
                }

                try {
                    clientThreads[i].thread.Abort();
                }
                catch (Exception)
                {
                    Debug.LogError("Stop error 3.");
                }
            }
            clientThreads.Clear();
        }

        // Null when WaitForClients never ran.
        if (serverThread != null)
        {
            serverThread.Abort();

            try
            {
                try
                {
                    serverSocket.Shutdown(SocketShutdown.Both);
                    Debug.LogError("Server socket shutdown.");
                }
                catch (Exception)
                {
                    Debug.LogError("Stop error 4.");
                }

                serverSocket.Close(kTimeout);

                Debug.LogError("Socket closed.");

            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }

            serverSocket = null;
        }

        Debug.LogError("Server quit, back to menu.");
        NetworkMenu.isConnected = false;

        Global.EnableGameMode(false);
    }

    /// <summary>
    /// Every second this loop notes whether any client still has disconnected ids to receive. It
    /// then probes a snapshot of the list and removes dropped connections. Finally it clears the
    /// disconnected ids if that earlier test found every client notified, and publishes the client
    /// count to the broadcast host.
    /// </summary>
    void ConnectionCheckThread(System.Object param)
    {
		while (isRunning)
		{   

			Thread.Sleep(1000);
            // Taken under the lock before this pass's probes, so removals made during the probes
            // do not affect it.
            bool allClientsNotified = true;
            List<ServerClient> clientsToCheck;

            lock (clientThreadsLock)
            {
                for (int ii = 0; ii < clientThreads.Count; ii++)
                {
                    if (clientThreads[ii].anyClientsDisconnected == true)
                    {
                        allClientsNotified = false;
                        break;
                    }
                }
                // A copy, so RemoveClient can change the real list while the probe loop runs.
                clientsToCheck = new List<ServerClient>(clientThreads);
            }

                // Checked without the lock: a peek can wait for the next packet, which the client's
                // own thread sends only after taking the lock.
                for (int i = 0; i < clientsToCheck.Count; i++)
				{
				    if ((IsClientConnected(ref clientsToCheck[i].socket) == false))
				    {
					    Debug.LogError("Client disconnected from server.");
					    RemoveClient(clientsToCheck[i]);
				    }                     
				    else
				    {
					    Debug.LogError("Client still connected.");
				    }
				}

            lock (clientThreadsLock)
            {
                Debug.LogError("Client threads: " + clientThreads.Count);
			
                // No flag set means every remaining client has had the ids in a player packet.
                if (allClientsNotified && clientsThatDisconnected.Count > 0)
				{
					clientsThatDisconnected.Clear();
				}

				// The advertised count reflects the list after this pass's removals.
				GlobalScript.broadcastHost.hostInfo.numberOfPlayers = clientThreads.Count;
            }
		}
		Debug.LogError("Connection check thread stopped.");
    }

    /// <summary>
    /// A null or not-Connected socket counts as disconnected. A readable socket whose peek gives 0
    /// bytes has been closed by the peer. A readable socket with data, or one with nothing to read,
    /// counts as connected.
    /// </summary>
    bool IsClientConnected(ref Socket client)
    {        
        if ((client != null) && (client.Connected == true)) {
            if ((client.Poll(0, SelectMode.SelectRead) && (client.Receive(connectionTestBuffer, SocketFlags.Peek) == 0))){
                return false;
            }
        }
        else {
            return false;
        }
        return true;
    } 

    /// <summary>
    /// Can run from the client's own thread and from the check thread; List.Remove does nothing
    /// when the client is already gone. Afterwards the id joins clientsThatDisconnected and every
    /// remaining client is flagged to receive it.
    /// </summary>
    void RemoveClient(ServerClient client)
    {   
        lock (clientThreadsLock)
            clientThreads.Remove(client);
        
        try
        {
            // Errors are ignored so that Close still runs when the socket is already shut down.
            client.socket.Shutdown(SocketShutdown.Both);
            Debug.LogError("Client socket shutdown.");
        }
        catch (Exception) { }
        
        client.socket.Close(kTimeout);
        Debug.LogError("Client socket closed.");

        lock (clientThreadsLock)
        {
            clientsThatDisconnected.Add(client.playerId);

            //notify all clients to remove player.
            for (int i = 0; i < clientThreads.Count; i++)
            {
                clientThreads[i].anyClientsDisconnected = true;
            }
        }
    }
  
    /// <summary>
    /// Accept blocks until a connection arrives, and ids are assigned on this thread alone. Any
    /// SocketException clears isRunning, which ends this loop and the other threads' loops.
    /// </summary>
    void ServiceClients(System.Object param)
    {
        while (isRunning)
        {
            try
            {
                Debug.LogError("Waiting for client.");
                Socket acceptedSocket = serverSocket.Accept();
                Debug.LogError("Client accepted.");

                Thread thread = new Thread(ClientThread);

                // Added to the list before its thread starts, so the client finds itself in
                // clientThreads from its first packet.
                ServerClient serverClient = new ServerClient(thread, acceptedSocket, Vector3.zero, Vector3.zero, currentPlayerId);
                currentPlayerId += 1;

                lock (clientThreadsLock)
                    clientThreads.Add(serverClient);

                thread.Start(serverClient);
            }
            catch (SocketException e)
            {            
                Debug.LogError(e.ErrorCode);
                isRunning = false;
            }       
        }        
    }

    /// <summary>
    /// Each pass sends a chat or player packet, then waits for the client's reply. A false return
    /// or an exception leaves the loop, and the client is removed.
    /// </summary>
    void ClientThread(System.Object param)
    {        
        ServerClient client = (ServerClient)param;
        Socket acceptedSocket = client.socket;
  
        // With one-second timeouts, a stalled client makes Send or Receive throw, which ends the
        // loop like a closed connection.
        acceptedSocket.SendTimeout = 1000;
        acceptedSocket.ReceiveTimeout = 1000;
      
        while (isRunning)
        {
            try
            {
                //make sure all clients were notified about chat message, reset flag.
				lock (chatCountLock)
				{
					// Example: with 3 clients, each of their threads sends the chat and chatCount
					// reaches 3; the next thread through here clears the message and the flag.
					if (chatCount >= clientThreads.Count) {
						chatCount = 0;
						sendChatMessageToPlayers = false;
						chatMessage = string.Empty;
					}
				}

                // A pending chat takes the place of this round's player packet, once per client.
                if (sendChatMessageToPlayers == true && !client.chatReceived) {
                    if (SendChatPacket(ref client) == false) { break;}
                }
                else {
                    if (SendPlayerPacket(ref client) == false) {    break; }
                }
                
                if (ReceivePacket(ref client) == false) { break; }                
            }
            catch (Exception e) {
                Debug.LogError("Exception message: " + e.Message);
                break;
            }
        }

        RemoveClient(client);
    }

    /// <summary>
    /// Sections, in order: type byte, client count, disconnected ids, ignot ids, then a 29-byte
    /// position block per client, with the receiver's own block last. Example with 3 clients and
    /// nothing pending: 1 + 4 + 4 + 4 + 3 * 29 = 100 of the 1024 bytes used.
    /// </summary>
    bool SendPlayerPacket(ref ServerClient client)
    {        
        byte[] bytes = new byte[kPacketSize];
        int currentBufferIndex = 0;
        bytes[currentBufferIndex] = (byte)PacketType.kPlayer;
        currentBufferIndex++;

        int clientIndex = 0;

        lock (clientThreadsLock)
        {
            // Covers every client, the receiver included, matching the number of position blocks.
            Array.Copy(BitConverter.GetBytes(clientThreads.Count), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;

            if (client.anyClientsDisconnected == true)
            {
                Array.Copy(BitConverter.GetBytes(clientsThatDisconnected.Count), 0, bytes, currentBufferIndex, 4);
                currentBufferIndex += 4;

                for (int i = 0; i < clientsThatDisconnected.Count; i++)
                {
                    Array.Copy(BitConverter.GetBytes(clientsThatDisconnected[i]), 0, bytes, currentBufferIndex, 4);
                    currentBufferIndex += 4;
                }
                // Cleared once the ids are written, so a client gets each removal list in one
                // packet.
                client.anyClientsDisconnected = false;
            }
            else
            {
                Array.Copy(BitConverter.GetBytes(0), 0, bytes, currentBufferIndex, 4);
                currentBufferIndex += 4;
            }


			lock (ignotCountLock)
			{
				lock (ClientScript.ignotIdsLock) {
                    // A client not yet sent the current ids gets their count and the ids; every
                    // other client reads 0.
                    Array.Copy(BitConverter.GetBytes(sendIgnotToPlayers && !client.notificationReceived ? ignotIds.Count : 0), 0, bytes, currentBufferIndex, 4);
					currentBufferIndex += 4;
                    if (sendIgnotToPlayers == true)
                    {   
						if (!client.notificationReceived)
						{
                            Debug.LogError("Sending picked up ignots: " + ignotIds.Count);
							for (int i = 0; i < ignotIds.Count; ++i)
							{
								Array.Copy (BitConverter.GetBytes (ignotIds [i]), 0, bytes, currentBufferIndex, 4);
								currentBufferIndex += 4;
							}
							ignotCount++;
							client.notificationReceived = true;
                            Debug.LogError("Number of players that have got ignot pickup notification: " + ignotCount);
						}

					}
                    //reset ignot ids if all clients received notification.
					lock (clientThreadsLock)
					{
						// Once as many clients as are connected have been sent the ids, the batch
						// ends. New ids arriving before then reset the count in
						// ReceiveChangeInPosition, so the whole batch goes to every client again.
						if (ignotCount >= clientThreads.Count) {
							ignotCount = 0;
							sendIgnotToPlayers = false;
							ignotIds.Clear ();
						}
					}
				}
			}

            // The receiver's own block is skipped by comparing sockets, and its index is kept for
            // the final block.
            for (int i = 0; i < clientThreads.Count; i++)
            {
                if (clientThreads[i].socket != client.socket)
                {
                    BuildPosition(ref i, ref currentBufferIndex, ref bytes);
                }
                else {
                    clientIndex = i;
                }
            }
        }

        //need to make sure this positions byte array is at the end of packet, because it is the updating position of client. 

        BuildPosition(ref clientIndex, ref currentBufferIndex, ref bytes);

        // Sends the whole 1024-byte buffer, not just the used part.
        client.socket.Send(bytes);
          

        return true;
    }

    /// <summary>
    /// Layout: type byte, 4-byte text length, then the ASCII text, which has 1019 bytes of room. An
    /// empty message goes out as length 0.
    /// </summary>
    bool SendChatPacket(ref ServerClient client) {
		byte[] bytes = new byte[kPacketSize];
		int currentBufferIndex = 0;
		bytes[currentBufferIndex] = (byte)PacketType.kChat;
		currentBufferIndex++;

        if (chatMessage != string.Empty) {
            byte[] messageBytes = Encoding.ASCII.GetBytes(chatMessage);
            Array.Copy(BitConverter.GetBytes(messageBytes.Length), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;
            Array.Copy(messageBytes, 0, bytes, currentBufferIndex, messageBytes.Length);
            currentBufferIndex += messageBytes.Length;
        }
        else {
            Array.Copy(BitConverter.GetBytes(0), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;
        }
        client.socket.Send(bytes);
        // Marks delivery and counts it, so ClientThread can end the broadcast once every client
        // has had it.
        client.chatReceived = true;

        lock (chatCountLock)
            chatCount++;
        
        return true;
    }
    bool SendStatsPacket(ref ServerClient client) { return false; }

    /// <summary>
    /// Writes one 29-byte block for the client at clientIndex: 4-byte id, three position floats,
    /// three rotation floats and one score byte. It takes the client lock again while the caller
    /// holds it, which C# locks allow on the same thread.
    /// </summary>
    void BuildPosition(ref int clientIndex, ref int currentBufferIndex, ref byte[] bytes) {
        lock (clientThreadsLock)
        {
            ServerClient curClient = clientThreads[clientIndex];

            Array.Copy(BitConverter.GetBytes(curClient.playerId), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;

            Array.Copy(BitConverter.GetBytes(curClient.position.x), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;
            Array.Copy(BitConverter.GetBytes(curClient.position.y), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;
            Array.Copy(BitConverter.GetBytes(curClient.position.z), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;

            Array.Copy(BitConverter.GetBytes(curClient.rotation.x), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;
            Array.Copy(BitConverter.GetBytes(curClient.rotation.y), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;
            Array.Copy(BitConverter.GetBytes(curClient.rotation.z), 0, bytes, currentBufferIndex, 4);
            currentBufferIndex += 4;

            // Only the first byte of what BitConverter returns for score is copied.
            Array.Copy(BitConverter.GetBytes(curClient.score), 0, bytes, currentBufferIndex, 1);
            currentBufferIndex += 1;
        }
    }

    /// <summary>
    /// Fills the buffer from the socket, since a packet can arrive in pieces; false when the
    /// connection is closed, which gives 0 bytes. The client reads its packets with it too.
    /// </summary>
    public static bool ReceiveWholePacket(Socket socket, byte[] bytes)
    {
        int received = 0;
        while (received < bytes.Length)
        {
            int count = socket.Receive(bytes, received, bytes.Length - received, SocketFlags.None);
            if (count == 0) return false;
            received += count;
        }
        return true;
    }

    /// <summary>
    /// Reads one full packet and dispatches on its first byte. Unknown types return false and end
    /// the client's loop; so does a stats packet, since ReceiveStats returns false.
    /// </summary>
    bool ReceivePacket(ref ServerClient client)
    {
         byte[] bytes = new byte[kPacketSize];        
         if (!ReceiveWholePacket(client.socket, bytes)) return false;

         int currentBufferIndex = 0;

         PacketType type = (PacketType)bytes[currentBufferIndex];
         currentBufferIndex++;
         if (type == PacketType.kPlayer)
         {
             return ReceiveChangeInPosition(ref client, ref bytes, ref currentBufferIndex);
         }
         else if (type == PacketType.kChat) {
            return ReceiveChat(ref client, ref bytes, ref currentBufferIndex);
         }
         else if (type == PacketType.kStats)
         {
             return ReceiveStats(ref client, ref bytes, ref currentBufferIndex);
         }

        return false;
    }

    /// <summary>
    /// Six floats start at offset 1, then an ignot count sits at offset 25 and the ids start at 29.
    /// A count is rejected if negative, past the buffer (at most (1024 - 29) / 4 = 248), or too big
    /// for the next player packet.
    /// </summary>
    bool ReceiveChangeInPosition(ref ServerClient client, ref byte[] bytes, ref int currentBufferIndex) {
        float x = BitConverter.ToSingle(bytes, currentBufferIndex);
        currentBufferIndex += 4;
        float y = BitConverter.ToSingle(bytes, currentBufferIndex);
        currentBufferIndex += 4;
        float z = BitConverter.ToSingle(bytes, currentBufferIndex);
        currentBufferIndex += 4;

        float xRot = BitConverter.ToSingle(bytes, currentBufferIndex);
        currentBufferIndex += 4;
        float yRot = BitConverter.ToSingle(bytes, currentBufferIndex);
        currentBufferIndex += 4;
        float zRot = BitConverter.ToSingle(bytes, currentBufferIndex);
        currentBufferIndex += 4;

        int numberIgnots = BitConverter.ToInt32(bytes, currentBufferIndex);
        currentBufferIndex += 4;

        if (numberIgnots < 0 || numberIgnots > (bytes.Length - currentBufferIndex) / 4)
            return false;

        // Checked before any id is queued, so a rejected packet changes nothing, position
        // included.
        if (!IgnotIdsFitInPlayerPacket(numberIgnots))
            return false;

        // Each id is queued, restarts the broadcast for all clients and adds one to this client's
        // score; for example, 3 ids raise the score by 3.
        for (int i = 0; i < numberIgnots; ++i) {
            Debug.LogError("Reading in picked up ignots: " + numberIgnots);
            int ignotId = BitConverter.ToInt32(bytes, currentBufferIndex);
            currentBufferIndex += 4;

            lock (ClientScript.ignotIdsLock)
                ignotIds.Add(ignotId);

			// Under clientThreadsLock, which SendPlayerPacket holds throughout, so no client thread
			// counts a notification between the reset of the count and that of the flags.
			lock (clientThreadsLock)
			{
				lock(ignotCountLock) {
					ignotCount = 0;
					sendIgnotToPlayers = true;
				}
				for (int ii = 0; ii < clientThreads.Count; ++ii)
				{
					clientThreads[ii].notificationReceived = false;
				}
			}
            client.score++;

            Debug.Log("Client: " + client.playerId + "'s score = " + client.score);
        }
 
        // Stored only once the packet has passed both checks.
        client.position = new Vector3(x, y, z);
        client.rotation = new Vector3(xRot, yRot, zRot);

        return true;
    }

    // Player packet layout: type, player count, disconnected ids, ignot ids, then one position block (id, position, rotation, score) per client.
    private bool IgnotIdsFitInPlayerPacket(int additionalIgnots)
    {
        // Counts every disconnected id and every pending ignot id together, the largest a player
        // packet can get.
        lock (clientThreadsLock)
        {
            lock (ClientScript.ignotIdsLock)
            {
                // Example: 2 clients, 1 disconnected id, none pending and 3 new ids give 1 + 4 + 4
                // + 4 + 4 + 12 + 58 = 87 bytes. The sum uses long so a huge count cannot overflow
                // it.
                long size = 1 + 4 + 4 + 4L * clientsThatDisconnected.Count + 4
                          + 4L * ((long)ignotIds.Count + additionalIgnots)
                          + 29L * clientThreads.Count;
                return size <= kPacketSize;
            }
        }
    }

	/// <summary>
	/// The text replaces any message not yet sent to everyone, and every client becomes due for it
	/// with the delivery count restarted.
	/// </summary>
	bool ReceiveChat(ref ServerClient client, ref byte[] bytes, ref int currentBufferIndex) {
		int length = BitConverter.ToInt32(bytes, currentBufferIndex);
		currentBufferIndex += 4;
        chatMessage = Encoding.ASCII.GetString(bytes, currentBufferIndex, length);
        currentBufferIndex += length;

		lock(chatCountLock) {
			chatCount = 0;
			sendChatMessageToPlayers = true;
			lock (clientThreadsLock)
				foreach (ServerClient serverClient in clientThreads)
					serverClient.chatReceived = false;
		}

		return true;
	}

    bool ReceiveStats(ref ServerClient client, ref byte[] bytes, ref int currentBufferIndex) { return false; }

}

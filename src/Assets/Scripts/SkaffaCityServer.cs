/*
 * Runs a headless UDP game server. Settings come from inspector fields, the command line, a JSON
 * config file and environment variables; then a socket is opened and a background thread queues
 * each datagram it receives. On the main thread a repeating tick drains that queue and dispatches
 * each JSON GamePacket by type. The tick then broadcasts a full player snapshot and drops players
 * silent for over 30 seconds. The player table maps a playerId to a ServerPlayer whose clientKey
 * ties it to one endpoint, while registration, heartbeats and a blocking unregister go to the
 * master server as HTTP POSTs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Dedicated headless server for SkaffaCity multiplayer game
/// This script runs on the server side without any graphics/UI
/// </summary>
public class SkaffaCityServer : MonoBehaviour
{
    [Header("Server Configuration")]
    [SerializeField] private int maxPlayers = 50;
    [SerializeField] private int serverPort = 7001;
    [SerializeField] private string serverId = "";
    [SerializeField] private string masterServerUrl = "https://master.example:25566";
    [SerializeField] private float tickRate = 30.0f;
    [SerializeField] private bool logPackets;
    [SerializeField] private bool headlessMode = true;
    [SerializeField] private bool allowInsecureConnections = true;

    [Header("Game Configuration")]
    [SerializeField] private string mapName = "SkaffaCity_Default";
    [SerializeField] private string gameMode = "default";
    [SerializeField] private Vector3 worldSize = new Vector3(2000, 2000, 2000);

    // Server state
    private bool isRunning = false;
    private int tickCount = 0;
    private float lastTick = 0f;
    /// <summary>
    /// Changed only by tick-driven handlers on the main thread; the receive thread never touches
    /// it.
    /// </summary>
    private Dictionary<string, ServerPlayer> connectedPlayers = new Dictionary<string, ServerPlayer>();
    private Dictionary<int, ServerGameObject> gameObjects = new Dictionary<int, ServerGameObject>();
    
    // Networking
    private UdpClient udpServer;
    private Thread receiveThread;
    /// <summary>
    /// Hand-off between the receive thread and the tick; every access goes through packetQueueLock.
    /// </summary>
    private Queue<ReceivedPacket> packetQueue = new Queue<ReceivedPacket>();
    private readonly object packetQueueLock = new object();
    
    // Performance monitoring
    private float lastStatsUpdate = 0f;
    /// <summary>
    /// Both counters are reset by each stats log. The received count is incremented when the tick
    /// drains a packet, not when the socket reads a datagram.
    /// </summary>
    private int packetsReceived = 0;
    private int packetsSent = 0;

    [Header("Debug")]
    [SerializeField] private bool debugMode = true;

    /// <summary>
    /// Command-line parsing runs before ConfigureUnityForServer so the frame-rate cap can use a
    /// -tickrate value. The config file is only read later in Start, so a tickRate from the file
    /// does not reach the cap.
    /// </summary>
    void Awake()
    {
        // Parse command line arguments first
        ParseCommandLineArguments();
        
        // Configure Unity for headless server mode
        ConfigureUnityForServer();
        
        // Initialize server
        LogMessage("SkaffaCity Dedicated Server initializing...");
        LogMessage($"Server ID: {serverId}");
        LogMessage($"Port: {serverPort}");
        LogMessage($"Max Players: {maxPlayers}");
        LogMessage($"Tick Rate: {tickRate} Hz");
        LogMessage($"Map: {mapName}");
    }

    void Start()
    {
        // The call order sets precedence: the config file overwrites inspector values, and the
        // second command-line pass overwrites the file. MASTER_SERVER_URL or SKAFFA_MASTER_URL
        // then overwrites both. For example, config maxPlayers 40 with -maxplayers 64 ends at 64.
        LoadConfiguration();
        ParseCommandLineArguments();
        StartServer();
    }

    /// <summary>
    /// Parse command line arguments for server configuration
    /// </summary>
    private void ParseCommandLineArguments()
    {
        // GetCommandLineArgs puts the executable path at index 0, which matches no case. The loop
        // stops one short of the end so args[i + 1] always exists; a flag given last without a
        // value is ignored. Matching is case-sensitive, and an unparseable number leaves its field
        // unchanged.
        string[] args = Environment.GetCommandLineArgs();
        
        for (int i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "-port":
                    if (int.TryParse(args[i + 1], out int port))
                        serverPort = port;
                    break;
                    
                case "-maxplayers":
                    if (int.TryParse(args[i + 1], out int max))
                        maxPlayers = max;
                    break;
                    
                case "-serverid":
                    serverId = args[i + 1];
                    break;
                    
                case "-masterurl":
                case "-masterServer":
                    masterServerUrl = args[i + 1];
                    break;
                    
                case "-tickrate":
                    if (float.TryParse(args[i + 1], out float tick))
                        tickRate = tick;
                    break;
                    
                case "-map":
                    mapName = args[i + 1];
                    break;
                    
                case "-gamemode":
                    gameMode = args[i + 1];
                    break;
            }
        }

        // Generate server ID if not provided
        if (string.IsNullOrEmpty(serverId))
        {
            // On the second pass serverId is already set, so the ID generated during Awake is
            // kept. The tick-based fallback differs on every launch.
            serverId = Environment.GetEnvironmentVariable("SKAFFA_SERVER_ID") ?? $"server-{DateTime.Now.Ticks}";
        }
        
        // Override with environment variables if set
        if (serverPort == 7001)
        {
            string envPort = Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT");
            if (!string.IsNullOrEmpty(envPort) && int.TryParse(envPort, out int portFromEnv))
                serverPort = portFromEnv;
        }
        
        if (maxPlayers == 50)
        {
            string envMax = Environment.GetEnvironmentVariable("SKAFFA_MAX_PLAYERS");
            if (!string.IsNullOrEmpty(envMax) && int.TryParse(envMax, out int maxFromEnv))
                maxPlayers = maxFromEnv;
        }
        
        // Master server from environment (overrides config file)
        string envMasterUrl = Environment.GetEnvironmentVariable("MASTER_SERVER_URL") ?? 
                              Environment.GetEnvironmentVariable("SKAFFA_MASTER_URL");
        if (!string.IsNullOrEmpty(envMasterUrl))
        {
            masterServerUrl = envMasterUrl;
            LogMessage($"🌐 Using master server from environment: {masterServerUrl}");
        }
    }

    /// <summary>
    /// Configure Unity for headless server operation
    /// </summary>
    private void ConfigureUnityForServer()
    {
        // Performance settings for server
        Application.targetFrameRate = Mathf.RoundToInt(tickRate);
        // With vSync off, targetFrameRate, set from tickRate above, governs the frame rate.
        QualitySettings.vSyncCount = 0; // Disable VSync
        QualitySettings.SetQualityLevel(0, true); // Lowest quality
        
        // Disable audio (server doesn't need it)
        AudioListener.volume = 0f;
        
        // This would be set in build settings, but we can configure runtime settings
        Application.runInBackground = true;
        
        LogMessage("Unity configured for dedicated server mode");
    }

    /// <summary>
    /// Load server configuration from JSON file
    /// </summary>
    private void LoadConfiguration()
    {
        // Try multiple possible config file locations
        string[] configPaths = {
            Path.Combine(Application.streamingAssetsPath ?? ".", "server-config.json"),
            "server-config.json",
            "./server-config.json",
            "../server-config.json"
        };

        // Tries the paths in order and stops at the first file that parses. A missing, empty or {}
        // file, or one whose read or parse throws, moves on to the next path. A file holding just
        // null deserializes to null; ApplyConfiguration then skips every section, yet success is
        // still logged.
        foreach (string configPath in configPaths)
        {
            try
            {
                if (File.Exists(configPath))
                {
                    LogMessage("📁 Loading configuration from: " + configPath);
                    string jsonContent = File.ReadAllText(configPath);
                    
                    if (!string.IsNullOrEmpty(jsonContent) && jsonContent.Trim() != "{}")
                    {
                        var config = JsonConvert.DeserializeObject<ServerConfig>(jsonContent);
                        
                        // Apply configuration
                        ApplyConfiguration(config);
                        LogMessage("✅ Configuration loaded successfully");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage($"⚠️ Failed to load config from {configPath}: {e.Message}");
            }
        }
        
        LogMessage("⚠️ No valid configuration file found, using defaults");
    }
    
    /// <summary>
    /// Apply configuration values
    /// </summary>
    private void ApplyConfiguration(ServerConfig config)
    {
        // Master server configuration
        if (config?.masterServer != null)
        {
            // An empty or missing defaultUrl keeps the current URL.
            if (!string.IsNullOrEmpty(config.masterServer.defaultUrl))
                masterServerUrl = config.masterServer.defaultUrl;
        }
        
        // Network configuration
        if (config?.network != null)
        {
            // Zero or negative tickRate and maxPlayers are ignored, which also covers keys absent
            // from the file, since those deserialize to 0. allowInsecureConnections is nullable,
            // so a missing key keeps the current value while an explicit false turns it off.
            if (config.network.tickRate > 0)
                tickRate = config.network.tickRate;
            if (config.network.allowInsecureConnections.HasValue)
                allowInsecureConnections = config.network.allowInsecureConnections.Value;
        }
        
        // Game configuration
        if (config?.game != null)
        {
            if (config.game.maxPlayers > 0)
                maxPlayers = config.game.maxPlayers;
            if (!string.IsNullOrEmpty(config.game.gameMode))
                gameMode = config.game.gameMode;
            if (!string.IsNullOrEmpty(config.game.mapName))
                mapName = config.game.mapName;
        }
        
        LogMessage($"🔧 Applied configuration - Master Server: {masterServerUrl}");
    }

    /// <summary>
    /// Start the UDP server
    /// </summary>
    private void StartServer()
    {
        // If binding the socket throws, isRunning is still false and the StopServer call in the
        // catch returns at once.
        try
        {
            // Initialize UDP server
            udpServer = new UdpClient(serverPort);
            // Must be set before the thread starts, or ReceivePackets would leave its loop
            // immediately.
            isRunning = true;
            
            // Start receive thread
            receiveThread = new Thread(new ThreadStart(ReceivePackets));
            // A background thread does not keep the process alive at exit.
            receiveThread.IsBackground = true;
            receiveThread.Start();
            
            // Once the socket is up, the registration coroutine starts and ServerTick repeats
            // every 1/tickRate seconds on the main thread; at 30 Hz that is about 0.033 s. Stats
            // are logged first after 5 s and then every 30 s.
            LogMessage($"✅ UDP Server started on port {serverPort}");
            
            // Register with master server
            StartCoroutine(RegisterWithMasterServer());
            
            // Start server tick loop
            InvokeRepeating(nameof(ServerTick), 0f, 1f / tickRate);
            
            // Start stats logging
            InvokeRepeating(nameof(LogServerStats), 5f, 30f);
            
        }
        catch (Exception e)
        {
            // If a step after the bind threw, isRunning is already true, so StopServer broadcasts
            // shutdown and closes the socket.
            LogError($"Failed to start server: {e.Message}");
            StopServer();
        }
    }

    /// <summary>
    /// Register server with master server
    /// </summary>
    private IEnumerator RegisterWithMasterServer()
    {
        LogMessage("Registering with master server...");
        
        // Reports connectedPlayers.Count at the moment the coroutine starts.
        var registerData = new {
            serverId = serverId,
            port = serverPort,
            maxPlayers = maxPlayers,
            currentPlayers = connectedPlayers.Count,
            mapName = mapName,
            gameMode = gameMode,
            status = "online"
        };
        
        string jsonData = JsonConvert.SerializeObject(registerData);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
        
        using (UnityEngine.Networking.UnityWebRequest request = new UnityEngine.Networking.UnityWebRequest(
            $"{masterServerUrl}/api/v1/internal/servers/register", "POST"))
        {
            request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            // Timeout is in seconds.
            request.timeout = 10;
            
            // For production servers with self-signed certificates
            if (allowInsecureConnections)
            {
                // Attached only when allowInsecureConnections is on, whether that was set in the
                // inspector or in the config file's network section.
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            // The request completes over later frames; the coroutine resumes here once it has
            // finished or timed out.
            yield return request.SendWebRequest();
            
            // Both outcomes fall through to starting the heartbeat, so a failed registration is
            // not retried here.
            if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                LogMessage("✅ Successfully registered with master server");
            }
            else
            {
                LogError("❌ Failed to register with master server: " + request.error);
            }
        }
        
        // Start heartbeat to master server
        StartCoroutine(SendHeartbeat());
    }
    
    /// <summary>
    /// Send periodic heartbeat to master server
    /// </summary>
    private IEnumerator SendHeartbeat()
    {
        // isRunning is read before each 30-second wait, so the first heartbeat goes out 30 s after
        // registration ends. The loop ends at the first check after StopServer.
        while (isRunning)
        {
            yield return new WaitForSeconds(30f); // Send heartbeat every 30 seconds
            
            // The timestamp is seconds since application start, not wall-clock time.
            var heartbeatData = new {
                serverId = serverId,
                currentPlayers = connectedPlayers.Count,
                status = "online",
                timestamp = Time.realtimeSinceStartup
            };
            
            string jsonData = JsonConvert.SerializeObject(heartbeatData);
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
            
            using (UnityEngine.Networking.UnityWebRequest request = new UnityEngine.Networking.UnityWebRequest(
                $"{masterServerUrl}/api/v1/internal/servers/heartbeat", "POST"))
            {
                request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.timeout = 5;
                
                if (allowInsecureConnections)
                {
                    request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
                }
                
                yield return request.SendWebRequest();
                
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    LogError("Heartbeat failed: " + request.error);
                }
            }
        }
    }

    /// <summary>
    /// Main server tick loop
    /// </summary>
    private void ServerTick()
    {
        // Invoked ticks may keep firing after StopServer, so this flag turns them into no-ops.
        if (!isRunning) return;
        
        float currentTime = Time.realtimeSinceStartup;
        // Because lastTick starts at 0, the first tick's deltaTime is the whole time since
        // startup; the value goes only to UpdateGameState.
        float deltaTime = currentTime - lastTick;
        lastTick = currentTime;
        // Packets are applied before the snapshot is built, so a move received since the last tick
        // appears in this tick's WORLD_UPDATE. Cleanup runs last, so a player timed out this tick
        // was still in the snapshot.
        tickCount++;
        
        // Process packet queue
        ProcessPacketQueue();
        
        // Update game state
        UpdateGameState(deltaTime);
        
        // Send world updates
        SendWorldUpdates();
        
        // Clean up disconnected players
        CleanupDisconnectedPlayers();
    }

    /// <summary>
    /// Process queued packets
    /// </summary>
    private void ProcessPacketQueue()
    {
        // The lock is held for the whole drain, so the receive thread waits on its Enqueue until
        // every queued packet has been handled.
        lock (packetQueueLock)
        {
            while (packetQueue.Count > 0)
            {
                var packet = packetQueue.Dequeue();
                ProcessIncomingPacket(packet.data, packet.endPoint);
                packetsReceived++;
            }
        }
    }

    /// <summary>
    /// Background thread for receiving packets
    /// </summary>
    private void ReceivePackets()
    {
        // The outer catch ends the thread. Closing udpServer during shutdown makes Receive throw,
        // and since isRunning is already false nothing is logged.
        try
        {
            while (isRunning)
            {
                // Receive overwrites this endpoint with the sender's address.
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = udpServer.Receive(ref clientEndPoint);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue; // A client that went away answered an earlier send with port unreachable
                }
                
                // Only the queue hand-off is locked; the blocking socket read above stays outside
                // the lock, so the tick is not held up while the thread waits for data.
                lock (packetQueueLock)
                {
                    packetQueue.Enqueue(new ReceivedPacket
                    {
                        data = data,
                        endPoint = clientEndPoint
                    });
                }
            }
        }
        catch (Exception e)
        {
            if (isRunning) // Only log if not shutting down
            {
                LogError($"Receive thread error: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Process incoming packet
    /// </summary>
    private void ProcessIncomingPacket(byte[] data, IPEndPoint clientEndPoint)
    {
        try
        {
            // A packet must be one UTF-8 JSON object. Malformed JSON, or a packet that
            // deserializes to null, throws and is logged by the catch below, so one bad datagram
            // does not stop the drain.
            string jsonData = System.Text.Encoding.UTF8.GetString(data);
            var packet = JsonConvert.DeserializeObject<GamePacket>(jsonData);
            
            if (logPackets)
            {
                LogMessage($"📦 Received: {packet.type} from {clientEndPoint}");
            }
            
            // clientKey is the sender's ip:port text. Handlers compare it with the stored key, so
            // a packet naming a playerId is acted on only when it comes from the endpoint that
            // joined with that ID.
            string clientKey = clientEndPoint.ToString();
            
            switch (packet.type)
            {
                case "PLAYER_JOIN":
                    HandlePlayerJoin(packet, clientEndPoint, clientKey);
                    break;
                    
                case "PLAYER_MOVE":
                    HandlePlayerMove(packet, clientKey);
                    break;
                    
                case "PLAYER_ACTION":
                    HandlePlayerAction(packet, clientKey);
                    break;
                    
                case "PING":
                    HandlePing(packet, clientEndPoint);
                    break;
                    
                case "PLAYER_LEAVE":
                    HandlePlayerLeave(packet, clientKey);
                    break;
                    
                default:
                    LogMessage($"Unknown packet type: {packet.type}");
                    break;
            }
        }
        catch (Exception e)
        {
            LogError($"Error processing packet: {e.Message}");
        }
    }

    /// <summary>
    /// Handle player join request
    /// </summary>
    private void HandlePlayerJoin(GamePacket packet, IPEndPoint clientEndPoint, string clientKey)
    {
        // Capacity is checked before the ID lookup, so at the limit even an existing player
        // rejoining from its own endpoint is refused.
        if (connectedPlayers.Count >= maxPlayers)
        {
            // Server full
            SendPacket(clientEndPoint, new GamePacket
            {
                type = "JOIN_REJECTED",
                data = new Dictionary<string, object> { ["reason"] = "Server is full" }
            });
            return;
        }
        
        // A missing playerId makes the dictionary lookup below throw; that ends in
        // ProcessIncomingPacket's catch with no reply sent.
        string playerId = packet.playerId;
        // A missing data object or username key falls back to Unknown.
        string username = packet.data?.GetValueOrDefault("username")?.ToString() ?? "Unknown";
        
        // A rejoin from the same endpoint passes this check and replaces the entry, resetting
        // position and rotation to zero.
        if (connectedPlayers.ContainsKey(playerId) && connectedPlayers[playerId].clientKey != clientKey)
        {
            // Player ID taken by another client
            SendPacket(clientEndPoint, new GamePacket
            {
                type = "JOIN_REJECTED",
                data = new Dictionary<string, object> { ["reason"] = "Player ID already in use" }
            });
            return;
        }
        
        // Create server player
        var serverPlayer = new ServerPlayer
        {
            playerId = playerId,
            username = username,
            endPoint = clientEndPoint,
            clientKey = clientKey,
            position = Vector3.zero,
            rotation = Vector3.zero,
            lastSeen = Time.realtimeSinceStartup,
            isConnected = true
        };
        
        connectedPlayers[playerId] = serverPlayer;
        
        // The joiner gets WELCOME, and everyone else gets PLAYER_JOINED with the zero spawn
        // position.
        LogMessage($"✅ Player joined: {username} ({playerId}) from {clientEndPoint}");
        
        // Send welcome packet with server info
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "WELCOME",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                ["serverId"] = serverId,
                ["tickRate"] = tickRate,
                ["maxPlayers"] = maxPlayers,
                ["currentPlayers"] = connectedPlayers.Count,
                ["mapName"] = mapName,
                ["worldSize"] = new { x = worldSize.x, y = worldSize.y, z = worldSize.z }
            }
        });
        
        // Broadcast to other players
        BroadcastToOthers(playerId, new GamePacket
        {
            type = "PLAYER_JOINED",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                ["username"] = username,
                ["position"] = new { x = serverPlayer.position.x, y = serverPlayer.position.y, z = serverPlayer.position.z }
            }
        });
    }

    /// <summary>
    /// Handle player movement
    /// </summary>
    private void HandlePlayerMove(GamePacket packet, string clientKey)
    {
        // Ignored unless the playerId is registered to this same endpoint. lastSeen is refreshed
        // before parsing, so even a malformed payload keeps the player alive.
        if (!connectedPlayers.ContainsKey(packet.playerId) || connectedPlayers[packet.playerId].clientKey != clientKey)
            return;
            
        var player = connectedPlayers[packet.playerId];
        player.lastSeen = Time.realtimeSinceStartup;
        
        if (packet.data != null)
        {
            if (packet.data.ContainsKey("position"))
            {
                // Newtonsoft leaves nested objects inside data as JObject, so the cast gives null
                // for any other shape and the field is skipped. A missing x, y or z key throws
                // into ProcessIncomingPacket's catch, and rotation is then not applied. Example:
                // {"x":1,"y":2.5,"z":0} becomes (1, 2.5, 0).
                var posData = (packet.data["position"] as JObject)?.ToObject<Dictionary<string, object>>();
                if (posData != null)
                {
                    player.position = new Vector3(
                        Convert.ToSingle(posData["x"]),
                        Convert.ToSingle(posData["y"]),
                        Convert.ToSingle(posData["z"])
                    );
                }
            }
            
            if (packet.data.ContainsKey("rotation"))
            {
                var rotData = (packet.data["rotation"] as JObject)?.ToObject<Dictionary<string, object>>();
                if (rotData != null)
                {
                    player.rotation = new Vector3(
                        Convert.ToSingle(rotData["x"]),
                        Convert.ToSingle(rotData["y"]),
                        Convert.ToSingle(rotData["z"])
                    );
                }
            }
        }
        
        // Movement will be broadcast in next world update
    }

    /// <summary>
    /// Handle player action (like, combat event, etc.)
    /// </summary>
    private void HandlePlayerAction(GamePacket packet, string clientKey)
    {
        // Uses the same ownership check as moves. The original packet, data included, is forwarded
        // unchanged to every other player, and the sender gets nothing back.
        if (!connectedPlayers.ContainsKey(packet.playerId) || connectedPlayers[packet.playerId].clientKey != clientKey)
            return;
            
        connectedPlayers[packet.playerId].lastSeen = Time.realtimeSinceStartup;
        
        // Broadcast action to other players
        BroadcastToOthers(packet.playerId, packet);
    }

    /// <summary>
    /// Handle ping request
    /// </summary>
    private void HandlePing(GamePacket packet, IPEndPoint clientEndPoint)
    {
        // Answered for any sender, registered or not, without refreshing lastSeen; only join, move
        // and action packets keep a player from timing out.
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "PONG",
            data = packet.data // Echo back timestamp
        });
    }

    /// <summary>
    /// Handle player disconnect
    /// </summary>
    private void HandlePlayerLeave(GamePacket packet, string clientKey)
    {
        // The player is removed before the broadcast, so the leaving player is not sent its own
        // PLAYER_LEFT.
        if (connectedPlayers.ContainsKey(packet.playerId) && connectedPlayers[packet.playerId].clientKey == clientKey)
        {
            var player = connectedPlayers[packet.playerId];
            connectedPlayers.Remove(packet.playerId);
            
            LogMessage($"👋 Player left: {player.username} ({packet.playerId})");
            
            // Broadcast player left
            BroadcastToAll(new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = packet.playerId,
                data = new Dictionary<string, object>
                {
                    ["username"] = player.username
                }
            });
        }
    }

    /// <summary>
    /// Update game state
    /// </summary>
    private void UpdateGameState(float deltaTime)
    {
        // Update game objects
        foreach (var gameObj in gameObjects.Values)
        {
        }
    }

    /// <summary>
    /// Send world updates to all players
    /// </summary>
    private void SendWorldUpdates()
    {
        // Every player receives the whole table once per tick, their own entry included; 50
        // players at 30 Hz means 1500 sends per second.
        if (connectedPlayers.Count == 0) return;
        
        // Create world update packet
        var worldUpdate = new GamePacket
        {
            type = "WORLD_UPDATE",
            data = new Dictionary<string, object>
            {
                ["tick"] = tickCount,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["players"] = connectedPlayers.Values.Select(p => new {
                    playerId = p.playerId,
                    username = p.username,
                    position = new { x = p.position.x, y = p.position.y, z = p.position.z },
                    rotation = new { x = p.rotation.x, y = p.rotation.y, z = p.rotation.z }
                }).ToArray()
            }
        };
        
        BroadcastToAll(worldUpdate);
    }

    /// <summary>
    /// Clean up disconnected/timed out players
    /// </summary>
    private void CleanupDisconnectedPlayers()
    {
        float currentTime = Time.realtimeSinceStartup;
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var timeoutPlayers = new List<string>();
        
        foreach (var kvp in connectedPlayers)
        {
            // The timeout is strictly more than 30 s: lastSeen 100.0 at time 130.5 gives 30.5 and
            // removes the player, while exactly 30.0 keeps it.
            if (currentTime - kvp.Value.lastSeen > 30.0f) // 30 second timeout
            {
                timeoutPlayers.Add(kvp.Key);
            }
        }
        
        foreach (string playerId in timeoutPlayers)
        {
            var player = connectedPlayers[playerId];
            connectedPlayers.Remove(playerId);
            
            LogMessage($"⏰ Player timed out: {player.username} ({playerId})");
            
            // Broadcast player left due to timeout
            BroadcastToAll(new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = playerId,
                data = new Dictionary<string, object>
                {
                    ["username"] = player.username,
                    ["reason"] = "timeout"
                }
            });
        }
    }

    /// <summary>
    /// Send packet to specific endpoint
    /// </summary>
    private void SendPacket(IPEndPoint endPoint, GamePacket packet)
    {
        // Exceptions are caught per send, so one failing endpoint does not stop a broadcast loop;
        // packetsSent counts only sends that returned.
        try
        {
            // Fields left null, such as playerId on PONG, are written as JSON null.
            string jsonData = JsonConvert.SerializeObject(packet);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(jsonData);
            udpServer.Send(data, data.Length, endPoint);
            packetsSent++;
            
            if (logPackets)
            {
                LogMessage($"📤 Sent: {packet.type} to {endPoint}");
            }
        }
        catch (Exception e)
        {
            LogError($"Error sending packet: {e.Message}");
        }
    }

    /// <summary>
    /// Broadcast packet to all connected players
    /// </summary>
    private void BroadcastToAll(GamePacket packet)
    {
        // Iterates connectedPlayers directly; SendPacket does not modify it, so the enumeration is
        // not disturbed.
        foreach (var player in connectedPlayers.Values)
        {
            SendPacket(player.endPoint, packet);
        }
    }

    /// <summary>
    /// Broadcast packet to all players except one
    /// </summary>
    private void BroadcastToOthers(string excludePlayerId, GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            if (player.playerId != excludePlayerId)
            {
                SendPacket(player.endPoint, packet);
            }
        }
    }

    /// <summary>
    /// Log server performance statistics
    /// </summary>
    private void LogServerStats()
    {
        // Rates divide by the seconds since the previous log. The first log at 5 s counts from 0,
        // so 150 packets give 30.0/s; later logs span about 30 s.
        float currentTime = Time.realtimeSinceStartup;
        float timeDelta = currentTime - lastStatsUpdate;
        
        float packetsInPerSecond = packetsReceived / timeDelta;
        float packetsOutPerSecond = packetsSent / timeDelta;
        
        LogMessage($"📊 Server Stats - Players: {connectedPlayers.Count}/{maxPlayers} | " +
                   $"Packets In: {packetsInPerSecond:F1}/s | Packets Out: {packetsOutPerSecond:F1}/s | " +
                   $"Tick: {tickCount} | Uptime: {TimeSpan.FromSeconds(currentTime):hh\\:mm\\:ss}");
        
        packetsReceived = 0;
        packetsSent = 0;
        lastStatsUpdate = currentTime;
    }

    /// <summary>
    /// Stop the server gracefully
    /// </summary>
    private void StopServer()
    {
        // After the first stop, repeat calls from OnDestroy, pause or focus loss return here.
        if (!isRunning) return;
        
        LogMessage("🛑 Shutting down server...");
        
        // Cleared before the broadcast so that ServerTick, the heartbeat loop and the receive
        // thread all see the shutdown. The SERVER_SHUTDOWN sends still work because the socket is
        // closed only afterwards.
        isRunning = false;
        
        // Notify all players of shutdown
        BroadcastToAll(new GamePacket
        {
            type = "SERVER_SHUTDOWN",
            data = new Dictionary<string, object> { ["reason"] = "Server is shutting down" }
        });
        
        // Close network
        if (receiveThread != null && receiveThread.IsAlive)
        {
            receiveThread.Join(1000); // Wait up to 1 second
        }
        
        udpServer?.Close();
        udpServer?.Dispose();
        
        // Unregister from master server, waited for here: no coroutine runs once the server object is destroyed
        var unregister = UnregisterFromMasterServer();
        // Drives the coroutine by hand. The first MoveNext runs up to the yield, whose Current is
        // the request's AsyncOperation, polled every 10 ms until done. The final MoveNext leaves
        // the using block, which disposes the request.
        while (unregister.MoveNext())
        {
            while (unregister.Current is AsyncOperation operation && !operation.isDone)
                Thread.Sleep(10);
        }
        
        LogMessage("✅ Server stopped gracefully");
    }
    
    /// <summary>
    /// Unregister server from master server
    /// </summary>
    private IEnumerator UnregisterFromMasterServer()
    {
        var unregisterData = new {
            serverId = serverId,
            status = "offline"
        };
        
        string jsonData = JsonConvert.SerializeObject(unregisterData);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
        
        using (UnityEngine.Networking.UnityWebRequest request = new UnityEngine.Networking.UnityWebRequest(
            $"{masterServerUrl}/api/v1/internal/servers/unregister", "POST"))
        {
            request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = 5;
            
            if (allowInsecureConnections)
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            // Send unregister request (don't need to check response during shutdown)
            yield return request.SendWebRequest();
        }
    }

    void OnDestroy()
    {
        StopServer();
    }

    /// <summary>
    /// Pausing stops the server outright; this class calls StartServer only from Start, so nothing
    /// here restarts it.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            StopServer();
        }
    }

    void OnApplicationFocus(bool hasFocus)
    {
        // With headlessMode on, which is the default, losing focus also stops the server.
        if (!hasFocus && headlessMode)
        {
            StopServer();
        }
    }

    /// <summary>
    /// Log message with timestamp
    /// </summary>
    private void LogMessage(string message)
    {
        // The timestamp uses local time to the millisecond.
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        string logEntry = $"[{timestamp}] [SERVER] {message}";
        
        Debug.Log(logEntry);
        Console.WriteLine(logEntry); // Also output to console for headless servers
    }

    /// <summary>
    /// Log error with timestamp
    /// </summary>
    private void LogError(string message)
    {
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        string logEntry = $"[{timestamp}] [SERVER ERROR] {message}";
        
        Debug.LogError(logEntry);
        Console.WriteLine(logEntry); // Also output to console for headless servers
    }

    /// <summary>
    /// Public method for getting server status (for monitoring)
    /// </summary>
    public int GetPlayerCount() => connectedPlayers.Count;
    public float GetCurrentTickRate() => tickRate;
    /// <summary>
    /// Builds a fresh snapshot on each call; uptime is seconds since the application started, not
    /// since StartServer.
    /// </summary>
    public ServerStatus GetServerStatus() => new ServerStatus
    {
        serverId = serverId,
        isRunning = isRunning,
        playerCount = connectedPlayers.Count,
        maxPlayers = maxPlayers,
        uptime = Time.realtimeSinceStartup,
        tickCount = tickCount,
        tickRate = tickRate,
        port = serverPort
    };
}

/// <summary>
/// Server-side player representation
/// </summary>
[Serializable]
public class ServerPlayer
{
    /// <summary>
    /// Chosen by the client in PLAYER_JOIN and used as the connectedPlayers key.
    /// </summary>
    public string playerId;
    public string username;
    public IPEndPoint endPoint;
    /// <summary>
    /// endPoint.ToString() taken at join time and compared against the sender of each later packet.
    /// </summary>
    public string clientKey;
    public Vector3 position;
    public Vector3 rotation;
    /// <summary>
    /// Time.realtimeSinceStartup of the last join, move or action; CleanupDisconnectedPlayers drops
    /// the player once this is over 30 s old.
    /// </summary>
    public float lastSeen;
    public bool isConnected;
    public Dictionary<string, object> customData = new Dictionary<string, object>();
}

/// <summary>
/// Server-side game object representation
/// </summary>
[Serializable]
public class ServerGameObject
{
    public int objectId;
    public string objectType;
    public Vector3 position;
    public Vector3 rotation;
    public Dictionary<string, object> properties = new Dictionary<string, object>();
}

/// <summary>
/// Received packet wrapper
/// </summary>
public class ReceivedPacket
{
    /// <summary>
    /// Raw datagram bytes, decoded as UTF-8 JSON on the main thread.
    /// </summary>
    public byte[] data;
    /// <summary>
    /// Sender address from Receive, used both as the reply target and to build clientKey.
    /// </summary>
    public IPEndPoint endPoint;
}

/// <summary>
/// Server status for monitoring
/// </summary>
[Serializable]
public class ServerStatus
{
    /// <summary>
    /// Fields are copied by GetServerStatus at call time.
    /// </summary>
    public string serverId;
    public bool isRunning;
    public int playerCount;
    public int maxPlayers;
    public float uptime;
    public int tickCount;
    public float tickRate;
    public int port;
}

/// <summary>
/// Packet exchanged with clients over UDP (JSON)
/// </summary>
[Serializable]
public class GamePacket
{
    public string type;
    public string playerId;
    /// <summary>
    /// After deserialization, nested objects arrive as JObject and arrays as JArray. Values added
    /// on the server side can be any serializable object, including anonymous types.
    /// </summary>
    public Dictionary<string, object> data;
}

/// <summary>
/// Contents of server-config.json
/// </summary>
[Serializable]
public class ServerConfig
{
    /// <summary>
    /// A section absent from the file stays null, and ApplyConfiguration skips it.
    /// </summary>
    public MasterServerSettings masterServer;
    public NetworkSettings network;
    public GameSettings game;
}

[Serializable]
public class MasterServerSettings
{
    public string defaultUrl;
}

[Serializable]
public class NetworkSettings
{
    /// <summary>
    /// Zero, the value when the key is missing, leaves the current tick rate in place.
    /// </summary>
    public float tickRate;
    /// <summary>
    /// Nullable so an absent key can be told apart from an explicit false.
    /// </summary>
    public bool? allowInsecureConnections;
}

[Serializable]
public class GameSettings
{
    /// <summary>
    /// Zero or less is ignored by ApplyConfiguration.
    /// </summary>
    public int maxPlayers;
    public string gameMode;
    public string mapName;
}

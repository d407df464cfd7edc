/*
 * Defines the data sent to and from the lobby server and the helper that posts JSON requests.
 * Lobby and PlayerData hold the shared match state that Newtonsoft fills from server responses.
 * The [Serializable] packet classes are read and written with JsonUtility, so their field names
 * are the JSON keys. postJsonRequest turns HTTP failures into an {"error": ...} body, so callers
 * can treat any response that contains "error" as a failure.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Newtonsoft.Json;
using WebSocketSharp;
using BepInEx.Configuration;
using Steamworks;
using static ExtractionPoint;
using RepoVersus;

namespace RepoVersus;

public partial class ServerManager
{
    public class PlayerData
    {
        /// <summary>
        /// Defaults describe a player who is unready and at the first extraction of the first
        /// level, the state reset() and fresh entries return to.
        /// </summary>
        public bool ready = false;
        public int level = 1;
        public int extract = 1;
    }

    public class Lobby
    {
        public string name;
        public bool started = false;
        /// <summary>
        /// The seed defaults to the string "0" until the server supplies one.
        /// </summary>
        public string seed = "0";
        public string host;
        public Settings settings;
        public Dictionary<string, PlayerData> playerData = new();

        /// <summary>
        /// True only when there is at least one player and every player is ready. For example, two
        /// ready players give true, while an empty lobby gives false.
        /// </summary>
        public bool isReady()
        {
            foreach (var player in playerData.Values)
            {
                if (!player.ready)
                {
                    return false;
                }
            }

            return playerData.Count != 0;
        }
        /// <summary>
        /// Clears readiness and progress but keeps every player entry, so the roster survives
        /// between matches.
        /// </summary>
        public void reset()
        {
            foreach (var player in playerData.Values)
            {
                player.ready = false;
                player.level = 1;
                player.extract = 1;
            }
        }
    }

    [Serializable]
    public class UpdateInboundPacket
    {
        public string type;
        public string player;
        public string action;
        public int extraction;
        public int level;
    }

    [Serializable]
    public class FinishInboundPacket
    {
        public string type;
        public string player;
        public string winner;

        /// <summary>
        /// The seed the lobby switches to once the match is over.
        /// </summary>
        public string newSeed;
    }

    [Serializable]
    public class UpdateOutboundPacket
    {
        public string type;
        public string action;
        public int extraction;
        public int level;
    }

    [Serializable]
    public class SettingsPacket
    {
        public string type;
        public string setting;
        public string newValue;
    }

    [Serializable]
    public class PlayerList
    {
        public List<string> players;
    }

    [Serializable]
    public class GenericResponse
    {
        public string type;
        public string error;
        public string key;
    }

    [Serializable]
    public class GenericSafeRequest
    {
        public string name;
        public string player;
        public string key;
    }

    [Serializable]
    public class GenericSafeRequestWithSettings : GenericSafeRequest
    {
        public string value;
    }

    [Serializable]
    public class GenericUnsafeRequest
    {
        public string name;
        public string player;
    }

    /// <summary>
    /// Sends data as JSON in a POST to the lobby server at the given path, as a coroutine. Success
    /// passes the response body to onResponse. A connection error is only logged and the callback
    /// is never called, and any result not handled below also ends without one.
    /// </summary>
    public static IEnumerator postJsonRequest(string uri, object data,  Action<string> onResponse)
    {
        string url = $"https://lobby-server.example{uri}";
        string jsonData = JsonUtility.ToJson(data);

        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();

            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("User-Agent", "RepoVersus");

            yield return request.SendWebRequest();
            switch (request.result)
            {
                case UnityWebRequest.Result.Success:
                    string responseText = request.downloadHandler.text;
                    Console.WriteLine($"Response received from {uri}\n{responseText}");
                    onResponse(responseText);
                    break;
                case UnityWebRequest.Result.ConnectionError:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"Failed to connect to {uri}");
                    Console.ResetColor();
                    break;
                case UnityWebRequest.Result.ProtocolError:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine($"Failed with response code {request.responseCode}");
                    Console.ResetColor();
                    var responseCode = request.responseCode;
                    var json = "{\"error\":\"";

                    // HTTP errors become an error message: 5xx, 404 and 405 read as failing to
                    // reach the server (for example "failed to connect to the server (503)"), 429
                    // as rate limiting, and anything else as an unexpected error with its code.
                    if (responseCode >= 500 || responseCode == 404 || responseCode == 405)
                    {
                        json += $"failed to connect to the server ({responseCode})";
                    }
                    else if (responseCode == 429)
                    {
                        json += "You are being rate limited. Please try again later.";
                    }
                    else
                    {
                        json += $"something that should not have happened just happened (E {responseCode})";
                    }

                    json += "\"}";

                    onResponse(json);
                    break;
            }
        }
    }
}

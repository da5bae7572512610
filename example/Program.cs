// A short example on the stand-ins of stubs/: it loads the plug-in as BepInEx does, then plays
// the game's part from commands read on standard input, one a line, until the input ends.
using System;
using System.Globalization;
using ExitGames.Client.Photon;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace KeepCheckpoint.Example
{
    /// <summary>
    /// Game drives the stubbed game from text commands. The tests call Load, Play and Do directly,
    /// so Load must have run once before any command.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Printed after any command that Do rejects. It lists every case Do accepts with its
        /// argument, so a new case in Do belongs here too.
        /// </summary>
        private const string Commands = "Commands: solo, host, client, start N, campfire, die I, die all,"
            + " win I, scene NAME, mark, unmark, wait S";

        public static void Main()
        {
            Load();
            // ReadLine gives null when the input ends, which ends the loop. An empty line still
            // reaches Do, which rejects it.
            for (string line; (line = Console.ReadLine()) != null;)
            {
                if (!Do(line.Trim()))
                {
                    Console.WriteLine($"Unknown command, or its number is missing or wrong: {line}");
                    Console.WriteLine(Commands);
                }
                // The game keeps running: one frame after every command.
                Frames.Run(0);
                // The status line is printed even after a rejected command, so every input line
                // gives exactly one result line.
                Console.WriteLine($"{line.Trim()} -> {Status()}");
            }
        }

        // As BepInEx does: the plug-in is added to a kept object. The game starts at the airport.
        public static void Load()
        {
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            // The room state is set before the first scene load, so anything reacting to that load
            // already sees a host in a room.
            Play("host");
            LoadingScreenHandler.LoadScene(Wipe.AirportScene);
        }

        public static void Play(string mode)
        {
            // Only "client" leaves IsMasterClient false, so "solo" and "host" both act as master.
            // Play("client") gives OfflineMode false and IsMasterClient false.
            PhotonNetwork.OfflineMode = mode == "solo";
            PhotonNetwork.IsMasterClient = mode != "client";
            PhotonNetwork.InRoom = true;
            // ??= keeps an existing Room, so switching modes leaves the room's custom properties,
            // and any mark among them, in place.
            PhotonNetwork.CurrentRoom ??= new Room();
        }

        public static bool Do(string command)
        {
            // With a count of 2, everything after the first word stays together in arg, so "scene
            // Some Name" gives "Some Name". A one-word command leaves arg null.
            string[] words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = words.Length > 1 ? words[1] : null;
            // An empty command switches on "" and falls to default, so it is reported as unknown.
            switch (words.Length > 0 ? words[0] : "")
            {
                case "solo":
                case "host":
                case "client":
                    Play(words[0]);
                    return true;
                // When the guard fails, because the argument is not a number or is zero or
                // negative, the case is skipped and default returns false. "start 0" is therefore
                // reported, not run.
                case "start" when int.TryParse(arg, out int players) && players > 0:
                    RunManager.StartRun(players);
                    return true;
                case "campfire":
                    Quicksave.Save();
                    return true;
                case "die" when arg == "all":
                    // Die checks for the end after each character, so the end check runs once per
                    // character and only the last call sees the whole team dead.
                    Character.AllCharacters.ForEach(Die);
                    return true;
                // Player gives null for a bad index, so with three players "die 7" fails the
                // pattern and is reported as unknown.
                case "die" when Player(arg) is Character character:
                    Die(character);
                    return true;
                case "win" when Player(arg) is Character character:
                    // Only the given character is marked, but the end check is always asked of the
                    // local character.
                    character.reachedPeak = true;
                    Character.localCharacter.CheckEndGame();
                    return true;
                case "scene" when arg != null:
                    LoadingScreenHandler.LoadScene(arg);
                    return true;
                case "mark":
                case "unmark":
                    // "mark" writes the current run id as text, or null without a RunManager.
                    // "unmark" writes null under the same key.
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                    {
                        { Cover.RoomKey, words[0] == "mark" ? RunManager.Instance?.RunId.ToString() : null },
                    });
                    return true;
                // The invariant culture makes "wait 1.5" parse the same under any locale.
                case "wait" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
                    Frames.Run(seconds);
                    return true;
                default:
                    return false;
            }
        }

        public static string Status()
        {
            string mark = "";
            // The room mark is left out in solo mode.
            if (!PhotonNetwork.OfflineMode)
            {
                // TryGetValue leaves runId null when the key is missing, and that prints as
                // "none".
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(Cover.RoomKey, out object runId);
                mark = $", room mark {runId ?? "none"}";
            }
            // The screen counts as covered only when the GUI fill is exactly black. In that case
            // the cover's text is shown.
            string screen = GUI.fill.Equals(Color.black) ? $"black with \"{GUI.text}\"" : "the game";
            return $"scene {SceneManager.GetActiveScene().name}, checkpoint {(Quicksave.Exists ? "saved" : "none")}"
                + $"{mark}, screen {screen}, volume {AudioListener.volume.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Indexes are zero-based, so "win 1" is the second character. A non-number or an
        /// out-of-range index gives null.
        /// </summary>
        private static Character Player(string arg) =>
            int.TryParse(arg, out int i) && i >= 0 && i < Character.AllCharacters.Count ? Character.AllCharacters[i] : null;

        // After each death the game checks for the end of the run.
        private static void Die(Character character)
        {
            // The dead flag is set directly.
            character.data.dead = true;
            Character.localCharacter.CheckEndGame();
        }
    }
}

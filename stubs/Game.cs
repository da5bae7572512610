// Stand-in for the game, which cannot be had here: only the members that the plug-in uses, and
// the least the example needs to play the game's part (starting a run, saving at a campfire,
// loading a scene). The checkpoint is the file checkpoint.sav in the working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak;
using Photon.Pun;
using UnityEngine.SceneManagement;

namespace Peak
{
    public static class Quicksave
    {
        public const string FilePath = "checkpoint.sav";

        public enum LobbyMode
        {
            Solo,
            Multiplayer,
        }

        public class Run
        {
            public LobbyMode LobbyType;
            public string Scene;
        }

        public static bool ShouldUseSaveData;
        public static string SavedRunId { get; private set; }
        public static Run SavedRun { get; private set; }

        public static bool Exists => File.Exists(FilePath);

        // Saved at a campfire: the run's id, its lobby type and the scene it is in.
        public static void Save() => File.WriteAllLines(FilePath, new[]
        {
            RunManager.Instance.RunId.ToString(),
            (Network.NetCode.Session.IsOffline ? LobbyMode.Solo : LobbyMode.Multiplayer).ToString(),
            SceneManager.GetActiveScene().name,
        });

        // Answers at once: true when the checkpoint was read.
        public static void TryLoadSave(Action<bool> done)
        {
            string[] lines = Exists ? File.ReadAllLines(FilePath) : new string[0];
            if (lines.Length == 3 && Guid.TryParse(lines[0], out _)
                && Enum.TryParse(lines[1], out LobbyMode lobbyType) && lines[2].Length > 0)
            {
                SavedRunId = lines[0];
                SavedRun = new Run { LobbyType = lobbyType, Scene = lines[2] };
                done(true);
                return;
            }
            done(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroySaveData() => File.Delete(FilePath);

        public static void LoadSavedGameScene() => LoadingScreenHandler.LoadScene(SavedRun.Scene);
    }
}

namespace Peak.Network.NetCode
{
    public static class Session
    {
        public static bool IsOffline => PhotonNetwork.OfflineMode;
    }
}

namespace Zorro.Core
{
    public static class Singleton<T> where T : new()
    {
        public static T Instance = new T();
    }
}

public class CharacterData
{
    public bool dead;
}

public class Character
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public bool gameOver;
    public bool reachedPeak;

    public static bool CheckWinCondition(Character character) => character.reachedPeak;

    // The game spawns its characters afresh in each scene; the first one is this player's.
    public static void Spawn(int count)
    {
        AllCharacters = Enumerable.Range(0, count).Select(_ => new Character()).ToList();
        localCharacter = AllCharacters.FirstOrDefault();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckEndGame()
    {
        if (AllCharacters.TrueForAll(c => c.data.dead) || AllCharacters.Exists(CheckWinCondition))
        {
            RPCEndGame();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCEndGame()
    {
        AllCharacters.ForEach(c => c.gameOver = true);
        Quicksave.DestroySaveData();
    }
}

public class GameOverHandler
{
    public void LoadAirportMaster() => LoadingScreenHandler.LoadScene("Airport");
}

public static class LoadingScreenHandler
{
    public static bool loading;

    // The game's scene loading: the team comes back alive in the new scene.
    public static void LoadScene(string sceneName)
    {
        loading = true;
        Character.Spawn(Character.AllCharacters.Count);
        SceneManager.LoadScene(sceneName);
        loading = false;
    }
}

public class RunManager
{
    public static RunManager Instance;
    public Guid RunId = Guid.NewGuid();

    public static void StartRun(int players)
    {
        Instance = new RunManager();
        Character.Spawn(players);
        LoadingScreenHandler.LoadScene(GameHandler.IslandScene);
    }
}

public static class RunSettings
{
    public static bool isMiniRun;
}

public static class GameHandler
{
    public const string IslandScene = "Island";

    public static bool IsOnIsland => SceneManager.GetActiveScene().name == IslandScene;
}

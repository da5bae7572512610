using System;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace KeepCheckpoint
{
    // Host only: takes over once the whole team is dead, and puts everyone back at
    // the airport with the checkpoint waiting. Lives on the persistent host object.
    internal class ReloadWatcher : MonoBehaviour
    {
        private const float CheckSeconds = 0.25f;
        private const float SettleSeconds = 1f;
        private const float GiveUpSeconds = 5f;

        private const float AirportSettleSeconds = 1f;
        private const float AirportGiveUpSeconds = 30f;

        private const float ClearRoomSeconds = 10f;
        private const float AliveSeconds = 2f;

        // Read by CheckEndGamePatch while the run is being ended as usual.
        internal static bool EndRequested;
        /// <summary>
        /// Update stamps lastFrame every frame. Example: last stamped at 30.0, so counted as
        /// stopped after 32.0, and CheckEndGamePatch then lets the run end.
        /// </summary>
        internal static bool IsRunning => Time.realtimeSinceStartup - lastFrame <= AliveSeconds;

        // Set from asking for the airport until the checkpoint is loaded there.
        // Cover hides the screen meanwhile.
        internal static bool ReloadPending => pendingRunId != null;
        private static string pendingRunId;
        /// <summary>
        /// Negative infinity keeps IsRunning false until the first Update.
        /// </summary>
        private static float lastFrame = float.NegativeInfinity;

        private float islandSince = float.NaN;
        private bool clearRoomAfterIsland;
        private float deadSince = float.NaN;
        private float airportAskedAt = float.NaN;
        private float airportLoadedAt = float.NaN;
        private float airportReadySince = float.NaN;
        private float nextCheck;
        private bool loadingSeen;

        private void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
        private void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;

        // Whatever else this is, the team was not dead when the scene changed.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // This also clears EndRequested.
            ResetWipe();
            airportReadySince = float.NaN;
            // The pending reload survives only if the airport is the scene that loaded.
            if (pendingRunId != null && scene.name == Wipe.AirportScene)
            {
                airportLoadedAt = Time.realtimeSinceStartup;
                return;
            }
            if (pendingRunId != null)
            {
                Plugin.Log.LogWarning($"Not reloading the checkpoint: {scene.name} was loaded instead of the airport.");
            }
            pendingRunId = null;
            airportLoadedAt = float.NaN;
        }

        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            lastFrame = now;
            // lastFrame is stamped every frame, but the checks below run only every 0.25 seconds.
            if (now < nextCheck)
            {
                return;
            }
            nextCheck = now + CheckSeconds;

            try
            {
                ClearRoomWhenBack(now);
                Check(now);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }

        private void Check(float now)
        {
            // Order: the airport phase first, then waiting for the airport, then wipe detection.
            if (!float.IsNaN(airportLoadedAt))
            {
                AtAirport(now);
                return;
            }
            if (!float.IsNaN(airportAskedAt))
            {
                if (LoadingScreenHandler.loading)
                {
                    loadingSeen = true;
                    return;
                }
                // Example: asked at 50.0 with no loading seen by 55.0, so the run ends. Once
                // loading has been seen, the wait continues until the scene arrives.
                if (!loadingSeen && now - airportAskedAt >= GiveUpSeconds)
                {
                    pendingRunId = null;
                    airportAskedAt = float.NaN;
                    Cover.ClearRoom();
                    EndRun($"the airport did not start loading {GiveUpSeconds} seconds after it was asked for");
                }
                return;
            }

            if (!Wipe.TeamIsDead())
            {
                ResetWipe();
                return;
            }
            // After EndRun nothing is asked again until the scene changes or the team is no longer
            // dead.
            if (EndRequested)
            {
                return;
            }
            if (float.IsNaN(deadSince))
            {
                deadSince = now;
            }
            // Example: dead since 20.0, so the decision comes at the first check at or after 21.0.
            if (now - deadSince < SettleSeconds)
            {
                return;
            }

            string why;
            string runId = null;
            bool canReload;
            try
            {
                // This avoids starting a second scene load.
                if (LoadingScreenHandler.loading)
                {
                    canReload = false;
                    why = "a scene is already loading";
                }
                else
                {
                    // A missing RunManager gives a null run ID, which TryReadSave rejects.
                    runId = RunManager.Instance == null ? null : RunManager.Instance.RunId.ToString();
                    canReload = Wipe.TryReadSave(runId, out why);
                }
            }
            catch (Exception e)
            {
                canReload = false;
                why = e.ToString();
            }
            if (!canReload)
            {
                EndRun(why);
                return;
            }

            GameOverHandler handler = Singleton<GameOverHandler>.Instance;
            if (handler == null)
            {
                EndRun("the game over handler was not found");
                return;
            }

            // The room is marked before the airport is asked for, so the clients
            // cover the airport when it loads.
            Plugin.Log.LogInfo($"The whole team died; going to the airport to load the checkpoint again (run {runId}).");
            // This is set before LoadAirportMaster, so OnSceneLoaded recognises the airport as
            // this reload and the host's Cover sees ReloadPending.
            pendingRunId = runId;
            airportAskedAt = now;
            loadingSeen = false;
            Cover.MarkRoom(runId);
            handler.LoadAirportMaster();
        }

        // Back at the airport, this is where the reload gets carried out once the
        // airport has settled: the checkpoint is checked again and its scene loaded.
        private void AtAirport(float now)
        {
            // Example: the airport loaded at 60.0, so the watcher gives up at 90.0.
            if (now - airportLoadedAt >= AirportGiveUpSeconds)
            {
                StayAtAirport($"the airport was not ready {AirportGiveUpSeconds} seconds after it loaded");
                return;
            }
            // A new host would not run this reload, so the screen is given back.
            if (!PhotonNetwork.IsMasterClient)
            {
                StayAtAirport("this player is no longer the host");
                return;
            }
            if (LoadingScreenHandler.loading || Character.localCharacter == null)
            {
                airportReadySince = float.NaN;
                return;
            }
            if (float.IsNaN(airportReadySince))
            {
                airportReadySince = now;
            }
            if (now - airportReadySince < AirportSettleSeconds)
            {
                return;
            }

            string runId = pendingRunId;
            try
            {
                // The run may have ended while this waited, which deletes the save.
                if (!Wipe.TryReadSave(runId, out string why))
                {
                    StayAtAirport(why);
                    return;
                }

                Plugin.Log.LogInfo($"Loading the checkpoint again (run {runId}, {Quicksave.SavedRun.LobbyType}).");
                // This is cleared before the game scene loads, so OnSceneLoaded does not warn that
                // the airport was not loaded.
                pendingRunId = null;
                airportLoadedAt = float.NaN;
                Quicksave.ShouldUseSaveData = true;
                Quicksave.LoadSavedGameScene();
                // The mark stays until the host has been settled on the island, so clients still
                // loading keep their cover.
                clearRoomAfterIsland = true;
                islandSince = float.NaN;
            }
            catch (Exception e)
            {
                StayAtAirport(e.ToString());
            }
        }

        // The airport is the normal destination: the save is no longer wanted for
        // this restore, the room mark is cleared, and the screen is shown again.
        private void StayAtAirport(string reason)
        {
            Plugin.Log.LogInfo($"Not reloading the checkpoint, staying at the airport: {reason}.");
            // This keeps a later load from picking up the checkpoint.
            Quicksave.ShouldUseSaveData = false;
            pendingRunId = null;
            airportLoadedAt = float.NaN;
            Cover.ClearRoom();
            Cover.HideNow("staying at the airport");
        }

        // Clears the room mark once the host has been back on the island for a while.
        private void ClearRoomWhenBack(float now)
        {
            if (!clearRoomAfterIsland)
            {
                return;
            }
            if (!GameHandler.IsOnIsland || LoadingScreenHandler.loading || Character.localCharacter == null)
            {
                islandSince = float.NaN;
                return;
            }
            if (float.IsNaN(islandSince))
            {
                islandSince = now;
            }
            // Example: settled at 70.0, so the mark is cleared at the first check at or after
            // 80.0.
            if (now - islandSince < ClearRoomSeconds)
            {
                return;
            }
            clearRoomAfterIsland = false;
            Cover.ClearRoom();
        }

        private void ResetWipe()
        {
            deadSince = float.NaN;
            airportAskedAt = float.NaN;
            loadingSeen = false;
            EndRequested = false;
        }

        // The run ends exactly as the game normally ends it.
        private static void EndRun(string reason)
        {
            Plugin.Log.LogInfo($"The run ends as usual: {reason}.");
            // This is set before CheckEndGame, so the prefix lets the game's end run.
            EndRequested = true;
            // Without a local character nothing ends here. The flag stays set, so later end checks
            // pass through.
            if (Character.localCharacter != null)
            {
                Character.localCharacter.CheckEndGame();
            }
        }
    }
}

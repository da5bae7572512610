using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace KeepCheckpoint
{
    // Decides when the whole team has died and the run should reload instead of
    // ending, and whether the checkpoint can be used for that.
    internal static class Wipe
    {
        internal const string AirportScene = "Airport";

        // Host only: true when reloading on a wipe is on and every character on
        // the island is dead.
        internal static bool TeamIsDead()
        {
            if (!Plugin.Enabled.Value || !Plugin.ReloadOnWipe.Value)
            {
                return false;
            }
            // Only the host decides. Mini runs and scenes off the island never reload.
            if (!PhotonNetwork.IsMasterClient || !GameHandler.IsOnIsland || RunSettings.isMiniRun)
            {
                return false;
            }
            Character self = Character.localCharacter;
            // A host already in game over means the end is under way.
            if (self == null || self.gameOver)
            {
                return false;
            }
            List<Character> all = Character.AllCharacters;
            // Without this check, an empty list would count as everyone dead.
            if (all.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < all.Count; i++)
            {
                // A null entry counts as alive, so it never triggers a reload.
                if (all[i] == null || !all[i].data.dead)
                {
                    return false;
                }
            }
            return true;
        }

        // The checkpoint must exist, be readable, belong to this run and match
        // the lobby type, so another run's checkpoint is never used.
        internal static bool TryReadSave(string runId, out string reason)
        {
            if (!Quicksave.Exists)
            {
                reason = "there is no checkpoint";
                return false;
            }
            bool answered = false;
            bool loaded = false;
            // Only an answer given before TryLoadSave returns counts. A later answer leaves loaded
            // false, and a second answer is ignored.
            Quicksave.TryLoadSave(success =>
            {
                if (answered)
                {
                    return;
                }
                answered = true;
                loaded = success;
            });
            if (!loaded)
            {
                reason = "the checkpoint could not be read";
                return false;
            }
            // A null run ID never matches. Case is ignored.
            if (runId == null || !string.Equals(Quicksave.SavedRunId, runId,
                StringComparison.OrdinalIgnoreCase))
            {
                reason = "the checkpoint is from another run";
                return false;
            }

            Quicksave.LobbyMode saved = Quicksave.SavedRun.LobbyType;
            Quicksave.LobbyMode running = Peak.Network.NetCode.Session.IsOffline
                ? Quicksave.LobbyMode.Solo : Quicksave.LobbyMode.Multiplayer;
            if (saved != running)
            {
                reason = $"the checkpoint is a {saved} run and this is a {running} run";
                return false;
            }

            reason = null;
            return true;
        }
    }

    // Holds back Character.CheckEndGame on a wipe; the watcher takes over from there.
    [HarmonyPatch(typeof(Character), nameof(Character.CheckEndGame))]
    internal static class CheckEndGamePatch
    {
        private static bool Prefix()
        {
            // EndRequested lets the watcher's own EndRun call through to the game.
            if (ReloadWatcher.EndRequested || !Wipe.TeamIsDead())
            {
                return true;
            }
            // Nothing to reload with.
            if (!Quicksave.Exists)
            {
                return true;
            }
            // Without a running watcher the whole team would stay dead forever.
            if (!ReloadWatcher.IsRunning)
            {
                Plugin.Log.LogWarning("The whole team died but the reload watcher is not running; the run ends as usual.");
                return true;
            }
            // Returning false skips the game's end check for this call.
            return false;
        }
    }
}

using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace KeepCheckpoint
{
    // Hides the game window while the checkpoint loads again, so that returning
    // to the campfire is not shown. It covers the whole screen, including the
    // loading screen, until back at the campfire or after 15 seconds at the latest.
    internal class Cover : MonoBehaviour
    {
        // Room property, set by the host before asking the airport to load and
        // cleared once back at the campfire.
        internal const string RoomKey = "quadero.kc.reload";

        private const float MaxSeconds = 15f;
        private const float IslandSettleSeconds = 1f;

        internal static bool Showing { get; private set; }

        /// <summary>
        /// NaN means not shown. Any comparison with NaN is false, so the timeout below cannot fire
        /// until Show sets a real time.
        /// </summary>
        private float shownAt = float.NaN;
        private float islandReadySince = float.NaN;
        private float savedVolume = 1f;
        private bool atAirport;
        private GUIStyle labelStyle;
        private static Cover instance;

        internal static void MarkRoom(string runId)
        {
            // Offline or outside a room there is no one to tell, and room properties need a
            // current room.
            if (!InOnlineRoom())
            {
                return;
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                { RoomKey, runId },
            });
        }

        internal static void ClearRoom()
        {
            // Clearing a room that holds no mark sends nothing over the network.
            if (!InOnlineRoom() || !RoomMarked())
            {
                return;
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                { RoomKey, null },
            });
        }

        private static bool InOnlineRoom() =>
            PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && PhotonNetwork.CurrentRoom != null;

        /// <summary>
        /// A key that is present but holds null counts as unmarked, which matches what ClearRoom
        /// writes.
        /// </summary>
        private static bool RoomMarked() =>
            PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object value)
            && value != null;

        private void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
        private void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // This is set again on every scene load, so leaving the airport switches
                // LateUpdate to the island checks.
                atAirport = scene.name == Wipe.AirportScene;
                // Settling time from an earlier scene never counts toward this one.
                islandReadySince = float.NaN;
                // While already showing, a second airport load neither restarts the timeout nor
                // saves the volume again. That volume would be 0, because LateUpdate mutes it.
                if (!atAirport || Showing || !Plugin.Enabled.Value)
                {
                    return;
                }
                // The host knows right away from the reload watcher. Everyone else
                // checks the room mark when the airport loads.
                if (PhotonNetwork.IsMasterClient ? ReloadWatcher.ReloadPending : RoomMarked())
                {
                    Show();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }

        // Hides the window outright; used when the reload is given up after all,
        // so there is never a blank screen with no run behind it.
        internal static void HideNow(string reason)
        {
            if (instance != null)
            {
                instance.Hide(reason);
            }
        }

        /// <summary>
        /// HideNow only reaches the instance that woke last. Plugin adds exactly one.
        /// </summary>
        private void Awake() => instance = this;

        private void Show()
        {
            Showing = true;
            shownAt = Time.realtimeSinceStartup;
            // This is saved before LateUpdate first mutes, so Hide gives back the player's own
            // volume.
            savedVolume = AudioListener.volume;
            Plugin.Log.LogInfo("Hiding the airport while the checkpoint loads again.");
        }

        private void Hide(string reason)
        {
            if (!Showing)
            {
                return;
            }
            Showing = false;
            shownAt = float.NaN;
            AudioListener.volume = savedVolume;
            Plugin.Log.LogInfo($"Showing the game again: {reason}.");
        }

        private void LateUpdate()
        {
            if (!Showing)
            {
                return;
            }
            // Keeps the game muted while covered, even if something else changes
            // the volume.
            AudioListener.volume = 0f;

            try
            {
                float now = Time.realtimeSinceStartup;
                // Real time keeps counting through loading and pauses. Example: shown at 100.0, so
                // hidden at 115.0 at the latest.
                if (now - shownAt >= MaxSeconds)
                {
                    Hide($"the checkpoint did not load within {MaxSeconds}"
                        + $" seconds (scene {SceneManager.GetActiveScene().name}, loading"
                        + $" {LoadingScreenHandler.loading}, own character"
                        + $" {Character.localCharacter != null}, host"
                        + $" {PhotonNetwork.IsMasterClient}, room marked {RoomMarked()})");
                    return;
                }

                if (atAirport)
                {
                    // The host removed the mark while staying, so clients uncover without waiting
                    // for the timeout.
                    if (!PhotonNetwork.IsMasterClient && !RoomMarked())
                    {
                        Hide("the host stayed at the airport");
                    }
                    return;
                }

                // Back on the island.
                if (!PhotonNetwork.IsMasterClient && !RoomMarked())
                {
                    Hide("the host is back at the campfire");
                    return;
                }
                // Settling restarts whenever loading resumes or the character disappears again.
                if (LoadingScreenHandler.loading || Character.localCharacter == null)
                {
                    islandReadySince = float.NaN;
                    return;
                }
                // Briefly after the character spawns while the world is still
                // loading, that is why this waits instead of hiding on sight.
                if (float.IsNaN(islandReadySince))
                {
                    islandReadySince = now;
                }
                // Example: ready at 40.2, so hidden on the first frame at or after 41.2.
                if (now - islandReadySince >= IslandSettleSeconds)
                {
                    Hide("back at the campfire");
                }
            }
            catch (Exception e)
            {
                // Any failure uncovers the screen rather than leaving it black.
                Hide(e.ToString());
            }
        }

        private void OnGUI()
        {
            if (!Showing)
            {
                return;
            }
            // Above the game's own UI.
            GUI.depth = -10000;
            GUI.color = Color.black;
            // The white texture tinted black by GUI.color gives a solid black fill.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);

            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                };
                labelStyle.normal.textColor = Color.white;
            }
            // Example: 1080 pixels high gives 36, and 480 gives 16, raised to 18.
            labelStyle.fontSize = Mathf.Max(18, Screen.height / 30);
            // This advances twice a second, cycling through 0 to 3 dots.
            int dots = (int)(Time.realtimeSinceStartup * 2f) % 4;
            GUI.color = Color.white;
            GUI.Label(new Rect(0, Screen.height * 0.45f, Screen.width, Screen.height * 0.1f),
                "Returning to the campfire" + new string('.', dots), labelStyle);
        }
    }
}

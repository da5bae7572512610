/*
 * Runs the plug-in through whole jobs in the stubbed game: losing, winning and wiping a run,
 * giving up a reload, and covering another player. The static constructor deletes the config
 * folder and loads the game once. Each test's constructor then sends console output into log,
 * resets the settings, volume, checkpoint file and room properties, and starts a three-player run.
 * Time passes only through Frames.Run, so Until and the timed asserts count stub frames, not wall
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KeepCheckpoint.Example;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Harmony's patches and the plug-in's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeepCheckpoint.Tests
{
    // The plug-in is loaded once, as the example loads it; each test then sets the state it needs.
    public partial class PluginTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh writer and its
        /// asserts on log text see only that test's output.
        /// </summary>
        private readonly StringWriter log = new StringWriter();

        static PluginTests()
        {
            // With no config file left, Bind writes every default, and the first test reads those
            // defaults back from the file.
            if (Directory.Exists("BepInEx"))
            {
                Directory.Delete("BepInEx", true);
            }
            Game.Load();
        }

        public PluginTests()
        {
            // Redirected first, so the plug-in's log lines, which the stub logger writes to
            // standard output, land in log.
            Console.SetOut(log);
            Game.Play("host");
            Plugin.Enabled.Value = true;
            Plugin.KeepAfterWin.Value = false;
            Plugin.ReloadOnWipe.Value = true;
            RunSettings.isMiniRun = false;
            AudioListener.volume = 1f;
            File.Delete(Quicksave.FilePath);
            // Play keeps the same Room, so a mark left by an earlier test would otherwise survive
            // into this one.
            PhotonNetwork.CurrentRoom.CustomProperties.Clear();
            // The run starts after every setting is reset, and several tests compare against its
            // RunId.
            Do("start 3");
        }

        private static string Scene => SceneManager.GetActiveScene().name;

        private static object Mark => PhotonNetwork.CurrentRoom.CustomProperties.GetValueOrDefault(Cover.RoomKey);

        // Each command is followed by one frame, as in the example.
        private static void Do(params string[] commands)
        {
            foreach (string command in commands)
            {
                Assert.True(Game.Do(command), command);
                Frames.Run(0);
            }
        }

        private static void Until(Func<bool> done, float seconds)
        {
            // done is checked before each frame. If it already holds, no frame runs. Otherwise
            // waited grows by Frames.Step per frame, and the test fails once waited reaches
            // seconds.
            for (float waited = 0; !done(); waited += Frames.Step)
            {
                Assert.True(waited < seconds, $"not done within {seconds} s");
                Frames.Run(0);
            }
        }

        [Fact]
        public void LoadingBindsTheSettingsPatchesTheGameAndKeepsBothComponents()
        {
            string config = File.ReadAllText(Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg"));
            Assert.Contains("Enabled = True", config);
            Assert.Contains("KeepAfterWin = False", config);
            Assert.Contains("ReloadOnWipe = True", config);
            // Sorting by name makes the check independent of the order the patches were applied
            // in.
            Assert.Equal(new[] { "CheckEndGame", "DestroySaveData", "RPCEndGame" },
                Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
            // Two scene loads have passed since loading: the airport and the island.
            var sceneLoaded = (Delegate)typeof(SceneManager)
                .GetField("sceneLoaded", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Exactly one handler of each type is subscribed, ReloadWatcher's first, even though
            // two scenes have loaded.
            Assert.Equal(new[] { typeof(ReloadWatcher), typeof(Cover) },
                sceneLoaded.GetInvocationList().Select(d => d.Target.GetType()));
            Assert.True(ReloadWatcher.IsRunning);
        }

        [Fact]
        public void ALostRunKeepsTheCheckpointUnlessDisabled()
        {
            Plugin.ReloadOnWipe.Value = false;
            // The campfire saves the checkpoint before the wipe, so only ReloadOnWipe being off
            // makes the run end.
            Do("campfire", "die all");
            Assert.True(Character.localCharacter.gameOver);
            Assert.True(Quicksave.Exists);
            Assert.Contains("Checkpoint kept.", log.ToString());

            Plugin.Enabled.Value = false;
            // A new run begins, so the next campfire saves a checkpoint for that run.
            Do("start 3", "campfire", "die all");
            Assert.False(Quicksave.Exists);
        }

        [Fact]
        public void AWonRunDeletesTheCheckpointUnlessKeepAfterWin()
        {
            Do("campfire", "win 1");
            Assert.False(Quicksave.Exists);

            Plugin.KeepAfterWin.Value = true;
            Do("start 3", "campfire", "win 1");
            Assert.True(Quicksave.Exists);
        }

        [Fact]
        public void AWipeTakesTheTeamBackToTheCampfireUnderCover()
        {
            AudioListener.volume = 0.5f;
            // With ReloadOnWipe on, the wipe does not end the run, so gameOver stays false.
            Do("campfire", "die all");
            Assert.False(Character.localCharacter.gameOver);

            // The airport is reached within two seconds, already marked with the run id, covered
            // in black and muted.
            Until(() => Scene == Wipe.AirportScene, 2);
            Assert.Equal(RunManager.Instance.RunId.ToString(), Mark);
            Assert.True(Cover.Showing);
            Assert.Equal(0f, AudioListener.volume);
            Assert.Equal(Color.black, GUI.fill);

            Until(() => Scene == GameHandler.IslandScene, 3);
            Assert.DoesNotContain(Character.AllCharacters, c => c.data.dead);
            Until(() => !Cover.Showing, 2);
            // The volume returns to 0.5, the value from before the wipe, not the constructor's 1.
            Assert.Equal(0.5f, AudioListener.volume);

            // Counting from when the cover lifted, the mark is still there after 8 seconds and
            // gone by 10.5.
            Frames.Run(8);
            Assert.NotNull(Mark);
            Frames.Run(2.5f);
            Assert.Null(Mark);
        }

        [Fact]
        public void AWipeThatCannotReloadEndsTheRunAsUsual()
        {
            // The campfire's checkpoint belongs to the run before "start 3", so the reload is
            // refused and the wipe ends the run.
            Do("campfire", "start 3", "die all");
            Until(() => Character.localCharacter.gameOver, 2);
            Assert.Contains("The run ends as usual: the checkpoint is from another run.", log.ToString());
            Assert.True(Quicksave.Exists);
            Assert.Equal(GameHandler.IslandScene, Scene);

            // An airport that never starts loading ends the run once.
            static bool Skip() => false;
            var harmony = new Harmony("tests.noairport");
            // As a Harmony prefix, Skip returning false stops LoadAirportMaster's own body from
            // running.
            harmony.Patch(AccessTools.Method(typeof(GameOverHandler), nameof(GameOverHandler.LoadAirportMaster)),
                new HarmonyMethod(((Func<bool>)Skip).Method));
            try
            {
                Do("start 3", "campfire", "die all");
                Frames.Run(8);
            }
            finally
            {
                // Unpatched even when the run throws, because Harmony patches are process-wide and
                // would reach later tests.
                harmony.UnpatchAll(harmony.Id);
            }
            // Over the eight seconds, the message appears on exactly one line.
            Assert.Single(log.ToString().Split('\n'), l => l.Contains("the airport did not start loading"));
        }

        [Fact]
        public void TheReloadIsGivenUpAtTheAirportWhenNoLongerHost()
        {
            // Set beforehand so the test can see the plug-in clear it when the reload is given up.
            Quicksave.ShouldUseSaveData = true;
            Do("campfire", "die all");
            Until(() => Scene == Wipe.AirportScene, 2);
            // The player becomes a client after reaching the airport but before the island loads.
            Do("client");
            Until(() => !Cover.Showing, 1);
            Assert.Contains("staying at the airport: this player is no longer the host.", log.ToString());
            Assert.Contains("Showing the game again: staying at the airport.", log.ToString());
            Assert.False(Quicksave.ShouldUseSaveData);
            Assert.Null(Mark);
        }

        [Fact]
        public void AnotherPlayerIsCoveredWhileTheRoomIsMarked()
        {
            // As a client, a marked room and an airport load bring up the cover, and unmarking
            // lifts it after one frame.
            Do("client", "mark", "scene Airport");
            Assert.True(Cover.Showing);
            Do("unmark");
            Assert.False(Cover.Showing);

            Do("mark", "scene Airport");
            // Without an unmark, the cover still shows 14 seconds after the load but is gone 1.5
            // seconds later.
            Frames.Run(14);
            Assert.True(Cover.Showing);
            Frames.Run(1.5f);
            Assert.False(Cover.Showing);
        }
    }
}

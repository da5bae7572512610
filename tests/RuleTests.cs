/*
 * Tests single rules of the plug-in, starting from the state PluginTests' constructor sets: each
 * reason Wipe.TryReadSave gives, each condition of Wipe.TeamIsDead, CallSwap.ReplaceOne leaving
 * ambiguous code alone, and the fallback when the reload watcher has stopped.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using KeepCheckpoint.Example;
using Peak;
using Xunit;

namespace KeepCheckpoint.Tests
{
    public partial class PluginTests
    {
        [Fact]
        public void TryReadSaveRejectsEachUnusableCheckpointWithItsReason()
        {
            string runId = RunManager.Instance.RunId.ToString();
            // Asserts that the read fails and returns the reason it gave.
            string Reason(string id)
            {
                Assert.False(Wipe.TryReadSave(id, out string why));
                return why;
            }

            Assert.Equal("there is no checkpoint", Reason(runId));
            // A file exists but holds no checkpoint, so the failure changes from missing to
            // unreadable.
            System.IO.File.WriteAllText(Quicksave.FilePath, "not a checkpoint");
            Assert.Equal("the checkpoint could not be read", Reason(runId));
            // Saved during a solo run, then read back as host.
            Do("solo", "campfire", "host");
            Assert.Equal("the checkpoint is a Solo run and this is a Multiplayer run", Reason(runId));
            Do("campfire");
            // A fresh Guid never matches the saved run.
            Assert.Equal("the checkpoint is from another run", Reason(Guid.NewGuid().ToString()));
            // Only the case of the id differs, and the read succeeds, so run ids are compared
            // regardless of case.
            Assert.True(Wipe.TryReadSave(runId.ToUpperInvariant(), out _));
        }

        [Fact]
        public void TeamIsDeadOnlyForTheHostWithTheWholeTeamDeadOnTheIsland()
        {
            // With the whole team dead the result is true. Each condition below is then changed
            // alone and restored before the next.
            Character.AllCharacters.ForEach(c => c.data.dead = true);
            Assert.True(Wipe.TeamIsDead());

            Plugin.ReloadOnWipe.Value = false;
            Assert.False(Wipe.TeamIsDead());
            Plugin.ReloadOnWipe.Value = true;
            RunSettings.isMiniRun = true;
            Assert.False(Wipe.TeamIsDead());
            RunSettings.isMiniRun = false;
            Game.Play("client");
            Assert.False(Wipe.TeamIsDead());
            Game.Play("host");
            // One null entry in the list is enough to make the result false, and so is an empty
            // team.
            Character.AllCharacters.Add(null);
            Assert.False(Wipe.TeamIsDead());
            Character.AllCharacters.Clear();
            Assert.False(Wipe.TeamIsDead());
        }

        [Fact]
        public void ReplaceOneLeavesTheCodeAsItWasUnlessExactlyOneCallMatches()
        {
            MethodInfo from = ((Action)Quicksave.DestroySaveData).Method;
            MethodInfo to = ((Action<string>)DestroySaveDataPatch.Delete).Method;
            // Zero calls and two calls are both wrong counts. Each list ends with a Ret.
            foreach (int count in new[] { 0, 2 })
            {
                var code = Enumerable.Repeat(from, count).Select(m => new CodeInstruction(OpCodes.Call, m))
                    .Append(new CodeInstruction(OpCodes.Ret)).ToList();
                var result = CallSwap.ReplaceOne(code, from, to, "Here").ToList();
                // The first count instructions still call the original method.
                Assert.All(result.Take(count), i => Assert.Same(from, i.operand));
                Assert.Contains($"Here: expected one call to DestroySaveData, found {count}. Not patched", log.ToString());
            }
        }

        [Fact]
        public void AWipeWithoutARunningWatcherEndsTheRunAsUsual()
        {
            // The watcher counts as stopped when its Update has not run for a while.
            typeof(ReloadWatcher).GetField("lastFrame", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, float.NegativeInfinity);
            // The checkpoint belongs to the current run, so only the stopped watcher stands in the
            // way of a reload.
            Quicksave.Save();
            Assert.True(Game.Do("die all"));
            // The run ends at once on the wipe, with no frames needed.
            Assert.True(Character.localCharacter.gameOver);
            Assert.Contains("the reload watcher is not running; the run ends as usual.", log.ToString());
            Assert.True(Quicksave.Exists);
        }
    }
}

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace KeepCheckpoint
{
    [BepInPlugin(Guid, "KeepCheckpoint", "1.1.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This also serves as the Harmony ID.
        /// </summary>
        internal const string Guid = "quadero.peak.keepcheckpoint";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> KeepAfterWin;
        internal static ConfigEntry<bool> ReloadOnWipe;

        internal static ManualLogSource Log;

        private void Awake()
        {
            // Log is set first so that a patching failure below can be logged.
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Keep the checkpoint after a loss. When false, the game behaves as unmodded.");
            KeepAfterWin = Config.Bind("General", "KeepAfterWin", false,
                "Also keep the checkpoint after a win. Ignored when Enabled is false.");
            ReloadOnWipe = Config.Bind("General", "ReloadOnWipe", true,
                "When the whole team dies, load the checkpoint again right away instead of"
                + " ending the run, so no one has to pick Continue. Only the host's setting"
                + " matters. Ignored when Enabled is false.");

            try
            {
                // Patching runs before the components are added. When it throws, the return leaves
                // no watcher or cover running.
                new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            }
            catch (System.Exception e)
            {
                // The mod turns itself off, the save is deleted as Quicksave
                // normally would.
                Logger.LogError($"Patching failed, the checkpoint is deleted as usual: {e}");
                return;
            }

            var host = new GameObject("KeepCheckpoint");
            // The object persists across scene loads, which both components need to see
            // sceneLoaded.
            DontDestroyOnLoad(host);
            host.AddComponent<ReloadWatcher>();
            host.AddComponent<Cover>();
        }
    }

    [HarmonyPatch(typeof(Character), "RPCEndGame")]
    internal static class EndGamePatch
    {
        // Set while Quicksave.DestroySaveData runs from RPCEndGame, and cleared
        // again in a finally; read by DestroySaveDataPatch.
        [System.ThreadStatic]
        internal static bool KeepFile;

        // Swaps RPCEndGame's call to Quicksave.DestroySaveData for one that first
        // decides whether this run's checkpoint is worth keeping.
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions) =>
            CallSwap.ReplaceOne(
                instructions,
                AccessTools.Method(typeof(Peak.Quicksave), nameof(Peak.Quicksave.DestroySaveData)),
                AccessTools.Method(typeof(EndGamePatch), nameof(DestroySaveDataOnGameOver)),
                "Character.RPCEndGame");

        /// <summary>
        /// This takes the place of DestroySaveData's call, so it keeps the same shape: static, no
        /// arguments, void.
        /// </summary>
        internal static void DestroySaveDataOnGameOver()
        {
            bool keep;
            try
            {
                keep = ShouldKeep();
            }
            catch (System.Exception e)
            {
                // Never keep by guess: the game's own behaviour is to delete it.
                Plugin.Log.LogWarning($"Keep check failed, the checkpoint is deleted as usual: {e.GetType().Name}: {e.Message}");
                keep = false;
            }

            // The outer value is restored rather than false, so a nested call cannot clear a
            // caller's flag.
            bool previous = KeepFile;
            KeepFile = keep;
            try
            {
                // Inside this call, File.Delete is swapped for DestroySaveDataPatch.Delete, which
                // reads KeepFile.
                Peak.Quicksave.DestroySaveData();
            }
            finally
            {
                KeepFile = previous;
            }
        }

        private static bool ShouldKeep()
        {
            // Order matters: Enabled off overrides everything, and KeepAfterWin skips the win
            // check.
            if (!Plugin.Enabled.Value)
            {
                return false;
            }
            if (Plugin.KeepAfterWin.Value)
            {
                return true;
            }
            if (SomeoneWon())
            {
                Plugin.Log.LogInfo("Checkpoint not kept: the run was won.");
                return false;
            }
            return true;
        }

        // A failed check counts as not won, so the checkpoint is kept rather
        // than risked.
        private static bool SomeoneWon()
        {
            try
            {
                foreach (Character character in Character.AllCharacters)
                {
                    // A single winner counts as the run being won.
                    if (Character.CheckWinCondition(character))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Win check failed, keeping the checkpoint: {e.GetType().Name}: {e.Message}");
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.DestroySaveData))]
    internal static class DestroySaveDataPatch
    {
        // Replaces the one call to System.IO.File.Delete in DestroySaveData.
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions) =>
            CallSwap.ReplaceOne(
                instructions,
                AccessTools.Method(typeof(System.IO.File), nameof(System.IO.File.Delete), new[] { typeof(string) }),
                AccessTools.Method(typeof(DestroySaveDataPatch), nameof(Delete)),
                "Quicksave.DestroySaveData");

        /// <summary>
        /// This keeps the signature of File.Delete(string). Outside RPCEndGame, KeepFile is false,
        /// so the file is deleted as usual.
        /// </summary>
        internal static void Delete(string path)
        {
            if (EndGamePatch.KeepFile)
            {
                Plugin.Log.LogInfo("Checkpoint kept.");
                return;
            }
            System.IO.File.Delete(path);
        }
    }

    /// <summary>
    /// Rewrites an instruction's operand without renumbering its jumps, so it must
    /// only ever touch a call replaced one for one, never adding or removing code.
    /// Drops the patch rather than the mod when the target cannot be edited. The
    /// transpiled method then behaves as the game's own, which is what happens
    /// with the mod off.
    /// </summary>
    internal static class CallSwap
    {
        internal static System.Collections.Generic.IEnumerable<CodeInstruction> ReplaceOne(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodInfo from,
            System.Reflection.MethodInfo to,
            string where)
        {
            var all = new System.Collections.Generic.List<CodeInstruction>(instructions);
            // A method that was not found yields zero matches and falls through to the warning.
            var calls = from == null
                ? new System.Collections.Generic.List<CodeInstruction>()
                : new System.Collections.Generic.List<CodeInstruction>(
                    System.Linq.Enumerable.Where(all, i => i.Calls(from)));
            // Zero or several matches leave the code untouched rather than guessing which call to
            // replace.
            if (to == null || calls.Count != 1)
            {
                Plugin.Log.LogWarning($"{where}: expected one call to {from?.Name ?? "?"}, found {calls.Count}. Not patched; the checkpoint is deleted as usual.");
                return all;
            }
            // The replacement is static, so a plain call is set whatever opcode was there before.
            calls[0].opcode = System.Reflection.Emit.OpCodes.Call;
            calls[0].operand = to;
            return all;
        }
    }
}

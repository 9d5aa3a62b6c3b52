/*
 * Patches Bounty Board methods found by reflection so that biome tiers accept any creature killed
 * in the matching biome. The ReportKill prefix stores the victim's biome in a thread-static field,
 * and the ToServer prefix appends it to a DH_BB_Kill payload. On the server, the ServerKill prefix
 * parses that biome back, and the InTier postfix widens a failed match when the tier's biome
 * equals it. Each Begin/End pair hands the previous value through Harmony's __state, so nested
 * calls restore it.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;

namespace Dalnetra
{
    // Lets the biome contracts of the Bounty Board mod count wildlife: a kill
    // report carries the victim's biome to the server, and a tier whose biome
    // matches it accepts any creature.
    internal static class Wildlife
    {
        // Biome of the victim being reported and of the kill being judged;
        // None outside those calls.
        [ThreadStatic] private static Heightmap.Biome victimBiome;
        [ThreadStatic] private static Heightmap.Biome contractBiome;
        /// <summary>
        /// The index is the tier number: tier 0 is Meadows and tier 6 is AshLands.
        /// </summary>
        private static readonly Heightmap.Biome[] Tiers = {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands,
        };

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            var bounty = AccessTools.TypeByName("BountyBoard.Plugin");
            // Without the mod this returns silently, and only a mod that is present but lacks a
            // method logs a warning.
            if (bounty == null) return;
            var rules = AccessTools.TypeByName("BountyBoard.Rules");
            var report = AccessTools.Method(bounty, "ReportKill");
            var send = AccessTools.Method(bounty, "ToServer");
            var kill = AccessTools.Method(bounty, "ServerKill");
            var match = AccessTools.Method(rules, "InTier");
            if (report == null || send == null || kill == null || match == null)
            {
                log.LogWarning("Versão do mural incompatível com a extensão de fauna.");
                return;
            }
            // The End hooks are registered as finalizers, so they restore the field even when the
            // patched method throws.
            harmony.Patch(report, Hook("BeginReport"), null, null, Hook("EndReport"));
            harmony.Patch(send, Hook("AddBiome"));
            harmony.Patch(kill, Hook("BeginKill"), null, null, Hook("EndKill"));
            harmony.Patch(match, null, Hook("MatchBiome"));
            log.LogInfo("Fauna de Dalnetra integrada aos contratos de bioma do Bounty Board.");
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(Wildlife), name);
        }

        private static void BeginReport(Character victim, out Heightmap.Biome __state)
        {
            __state = victimBiome;
            // The Unity bool test also treats a destroyed victim as absent, which yields None.
            victimBiome = victim ? Heightmap.FindBiome(victim.transform.position) : Heightmap.Biome.None;
        }

        private static void EndReport(Heightmap.Biome __state)
        {
            victimBiome = __state;
        }

        private static void AddBiome(string rpc, ref string payload)
        {
            // A DH_BB_Kill payload carries no biome field while no victim biome is recorded.
            if (rpc == "DH_BB_Kill" && victimBiome != Heightmap.Biome.None)
                payload += "|" + (int)victimBiome;
        }

        private static void BeginKill(string payload, out Heightmap.Biome __state)
        {
            __state = contractBiome;
            contractBiome = Heightmap.Biome.None;
            if (string.IsNullOrEmpty(payload)) return;
            var parts = payload.Split('|');
            int bits;
            // Only a payload of exactly four '|' fields sets the biome, taken from the last field.
            // Otherwise it stays None, and the stock tier check alone decides.
            if (parts.Length == 4 && int.TryParse(parts[3], out bits))
                contractBiome = (Heightmap.Biome)bits;
        }

        private static void EndKill(Heightmap.Biome __state)
        {
            contractBiome = __state;
        }

        private static void MatchBiome(int tier, string prefab, ref bool __result)
        {
            // The postfix only acts when the stock check failed. An out-of-range tier, a different
            // biome or a missing scene leaves the result unchanged.
            if (__result || tier < 0 || tier >= Tiers.Length || contractBiome != Tiers[tier]
                || !ZNetScene.instance) return;
            var fauna = ZNetScene.instance.GetPrefab(prefab);
            // Any creature counts, players aside.
            __result = fauna && fauna.GetComponent<Character>() && !fauna.GetComponent<Player>();
        }
    }
}

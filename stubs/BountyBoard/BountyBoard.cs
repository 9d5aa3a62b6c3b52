// Stand-in for the Bounty Board mod (com.quad.bountyboard): open contracts by tier, each with its
// list of target prefabs. The local player's kill goes to the server as "DH_BB_Kill" with three
// `|`-separated fields, and the server counts it for each contract whose tier accepts the prefab.
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;

namespace BountyBoard
{
    [BepInPlugin("com.quad.bountyboard", "Bounty Board", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private readonly int[] kills = new int[Rules.Targets.Length];

        /// <summary>Called by the game when the local player kills a character.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReportKill(Character victim)
        {
            if (!victim || !Player.m_localPlayer) return;
            ToServer("DH_BB_Kill", victim.gameObject.name + "|" + Player.m_localPlayer.GetPlayerID() + "|1");
        }

        /// <summary>The host is its own server, so the call arrives at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToServer(string rpc, string payload)
        {
            if (rpc == "DH_BB_Kill") ServerKill(payload);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerKill(string payload)
        {
            var prefab = payload.Split('|')[0];
            for (var tier = 0; tier < kills.Length; tier++)
                if (Rules.InTier(tier, prefab))
                    Logger.LogInfo("Contrato do nível " + tier + ": " + ++kills[tier] + " abate(s), último " + prefab + ".");
        }
    }

    public static class Rules
    {
        internal static readonly string[][] Targets =
        {
            new[] { "Boar" }, new[] { "Greyling" }, new string[0], new[] { "Wolf" }, new[] { "Deathsquito" }, new[] { "Seeker" }, new string[0],
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InTier(int tier, string prefab)
        {
            return Targets[tier].Contains(prefab);
        }
    }
}

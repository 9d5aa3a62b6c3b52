/*
 * Adds a training staff item, hands out a starter kit once per world, and carries progression
 * requests between server and client over RPCs. It also patches game methods so that the local
 * player's stored Progression changes vitals, stealth, stamina costs, carry weight and skill
 * levels. Every stat patch reads state through Plugin.For, which returns null for anyone other
 * than the current local character, so other characters keep vanilla values. On the server, each
 * new connection gets a throttled Request handler that answers with Reply or PracticeReply; on
 * clients, the connection registers those two reply handlers instead. Skill gains become class
 * practice through ClassPractice, and two HUD patches re-apply the compact layout after the game
 * moves status effects and unlock messages.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Dalnetra {
  public sealed partial class Plugin {
    /// <summary>
    /// Builds a clone of the vanilla Club under the TrainingStaff name. Awake subscribes this
    /// method to OnVanillaPrefabsAvailable; it unsubscribes only once AddItem accepts the item, and
    /// stays subscribed when AddItem refuses it.
    /// </summary>
    private void RegisterTrainingStaff() {
      CustomItem staff = new CustomItem(TrainingStaff, "Club");
      // m_shared is the item definition on the cloned prefab, so the edits below shape every staff
      // spawned from it.
      ItemDrop.ItemData.SharedData data = staff.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
      data.m_name = "Bastão rúnico de treino";
      data.m_description = "Um bastão de madeira entalhado com runas. Golpes corpo a corpo treinam magia elemental.";
      // Hits with the staff raise Elemental Magic, and those raises are what the RaiseSkill
      // postfix sees.
      data.m_skillType = Skills.SkillType.ElementalMagic;
      data.m_damages.m_blunt = 4f;
      data.m_damages.m_fire = 2f;
      data.m_maxQuality = 1;
      if (ItemManager.Instance.AddItem(staff))
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterTrainingStaff;
    }

    /// <summary>
    /// Delivery progress lives in the player's m_customData under a key holding the world UID as 16
    /// hex digits, so each world keeps its own count. The count is the number of items already
    /// handed over: item 0 is the role's weapon and every later one is a wood arrow. Receive calls
    /// this on each sheet that has a role, and once the count reaches the target the loop does
    /// nothing.
    /// </summary>
    private void DeliverStarterKit(Player player, int role) {
      if (!player || player.IsDead() || player.InIntro() || !ObjectDB.instance) return;
      string key = "br.dalnetra.rpg.kit." + session.GetWorldUID().ToString("X16");
      int given = 0;
      string value;
      // A missing key leaves given at 0 and value null. A stored value that does not parse as an
      // integer ends the call without delivering anything.
      if (player.m_customData.TryGetValue(key, out value) && !int.TryParse(value, out given)) return;
      // Ranger (role 3) gets a target of 21, which is the bow plus 20 arrows; every other role
      // gets only its weapon, so the target is 1.
      int target = role == 3 ? 21 : 1;
      Inventory inventory = player.GetInventory();
      while (given < target) {
        string item = given == 0 ? StarterWeapons[role] : "ArrowWood";
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        // The code checks that the prefab exists and that the item fits before adding it. On any
        // failure it leaves the saved count as it is and posts a notice, so the next Receive picks
        // up from that item.
        if (!prefab || !inventory.CanAddItem(prefab, 1) || inventory.AddItem(item, 1, 1, 0, 0L, "", false, false) == null) {
          notice = "Kit inicial pendente. A entrega será tentada novamente quando houver espaço.";
          return;
        }
        // The count is saved after each item, so an interrupted delivery resumes where it stopped:
        // after the bow the value is "1", and it reaches "21" after the last arrow.
        player.m_customData[key] = ++given + "";
      }
      // value is the count stored before this call. When it already equalled the target, nothing
      // was delivered and no message is shown; a first-time Warrior with value null reaches "1"
      // and gets the message.
      if (value != target + "") {
        player.Message(MessageHud.MessageType.TopLeft, "Kit de " + Roles[role] + " recebido.");
      }
    }


    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class Connections {
      /// <summary>
      /// On the server, each connection gets its own closure, so nextRequest and nextTraining
      /// throttle each peer separately. The early return means the server never registers the
      /// client-side reply handlers.
      /// </summary>
      private static void Postfix(ZNet __instance, ZNetPeer peer) {
        if (__instance.IsServer()) {
          float nextRequest = 0f, nextTraining = 0f;
          peer.m_rpc.Register<int, int>(Request, (ZRpc rpc, int branch, int target) => {
            // Branches at or above PracticeBranch are practice reports. Lower ones are ordinary
            // sheet requests, such as -2 for a sync, -1 for a class choice, or a node index for a
            // purchase.
            bool practice = branch >= Progression.PracticeBranch;
            float now = Time.realtimeSinceStartup;
            // Requests that come before the peer is ready or during its cooldown are dropped
            // without a reply. Practice is limited to one every PracticeInterval (2 s), and other
            // requests to one every 0.12 s.
            if (!peer.IsReady() || now < (practice ? nextTraining : nextRequest)) return;
            if (practice) nextTraining = now + PracticeInterval; else nextRequest = now + .12f;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            long id = peer.m_playerID;
            // When the peer reports no player ID, the code falls back to the ID stored on the
            // character ZDO, but only if this peer owns that ZDO.
            if (id == 0 && zdo != null && zdo.GetOwner() == peer.m_uid) id = zdo.GetLong(ZDOVars.s_playerID);
            // The account comes from the socket host name. An empty name or "0" is rejected, so
            // the sheet file is never keyed to a blank account.
            string account = peer.m_socket.GetHostName();
            if (id == 0 || string.IsNullOrEmpty(account) || account == "0") return;
            string encoded = Plugin.Current.Handle(account, id, branch, target);
            // The reply carries the player ID so that the client can compare it against its own
            // current character.
            rpc.Invoke(practice ? PracticeReply : Reply, id, encoded);
          });
          return;
        }
        // A reply is accepted only when the ZNet that registered the handler is still the active
        // one, the reply came through the server RPC, and the ID matches the current character.
        // Replies that arrive after a world or character change are ignored.
        peer.m_rpc.Register<long, string>(Reply, (ZRpc rpc, long id, string encoded) => {
          if (ZNet.instance == __instance && rpc == __instance.GetServerRPC() && id == Plugin.Current.character)
            Plugin.Current.Receive(encoded);
        });
        peer.m_rpc.Register<long, string>(PracticeReply, (ZRpc rpc, long id, string encoded) => {
          if (ZNet.instance == __instance && rpc == __instance.GetServerRPC() && id == Plugin.Current.character)
            Plugin.Current.ReceivePractice(encoded);
        });
      }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    private static class ClassPractice {
      /// <summary>
      /// ___m_player is the Skills owner. Practice is skipped when there is no sheet, the gain is
      /// not positive, the skill does not train the role, the level is already at maximum, the
      /// player is dead, or a sheet request is still waiting for its reply.
      /// </summary>
      private static void Postfix(Player ___m_player, Skills.SkillType skillType, float factor) {
        Progression state = Plugin.For(___m_player);
        if (state == null || factor <= 0f || !Progression.TrainsClass(state.Role, skillType) || state.Level == Progression.MaxLevel || ___m_player.IsDead() || Plugin.Current.pending) return;
        float now = Time.realtimeSinceStartup;
        if (now < Plugin.Current.nextPractice) return;
        // The client waits PracticeInterval + 0.1 s, or 2.1 s, between reports, which keeps it
        // outside the server's 2 s window for practice.
        Plugin.Current.nextPractice = now + PracticeInterval + .1f;
        // The skill's enum value is added to PracticeBranch so that the handler can tell which
        // skill was trained; the current Experience goes along as the target.
        int branch = Progression.PracticeBranch + (int)skillType;
        // A host has no server RPC to call, so it runs Handle directly under the account "local"
        // and feeds the result to ReceivePractice.
        if (Plugin.Current.session.IsServer()) Plugin.Current.ReceivePractice(Plugin.Current.Handle("local", Plugin.Current.character, branch, state.Experience));
        else {
          ZRpc rpc = Plugin.Current.session.GetServerRPC();
          if (rpc != null) rpc.Invoke(Request, branch, state.Experience);
        }
      }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    private static class Vitals {
      /// <summary>
      /// Adds flat amounts to the maximum vitals. For example, a Warrior with Ranks[0] = 2 and
      /// Ranks[12] = 1 gets 20 + 10 + 12 = +42 health.
      /// </summary>
      private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr) {
        Progression state = Plugin.For(__instance);
        if (state == null) return;
        hp += (state.Role == 1 ? 20 : 0) + 5 * state.Ranks[0] + 12 * state.Ranks[12];
        stamina += (state.Role == 3 ? 20 : 0) + 5 * state.Ranks[2] + 12 * state.Ranks[14];
        eitr += (state.Role == 2 ? 32 : 0) + 5 * state.Ranks[3] + 14 * state.Ranks[15];
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStealth")]
    private static class Stealth {
      /// <summary>
      /// Visibility is scaled down by a single multiplier. A Shadow (role 4) with Ranks[1] = 2 and
      /// Ranks[13] = 1 gets 1 − 0.16 − 0.22 − 0.12 = 0.50, which halves its stealth value.
      /// </summary>
      private static void Postfix(Character ___m_character, ref float stealth) {
        Progression state = Plugin.For(___m_character as Player);
        if (state != null)
          stealth *= 1f - .08f * state.Ranks[1] - (state.Role == 4 ? .22f : 0f) - .12f * state.Ranks[13];
      }
    }

    /// <summary>
    /// Snapshot of a RectTransform's anchors, pivot, size, position and scale, taken before the
    /// compact HUD changes it so that RestoreHud can put it back. Restore skips transforms that
    /// have since been destroyed.
    /// </summary>
    private sealed class Layout {
      public readonly RectTransform Rect;
      private readonly Vector2 min, max, pivot, size, pos;
      private readonly Vector3 scale;
      public Layout(RectTransform r) { Rect = r; min = r.anchorMin; max = r.anchorMax; pivot = r.pivot; size = r.sizeDelta; pos = r.anchoredPosition; scale = r.localScale; }
      public void Restore() { if (!Rect) return; Rect.anchorMin = min; Rect.anchorMax = max; Rect.pivot = pivot; Rect.sizeDelta = size; Rect.anchoredPosition = pos; Rect.localScale = scale; }
    }

    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    private static class StatusFlow {
      /// <summary>
      /// The status list root is pinned to the top-left. After the game lays out the entries, each
      /// x becomes positive so the list grows to the right. RestoreHud makes every x negative
      /// again.
      /// </summary>
      private static void Postfix(Hud __instance, System.Collections.Generic.List<RectTransform> ___m_statusEffects) {
        if (!Plugin.Current || Plugin.Current.scaledHud != __instance) return;
        foreach (RectTransform r in ___m_statusEffects) if (r) {
          Vector2 p = r.anchoredPosition;
          r.anchoredPosition = new Vector2(Mathf.Abs(p.x), p.y);
        }
      }
    }

    [HarmonyPatch(typeof(MessageHud), "UpdateUnlockMsg")]
    private static class UnlockFlow {
      /// <summary>
      /// Unlock messages are stacked below noticeAnchor at the top right, 60 units apart, at 0.64
      /// scale. Each one's layout is saved the first time it appears. With a label preferredHeight
      /// of 40 the offset is max(44, 31.2 + 18) = 49.2, so the first message sits 49.2 below the
      /// anchor and the second 109.2 below it.
      /// </summary>
      private static void Postfix(System.Collections.Generic.List<GameObject> ___m_unlockMessages) {
        Plugin plugin = Plugin.Current;
        if (!plugin || !plugin.scaledHud || !plugin.messageRoot) return;
        int stack = 0;
        foreach (GameObject item in ___m_unlockMessages) {
          if (!item) continue;
          RectTransform r = (RectTransform)item.transform;
          if (!plugin.unlocks.ContainsKey(r)) plugin.unlocks.Add(r, new Layout(r));
          float height = Mathf.Max(44f, plugin.messageLabel.preferredHeight * .78f + 18f);
          Pin(r, TopRight, TopRight, plugin.noticeAnchor + new Vector2(0f, -(height + 60 * stack++)));
          r.localScale = Vector3.one * .64f;
        }
        // Once more than 24 entries have built up, keys whose objects are gone are removed. The
        // loop walks a copy of the keys because a Dictionary cannot be changed while it is being
        // enumerated.
        if (plugin.unlocks.Count > 24) foreach (RectTransform key in new System.Collections.Generic.List<RectTransform>(plugin.unlocks.Keys)) if (!key) plugin.unlocks.Remove(key);
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyBlockStaminaUsage")]
    private static class ModifyBlockStaminaUsageBonus {
      private static void Postfix(Character ___m_character, ref float staminaUse) {
        Progression state = Plugin.For(___m_character as Player);
        // For example, a Warrior with Ranks[4] = 2 pays 1 − 0.16 − 0.20 = 0.64 of the normal block
        // stamina.
        if (state != null) staminaUse *= 1f - .08f * state.Ranks[4] - (state.Role == 1 ? .20f : 0f);
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifySneakStaminaUsage")]
    private static class ModifySneakStaminaUsageBonus {
      private static void Postfix(Character ___m_character, ref float staminaUse) {
        Progression state = Plugin.For(___m_character as Player);
        // Each rank of node 5 takes 10% off sneak stamina, so 3 ranks leave 0.70.
        if (state != null) staminaUse *= 1f - .10f * state.Ranks[5];
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyDodgeStaminaUsage")]
    private static class ModifyDodgeStaminaUsageBonus {
      private static void Postfix(Character ___m_character, ref float staminaUse) {
        Progression state = Plugin.For(___m_character as Player);
        // For example, a Shadow with Ranks[9] = 1 pays 1 − 0.08 − 0.18 = 0.74 of the dodge cost.
        if (state != null) staminaUse *= 1f - .08f * state.Ranks[9] - (state.Role == 4 ? .18f : 0f);
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
    private static class ModifyRunStaminaDrainBonus {
      private static void Postfix(Character ___m_character, ref float drain) {
        Progression state = Plugin.For(___m_character as Player);
        // A Ranger with no ranks in node 10 still gets 0.90 of the run drain.
        if (state != null) drain *= 1f - .08f * state.Ranks[10] - (state.Role == 3 ? .10f : 0f);
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    private static class ModifyStaminaRegenBonus {
      private static void Postfix(Character ___m_character, ref float staminaMultiplier) {
        Progression state = Plugin.For(___m_character as Player);
        // Each rank of node 8 adds 6% to the regen multiplier, so 2 ranks give ×1.12.
        if (state != null) staminaMultiplier *= 1f + .06f * state.Ranks[8];
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
    private static class ModifyEitrRegenBonus {
      private static void Postfix(Character ___m_character, ref float eitrMultiplier) {
        Progression state = Plugin.For(___m_character as Player);
        // For example, a Mage with Ranks[7] = 2 gets 1 + 0.20 + 0.15 = ×1.35 eitr regen.
        if (state != null) eitrMultiplier *= 1f + .10f * state.Ranks[7] + (state.Role == 2 ? .15f : 0f);
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyMaxCarryWeight")]
    private static class Pack {
      private static void Postfix(Character ___m_character, ref float limit) {
        Progression state = Plugin.For(___m_character as Player);
        // Each rank of node 6 adds 15 carry weight.
        if (state != null) limit += 15 * state.Ranks[6];
      }
    }

    [HarmonyPatch(typeof(SEMan), "ModifySkillLevel")]
    private static class SkillLevels {
      /// <summary>
      /// These bonuses change the effective skill level without touching the stored skill. For
      /// example, a Ranger with Ranks[18] = 3 gets 15 + 10 = +25 in Bows; Bows also has its own +10
      /// role line, and the two add together.
      /// </summary>
      private static void Postfix(Character ___m_character, Skills.SkillType skill, ref float level) {
        Progression state = Plugin.For(___m_character as Player);
        if (state == null) return;
        if (skill == Skills.SkillType.Blocking) level += 5 * state.Ranks[16];
        if (skill == Skills.SkillType.Knives) level += 5 * state.Ranks[17];
        if (skill == Skills.SkillType.Bows) level += 5 * state.Ranks[18];
        if (skill == Skills.SkillType.BloodMagic) level += 5 * state.Ranks[19];
        if (skill == Skills.SkillType.ElementalMagic) level += 3 * state.Ranks[11] + (state.Role == 2 ? 8 : 0);
        if (state.Role == 1 && skill == Skills.SkillType.Swords) level += 8f;
        if (state.Role == 3 && (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows)) level += 10f;
        if (state.Role == 4 && skill == Skills.SkillType.Knives) level += 10f;
      }
    }
  }
}

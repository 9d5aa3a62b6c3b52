// Stand-in for the Crucible UI mod (com.meadworks.crucible.ui): each frame it moves the game's
// message label into its own notice column, wraps the notice, and sizes a plate behind it from
// NoticePlate; RestoreColumn puts the label back where it was.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnityEngine;

namespace ExtraPotions.Meadworks.Crucible.UI {
  [BepInPlugin("com.meadworks.crucible.ui", "Crucible UI", "1.0.0")]
  public sealed class CruciblePlugin : BaseUnityPlugin {
    private float plateLeft = float.NaN;
    private RectTransform plateIcon;

    private void Update() {
      MessageHud hud = MessageHud.instance;
      if (!hud) return;
      KitNativeMenus.PlaceRow(hud);
      var wrapping = hud.m_messageText.GetComponent<KitNativeNotices.NoticeWrapping>();
      if (!wrapping) (wrapping = hud.m_messageText.gameObject.AddComponent<KitNativeNotices.NoticeWrapping>()).text = hud.m_messageText;
      wrapping.Refresh();
      if (!KitNativeMenus.NoticePlate(hud.m_messageText, out float left, out RectTransform icon) || (left == plateLeft && icon == plateIcon)) return;
      plateLeft = left;
      plateIcon = icon;
      Logger.LogInfo(FormattableString.Invariant($"Placa do aviso: borda esquerda {left:0.#}, ícone {(icon ? icon.gameObject.name : "nenhum")}."));
    }
  }

  public static class KitNativeMenus {
    private static RectTransform column, label;
    private static Transform home;
    private static Vector2[] saved;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PlaceRow(MessageHud hud) {
      if (!column || column.parent != hud.transform) {
        column = (RectTransform)new GameObject("Crucible notices", typeof(RectTransform)).transform;
        column.SetParent(hud.transform, false);
        column.anchorMin = column.anchorMax = column.pivot = new Vector2(.5f, 1f);
        column.anchoredPosition = new Vector2(0f, -60f);
        column.sizeDelta = new Vector2(420f, 200f);
      }
      RectTransform text = hud.m_messageText.rectTransform;
      if (text.parent != column) {
        label = text;
        home = text.parent;
        saved = new[] { text.anchorMin, text.anchorMax, text.pivot, text.anchoredPosition };
        text.SetParent(column, false);
      }
      text.anchorMin = text.anchorMax = text.pivot = new Vector2(.5f, 1f);
      text.anchoredPosition = new Vector2(0f, -10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RestoreColumn() {
      if (!label || !column || label.parent != column) return;
      label.SetParent(home, false);
      label.anchorMin = saved[0];
      label.anchorMax = saved[1];
      label.pivot = saved[2];
      label.anchoredPosition = saved[3];
    }

    /// <summary>The plate starts 16 units left of the label, in world space; the game's label has no icon of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool NoticePlate(TMP_Text text, out float left, out RectTransform icon) {
      RectTransform r = text.rectTransform;
      left = r.TransformPoint(new Vector3(r.rect.xMin - 16f, 0f)).x;
      icon = null;
      return true;
    }
  }

  public static class KitNativeNotices {
    public sealed class NoticeWrapping : MonoBehaviour {
      public TMP_Text text;

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void Refresh() {
        text.textWrappingMode = TextWrappingModes.Normal;
        text.alignment = TextAlignmentOptions.Center;
        text.rectTransform.sizeDelta = new Vector2(400f, text.preferredHeight);
      }
    }
  }
}

// Stand-in for the one member of HarmonyX, the Harmony that the mod loader ships, that Lib.Harmony lacks.
namespace HarmonyLib {
  public static class HarmonyX {
    /// <summary>Removes every patch made through this Harmony instance.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
  }
}

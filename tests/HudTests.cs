/*
 * Drives the mod through the World harness, whose Run takes text commands and returns what they
 * print, including one line per HUD element with its parent, position, anchors, pivot, size and
 * scale. The first two tests compare those lines before and after the compact HUD is switched on,
 * after a restart, and after it is switched off again; they also check that the choice is saved in
 * the config file. The last test feeds hand-built meshes straight to CompassMesh, with no world.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Dalnetra.Tests.World;

namespace Dalnetra.Tests;

public class HudTests {
  // "Ativar HUD compacto" while the panel shows the class cards.
  public const string HudButton = "click 400 945";

  [Fact]
  public void J9_CompactHudMovesEachElementKeepsTheChoiceAndPutsEverythingBack() {
    using var world = new World();
    // before is the layout the game builds on its own; the final Assert.Equal requires that
    // switching off puts every line back exactly as it was.
    string before = world.Run("wait 0.1", "hud");
    world.Run("screen", HudButton, "wait 0.1");
    Assert.Contains("HUDCompacto = true", world.ConfigFile);
    string compact = world.Run("hud");
    foreach (string line in new[] {
      "HotKeyBar under hudroot: position (-220.32, 74) anchors (0.5, 0)-(0.5, 0) pivot (0, 1) size (620, 80) scale (0.72, 0.72, 0.72)",
      "healthpanel under hudroot: position (120, 120) anchors (0, 0)-(0, 0) pivot (0, 0) size (100, 100) scale (0.84, 0.84, 0.84)",
      "GuardianPower under hudroot: position (40, 240) anchors (0, 0)-(0, 0) pivot (0, 0) size (80, 80) scale (0.84, 0.84, 0.84)",
      "StatusEffects under hudroot: position (60, -12) anchors (0, 1)-(0, 1) pivot (1, 1) size (40, 40) scale (0.57, 0.57, 0.57)",
      "Wet under StatusEffects: position (46, 0)",
      "map under Dalnetra • bússola", "pin_name_root under Dalnetra • bússola", "wind_marker under map: position (-51, -51)",
      "biome under small: position (0, -12) anchors (0.5, 1)-(0.5, 1) pivot (0.5, 1)",
      "TopLeftMessage under MessageHud: position (-20, -255) anchors (1, 1)-(1, 1) pivot (1, 1) size (294, 100) scale (0.78, 0.78, 0.78)",
      "text under TopLeftMessage: position (-9, -6) anchors (1, 1)-(1, 1) pivot (1, 1) size (252, 100)",
      "map frame round sprite 192px Simple, map image maskable False, biome Center, message TopRight Normal",
      "map mesh 65 vertices, 64 triangles, first at (0, 0, 0)",
    }) Assert.Contains(line, compact);
    // The restart keeps the config file, so the hotbar's 0.72 scale shows the saved choice being
    // applied again at startup, before any click.
    world.Restart();
    Assert.Contains("scale (0.72, 0.72, 0.72)", world.Run("wait 0.1", "hud"));
    world.Run("screen", HudButton, "wait 0.1");
    Assert.Equal(before, world.Run("hud"));
    Assert.Contains("HUDCompacto = false", world.ConfigFile);
  }

  [Fact]
  public void UnlockMessagesStackUnderTheNoticeAndGoBack() {
    using var world = new World();
    world.Run("screen", HudButton, Ranger, Confirm, "wait 0.2");
    string compact = world.Run("hud");
    // Without the compact HUD, the stub places queued messages at -200 - 60 × index, which gives
    // -200 and -260 as the back run shows; here they sit 99 units lower, at -299 and -359, while
    // keeping the 60-unit step and getting the 0.64 scale.
    Assert.Contains("Arco rudimentar under MessageHud: position (-20, -299) anchors (1, 1)-(1, 1) pivot (1, 1) size (300, 50) scale (0.64, 0.64, 0.64)", compact);
    Assert.Contains("Flecha de madeira under MessageHud: position (-20, -359) anchors (1, 1)-(1, 1) pivot (1, 1) size (300, 50) scale (0.64, 0.64, 0.64)", compact);
    // After this click both messages are back at the stub's own places and at scale 1, so the
    // mod's moves on messages are undone too.
    string back = world.Run("click 400 990", "hud");
    Assert.Contains("Arco rudimentar under MessageHud: position (-20, -200) anchors (1, 1)-(1, 1) pivot (1, 1) size (300, 50) scale (1, 1, 1)", back);
    Assert.Contains("Flecha de madeira under MessageHud: position (-20, -260)", back);
  }

  [Fact]
  public void CompassMesh_TurnsAQuadIntoADiscCentreFirstAndLeavesOtherMeshes() {
    var effect = new GameObject("map", typeof(RectTransform), typeof(CompassMesh)).GetComponent<CompassMesh>();
    // Builds the corners in the order (0,0), (0,1), (1,1), (1,0), scaled to a 100 by 50 rect with
    // uv running 0 to 1; with 3 corners the bottom-right one is left out.
    static VertexHelper Mesh(int corners) {
      var mesh = new VertexHelper();
      for (int i = 0; i < corners; i++) {
        float x = i >= 2 ? 1f : 0f, y = i == 1 || i == 2 ? 1f : 0f;
        mesh.AddVert(new UIVertex { position = new Vector3(100f * x, 50f * y), uv0 = new Vector4(x, y, 0f, 0f) });
      }
      return mesh;
    }
    VertexHelper disc = Mesh(4);
    effect.ModifyMesh(disc);
    // 65 vertices are the centre plus 64 rim points, and 192 indices are 64 triangles of 3.
    Assert.Equal((65, 192), (disc.currentVertCount, disc.currentIndexCount));
    UIVertex centre = default, rim = default, top = default;
    disc.PopulateUIVertex(ref centre, 0);
    disc.PopulateUIVertex(ref rim, 1);
    disc.PopulateUIVertex(ref top, 17);
    // The centre lies in the middle of the 100 by 50 quad, at (50, 25), with uv (0.5, 0.5).
    Assert.Equal((50f, 25f, .5f, .5f), (centre.position.x, centre.position.y, centre.uv0.x, centre.uv0.y));
    // Rim point 0 is at angle zero, which is the middle of the right edge.
    Assert.Equal((100f, 25f, 1f), (rim.position.x, rim.position.y, rim.uv0.x));
    // Vertex 17 is rim point 16 of 64, a quarter turn on, so y = 25 + 25 = 50 at the top edge,
    // checked to 3 decimal places.
    Assert.Equal(50f, top.position.y, 3);
    VertexHelper triangle = Mesh(3);
    effect.ModifyMesh(triangle);
    Assert.Equal(3, triangle.currentVertCount);
    // Once the effect is disabled, IsActive is false, so even a 4-vertex quad must come through
    // unchanged.
    effect.enabled = false;
    VertexHelper quad = Mesh(4);
    effect.ModifyMesh(quad);
    Assert.Equal(4, quad.currentVertCount);
    // The stub keeps every MonoBehaviour in one static list; Destroy takes this one out so it does
    // not reach other tests.
    UnityEngine.Object.Destroy(effect.gameObject);
  }
}

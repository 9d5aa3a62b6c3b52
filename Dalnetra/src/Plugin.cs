/*
 * BepInEx plugin that owns the client's progression sheet and its in-game window, plus an optional
 * compact HUD. Update follows the current world and character, resets per-character state when
 * either changes, and polls with a sync request on a timer. Send, Handle, Receive and
 * ReceivePractice carry Progression as encoded strings, and Handle runs on the server against a
 * file per world, account and character. OnGUI draws either a short XP strip or the full window,
 * which shows class cards or the 20-node talent tree. LateUpdate applies the compact HUD once per
 * Hud and keeps it aligned each frame, saving original layouts so that RestoreHud can undo
 * everything when the option is off, the Hud changes, or the plugin is destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Dalnetra {
  [BepInDependency("com.quad.bountyboard", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInPlugin("br.dalnetra.rpg", "ZendeTor", "1.3.0")]
  [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("com.meadworks.crucible.ui", BepInDependency.DependencyFlags.SoftDependency)]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
  public sealed partial class Plugin : BaseUnityPlugin {
    internal const string Id = "br.dalnetra.rpg";
    /// <summary>
    /// RPC names registered by the server and by clients; a request and its reply only meet when
    /// both sides use the same strings.
    /// </summary>
    private const string Request = Id + ".pedido.v3";
    private const string Reply = Id + ".ficha.v3";
    private const string PracticeReply = Id + ".treino.v3";
    /// <summary>
    /// Used as the server's per-peer practice cooldown, and plus 0.1 s as the client's own spacing
    /// between reports.
    /// </summary>
    private const float PracticeInterval = 2f;
    private const string TrainingStaff = "DalnetraTrainingStaff";
    /// <summary>
    /// Role-indexed tables run from 1 to 4. Slot 0 is empty because role 0 means that no class has
    /// been chosen yet.
    /// </summary>
    private static readonly string[] StarterWeapons = {
      "", "Club", TrainingStaff, "Bow", "KnifeFlint",
    };
    private static readonly string[] StarterNames = {
      "", "clava", "bastão rúnico de treino", "arco rudimentar e 20 flechas de madeira", "faca de pederneira",
    };
    private static readonly string[] Roles = { "", "Guerreiro", "Mago", "Ranger", "Sombra" };
    private static readonly string[] Practices = {
      "", "Espadas, clavas, armas de haste e bloqueio", "Magia elemental e magia de sangue", "Arcos e bestas", "Facas e furtividade",
    };
    private static readonly string[] Benefits = {
      "",
      "+20 de vida\n−20% de vigor ao bloquear\n+8 em espadas",
      "+32 de eitr\n+15% de regeneração de eitr\n+8 em magia elemental",
      "+20 de vigor\n−10% de vigor ao correr\n+10 em arcos e bestas",
      "−22% de visibilidade ao espreitar\n−18% de vigor ao esquivar\n+10 em facas",
    };
    private static readonly string[] Arms = { "Sobrevivência", "Ocultação", "Exploração", "Magia" };
    /// <summary>
    /// Indexed by talent node 0–19, where node % 4 picks the arm and node / 4 the row (root, two
    /// forks, advanced, mastery). The numbers in Effects match the multipliers in the patch
    /// postfixes.
    /// </summary>
    private static readonly string[] Names = {
      "Raiz vital", "Penumbra", "Fôlego", "Centelha", "Baluarte", "Passo leve", "Alforje", "Fluxo rúnico", "Recobro", "Evasão",
      "Travessia", "Sintonia", "Carvalho", "Véu lunar", "Horizonte", "Estrela-guia", "Guarda", "Lâmina sutil", "Mira firme", "Pacto vital",
    };
    private static readonly string[] Effects = {
      "+5 de vida máxima", "−8% de visibilidade ao espreitar", "+5 de vigor máximo", "+5 de eitr máximo",
      "−8% de custo de vigor ao bloquear", "−10% de custo de vigor ao espreitar", "+15 de capacidade de carga", "+10% de regeneração de eitr",
      "+6% de regeneração de vigor", "−8% de custo de vigor ao esquivar", "−8% de custo de vigor ao correr", "+3 em magia elemental",
      "+12 de vida máxima", "−12% de visibilidade ao espreitar", "+12 de vigor máximo", "+14 de eitr máximo",
      "+5 em bloqueio", "+5 em facas", "+5 em arcos", "+5 em magia de sangue",
    };
    private static readonly Color Ink = new Color(.025f, .06f, .072f, .99f);
    private static readonly Color Panel = new Color(.055f, .105f, .118f);
    private static readonly Color Gold = new Color(.93f, .78f, .52f);
    private static readonly Color Muted = new Color(.72f, .79f, .78f);
    private static readonly Color LineColor = new Color(.26f, .33f, .33f);
    /// <summary>
    /// Indexed by arm in the tree and by role − 1 elsewhere.
    /// </summary>
    private static readonly Color[] Colors = {
      new Color(.89f, .6f, .42f), new Color(.59f, .74f, .96f), new Color(.5f, .83f, .63f), new Color(.77f, .64f, .93f),
    };
    /// <summary>
    /// Center of the talent tree in window coordinates; Point offsets every node from it.
    /// </summary>
    private static readonly Vector2 Origin = new Vector2(312f, 295f);
    /// <summary>
    /// Each arm root node arm branches to nodes arm + 4 and arm + 8, and both of those lead into
    /// advanced node 12 + arm.
    /// </summary>
    private static readonly int[] Forks = { 4, 8 };
    /// <summary>
    /// Static patches reach the live instance through this field; it is null before Awake and after
    /// OnDestroy.
    /// </summary>
    internal static Plugin Current;
    private readonly Harmony harmony = new(Id);
    private ConfigEntry<bool> compact;
    private ConfigEntry<Key> menuKey;
    /// <summary>
    /// session and character record the world and player that state belongs to, and For and the
    /// reply handlers check against them.
    /// </summary>
    private ZNet session;
    private long character;
    private Progression state;
    private bool open, pending, prompted;
    private string notice = "";
    /// <summary>
    /// nextSync and practiceVisibleUntil use unscaled time, while nextPractice uses
    /// realtimeSinceStartup, the same clock as the server's throttle.
    /// </summary>
    private float nextSync, nextPractice, practiceVisibleUntil;
    private int selectedRole, selectedNode;
    private Texture2D atlas, disc;
    private Texture2D chart;
    private GUIStyle textStyle;
    private Hud scaledHud;
    private RectTransform hotbarRoot;
    private RectTransform mapRoot, maskRect, mapGraphic, namesRoot, messageRoot;
    private int mapOrder, namesOrder;
    private CompassMesh meshEffect;
    private Sprite compass, oldSprite;
    private Image frame;
    private RawImage terrain;
    private bool terrainMaskable;
    private TMP_Text biomeLabel;
    private TextAlignmentOptions biomeAlign;
    private Image.Type frameType;
    private Color frameColor;
    private TextAlignmentOptions messageAlign;
    private TextWrappingModes messageWrap;
    private TMP_Text messageLabel;
    private Image messageIcon;
    private Action releaseNoticeColumn;
    private readonly List<Layout> layouts = new();
    private readonly Dictionary<RectTransform, Layout> unlocks = new();
    private readonly Vector3[] mapCorners = new Vector3[4];
    private Vector2 noticeAnchor;

    private void Awake() {
      Current = this;
      compact = Config.Bind("Interface", "HUDCompacto", false, "Compacta os indicadores de vida, poder e efeitos.");
      menuKey = Config.Bind("Interface", "Tecla", Key.Home, "Abrir a ficha de Dalnetra.");
      // A saved F8 binding is replaced with Home.
      if (menuKey.Value == Key.F8) menuKey.Value = Key.Home;
      PrefabManager.OnVanillaPrefabsAvailable += RegisterTrainingStaff;
      harmony.PatchAll(typeof(Plugin).Assembly);
      InstallNoticeLayout();
      Wildlife.Install(harmony, Logger);
      Logger.LogInfo("ZendeTor 1.3.0 carregado.");
    }

    /// <summary>
    /// Closing the panel first releases any input block it holds. The textures were created at
    /// runtime, and the compass sprite's texture is destroyed along with the sprite.
    /// </summary>
    private void OnDestroy() {
      PrefabManager.OnVanillaPrefabsAvailable -= RegisterTrainingStaff;
      ShowPanel(false); RestoreHud();
      if (atlas) Destroy(atlas);
      if (disc) Destroy(disc);
      if (chart) Destroy(chart);
      if (compass) { Destroy(compass.texture); Destroy(compass); }
      harmony.UnpatchSelf();
      Current = null;
    }

    private static readonly string[] BossKeys = {
      "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
      "defeated_goblinking", "defeated_queen", "defeated_fader",
    };

    /// <summary>
    /// Runs on the server or host for every request. The budget passed on is 3 plus one for each
    /// boss key set in the world, so 3 with none and 10 with all seven. Any exception is logged and
    /// becomes an empty reply, which the client reads as a failed read.
    /// </summary>
    private string Handle(string account, long id, int branch, int target) {
      try {
        // The budget is passed to CharacterStore.Process along with the request, and the resulting
        // sheet is encoded into the reply string.
        int budget = Progression.InitialPoints;
        foreach (string key in BossKeys) if (ZoneSystem.instance.GetGlobalKey(key)) budget++;
        // Sheets live under the BepInEx config folder; PathFor builds the file from the world UID,
        // account and player ID, so the same character gets a separate sheet in each world.
        string root = Path.Combine(Paths.ConfigPath, "ZendeTor", "fichas");
        string path = CharacterStore.PathFor(root, ZNet.instance.GetWorldUID(), account, id);
        return CharacterStore.Process(path, budget, branch, target).Encode();
      } catch (Exception ex) { Logger.LogError("Erro ao acessar a ficha de Dalnetra: " + ex); return ""; }
    }

    /// <summary>
    /// Branch conventions: -2 syncs, -1 picks the class given in target, 0–19 buys a node up to
    /// rank target, and PracticeBranch + skill reports practice with the current Experience.
    /// pending turns off the purchase buttons until Receive runs. Pushing nextSync 3 s ahead stops
    /// Update from polling meanwhile and also retries when no reply comes or no server RPC exists.
    /// </summary>
    private void Send(int branch, int target) {
      pending = true;
      nextSync = Time.unscaledTime + 3f;
      // A host answers itself by running Handle under the account "local".
      if (session.IsServer()) { Receive(Handle("local", character, branch, target)); return; }
      ZRpc rpc = session.GetServerRPC();
      if (rpc != null) rpc.Invoke(Request, branch, target);
    }

    private void Receive(string encoded) {
      pending = false;
      // An empty string is Handle's failure reply; the next sync is put off for 10 s.
      if (string.IsNullOrEmpty(encoded)) {
        notice = "O servidor não conseguiu acessar sua ficha.";
        nextSync = Time.unscaledTime + 10f;
        return;
      }
      Progression received = Progression.Decode(encoded);
      // The "class registered" notice appears only when a known sheet goes from no role to a role,
      // so the first load of a sheet that already has a role shows nothing.
      bool choseClass = state != null && state.Role == 0 && received.Role != 0;
      state = received;
      notice = choseClass ? "Classe registrada. Distribua seus pontos abaixo." : "";
      // The kit is attempted on every sheet that has a role; DeliverStarterKit itself stops once
      // its saved count reaches the target.
      if (received.Role != 0) DeliverStarterKit(Player.m_localPlayer, received.Role);
      nextSync = Time.unscaledTime + 20f;
    }

    private void ReceivePractice(string encoded) {
      // Practice replies are ignored until a full sheet has been received.
      if (state == null || string.IsNullOrEmpty(encoded)) return;
      Progression received = Progression.Decode(encoded);
      // Only real XP gains show the strip, which stays for 5 s; a higher level also posts a
      // level-up message.
      if (received.Experience > state.Experience) {
        practiceVisibleUntil = Time.unscaledTime + 5f;
        if (received.Level > state.Level && Player.m_localPlayer)
          Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Roles[received.Role] + " · nível " + received.Level + "  (+1 ponto de talento)");
      }
      state = received;
    }

    private void Update() {
      // Batch mode, as on a dedicated server, has no local UI or player to track.
      if (Application.isBatchMode) return;
      Player player = Player.m_localPlayer;
      long id = player == null ? 0L : player.GetPlayerID();
      // Changing world or character throws away everything about the previous sheet, so no state
      // or pending request carries across. nextSync = 0 makes the sync below fire at once.
      if (session != ZNet.instance || character != id) {
        ShowPanel(false);
        session = ZNet.instance;
        character = id;
        state = null;
        prompted = false;
        pending = false;
        selectedRole = 0;
        nextSync = 0f;
        nextPractice = 0f;
        practiceVisibleUntil = 0f;
        notice = "";
      }
      if (!session || id == 0L || !ZoneSystem.instance || !Hud.instance) return;
      // Polling keeps running while the player is dead or a menu is open; those checks only close
      // the panel.
      if (Time.unscaledTime >= nextSync) Send(-2, 0);
      if (player.IsDead() || player.InIntro() || (Game.instance && Game.instance.InIntro(true))
          || Menu.IsVisible() || InventoryGui.IsVisible() || (Chat.instance && Chat.instance.HasFocus())) {
        ShowPanel(false);
        return;
      }
      Keyboard keyboard = Keyboard.current;
      if (keyboard != null && menuKey.Value != Key.None && keyboard[menuKey.Value].wasPressedThisFrame) ShowPanel(!open);
      else if (!prompted && state != null && state.Role == 0) ShowPanel(true);
      if (open) prompted = true;
    }

    private void ShowPanel(bool value) {
      // BlockInput is only called on a real change, so every block is paired with exactly one
      // release.
      if (open == value) return;
      open = value;
      GUIManager.BlockInput(value);
    }

    private static Progression For(Player player) {
      // Returns null unless the player is the local one and the stored sheet belongs to the
      // current ZNet and to that player's ID. The stat patches depend on this to leave everyone
      // else unchanged.
      if (!(Current && player && player == Player.m_localPlayer && Current.session == ZNet.instance && Current.character != 0L && Current.character == player.GetPlayerID()))
        return null;
      return Current.state;
    }

    private void LoadArt() {
      // Loaded lazily from OnGUI. classes.png is a 2×2 atlas of class medals that Medal slices up.
      using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("classes.png"))
      using (BinaryReader reader = new BinaryReader(stream)) { atlas = new Texture2D(2, 2); atlas.LoadImage(reader.ReadBytes((int)stream.Length), true); }
      using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("chart.png"))
      using (BinaryReader reader = new BinaryReader(stream)) { chart = new Texture2D(2, 2); chart.LoadImage(reader.ReadBytes((int)stream.Length), true); }
      disc = RoundTexture(64);
    }

    /// <summary>
    /// Produces a white disc whose alpha fades over one pixel at the edge, since alpha =
    /// clamp01(center − distance). At size 64 the center is 32, so a pixel at distance 31.5 gets
    /// alpha 0.5 and anything 32 or more away is fully transparent.
    /// </summary>
    private static Texture2D RoundTexture(int size) {
      Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
      Color32[] pixels = new Color32[size * size];
      float center = size * .5f;
      for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++) {
          float distance = new Vector2(x + .5f - center, y + .5f - center).magnitude;
          pixels[y * size + x] = new Color(1, 1, 1, Mathf.Clamp01(center - distance));
        }
      texture.SetPixels32(pixels);
      texture.wrapMode = TextureWrapMode.Clamp;
      texture.Apply();
      return texture;
    }

    /// <summary>
    /// GUI.color tints the texture and is put back afterwards so later drawing is not tinted. A
    /// null texture draws a plain rectangle.
    /// </summary>
    private static void Paint(Rect r, Color color, Texture2D texture = null) {
      Color old = GUI.color;
      GUI.color = color;
      GUI.DrawTexture(r, texture ? texture : Texture2D.whiteTexture);
      GUI.color = old;
    }

    /// <summary>
    /// One shared GUIStyle is changed on every call. OnGUI creates it before anything draws text.
    /// </summary>
    private void Text(Rect r, string value, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft, bool bold = false) {
      textStyle.fontSize = size;
      textStyle.alignment = align;
      textStyle.normal.textColor = color;
      textStyle.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
      GUI.Label(r, value, textStyle);
    }

    /// <summary>
    /// The border and fill turn gold on hover, and a transparent GUI.Button picks up the click. A
    /// disabled button is drawn with muted text and never returns true.
    /// </summary>
    private bool Button(Rect r, string value, bool enabled = true) {
      bool hot = enabled && r.Contains(Event.current.mousePosition);
      Paint(r, hot ? Gold : LineColor);
      Paint(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), hot ? new Color(.14f, .2f, .2f) : Panel);
      Text(r, value, 15, enabled ? Gold : Muted, TextAnchor.MiddleCenter);
      return enabled && GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    private void Medal(Rect r, int role) {
      int index = role - 1;
      // Maps role 1–4 onto atlas quadrants with UV y pointing up: role 1 → (0, 0.5) top-left, 2 →
      // (0.5, 0.5), 3 → (0, 0), 4 → (0.5, 0).
      GUI.DrawTextureWithTexCoords(r, atlas, new Rect((index % 2) * .5f, (1 - index / 2) * .5f, .5f, .5f));
    }

    private void OnGUI() {
      if (!Player.m_localPlayer || Application.isBatchMode) return;
      // The strip shows only while the window is closed, for 5 s after a practice gain, and only
      // while the HUD is visible and no menu or inventory is open.
      bool showStrip = !open && state != null && state.Role != 0 && Time.unscaledTime < practiceVisibleUntil
          && Hud.instance && Hud.instance.IsVisible() && !Player.m_localPlayer.IsDead() && !Menu.IsVisible() && !InventoryGui.IsVisible();
      if (!open && !showStrip) return;
      if (textStyle == null) textStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, padding = new RectOffset(0, 0, 0, 0) };
      if (showStrip) {
        const float Width = 288f, Height = 39f, Top = 16f;
        // Strip scale follows screen height against 900 within 0.75–1.5; on a 1080-pixel screen
        // that is 1.2, centered at the top.
        float gameScale = Mathf.Clamp(Screen.height / 900f, .75f, 1.5f);
        Matrix4x4 oldMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.TRS(new Vector3(Screen.width * .5f - Width * .5f * gameScale, Top * gameScale, 0f), Quaternion.identity, new Vector3(gameScale, gameScale, 1f));
        try {
          Paint(new Rect(0f, 0f, Width, Height), Ink);
          DrawExperience(10f, 2f, Width - 20f);
        } finally {
          GUI.matrix = oldMatrix;
        }
        return;
      }
      if (!atlas) LoadArt();
      bool classChosen = state != null && state.Role != 0;
      float top = classChosen ? 553f : 496f;
      float height = top + 64f;
      // The window is fitted to the screen and capped at 1.65. At 1920×1080 with a class chosen
      // the height is 617, so min(2.03, 1080/637 = 1.70, 1.65) = 1.65.
      float scale = Mathf.Min(Screen.width / 948f, Screen.height / (height + 20f), 1.65f);
      const float WindowWidth = 928f;
      Matrix4x4 savedMatrix = GUI.matrix;
      GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - WindowWidth * scale) / 2f, (Screen.height - height * scale) / 2f), Quaternion.identity, new Vector3(scale, scale, 1f));
      try {
        Paint(new Rect(0, 0, WindowWidth, height), Ink);
        Paint(new Rect(0, 0, WindowWidth, 2f), Gold);
        Text(new Rect(26f, 12f, 500f, 25f), "A R A N T E L", 14, Gold, TextAnchor.MiddleLeft, true);
        Text(new Rect(25f, 37f, 720f, 48f), state == null || state.Role == 0 ? "Escolha sua classe" : "Constelação de talentos", 31, Color.white, TextAnchor.MiddleLeft, true);
        if (Button(new Rect(818f, 25f, 84f, 32f), "Fechar")) ShowPanel(false);
        if (state == null) Text(new Rect(26f, 130f, 550f, 50f), "Consultando a ficha do servidor…", 18, Muted);
        else if (state.Role == 0) DrawClasses();
        else DrawTree();
        if (classChosen) {
          DrawExperience(26f, 499f, 370f);
          Text(new Rect(424f, 492f, 480f, 52f), Practices[state.Role] + "\n+1 ponto de talento por nível de classe", 14, Muted);
        }
        Paint(new Rect(24f, top, WindowWidth - 48f, 1f), LineColor);
        // Flipping the config value is enough, because LateUpdate reads it every frame and applies
        // or restores the HUD.
        if (Button(new Rect(26f, top + 15f, 204f, 32f), compact.Value ? "HUD compacto  •  ligado" : "Ativar HUD compacto", true))
          compact.Value = !compact.Value;
        Text(new Rect(244f, top + 8f, 650f, 46f), notice.Length > 0 ? notice : menuKey.Value + " abre ou fecha a ficha", 14, Muted);
      } finally {
        GUI.matrix = savedMatrix;
      }
    }

    /// <summary>
    /// The bar shows progress inside the current level. For example, if Threshold gave 100 for this
    /// level and 250 for the next, 175 XP would read 75 / 150 and fill half the bar. At maximum
    /// level the bar is full.
    /// </summary>
    private void DrawExperience(float x, float y, float width) {
      int level = state.Level;
      bool max = level == Progression.MaxLevel;
      int floor = Progression.Threshold(level);
      int progress = state.Experience - floor;
      int needed = Progression.Threshold(level + 1) - floor;
      Color color = Colors[state.Role - 1];
      Text(new Rect(x, y, width * .6f, 23f), Roles[state.Role] + "  ·  Nível " + level, 15, color, TextAnchor.MiddleLeft, true);
      Text(new Rect(x + width * .6f, y, width * .4f, 23f), max ? "Nível máximo" : progress + " / " + needed + " XP", 14, Color.white, TextAnchor.MiddleRight);
      Paint(new Rect(x, y + 26f, width, 6f), LineColor);
      float share = max ? 1f : (float)progress / needed;
      if (share > 0f) Paint(new Rect(x, y + 26f, width * share, 6f), color);
    }

    /// <summary>
    /// Four cards sit 222 units apart, and clicking one only selects it. The confirm button sends
    /// branch -1 with the chosen role and is disabled while a request is pending.
    /// </summary>
    private void DrawClasses() {
      for (int i = 1; i <= 4; i++) {
        int cardX = 26 + (i - 1) * 222;
        Rect card = new Rect(cardX, 102, 208, 285);
        Paint(card, selectedRole == i ? Gold : LineColor);
        Paint(new Rect(cardX + 1, 103, 206, 283), Panel);
        Medal(new Rect(cardX + 49, 117, 110, 110), i);
        Text(new Rect(cardX + 5, 234, 198, 33), Roles[i], 21, Gold, TextAnchor.MiddleCenter, true);
        Text(new Rect(cardX + 9, 273, 190, 100), Benefits[i], 15, Muted, TextAnchor.UpperCenter);
        if (GUI.Button(card, GUIContent.none, GUIStyle.none)) selectedRole = i;
      }
      Text(new Rect(28f, 399f, 560f, 83f), selectedRole == 0
        ? "Sua classe é permanente para este personagem neste mundo."
        : "Kit inicial: " + StarterNames[selectedRole] + ".\nGanhe XP com: " + Practices[selectedRole] + ".\nA escolha da classe é permanente neste mundo.", 16, Muted);
      if (Button(new Rect(617f, 415f, 280f, 46f), selectedRole == 0 ? "Selecione uma classe" : "Confirmar " + Roles[selectedRole], selectedRole > 0 && !pending)) Send(-1, selectedRole);
    }

    /// <summary>
    /// Rows 0–4 have fixed (x, y) offsets from Origin: (65, 48), (131, 115), (153, 48), (250, 117),
    /// (250, 48). Even arms go left and odd arms right; arms 0–1 go up and 2–3 down. Node 13 is arm
    /// 1, row 3, so it lands at Origin + (250, −117) = (562, 178).
    /// </summary>
    private static Vector2 Point(int node) {
      int arm = node % 4, row = node / 4;
      int x = row == 2 ? 153 : row == 1 ? 131 : row == 0 ? 65 : 250;
      int y = row == 2 || row == 4 ? 48 : row == 1 ? 115 : row == 0 ? 48 : 117;
      return Origin + new Vector2((arm % 2 == 0 ? -1 : 1) * x, (arm < 2 ? -1 : 1) * y);
    }

    /// <summary>
    /// The GUI matrix is rotated about a so that a flat 2-unit strip of length |b − a| lies along
    /// the segment. The caller's matrix is restored afterwards.
    /// </summary>
    private static void Edge(Vector2 a, Vector2 b, Color color) {
      Matrix4x4 matrix = GUI.matrix;
      float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
      GUI.matrix = matrix * Matrix4x4.TRS(a, Quaternion.Euler(0f, 0f, angle), Vector3.one);
      Paint(new Rect(0f, -1f, (b - a).magnitude, 2f), color);
      GUI.matrix = matrix;
    }

    private void DrawTree() {
      GUI.DrawTexture(new Rect(20f, 99f, 583f, 382f), chart);
      Paint(new Rect(616f, 99f, 285f, 382f), Panel);
      // Edges are drawn in the arm color once their starting node has a rank, and in the line
      // color otherwise: Origin to root, root to each fork, fork to advanced, advanced to mastery.
      for (int arm = 0; arm < 4; arm++) {
        Color color = Colors[arm];
        Edge(Origin, Point(arm), color);
        Edge(Point(12 + arm), Point(16 + arm), state.Ranks[12 + arm] > 0 ? color : LineColor);
        foreach (int offset in Forks) {
          int upper = arm + offset;
          Edge(Point(arm), Point(upper), state.Ranks[arm] > 0 ? color : LineColor);
          Edge(Point(upper), Point(12 + arm), state.Ranks[upper] > 0 ? color : LineColor);
        }
        Text(new Rect(arm % 2 == 0 ? 37f : 354f, arm < 2 ? 104f : 455f, 230f, 30f), Arms[arm], 16, color, arm % 2 == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, true);
      }
      Medal(new Rect(Origin.x - 27f, Origin.y - 27f, 54f, 54f), state.Role);
      for (int i = 0; i < state.Ranks.Length; i++) {
        Vector2 center = Point(i);
        float radius = i >= 12 ? 20f : 15f;
        Rect circle = new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f);
        Color color = Colors[i % 4];
        // The selected node gets a gold halo 4 units wider on each side. The ring shows whether a
        // node is unlocked, and the inner fill shows whether it has any rank.
        if (i == selectedNode) Paint(new Rect(circle.x - 4f, circle.y - 4f, circle.width + 8f, circle.height + 8f), Gold, disc);
        Paint(circle, state.Unlocked(i) ? color : LineColor, disc);
        Paint(new Rect(circle.x + 2f, circle.y + 2f, circle.width - 4f, circle.height - 4f), state.Ranks[i] > 0 ? Panel : Ink, disc);
        Text(circle, state.Ranks[i].ToString(), 15, state.Unlocked(i) ? Color.white : Muted, TextAnchor.MiddleCenter, true);
        Rect labelRect = new Rect(center.x - 49f, circle.yMax + 1f, 98f, 19f);
        Text(labelRect, Names[i], 13, state.Unlocked(i) ? Color.white : Muted, TextAnchor.MiddleCenter);
        if (GUI.Button(circle, GUIContent.none, GUIStyle.none) || GUI.Button(labelRect, GUIContent.none, GUIStyle.none)) selectedNode = i;
      }
      int pick = selectedNode, rank = state.Ranks[pick], limit = Progression.Limit(pick);
      Text(new Rect(636f, 112f, 248f, 28f), Roles[state.Role] + "   ·   " + state.Available + " pontos livres", 17, Gold);
      Paint(new Rect(636f, 154f, 245f, 1f), LineColor);
      Text(new Rect(636f, 170f, 245f, 26f), Arms[pick % 4] + (pick >= 16 ? "   /   Maestria" : pick >= 12 ? "   /   Talento avançado" : ""), 15, Colors[pick % 4]);
      Text(new Rect(636f, 199f, 245f, 42f), Names[pick], 25, Color.white, TextAnchor.MiddleLeft, true);
      Text(new Rect(636f, 249f, 245f, 70f), Effects[pick] + (limit > 1 ? " por nível." : "."), 18, Color.white);
      // The text for a locked node follows the tree: a mastery needs the advanced node of its arm,
      // a fork needs the arm root, and an advanced node needs either fork.
      string requirement = state.Unlocked(pick) ? "Nível " + rank + " de " + limit :
          pick >= 16 ? "Requer " + Names[12 + pick % 4] + "." :
          pick < 12 ? "Requer " + Names[pick % 4] + "." :
          "Requer " + Names[4 + pick % 4] + " ou " + Names[8 + pick % 4] + ".";
      Text(new Rect(636f, 327f, 245f, 57f), requirement, 15, Muted);
      string action = rank >= limit ? "Talento completo" : !state.Unlocked(pick) ? "Caminho bloqueado" : state.Available == 0 ? "Sem pontos livres" : "Investir 1 ponto";
      // Buying sends the node index with rank + 1 as the target rank. The button is disabled while
      // pending or when CanBuy refuses.
      if (Button(new Rect(636f, 414f, 245f, 43f), action, !pending && state.CanBuy(pick))) Send(pick, rank + 1);
    }

    /// <summary>
    /// Every transform must be remembered before it is changed, because RestoreHud can only undo
    /// what is in layouts.
    /// </summary>
    private void Remember(RectTransform r) {
      layouts.Add(new Layout(r));
    }

    private static readonly Vector2 TopRight = new(1, 1);

    /// <summary>
    /// Anchor min and max are set to the same point, so sizeDelta becomes the real size and
    /// anchoredPosition is measured from that point.
    /// </summary>
    private static void Pin(RectTransform r, Vector2 anchor, Vector2 pivot, Vector2 pos) {
      r.anchorMin = r.anchorMax = anchor;
      r.pivot = pivot;
      r.anchoredPosition = pos;
    }


    private void LateUpdate() {
      Hud active = Hud.instance;
      // A different Hud, the option turned off, or no player undoes any saved changes. When only
      // the Hud changed, the code goes on, and because RestoreHud cleared scaledHud the layout is
      // applied again to the new Hud.
      if (scaledHud != active || !compact.Value || !Player.m_localPlayer) {
        if (layouts.Count > 0) RestoreHud();
        if (!compact.Value || !Player.m_localPlayer) return;
      }

      if (!active || !Minimap.instance || !MessageHud.instance) return;

      // Applied once per Hud: the hotbar goes to bottom center at 0.72, health and power at 0.84,
      // and the status list to the top-left at 0.57. Then the minimap and messages are reworked.
      if (!scaledHud) {
        scaledHud = active;
        HotkeyBar bar = active.m_rootObject.GetComponentInChildren<HotkeyBar>(true);
        if (bar) {
          hotbarRoot = (RectTransform)bar.transform;
          Remember(hotbarRoot);
          Pin(hotbarRoot, new Vector2(.5f, 0f), hotbarRoot.pivot, Vector2.zero);
          hotbarRoot.localScale *= .72f;
        }
        foreach (RectTransform r in new[] { active.m_healthPanel, active.m_gpRoot }) if (r) { Remember(r); r.localScale *= .84f; }
        RectTransform status = active.m_statusEffectListRoot;
        Remember(status);
        Pin(status, new Vector2(0f, 1f), TopRight, new Vector2(60f, -12f));
        status.localScale *= .57f;
        RoundMap(Minimap.instance);
        PlaceMessages(MessageHud.instance);
      }
      if (hotbarRoot && hotbarRoot.gameObject.activeInHierarchy) PlaceHotbar();
      if (!mapRoot || !messageRoot) return;
      // Index 3 in GetWorldCorners's clockwise order from bottom-left is the map's bottom-right
      // corner. That point is turned into an offset from the top-right of the message parent, 35
      // units lower, which both messageRoot and UnlockFlow use. It is recomputed every frame so
      // the notices follow the map.
      mapRoot.GetWorldCorners(mapCorners);
      const int TopRightCorner = 3;
      const int NoticeOffset = -35;
      RectTransform parent = (RectTransform)messageRoot.parent;
      Vector2 local = parent.InverseTransformPoint(mapCorners[TopRightCorner]);
      noticeAnchor = local - parent.rect.max + new Vector2(0, NoticeOffset);
      messageRoot.anchoredPosition = noticeAnchor;
      // The label moves further left (−37 rather than −9) while a visible icon sits at the top
      // right.
      bool hasIcon = messageIcon.sprite && messageIcon.isActiveAndEnabled && messageIcon.canvasRenderer.GetAlpha() > .01f;
      const int PlainLeft = -9, IconLeft = -37;
      messageLabel.rectTransform.anchoredPosition = new Vector2(hasIcon ? IconLeft : PlainLeft, -6);
    }

    /// <summary>
    /// Measures active hotbar slots in the hotbar's local space, including each slot's scale, then
    /// centers them horizontally with their lowest edge 20 units above the anchor. For slots
    /// spanning x −100 to 300 with minY −40 at scale 0.72, the target is (−72, 48.8).
    /// </summary>
    private void PlaceHotbar() {
      float minX = float.PositiveInfinity, maxX = float.NegativeInfinity, minY = float.PositiveInfinity;
      for (int i = 0; i < hotbarRoot.childCount; i++) {
        RectTransform slot = hotbarRoot.GetChild(i) as RectTransform;
        if (!slot || !slot.gameObject.activeSelf) continue;
        Rect source = slot.rect;
        Vector3 position = slot.localPosition, scale = slot.localScale;
        minX = Mathf.Min(minX, position.x + source.xMin * scale.x);
        maxX = Mathf.Max(maxX, position.x + source.xMax * scale.x);
        minY = Mathf.Min(minY, position.y + source.yMin * scale.y);
      }
      // With no active slot, minX stays +∞ and maxX −∞, so the position is left alone.
      if (minX > maxX) return;
      const float Margin = 20f;
      var target = new Vector2(-(minX + maxX) * .5f * hotbarRoot.localScale.x, Margin - minY * hotbarRoot.localScale.y);
      if (hotbarRoot.anchoredPosition != target) hotbarRoot.anchoredPosition = target;
    }

    /// <summary>
    /// Swaps the small map's frame for a tinted round sprite and saves the frame's sprite, type and
    /// color. It inserts a full-size Mask at the map graphic's sibling index, using the round
    /// sprite as its shape with the graphic hidden, and moves the map graphic and pin names inside
    /// it. The original sibling indices are kept so RestoreHud can put both back.
    /// </summary>
    private void RoundMap(Minimap map) {
      mapRoot = (RectTransform)map.m_smallRoot.transform;
      if (!compass) {
        Texture2D texture = RoundTexture(192);
        compass = Sprite.Create(texture, new Rect(0f, 0f, 192f, 192f), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
      }
      frame = mapRoot.GetComponent<Image>();
      if (frame) {
        oldSprite = frame.overrideSprite;
        frameType = frame.type;
        frameColor = frame.color;
        frame.overrideSprite = compass;
        frame.type = Image.Type.Simple;
        frame.color = new Color(.58f, .48f, .30f, .96f);
      }
      terrain = map.m_mapImageSmall;
      // terrain.maskable is saved and then cleared; SetMaterialDirty makes the change take effect.
      terrainMaskable = terrain.maskable;
      terrain.maskable = false;
      terrain.SetMaterialDirty();
      mapGraphic = terrain.rectTransform;
      RectTransform wind = mapGraphic.Find("wind_marker") as RectTransform;
      if (wind) { Remember(wind); wind.anchoredPosition = new Vector2(-51, -51); }
      biomeLabel = map.m_biomeNameSmall;
      if (biomeLabel) {
        RectTransform rect = biomeLabel.rectTransform;
        Remember(rect);
        biomeAlign = biomeLabel.alignment;
        Pin(rect, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -12f));
        biomeLabel.alignment = TextAlignmentOptions.Center;
      }
      namesRoot = map.m_pinNameRootSmall;
      mapOrder = mapGraphic.GetSiblingIndex();
      namesOrder = namesRoot.GetSiblingIndex();
      // The compass sprite built above is reused across Hud changes and is destroyed only in
      // OnDestroy.
      var maskObject = new GameObject("Dalnetra • bússola", typeof(RectTransform), typeof(Image), typeof(Mask));
      maskRect = (RectTransform)maskObject.transform;
      maskRect.SetParent(mapRoot, false);
      maskRect.SetSiblingIndex(mapOrder);
      maskRect.anchorMin = Vector2.zero;
      maskRect.anchorMax = Vector2.one;
      maskRect.offsetMin = Vector2.zero;
      maskRect.offsetMax = Vector2.zero;
      var maskImage = maskObject.GetComponent<Image>();
      maskImage.sprite = compass;
      maskImage.raycastTarget = false;
      maskObject.GetComponent<Mask>().showMaskGraphic = false;
      mapGraphic.SetParent(maskRect, false);
      namesRoot.SetParent(maskRect, false);
      meshEffect = mapGraphic.gameObject.AddComponent<CompassMesh>();
    }

    /// <summary>
    /// When the optional notice plugin was hooked, its RestoreColumn runs first. The message root
    /// is then pinned top-right at 294×100 and scale 0.78, the text is right-aligned and wrapped
    /// within 252 units, and the icon is made a 27×27 square in the corner.
    /// </summary>
    private void PlaceMessages(MessageHud hud) {
      if (releaseNoticeColumn != null) releaseNoticeColumn();
      messageLabel = hud.m_messageText;
      messageIcon = hud.m_messageIcon;
      RectTransform textRect = messageLabel.rectTransform;
      RectTransform iconRect = messageIcon.rectTransform;
      messageRoot = (RectTransform)textRect.parent;
      Remember(messageRoot);
      Remember(textRect);
      Remember(iconRect);
      messageAlign = messageLabel.alignment;
      messageWrap = messageLabel.textWrappingMode;
      Pin(messageRoot, TopRight, TopRight, Vector2.zero);
      messageRoot.sizeDelta = new Vector2(294, 100);
      messageRoot.localScale *= .78f;
      Pin(textRect, TopRight, TopRight, new Vector2(-9, -6));
      textRect.sizeDelta = new Vector2(252, 100);
      messageLabel.alignment = TextAlignmentOptions.TopRight;
      messageLabel.textWrappingMode = TextWrappingModes.Normal;
      Pin(iconRect, TopRight, TopRight, new Vector2(-4, -4));
      iconRect.sizeDelta = new Vector2(27, 27);
    }

    /// <summary>
    /// Hooks in only when the optional notice plugin is loaded and every type, method and field it
    /// needs is found by reflection; otherwise nothing is patched and releaseNoticeColumn stays
    /// null.
    /// </summary>
    private void InstallNoticeLayout() {
      if (!Chainloader.PluginInfos.ContainsKey("com.meadworks.crucible.ui")) return;
      Type controls = AccessTools.TypeByName("ExtraPotions.Meadworks.Crucible.UI.KitNativeMenus");
      Type wrapping = AccessTools.TypeByName("ExtraPotions.Meadworks.Crucible.UI.KitNativeNotices+NoticeWrapping");
      if (controls == null || wrapping == null) return;
      MethodInfo restore = AccessTools.Method(controls, "RestoreColumn");
      MethodInfo place = AccessTools.Method(controls, "PlaceRow");
      MethodInfo plate = AccessTools.Method(controls, "NoticePlate");
      MethodInfo refresh = AccessTools.Method(wrapping, "Refresh");
      if (restore == null || place == null || plate == null || refresh == null || AccessTools.Field(wrapping, "text") == null) return;
      releaseNoticeColumn = (Action)Delegate.CreateDelegate(typeof(Action), restore);
      harmony.Patch(place, prefix: new HarmonyMethod(typeof(Plugin), nameof(PlaceNativeRow)));
      harmony.Patch(refresh, prefix: new HarmonyMethod(typeof(Plugin), nameof(WrapNativeNotice)));
      harmony.Patch(plate, postfix: new HarmonyMethod(typeof(Plugin), nameof(CompactPlate)));
    }

    /// <summary>
    /// Returning false skips that plugin's row placement, but only for the message label this
    /// plugin laid out.
    /// </summary>
    private static bool PlaceNativeRow(MessageHud hud) {
      return !(Current && Current.messageLabel && Current.messageLabel == hud.m_messageText);
    }

    /// <summary>
    /// Returning false likewise skips its wrapping refresh for that label.
    /// </summary>
    private static bool WrapNativeNotice(TMP_Text ___text) {
      return !(Current && Current.messageLabel && Current.messageLabel == ___text);
    }

    /// <summary>
    /// For our label, the plate's left edge is reported as the world x of the text's left bound
    /// minus 12 units scaled by the label's world scale, and the message icon is given as the plate
    /// icon.
    /// </summary>
    private static void CompactPlate(TMP_Text text, ref float left, ref RectTransform icon, ref bool __result) {
      Plugin self = Current;
      if (!(self && self.messageLabel && text == self.messageLabel)) return;
      const int Gap = 12;
      RectTransform r = text.rectTransform;
      left = r.TransformPoint(text.textBounds.min).x - Gap * Mathf.Abs(r.lossyScale.x);
      icon = self.messageIcon.rectTransform;
      __result = true;
    }

    private void RestoreHud() {
      // Status entries are turned back to negative x, the opposite of what StatusFlow does; the
      // template entry is left alone.
      if (scaledHud && scaledHud.m_statusEffectListRoot)
        foreach (RectTransform r in scaledHud.m_statusEffectListRoot)
          if (r != scaledHud.m_statusEffectTemplate) {
            Vector2 p = r.anchoredPosition;
            r.anchoredPosition = new Vector2(-Mathf.Abs(p.x), p.y);
          }
      foreach (Layout layout in unlocks.Values) layout.Restore();
      unlocks.Clear();
      if (messageLabel) {
        messageLabel.alignment = messageAlign;
        messageLabel.textWrappingMode = messageWrap;
      }
      foreach (Layout layout in layouts) layout.Restore();
      layouts.Clear();
      // Destroy only takes effect at the end of the frame, so the component is disabled first to
      // stop it right away.
      if (meshEffect) { meshEffect.enabled = false; Destroy(meshEffect); }
      if (maskRect) {
        // The map and names return to their old parent and place before the mask is destroyed, or
        // they would be destroyed with it. The mask goes last once the map is back, so it no longer
        // counts ahead of the names' old index.
        if (mapRoot && mapGraphic) { mapGraphic.SetParent(mapRoot, false); mapGraphic.SetSiblingIndex(mapOrder); }
        maskRect.SetAsLastSibling();
        if (mapRoot && namesRoot) { namesRoot.SetParent(mapRoot, false); namesRoot.SetSiblingIndex(namesOrder); }
        // Deactivating the mask stops it clipping at once, before its deferred destruction.
        maskRect.gameObject.SetActive(false);
        Destroy(maskRect.gameObject);
      }
      if (terrain) { terrain.maskable = terrainMaskable; terrain.SetMaterialDirty(); terrain = null; }
      if (biomeLabel) { biomeLabel.alignment = biomeAlign; biomeLabel = null; }
      if (frame) { frame.overrideSprite = oldSprite; frame.type = frameType; frame.color = frameColor; }
      // Clearing these references makes LateUpdate treat the next Hud as new and lay it out from
      // scratch.
      hotbarRoot = null;
      messageLabel = null;
      messageIcon = null;
      messageRoot = null;
      mapRoot = null;
      frame = null;
      scaledHud = null;
    }
  }
}

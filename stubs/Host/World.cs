// Stand-in host for BepInEx and the game: loads the plug-in as BepInEx does, makes the game's
// content once and its world, and plays one game frame per line of typed input, reporting the
// HUD messages, the player's build state, the world and the extra key hint panel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class World
{
    public const long PlayerID = 1001;

    private static readonly List<GameObject> s_plugins = new List<GameObject>();
    private static World s_current;

    private readonly List<GameObject> m_objects = new List<GameObject>();
    private readonly KeyHints m_keyHints;
    private readonly GameCamera m_camera;
    private string m_lastWorld, m_lastHints;

    public Player Player { get; }

    public static IEnumerable<BaseUnityPlugin> Plugins => s_plugins.Select(p => p.GetComponent<BaseUnityPlugin>());

    /// <summary>The world anew; the plug-in and the game's content are made once.</summary>
    public static World Create()
    {
        if (s_current == null)
        {
            LoadPlugins();
            MakeContent();
        }
        else
        {
            s_current.Destroy();
        }
        return s_current = new World();
    }

    /// <summary>Each BaseUnityPlugin with [BepInPlugin] in the plug-in's assembly goes onto a game object.</summary>
    private static void LoadPlugins()
    {
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NoHammerBuildMenu.dll"));
        foreach (Type type in assembly.GetTypes())
        {
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
            {
                // Each plug-in type gets a game object of its own, named after the type; BepInEx's
                // chainloader adds all plug-ins as components of one shared manager object.
                s_plugins.Add(new GameObject(type.FullName, type));
            }
        }
    }

    private static void MakeContent()
    {
        Game.instance = new Game();
        Game.instance.m_playerProfile.m_playerID = PlayerID;
        ObjectDB.instance = new ObjectDB();
        ZNetScene.instance = new ZNetScene();
        // Prefabs lie under an inactive object, so they never wake; their copies do.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);

        GameObject wood = Item(prefabs, "Wood", "$item_wood");
        GameObject hammer = Item(prefabs, "Hammer", "$item_hammer");
        ItemDrop.SharedData shared = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_buildPieces = new PieceTable();
        shared.m_attack.m_attackStamina = 5f;
        shared.m_attack.m_attackAnimation = "swing_hammer";
        shared.m_useDurability = true;

        GameObject chest = Piece(prefabs, "piece_chest_wood", "$piece_chestwood", wood, 10);
        chest.AddComponent<Container>();
        GameObject karve = Piece(prefabs, "Karve", "$ship_karve", wood, 20);
        karve.AddComponent<Ship>();
        Piece repair = Prefab(prefabs, "Repair", typeof(Piece)).GetComponent<Piece>();
        repair.m_name = "$piece_repair";
        repair.m_repairPiece = true;
        shared.m_buildPieces.m_pieces.AddRange(new[] { Piece(prefabs, "wood_wall", "$piece_woodwall", wood, 2), chest, karve, repair.gameObject });

        var words = new Dictionary<string, string>
        {
            ["item_wood"] = "Wood", ["item_hammer"] = "Hammer", ["piece_woodwall"] = "Wood wall", ["piece_chestwood"] = "Chest",
            ["ship_karve"] = "Karve", ["piece_repair"] = "Repair", ["button_mouse1"] = "Right mouse", ["button_mouse2"] = "Middle mouse"
        };
        foreach (KeyValuePair<string, string> word in words) Localization.instance.AddWord(word.Key, word.Value);
    }

    private static GameObject Prefab(GameObject holder, string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(holder.transform, false);
        foreach (Type type in components) prefab.AddComponent(type);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Item(GameObject holder, string name, string itemName)
    {
        GameObject prefab = Prefab(holder, name, typeof(ZNetView), typeof(ItemDrop));
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = itemName;
        data.m_dropPrefab = prefab;
        ObjectDB.instance.m_items.Add(prefab);
        return prefab;
    }

    private static GameObject Piece(GameObject holder, string name, string pieceName, GameObject resource, int amount)
    {
        GameObject prefab = Prefab(holder, name, typeof(ZNetView), typeof(Piece), typeof(Collider));
        Piece piece = prefab.GetComponent<Piece>();
        piece.m_name = pieceName;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = resource.GetComponent<ItemDrop>(), m_amount = amount } };
        return prefab;
    }

    /// <summary>An item of the item database, stack items.</summary>
    public static ItemDrop.ItemData NewItem(string prefab, int stack)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    /// <summary>A copy of the prefab placed in the world.</summary>
    public static GameObject Place(string prefab, Vector3 position)
    {
        return Object.Instantiate(ZNetScene.instance.m_prefabs.First(p => p.name == prefab), position, Quaternion.identity);
    }

    private World()
    {
        Input.SetFrame(new KeyCode[0], 0f);
        GameObject hud = Root("Hud");
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<MaterialMan>();
        m_keyHints = hud.AddComponent<KeyHints>();
        m_camera = Root("Camera").AddComponent<GameCamera>();
        Player = Root("Player").AddComponent<Player>();
        Player.m_visEquipment = Player.gameObject.AddComponent<VisEquipment>();
        Player.m_localPlayer = Player;
        PrivateArea ward = Root("guard_stone").AddComponent<PrivateArea>();
        ward.transform.position = new Vector3(-20f, 0f, 0f);

        Place("wood_wall", new Vector3(0f, 0f, 4f));
        Place("piece_chest_wood", new Vector3(3f, 0f, 0f)).GetComponent<Container>().GetInventory().AddItem(NewItem("Wood", 10));
        Place("Karve", new Vector3(8f, 0f, 8f));
        Place("Wood", new Vector3(1f, 0f, 1f)).GetComponent<ItemDrop>().SetStack(3);
        Place("wood_wall", new Vector3(-20f, 0f, 0f));
    }

    private GameObject Root(string name)
    {
        var root = new GameObject(name);
        m_objects.Add(root);
        return root;
    }

    /// <summary>The player goes, the plug-in sees a frame without him, and the world is cleared.</summary>
    private void Destroy()
    {
        Player.m_localPlayer = null;
        foreach (GameObject plugin in s_plugins) plugin.SendMessage("Update");
        foreach (ZNetView view in ZNetScene.instance.m_instances.ToArray()) ZNetScene.instance.Destroy(view.gameObject);
        foreach (GameObject root in m_objects) Object.Destroy(root);
    }

    /// <summary>Plays one frame from a line of tokens and reports it.</summary>
    public string Frame(string line)
    {
        var held = new List<KeyCode>();
        float scroll = 0f;
        string aim = null, normal = null, select = null;
        foreach (string token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = token.Split('=', 2);
            switch (pair[0])
            {
                case "scroll": scroll = float.Parse(pair[1], CultureInfo.InvariantCulture); break;
                case "aim": aim = pair[1]; break;
                case "normal": normal = pair[1]; break;
                case "select": select = pair[1]; break;
                default:
                    if (Enum.TryParse(token, out KeyCode key)) held.Add(key);
                    else Console.Error.WriteLine("unknown token: " + token);
                    break;
            }
        }
        if (aim != null) Player.m_aimPoint = Vector(aim);
        if (aim != null || normal != null) Player.m_aimNormal = normal == null ? Vector3.up : Vector(normal);

        Input.SetFrame(held, scroll);
        // Each frame counts as exactly a tenth of a second, where Unity's Time.time follows the
        // real time that has passed.
        Time.time += 0.1f;
        Time.frameCount++;
        if (select != null) Select(select);
        // Update goes to every plug-in object whether or not its behaviour is enabled; Unity calls
        // Update only on enabled behaviours of active objects.
        foreach (GameObject plugin in s_plugins) plugin.SendMessage("Update");
        Player.SendMessage("Update");
        m_camera.SendMessage("Update");
        m_keyHints.UpdateHints();
        return Report();
    }

    private static Vector3 Vector(string text)
    {
        float[] v = text.Split(',').Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(v[0], v[1], v[2]);
    }

    /// <summary>Picks a piece of the build tables, as a click in the build menu does.</summary>
    private void Select(string prefab)
    {
        GameObject piece = Player.GetBuildTables().SelectMany(t => t.m_pieces).FirstOrDefault(p => p.name == prefab);
        if (piece == null)
        {
            Console.Error.WriteLine("no such piece to select: " + prefab);
            return;
        }
        Player.SetSelectedPiece(piece.GetComponent<Piece>());
        Hud.instance.m_buildMenuOpen = false;
    }

    private string Report()
    {
        var report = new StringBuilder();
        foreach (string message in MessageHud.instance.m_shown) report.AppendLine("message: " + message);
        MessageHud.instance.m_shown.Clear();
        report.AppendLine(State());
        string world = WorldText(), hints = HintsText();
        if (world != m_lastWorld) report.Append(m_lastWorld = world);
        if (hints != m_lastHints) report.Append(m_lastHints = hints);
        return report.ToString();
    }

    private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private string State()
    {
        GameObject hand = ObjectDB.instance.GetItemPrefab(Player.m_visEquipment.m_rightItem);
        ItemDrop.ItemData item = Player.GetRightItem();
        GameObject ghost = Player.m_placementGhost;
        string menu = !Hud.IsPieceSelectionVisible() ? "shut" : "open: " + string.Join(" ", Player.GetBuildTables()
            .SelectMany(t => t.m_pieces)
            .Select(p => p.name + (Player.HaveRequirements(p.GetComponent<Piece>(), Player.RequirementMode.CanBuild) ? "" : "(missing)")));
        return $"state: hand {(hand == null ? "none" : hand.name)}; place {(Player.InPlaceMode() ? "on" : "off")}; "
            + $"piece {(Player.GetSelectedPiece() == null ? "none" : Player.GetSelectedPiece().name)}; rotation {Player.m_placeRotation}; "
            + $"repair {(Player.InRepairMode() ? "on" : "off")}; ghost {(ghost == null ? "none" : ghost.transform.position + " " + Player.m_placementStatus)}; "
            + $"grid {Grid()}; camera {F(m_camera.m_distance)}; menu {menu}; stamina {F(Player.m_stamina)}; "
            + $"durability {(item == null ? "-" : F(item.m_durability))}; needs {Hud.instance.m_pieceInfo}";
    }

    /// <summary>The grid as the renderer sees it: off, hidden, or its plane, size and lines.</summary>
    private static string Grid()
    {
        Type plugin = s_plugins[0].GetComponent<BaseUnityPlugin>().GetType();
        object Field(string name) => plugin.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        if (!(bool)Field("GridEnabled")) return "off";
        var lines = (LineRenderer)Field("_gridLines");
        if (lines == null || !lines.enabled) return "on, hidden";
        var points = Enumerable.Range(0, lines.positionCount).Select(lines.GetPosition).ToList();
        var min = new Vector3(points.Min(p => p.x), points.Min(p => p.y), points.Min(p => p.z));
        var max = new Vector3(points.Max(p => p.x), points.Max(p => p.y), points.Max(p => p.z));
        float size = ((ConfigEntry<float>)Field("_gridSize")).Value;
        return $"on, {Field("_aimPlane")} {F(size)}, {lines.positionCount / 2} lines from {min} to {max}";
    }

    private string WorldText()
    {
        var text = new StringBuilder("world:\n");
        foreach (ZNetView view in ZNetScene.instance.m_instances)
        {
            GameObject go = view.gameObject;
            string place = $"{Utils.GetPrefabName(go)} at {go.transform.position}";
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null)
            {
                text.AppendLine($"  ground {place} x{drop.m_itemData.m_stack}");
                continue;
            }
            text.Append($"  {place} turned {F(go.transform.rotation.eulerAngles.y)}");
            if (MaterialMan.instance.m_values.ContainsKey(go)) text.Append(" glowing");
            Container container = go.GetComponent<Container>();
            text.AppendLine(container == null ? "" : " holding " + Items(container.GetInventory()));
        }
        return text.AppendLine("  inventory " + Items(Player.GetInventory())).ToString();
    }

    private static string Items(Inventory inventory)
    {
        List<ItemDrop.ItemData> items = inventory.m_inventory;
        return items.Count == 0 ? "nothing" : string.Join(", ", items.Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}"));
    }

    /// <summary>The extra hint panel: shown or not, each row with its column, words, keys and alpha.</summary>
    private string HintsText()
    {
        Transform buildHints = m_keyHints.m_buildHints.transform;
        Transform panel = buildHints.Find("NoHammerBuildMenu_KeyHints");
        bool shown = panel != null && panel.gameObject.activeInHierarchy;
        var text = new StringBuilder($"hints: {(shown ? "shown" : "hidden")}; ");
        text.AppendLine("build menu hint " + buildHints.Find("Keyboard/BuildMenu/Text").GetComponent<TextMeshProUGUI>().text);
        for (int column = 0; shown && column < panel.childCount; column++)
        {
            foreach (Transform row in Enumerable.Range(0, panel.GetChild(column).childCount).Select(panel.GetChild(column).GetChild))
            {
                IEnumerable<string> cells = Enumerable.Range(0, row.childCount).Select(row.GetChild).Select(cell =>
                    cell.GetComponent<Image>() != null ? "(wheel)" : cell.GetComponentInChildren<TextMeshProUGUI>(true).text);
                text.AppendLine($"  column {column}: {string.Join(" ", cells)}; {(row.gameObject.activeSelf ? "shown" : "hidden")}; "
                    + $"alpha {F(row.GetComponent<CanvasGroup>().alpha)}");
            }
        }
        return text.ToString();
    }
}

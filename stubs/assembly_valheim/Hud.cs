// Stand-in for the game's session, screen and words (assembly_valheim): the game and its player
// profile, the HUD with its build menu and piece info, the HUD messages, the build key hint panel,
// the localization, the camera's zoom and the material values set on objects.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds the game's session, HUD, messages, key hints, words, camera zoom and material values as
/// plain fields, collections and strings.
/// </summary>
public class Game
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID;

    public long GetPlayerID() => m_playerID;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_buildMenuOpen;
    /// <summary>What the selected piece needs: each resource with the amount had and needed.</summary>
    public string m_pieceInfo = "";

    private void Awake() => instance = this;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildMenuOpen;

    /// <summary>
    /// This stub always returns false, so no radial menu is ever open; in the game the result
    /// depends on whether the radial menu is shown.
    /// </summary>
    public static bool InRadial() => false;

    /// <summary>
    /// Does nothing in this stub, where the game flashes the stamina bar.
    /// </summary>
    public void StaminaBarEmptyFlash()
    {
    }

    public void SetupPieceInfo(Piece piece)
    {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        m_pieceInfo = piece == null ? "" : string.Join(", ", piece.m_resources.Select(r =>
        {
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            return $"{Localization.instance.Localize(name)} {inventory.CountItems(name)}/{r.m_amount}";
        }));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    /// <summary>The messages shown, localized, until the host takes them.</summary>
    public List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// This stub ignores the message type and only stores the text, where the game shows it on
    /// screen at the place the type names.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_shown.Add(Localization.instance.Localize(text));
}

/// <summary>The build key hint panel, shown in place mode.</summary>
public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;

    private void Awake()
    {
        m_buildHints = Add(gameObject, "BuildHints", new Vector3(1500f, 100f, 0f), new Vector2(400f, 100f));
        GameObject keyboard = Add(m_buildHints, "Keyboard", Vector3.zero, new Vector2(400f, 100f));
        keyboard.AddComponent<HorizontalLayoutGroup>();
        GameObject copy = Add(keyboard, "Copy", new Vector3(-150f, 0f, 0f), new Vector2(100f, 32f));
        copy.SetActive(false);
        Text(Add(copy, "Text", Vector3.zero, new Vector2(60f, 32f)), "Copy");
        Text(Add(copy, "Text (1)", new Vector3(30f, 0f, 0f), new Vector2(10f, 32f)), "+");
        Text(Add(Add(copy, "key_bkg", new Vector3(50f, 0f, 0f), new Vector2(40f, 32f)), "Text", Vector3.zero, new Vector2(40f, 32f)), "");
        GameObject rotate = Add(keyboard, "rotate", new Vector3(100f, 0f, 0f), new Vector2(160f, 40f));
        Text(Add(rotate, "Text", new Vector3(-40f, 0f, 0f), new Vector2(80f, 40f)), "Rotate");
        GameObject icon = Add(rotate, "mousew_icon", new Vector3(50f, 0f, 0f), new Vector2(40f, 32f));
        icon.AddComponent<Image>().sprite = new Sprite { rect = new Rect(0f, 0f, 24f, 40f) };
        Text(Add(Add(keyboard, "BuildMenu", new Vector3(-50f, 40f, 0f), new Vector2(120f, 32f)), "Text", Vector3.zero, new Vector2(120f, 32f)), "Build menu");
    }

    private static GameObject Add(GameObject parent, string name, Vector3 position, Vector2 size)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        ((RectTransform)child.transform).sizeDelta = size;
        return child;
    }

    private static void Text(GameObject gameObject, string text) => gameObject.AddComponent<TextMeshProUGUI>().text = text;

    public void UpdateHints()
    {
        m_buildHints.SetActive(Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode());
    }
}

/// <summary>Words by key; "$key" in a text is replaced by its word, and "$1", "$2"... by the words given.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// Fixed to English in this stub, whereas the game returns the language the player chose.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text, params string[] words)
    {
        text = Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), words[i]);
        return text;
    }
}

/// <summary>Zooms with the wheel whenever the local player cannot turn a piece with it.</summary>
public class GameCamera : MonoBehaviour
{
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 10f;
    public float m_zoomSens = 4f;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && !player.CanRotatePiece())
        {
            m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        }
    }
}

/// <summary>Keeps the material values set on each object.</summary>
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    public Dictionary<GameObject, Dictionary<int, object>> m_values = new Dictionary<GameObject, Dictionary<int, object>>();

    private void Awake() => instance = this;

    public void SetValue<T>(GameObject go, int nameID, T value, bool preserveOthers = true)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values) || !preserveOthers)
        {
            m_values[go] = values = new Dictionary<int, object>();
        }
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, object> values) && values.Remove(nameID) && values.Count == 0)
        {
            m_values.Remove(go);
        }
    }
}

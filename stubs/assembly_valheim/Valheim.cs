// Stand-in for the game (assembly_valheim): only the members TalmeVik API and its host call. It is
// not the game: what the game would draw is printed instead, and the methods that TalmeVik API
// patches are kept from being inlined so the patches take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public delegate void PopupButtonCallback();

public delegate bool ValidateTextEntry(string text);

public delegate void RetrieveTextEntryResult(string text);

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public bool m_equipped;

        public override string ToString() => m_dropPrefab ? m_dropPrefab.name : "item";
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(ItemDrop.ItemData item)
    {
        // There is no stacking and no size limit, so any item not already held is appended. The
        // game stacks items and refuses one when the grid is full.
        if (item == null || m_inventory.Contains(item)) return false;
        m_inventory.Add(item);
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Equips an item the player carries; false for one that is not in the inventory.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        // Only this item is marked, so an item already worn in the same slot stays equipped, where
        // the game unequips it first.
        item.m_equipped = true;
        Console.WriteLine("[Player] equipped " + item);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        Console.WriteLine("[Player] unequipped " + item);
    }
}

public class Container : MonoBehaviour
{
}

public class Localization
{
    public static Localization instance { get; private set; }

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static void Initialize()
    {
        instance = new Localization();
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    /// <summary>Each $word with a translation is replaced by it; the rest is left as it is.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }

    internal static string Of(string text) => instance == null || string.IsNullOrEmpty(text) ? text : instance.Localize(text);
}

public class Hud : MonoBehaviour
{
    private static Hud m_instance;

    /// <summary>The player hid the HUD.</summary>
    public bool m_userHidden;

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsUserHidden() => m_instance && m_instance.m_userHidden;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false, bool log = true)
    {
        if (Hud.IsUserHidden() && !showDespiteHiddenHUD) return;
        text = Localization.Of(text);
        Console.WriteLine("[MessageHud] " + type + ": " + text + (amount > 0 ? " x" + amount : ""));
        if (log) AddLog(text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        string line = Localization.Of(topic) + ": " + Localization.Of(description);
        Console.WriteLine("[MessageHud] Unlock: " + line);
        AddLog(line);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        Console.WriteLine("[MessageHud] Biome: " + Localization.Of(text) + (playStinger ? " (stinger)" : ""));
    }

    private void AddLog(string text)
    {
        Console.WriteLine("[MessageHud] log: " + text);
    }
}

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Opens the game's text panel for the sign.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        // Nothing here ever clears m_visible, so IsVisible stays true after the first request,
        // while the game's panel closes.
        m_visible = true;
        Console.WriteLine("[TextInput] " + Localization.Of(topic) + ": " + sign.GetText() + " (" + charLimit + " characters)");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_visible;
}

public abstract class PopupBase
{
    public string header;
    public string text;

    protected PopupBase(string header, string text, bool localizeText)
    {
        this.header = localizeText ? Localization.Of(header) : header;
        this.text = localizeText ? Localization.Of(text) : text;
    }

    public override string ToString() => GetType().Name + " " + header + ": " + text;
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback yesCallback;
    public PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool escapeCancels = true)
        : base(header, text, localizeText)
    {
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

public class WarningPopup : PopupBase
{
    public PopupButtonCallback okCallback;

    public WarningPopup(string header, string text, PopupButtonCallback okCallback, bool localizeText = true)
        : base(header, text, localizeText)
    {
        this.okCallback = okCallback;
    }
}

public class TextEntryPopup : PopupBase
{
    public string placeholderString;
    public PopupButtonCallback cancelCallback;
    public ValidateTextEntry validationCallback;
    public RetrieveTextEntryResult sendResultCallback;

    public TextEntryPopup(string header, string text, string placeholderString, PopupButtonCallback cancelCallback, ValidateTextEntry validationCallback, RetrieveTextEntryResult sendResultCallback, bool localizeText = true)
        : base(header, text, localizeText)
    {
        this.placeholderString = placeholderString;
        this.cancelCallback = cancelCallback;
        this.validationCallback = validationCallback;
        this.sendResultCallback = sendResultCallback;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    private readonly Stack<PopupBase> popupStack = new Stack<PopupBase>();
    private int m_closedFrame = -1;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Push(PopupBase popup)
    {
        if (!instance) return;
        // The popup is only stored and printed, and no button is offered, so its callbacks run
        // only if other code calls them.
        instance.popupStack.Push(popup);
        Console.WriteLine("[UnifiedPopup] " + popup);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Pop()
    {
        if (!instance || instance.popupStack.Count == 0) return;
        instance.popupStack.Pop();
        instance.m_closedFrame = Time.frameCount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.popupStack.Count > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool WasVisibleThisFrame() => IsVisible() || instance && instance.m_closedFrame == Time.frameCount;
}

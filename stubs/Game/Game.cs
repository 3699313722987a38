// Stand-in for the game itself: Game (player profile, spawn and respawn), the HUD's banners,
// Localization and the console Terminal with the game's own raiseskill and god commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerProfile
{
    private readonly long m_playerID;
    private readonly string m_playerName;
    // Skills live in the profile, so they outlast a death and a return to the world.
    internal readonly Skills m_skills = new Skills();
    internal ZDOID m_characterID;

    internal PlayerProfile(long playerID, string playerName)
    {
        m_playerID = playerID;
        m_playerName = playerName;
    }

    public long GetPlayerID() => m_playerID;

    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public const float RespawnDelay = 10f;

    public static Game instance;

    internal static PlayerProfile s_profile;
    internal float m_respawnAt;
    internal float m_spawnX;

    public PlayerProfile GetPlayerProfile() => s_profile;

    // Puts the local player into the world, on the character ZDO it had before if there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer()
    {
        m_respawnAt = 0f;
        ZDO zdo = ZDOMan.instance.GetZDO(s_profile.m_characterID);
        if (zdo == null)
        {
            zdo = ZDOMan.instance.CreateNewZDO("Player", s_profile.GetName(), new Vector3(m_spawnX, 0f, 0f));
            zdo.Set(ZDOVars.s_playerID, s_profile.GetPlayerID());
            zdo.Set(ZDOVars.s_playerName, s_profile.GetName());
            s_profile.m_characterID = zdo.m_uid;
        }
        zdo.Set(ZDOVars.s_health, Character.MaxHealth);
        Player.m_localPlayer = ZNetScene.instance.CreateObject(zdo).GetComponent<Player>();
        Debug.Log(s_profile.GetName() + " spawned");
        return Player.m_localPlayer;
    }

    internal void Update(float dt)
    {
        Player.m_localPlayer?.GetSEMan().Update(dt);
        if (m_respawnAt > 0f && Time.time >= m_respawnAt) SpawnPlayer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => instance = null;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    private int m_unlockMsgCount;

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgCount++;
        Debug.Log($"[banner] {topic} / {description}");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public Component m_loadingScreen;
    private static bool s_userHidden;

    public static bool IsUserHidden() => s_userHidden;
}

public class Localization
{
    public static readonly Localization instance = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key] = value;

    // "$token" becomes its English text, or "[token]" when there is none.
    public string Localize(string text)
    {
        if (!text.StartsWith("$")) return text;
        string key = text.Substring(1);
        return m_words.TryGetValue(key, out string value) ? value : "[" + key + "]";
    }
}

public class Terminal : MonoBehaviour
{
    internal static readonly Dictionary<string, Action<string[], Terminal>> s_commands = new Dictionary<string, Action<string[], Terminal>>
    {
        ["raiseskill"] = (args, terminal) =>
        {
            if (args.Length < 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                Debug.Log("Syntax: raiseskill [skill] [amount]");
                return;
            }
            Player.m_localPlayer?.GetSkills().CheatRaiseSkill(args[0], value);
        },
        ["god"] = (args, terminal) =>
        {
            if (Player.m_localPlayer == null) return;
            Player.m_localPlayer.m_godMode = !Player.m_localPlayer.m_godMode;
            Debug.Log("God mode: " + Player.m_localPlayer.m_godMode);
        },
    };

    internal readonly List<string> m_chatBuffer = new List<string>();

    // Console lines are kept on the console; the mod's commands also write each one to the log.
    public void AddString(string text) => m_chatBuffer.Add(text);

    internal void TryRunCommand(string line)
    {
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (!s_commands.TryGetValue(parts[0], out Action<string[], Terminal> command))
        {
            Debug.Log("Unknown command " + parts[0]);
            return;
        }
        command(parts[1..], this);
    }
}

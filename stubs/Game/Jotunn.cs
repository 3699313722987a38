// Stand-in for Jotunn: config binding that marks synced entries, the server-to-client config
// synchronization, custom RPCs over the game's routed RPCs, console commands and translations.
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn
{
    /// <summary>
    /// BindConfig registers each ConfigFile with the SynchronizationManager and tags its entries
    /// with ConfigurationManagerAttributes. The manager sends the tagged values over a CustomRPC
    /// whose packages travel through ZRoutedRpc. Console commands and English translations go
    /// straight into the game's Terminal and Localization.
    /// </summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>
    /// This stub only stores the attribute's values; Jotunn itself reads the attribute when a
    /// client connects and checks that both sides have the mod and a matching version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        // Synced: the server's value is the one in force.
        public bool IsAdminOnly;
        public int? Order;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            Managers.SynchronizationManager.Instance.Register(configFile);
            return configFile.Bind(new ConfigDefinition(section, key), defaultValue,
                new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { IsAdminOnly = synced, Order = order }));
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        private readonly CoroutineHandler _serverReceive;
        private readonly CoroutineHandler _clientReceive;

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            _serverReceive = serverReceive;
            _clientReceive = clientReceive;
            ZRoutedRpc.Register(name, Receive);
        }

        public string Name { get; }

        public void SendPackage(long target, ZPackage package) => ZRoutedRpc.instance.InvokeRoutedRPC(target, Name, package);

        // The server's handler runs on the server, the client's everywhere else.
        private void Receive(long sender, ZPackage package)
        {
            // The handler's coroutine is drained here in one call, and whatever it yields is
            // ignored; Jotunn runs it as a Unity coroutine, so a handler that yields resumes on
            // later frames there.
            IEnumerator run = ZNet.instance.IsServer() ? _serverReceive(sender, package) : _clientReceive(sender, package);
            while (run.MoveNext()) { }
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args, Terminal context);
    }

    public class CustomLocalization
    {
        // The game speaks English, so only English texts reach it.
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            // This stub drops other languages; Jotunn keeps translations for each language and
            // uses the one the game is set to.
            if (language != "English") return;
            foreach (KeyValuePair<string, string> pair in tokenValue) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive) =>
            new CustomRPC(name, serverReceive, clientReceive);
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand command) => Terminal.s_commands[command.Name] = command.Run;
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; internal set; }
    }

    // The server sends its synced values to each player's game when it joins and after every change.
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        private readonly List<ConfigFile> _configs = new List<ConfigFile>();
        private readonly CustomRPC _rpc;
        private bool _applying;

        private SynchronizationManager()
        {
            _rpc = NetworkManager.Instance.AddRPC("Jotunn_ConfigSync", (_, __) => Empty(), ClientReceive);
            ZNet.s_peerConnected += peer => Send(peer.m_uid, true);
        }

        internal void Register(ConfigFile config)
        {
            if (_configs.Contains(config)) return;
            _configs.Add(config);
            config.SettingChanged += (_, e) =>
            {
                if (!_applying && IsSynced(e.ChangedSetting) && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    foreach (ZNetPeer peer in ZNet.instance.GetPeers()) Send(peer.m_uid, false);
                }
            };
        }

        private static bool IsSynced(ConfigEntryBase entry) =>
            Array.Exists(entry.Description.Tags, tag => tag is ConfigurationManagerAttributes { IsAdminOnly: true });

        private void Send(long target, bool initial)
        {
            var values = new List<ConfigEntryBase>();
            foreach (ConfigFile config in _configs) values.AddRange(System.Linq.Enumerable.Where(config.Entries, IsSynced));
            var package = new ZPackage();
            package.Write(initial);
            package.Write(values.Count);
            foreach (ConfigEntryBase entry in values)
            {
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            _rpc.SendPackage(target, package);
        }

        // Applies the server's values without saving them to the local file.
        private IEnumerator ClientReceive(long sender, ZPackage package)
        {
            bool initial = package.ReadBool();
            int count = package.ReadInt();
            _applying = true;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                    string value = package.ReadString();
                    foreach (ConfigFile config in _configs)
                    foreach (ConfigEntryBase entry in config.Entries)
                    {
                        if (entry.Definition != definition) continue;
                        bool save = config.SaveOnConfigSet;
                        config.SaveOnConfigSet = false;
                        entry.SetSerializedValue(value);
                        config.SaveOnConfigSet = save;
                    }
                }
            }
            finally
            {
                _applying = false;
            }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
            yield break;
        }

        private static IEnumerator Empty()
        {
            yield break;
        }
    }
}

// Stand-in for the missing part of the ServerSync library (outside code, not on NuGet), compiled into
// the plugin assembly beside src/ServerSync/ServerSync.cs: a ConfigSync that records its settings, its
// synced config entries and custom values, and the CustomSyncedValueBase that CustomSyncedValue<T>
// needs. The exchange of values and versions with a game server is the server's part and is not rebuilt.
namespace ServerSync;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;

internal class ConfigSync
{
	public readonly string Name;
	public string DisplayName { get; set; }
	public string CurrentVersion { get; set; }
	public string MinimumRequiredVersion { get; set; }
	public bool ModRequired { get; set; }
	public bool IsLocked { get; set; }

	internal readonly List<OwnConfigEntryBase> allConfigs = new();
	internal readonly List<CustomSyncedValueBase> allCustomValues = new();

	public ConfigSync(string name) => Name = name;

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		allConfigs.Add(syncedEntry);
		return syncedEntry;
	}
}

internal abstract class CustomSyncedValueBase
{
	public object LocalBaseValue;
	public readonly string Identifier;
	/// <summary>With no server connection this client owns its values.</summary>
	protected bool localIsOwner = true;

	public object BoxedValue { get; set; }

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
	{
		Identifier = identifier;
		configSync.allCustomValues.Add(this);
	}
}

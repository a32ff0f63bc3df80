namespace ServerSync;

using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using Object = UnityEngine.Object;

/// <summary>
/// Base class to provide generic type independent functionality.
/// </summary>
[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	/// <summary>
	/// Null means no local value has been set aside yet.
	/// </summary>
	public object LocalBaseValue;

	public abstract ConfigEntryBase BaseConfig { get; }
	// merely here to make this code compile without providing every version of every plugin using this code
	public bool SynchronizedConfig = true;
}

/// <summary>
/// Wrapper variable for ConfigEntry in Config Sync.
/// Keeps track of whether the setting was changed by the server or manually by the player.
/// </summary>
/// <typeparam name="T">Datatype of the underlying config setting</typeparam>
[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;

	public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
	public override ConfigEntryBase BaseConfig => SourceConfig;

	public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }

	/// <summary>
	/// Store current client config values locally if config sync changes them.
	/// </summary>
	/// <param name="value">new local value</param>
	public void AssignLocalValue(T value)
	{
		// While nothing is held aside, the value is written straight to the config entry. Once a
		// local base value exists, new local values replace it and the live setting is not
		// touched.
		if (LocalBaseValue == null)
		{
			Value = value; // ignore low level update check once on first time the local value get assigned
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

/// <summary>
/// Additional class to help sharing arbitrary values for mod functionality.
/// </summary>
[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	// ReSharper disable once MemberCanBePrivate.Global
	public T Value { get => (T)BoxedValue; set => BoxedValue = value; }

	/// <summary>
	/// Assigns through Value so the initial value goes into BoxedValue like any later one.
	/// </summary>
	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) :
		base(configSync, identifier, typeof(T), priority) => Value = value;

	/// <summary>
	/// Function to store the new value temporally.
	/// Prevents overwrites as soon as this client is recognized as server or when a custom value is provided from the server.
	/// </summary>
	/// <param name="value">new client value</param>
	public void AssignLocalValue(T value)
	{
		// When localIsOwner converts to true, the value is written directly. Otherwise it is only
		// kept in LocalBaseValue and the shared value is not touched.
		if ((bool)localIsOwner)
		{
			Value = value; // save the new value, if the client is allowed to do it
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

internal class ConfigurationManagerAttributes
{
	/// <summary>
	/// Nullable and false by default.
	/// </summary>
	[UsedImplicitly] public bool? ReadOnly = false;
}

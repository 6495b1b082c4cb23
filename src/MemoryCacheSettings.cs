/*
 * Holds cache configuration as setting values, each pairing a value with a readable label. It can
 * deep-copy itself and render a text summary. The public constructor fills defaults. Clone goes
 * through the ICloneable path to the private copy constructor, which clones each setting
 * separately. GetSettingsDescription reads the size limit, scan frequency and compaction from the
 * options of a live cache rather than from this object, then appends these settings serialized as
 * JSON.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using Acme.Wattle.Json;
using Acme.Wattle.Json.Extensions;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Converters;

namespace Acme.Wattle.Caching;

/// <summary>
///    Настройки кэширования.
/// </summary>
[Description("Настройки кэша")]
public class MemoryCacheSettings : ICloneable
{
	/// <summary>
	///   Срок годности ключа в кэше.
	/// </summary>
	public static readonly TimeSpan  DefaultExpirationTimeout = TimeSpan.FromMinutes(15L);
	/// <summary>
	///   Минимальный временной интервал между последовательными проверками для элементов с истекшим
	///   сроком действия.
	/// </summary>
	public static readonly TimeSpan  DefaultPollingInterval   = TimeSpan.FromMinutes(15L);

	//
	// ▶ Конструкторы
	//
	private MemoryCacheSettings(MemoryCacheSettings instance)
	{
		// Each setting is copied through its own Clone, so the copy shares no setting object with
		// the source. Enabled is cloned directly, while the others pass through a null check
		// first.
		ArgumentNullException.ThrowIfNull(instance);
		Enabled          = instance.Enabled.Clone();
		ExpirationTimeout= instance.ExpirationTimeout?.Clone();
		ExpirationMode   = instance.ExpirationMode?.Clone();
		FoundBehavior    = instance.FoundBehavior?.Clone();
		FillFactor       = instance.FillFactor?.Clone();
		ActiveExpired    = instance.ActiveExpired?.Clone();
		MaxItems         = instance.MaxItems?.Clone();
		PollingInterval  = instance.PollingInterval?.Clone();
	}

	/// <summary>
	/// Defaults are: caching off, a 15-minute sliding expiration, no action when a key is found, a
	/// 15-minute polling interval, no item limit, a fill factor of 100 and active expired-key
	/// search on.
	/// </summary>
	public MemoryCacheSettings()
	{
		Enabled            = new(false, "Разрешение кеширования");
		ExpirationTimeout  = new(DefaultExpirationTimeout, "Срок годности ключа в кэше");
		ExpirationMode     = new(ExpirationTimeoutMode.Sliding, "Режим срока годности ключа в кэше");
		FoundBehavior      = new(FoundBehaviorMode.None, "Поведение кэша при нахождении ключа");
		PollingInterval    = new(DefaultPollingInterval, "Минимальный временной интервал между последовательными проверками для элементов с истекшим сроком действия");
		// A null value stands for no upper bound on the number of items.
		MaxItems           = new(null, "Максимальный размер кэша");
		// The label gives the allowed range as 0 to 100 percent.
		FillFactor         = new(100, "Величина заполненности кэша в процентах (значения от 0 до 100) при превышении максимального размера");
		ActiveExpired      = new(true, "Разрешение принудительного поиска ключей с истёкшим сроком годности");
	}

	//
	// ▶ Свойства
	//
	[Description("Разрешение кеширования")]
	[Newtonsoft.Json.JsonRequired]
	public SettingValue<bool>                    Enabled           { get; set; }
	[Description("Срок годности ключа в кэше")]
	public SettingValue<TimeSpan>                ExpirationTimeout { get; set; }
	[Description("Режим срока годности ключа в кэше")]
	public SettingValueEnum<ExpirationTimeoutMode> ExpirationMode  { get; set; }
	[Description("Поведение кэша при нахождении ключа")]
	public SettingValueEnum<FoundBehaviorMode>   FoundBehavior     { get; set; }
	[Description("Минимальный временной интервал между последовательными проверками для элементов с истекшим сроком действия")]
	public SettingValue<TimeSpan?>               PollingInterval   { get; set; }
	[Description("Максимальный размер кэша")]
	public SettingValue<long?>                   MaxItems          { get; set; }
	[Description("Величина заполненности кэша в процентах (значения от 0 до 100) при превышении максимального размера")]
	public SettingValue<byte>                    FillFactor        { get; set; }
	[Description("Разрешение принудительного поиска ключей с истёкшим сроком годности")]
	public SettingValue<bool>                    ActiveExpired     { get; set; }

	//
	// ▶ Методы
	//
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public MemoryCacheSettings Clone()
	{
		// Typed wrapper over the explicit interface member, so both routes return the same deep
		// copy.
		return (MemoryCacheSettings)((ICloneable)this).Clone();
	}

	object ICloneable.Clone()
	{
		// Delegates to the private copy constructor, which throws on null and clones every
		// setting.
		return new MemoryCacheSettings(this);
	}

	/// <summary>
	///  Режим срока годности ключа в кэше.
	/// </summary>
	[Description("Режим срока годности ключа в кэше")]
	[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
	[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
	public enum ExpirationTimeoutMode
	{
		/// <summary>
		///   Срок годности продлевается при нахождении ключа в кэше.
		/// </summary>
		[Description("Срок годности продлевается при нахождении ключа в кэше")]
		Sliding   = 1,
		/// <summary>
		///   Срок годности ключа в кэше фиксирован.
		/// </summary>
		[Description("Срок годности ключа в кэше фиксирован")]
		Absolute  = 2,
	}

	/// <summary>
	///  Поведение кэша при нахождении ключа.
	/// </summary>
	[Description("Поведение кэша при нахождении ключа")]
	[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
	[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
	public enum FoundBehaviorMode
	{
		/// <summary>
		///   Ничего не делать.
		/// </summary>
		[Description("Ничего не делать")]
		None      = 1,
		/// <summary>
		///   Удалить ключ из кэша.
		/// </summary>
		[Description("Удалить ключ из кэша")]
		Remove    = 2,
	}

	//
	// ▶ Статические методы
	//
	public static String GetSettingsDescription(MemoryCache? memoryCache, MemoryCacheOptions memoryCacheOptions,
	                                            FoundBehaviorMode foundBehavior, ExpirationTimeoutMode  expirationTimeoutMode, TimeSpan expirationTimeout, MemoryCacheSettings memoryCacheSettings)
	{
		StringBuilder  result = new();

		// With no cache, only the disabled line is written, yet the settings JSON is still
		// appended below.
		if (memoryCache is not null)
		{
			// A null SizeLimit in the options means the count of items is unbounded.
			if (memoryCacheOptions.SizeLimit.HasValue)
				result.AppendLine($"Максимальное количество элементов: '{memoryCacheOptions.SizeLimit.Value}'.");
			else result.AppendLine("Максимальное количество элементов: Нет ограничений.");

			// The found behavior, expiration mode and timeout come from the parameters, not from
			// memoryCacheSettings, so they reflect what the caller passes.
			result.AppendLine($"Поведение при нахождении элемента: '{foundBehavior}'.");
			result.AppendLine($"Частота нахождения элементов с истёкшим сроком годности: '{memoryCacheOptions.ExpirationScanFrequency}'.");
			// Turns compaction into a fill factor, for example a CompactionPercentage of 0.25
			// gives -25 + 100 = 75 %.
			result.AppendLine($"Фактор заполнения: '{-100.0 * memoryCacheOptions.CompactionPercentage + 100.0} %'.");
			result.AppendLine();
			// Any mode other than Sliding, that is Absolute, takes the fixed-time wording.
			if (expirationTimeoutMode == ExpirationTimeoutMode.Sliding)
			{
				result.AppendLine("Политика удаления элемента: По времени.");
				result.AppendLine($"Интервал удаления элемента: '{expirationTimeout}'.");
			}
			else
			{
				result.AppendLine("Политика удаления элемента: В точное время.");
				result.AppendLine($"Интервал существования элемента: '{expirationTimeout}'.");
			}
			// Unlike the lines above, this flag is read from the settings object itself.
			result.AppendLine($"Признак принудительного поиска элемента с истёкшим сроком годности: '{memoryCacheSettings.ActiveExpired.Value}'.");
		}
		else result.AppendLine("Отключено.");

		result.AppendLine("Все настройки в виде JSON:");
		// The full settings object is serialized via the project's JSON extension and ends the
		// text, with no trailing line break.
		result.Append(memoryCacheSettings.ToJsonText());

		return result.ToString();
	}
}	

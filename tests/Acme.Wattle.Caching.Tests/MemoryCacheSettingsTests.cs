/*
 * Tests MemoryCacheSettings: its defaults (caching off, 15-minute sliding expiry, no found
 * behavior, no item limit, fill factor 100, active expiry on), the independence of a Clone, and
 * the text that GetSettingsDescription builds from a Microsoft.Extensions.Caching.Memory cache and
 * its options.
 */
using Acme.Wattle.Json.Extensions;
using Microsoft.Extensions.Caching.Memory;

namespace Acme.Wattle.Caching.Tests;

public class MemoryCacheSettingsTests
{
	[Fact]
	public void DefaultsLeaveCachingOff()
	{
		var settings = new MemoryCacheSettings();

		Assert.False(settings.Enabled.Value);
		Assert.Equal(TimeSpan.FromMinutes(15), settings.ExpirationTimeout.Value);
		Assert.Equal(MemoryCacheSettings.ExpirationTimeoutMode.Sliding, settings.ExpirationMode.Value);
		Assert.Equal(MemoryCacheSettings.FoundBehaviorMode.None, settings.FoundBehavior.Value);
		Assert.Null(settings.MaxItems.Value);
		Assert.Equal(100, settings.FillFactor.Value);
		Assert.True(settings.ActiveExpired.Value);
	}

	[Fact]
	public void CloneIsAnIndependentCopy()
	{
		var source = new MemoryCacheSettings();
		var copy   = source.Clone();
		copy.Enabled.Value        = true;
		copy.ExpirationMode.Value = MemoryCacheSettings.ExpirationTimeoutMode.Absolute;
		// MaxItems is nullable, so moving the copy from null to 10 must leave the source's null
		// intact.
		copy.MaxItems.Value       = 10;

		Assert.False(source.Enabled.Value);
		Assert.Equal(MemoryCacheSettings.ExpirationTimeoutMode.Sliding, source.ExpirationMode.Value);
		Assert.Null(source.MaxItems.Value);
		Assert.Equal(source.ExpirationMode.Description, copy.ExpirationMode.Description);
	}

	[Fact]
	public void DescriptionNamesAbsoluteModeAndTheItemLimit()
	{
		var settings = new MemoryCacheSettings();
		// SizeLimit 3 is reported as the item limit, and CompactionPercentage 0.25 shows as a fill
		// factor of 75 %, that is (1 − 0.25) × 100.
		var options  = new MemoryCacheOptions { SizeLimit = 3, CompactionPercentage = 0.25 };
		using var cache = new MemoryCache(options);

		var text = MemoryCacheSettings.GetSettingsDescription(cache, options, MemoryCacheSettings.FoundBehaviorMode.Remove,
			MemoryCacheSettings.ExpirationTimeoutMode.Absolute, TimeSpan.FromMinutes(2), settings);

		Assert.Contains("Максимальное количество элементов: '3'.", text);
		Assert.Contains("Поведение при нахождении элемента: 'Remove'.", text);
		Assert.Contains("Фактор заполнения: '75 %'.", text);
		Assert.Contains("Политика удаления элемента: В точное время.", text);
		Assert.Contains("Интервал существования элемента: '00:02:00'.", text);
		// The description must end with the settings serialized as indented JSON by ToJsonText.
		Assert.EndsWith(settings.ToJsonText(), text);
	}
}

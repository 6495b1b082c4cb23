/*
 * Pairs a cached object with a byte array, both required and fixed once constructed.
 */
using System.Runtime.CompilerServices;

namespace Acme.Wattle.Caching;

/// <summary>
///  Класс для кеширования параметров.
/// </summary>
public class MemoryEntry<TObject>
{
	public readonly byte[]  Data;
	public readonly TObject Instance;

	//
	// ▶ Конструкторы
	//
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public MemoryEntry(TObject instance, Byte[] data)
	{
		// A null for either argument throws, so neither field is ever null.
		ArgumentNullException.ThrowIfNull(instance);
		ArgumentNullException.ThrowIfNull(data);

		Instance = instance;
		Data     = data;
	}
}

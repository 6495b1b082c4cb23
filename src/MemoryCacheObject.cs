using System.Runtime.CompilerServices;

namespace Acme.Wattle.Caching;

/// <summary>
///   Обертка над объектом кэширования с целью более оптимальной аллокации не нужного размещения дополнительного Index. 
/// </summary>
/// <param name="instance">
///   Экземпляр объекта (исходника).
/// </param>
/// <param name="identity">
///   Идентификатор записи.
/// </param>
[method: MethodImpl(MethodImplOptions.AggressiveInlining)]
public sealed class MemoryCacheObject<TObject, TIdentity>(TObject instance, TIdentity identity)
{
	/// <summary>
	/// Public readonly fields keep the wrapper small and fixed once built. A cache can read the
	/// identity from the stored object without a separate index.
	/// </summary>
	public readonly TObject    Instance = instance;
	public readonly TIdentity  Identity = identity;
}

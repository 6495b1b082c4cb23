namespace Acme.Wattle.Caching.Interfaces;

/// <summary>
///   Кэш объектов, знающий идентификатор каждого объекта.
/// </summary>
public interface IMemoryCache<TObject, TIdentity> : IMemoryCacheSlim<TObject, TIdentity>
{
	/// <summary>
	///   Добавляет объект под его собственным идентификатором.
	/// </summary>
	void Add(TObject instance);
}

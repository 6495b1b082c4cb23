namespace Acme.Wattle.Caching;

/// <summary>
///   Результат выбора элемента кэширования.
/// </summary>
public enum MemoryCacheSelectObjectResult
{
	/// <summary>
	///   Существующий.
	/// </summary>
	Existing           = 1,
	/// <summary>
	///   Новый.
	/// </summary>
	New                = 2,
	/// <summary>
	///   Удалить существующий.
	/// </summary>
	RemoveExisting     = 3,
}

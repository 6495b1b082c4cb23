namespace Acme.Wattle.Common.Interfaces;

/// <summary>
///   Блокировка одного идентификатора из пула; Dispose освобождает её, если она была взята.
/// </summary>
public interface ILockHandle : IDisposable
{
	/// <summary>
	///   Берёт блокировку без ожидания; false, если она занята.
	/// </summary>
	bool TryEnter();
}

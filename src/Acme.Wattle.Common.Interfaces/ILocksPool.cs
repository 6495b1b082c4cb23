using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Common.Interfaces;

/// <summary>
///   Пул блокировок по идентификатору; реализацию передаёт вызывающая сторона.
/// </summary>
public interface ILocksPool<TIdentity> : IDisposable
{
	/// <summary>
	///   Монитор пула.
	/// </summary>
	IInfrastructureMonitor InfrastructureMonitor { get; }

	/// <summary>
	///   Возвращает блокировку идентификатора; Dispose освобождает её, если она была взята.
	/// </summary>
	ILockHandle GetLock(TIdentity identity);
}

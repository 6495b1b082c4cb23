namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
///   Сервис времени; реализацию передаёт вызывающая сторона.
/// </summary>
public interface ITimeService
{
	/// <summary>
	///   Текущее время.
	/// </summary>
	DateTimeOffset Now { get; }
}

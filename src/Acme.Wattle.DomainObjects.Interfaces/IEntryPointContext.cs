namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
///   Контекст точки входа: общие сервисы приложения; реализацию передаёт вызывающая сторона.
/// </summary>
public interface IEntryPointContext
{
	/// <summary>
	///   Сервис времени.
	/// </summary>
	ITimeService     TimeService     { get; }
	/// <summary>
	///   Политика обработки исключений.
	/// </summary>
	IExceptionPolicy ExceptionPolicy { get; }
}

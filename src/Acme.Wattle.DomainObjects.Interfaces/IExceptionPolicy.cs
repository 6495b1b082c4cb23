namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
///   Политика обработки исключений; реализацию передаёт вызывающая сторона.
/// </summary>
public interface IExceptionPolicy
{
	/// <summary>
	///   Сообщает об исключении.
	/// </summary>
	void Notfy(Exception exception);
}

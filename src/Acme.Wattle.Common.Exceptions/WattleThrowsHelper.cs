namespace Acme.Wattle.Common.Exceptions;

/// <summary>
///   Выброс внутренних исключений.
/// </summary>
public static class WattleThrowsHelper
{
	/// <summary>
	///   Внутренняя ошибка: состояние, которого не должно быть.
	/// </summary>
	public static void ThrowInternalException(string message)
		=> throw new InvalidOperationException(message);
}

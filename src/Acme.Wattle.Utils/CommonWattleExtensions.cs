namespace Acme.Wattle.Utils;

/// <summary>
///   Общие вспомогательные методы.
/// </summary>
public static class CommonWattleExtensions
{
	/// <summary>
	///   Обнуляет поле и освобождает то, что в нём было, подавляя исключения Dispose.
	/// </summary>
	public static void SilentDisposeAndFree<T>(ref T? value)
		where T : class, IDisposable
	{
		var held = Interlocked.Exchange(ref value, null);
		try
		{
			held?.Dispose();
		}
		catch {}
	}
}

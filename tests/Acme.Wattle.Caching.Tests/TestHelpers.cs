using System.Collections.Concurrent;
using System.Text;
using Acme.Wattle.Caching.Interfaces;
using Acme.Wattle.Common.Interfaces;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Infrastructures.Interfaces.Monitors;
using Acme.Wattle.Infrastructures.Monitors;

namespace Acme.Wattle.Caching.Tests;

/// <summary>
///   Time service whose Now the test moves; a set Failure makes Now throw it.
/// </summary>
sealed class TestTimeService : ITimeService
{
	private DateTimeOffset  m_now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

	public Exception? Failure;

	public DateTimeOffset Now => Failure is null ? m_now : throw Failure;

	public void Advance(TimeSpan by) => m_now += by;
}

/// <summary>
///   Exception policy that records what it is given.
/// </summary>
sealed class RecordingExceptionPolicy : IExceptionPolicy
{
	public readonly ConcurrentQueue<Exception>  Exceptions = new();

	public void Notfy(Exception exception) => Exceptions.Enqueue(exception);
}

sealed class TestContext : IEntryPointContext
{
	public readonly TestTimeService           Time   = new();
	public readonly RecordingExceptionPolicy  Policy = new();

	public ITimeService     TimeService     => Time;
	public IExceptionPolicy ExceptionPolicy => Policy;

	/// <summary>
	///   Settings with caching turned on, changed as the test asks.
	/// </summary>
	public static MemoryCacheSettings Enabled(Action<MemoryCacheSettings>? change = null)
	{
		var settings = new MemoryCacheSettings();
		settings.Enabled.Value = true;
		change?.Invoke(settings);
		return settings;
	}

	/// <summary>
	///   Waits up to five seconds for a condition that another thread makes true.
	/// </summary>
	public static bool Poll(Func<bool> condition)
	{
		var deadline = DateTime.UtcNow.AddSeconds(5);
		while (!condition())
		{
			if (DateTime.UtcNow > deadline)
				return false;
			Thread.Sleep(10);
		}
		return true;
	}
}

/// <summary>
///   Lock pool keyed by identity: TryEnter takes a free identity's lock, Dispose releases it.
/// </summary>
sealed class TestLocksPool : ILocksPool<string>
{
	private readonly HashSet<string>  m_held = new();

	public IInfrastructureMonitor InfrastructureMonitor { get; } = new PoolMonitor();

	public ILockHandle GetLock(string identity) => new Handle(this, identity);

	public void Dispose() {}

	private sealed class Handle(TestLocksPool pool, string identity) : ILockHandle
	{
		private bool  m_taken;

		public bool TryEnter()
		{
			lock (pool.m_held)
				return m_taken = pool.m_held.Add(identity);
		}

		public void Dispose()
		{
			if (m_taken)
				lock (pool.m_held)
					pool.m_held.Remove(identity);
		}
	}

	private sealed class PoolMonitor() : BaseInfrastructureMonitor(Guid.NewGuid(), "locks", "")
	{
		protected override ISnapShotInfrastructureMonitor DoGetSnapShot() => new SnapShot(this, DateTimeOffset.UtcNow);
	}

	private sealed class SnapShot(IInfrastructureMonitor monitor, DateTimeOffset now) : BaseSnapShotInfrastructureMonitor(monitor, now);
}

/// <summary>
///   Strings kept as UTF-8 bytes; DoSelectObject answers with Select.
/// </summary>
sealed class TextCache(TestContext context, MemoryCacheSettings settings, ILocksPool<string> locksPool,
                       int suspectIdentitiesExpirationTimeoutSeconds = 30, TimeSpan? timeStatisticsStep = null,
                       IMemoryCacheSlim<MemoryEntry<string>, string>? hotObjectsCache = null)
	: BaseMemoryCacheWithUpdatePolicy<string, string>(context.Time, settings, Guid.NewGuid(), "text", "", locksPool,
	                                                  context.Policy, suspectIdentitiesExpirationTimeoutSeconds,
	                                                  timeStatisticsStep, hotObjectsCache)
{
	public MemoryCacheSelectObjectResult  Select = MemoryCacheSelectObjectResult.New;

	protected override string DoGetIdentity(string instance) => instance;
	protected override MemoryCacheSelectObjectResult DoSelectObject(byte[] existsInstanceData, string newInstance) => Select;
	protected override string DoGetObjectInstance(byte[] data) => Encoding.UTF8.GetString(data);
	protected override byte[] DoGetObjectBytes(string instance) => Encoding.UTF8.GetBytes(instance);
}

/// <summary>
///   Strings kept as UTF-8 bytes; LastDecoded holds the bytes that the last read decoded.
/// </summary>
sealed class TextBinaryCache(TestContext context, MemoryCacheSettings settings)
	: BaseMemoryCacheSlimBinary<string, string>(context.Time, settings, Guid.NewGuid(), "binary", "", context.Policy)
{
	public byte[]?  LastDecoded;

	protected override string DoGetObjectInstance(byte[] data) => Encoding.UTF8.GetString(LastDecoded = data);
	protected override byte[] DoGetObjectBytes(string instance) => Encoding.UTF8.GetBytes(instance);
}

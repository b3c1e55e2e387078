/*
 * Runs a subclass's Elapsed repeatedly on the thread pool, using a Polly retry loop as the
 * schedule. Every result, success or failure, counts as a retry while the worker is neither
 * stopped nor disposed, so the loop waits the interval and runs again. Once either flag is set,
 * the next result ends the loop. Start launches the loop without awaiting it. Stop and Dispose
 * only set flags, and Stop also cancels the pending wait.
 */
using Polly;
using Polly.Retry;
using Resto.Front.Api;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.AutoClosing.App.Workers
{
	public abstract class BaseWorker : IDisposable
	{
		public ILog Logger { get; private set; }

		private bool _disposed;
		private bool _stoped;
		private CancellationTokenSource _cancellation;

		private readonly TimeSpan _interval;
		private readonly string _name;
		private readonly AsyncRetryPolicy<bool> _retryPolicy;

		public abstract void Elapsed();

		protected BaseWorker(string name, TimeSpan interval, bool isRunOnInitialization = false, ILog logger = null)
		{
			_name = name;
			Logger = logger;
			_interval = interval;

			_disposed = false;
			_stoped = true;

			// With an interval of 30s, Elapsed runs at once on Start, then again about 30s after
			// each run ends.
			_retryPolicy = Policy.HandleResult<bool>(_ => !_disposed && !_stoped).WaitAndRetryForeverAsync(item => interval);

			if (isRunOnInitialization)
			{
				Start();
			}
		}

		public void Start()
		{
			if (_disposed || !_stoped) return;

			_stoped = false;
			_cancellation = new CancellationTokenSource();
			_retryPolicy.ExecuteAsync(token => Execute(), _cancellation.Token);
			Logger?.InfoFormat("Worker {0} started with interval: {1}", _name, _interval);
		}

		public void Stop()
		{
			if (_disposed || _stoped) return;

			// The loop's wait is cancelled, so a later Start runs a single loop; an Elapsed already
			// running finishes.
			_stoped = true;
			_cancellation.Cancel();
			Logger?.InfoFormat("Worker {0} stoped", _name);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private Task<bool> Execute()
		{
			return Task.Run(() =>
			{
				if (_disposed || _stoped) return false;

				try
				{
					Elapsed();
					return true;
				}
				catch (Exception exception)
				{
					// The exception is logged and turned into false, which still counts as a
					// retry, so one failing run does not stop the worker.
					Logger?.Error("Worker " + _name + " return exception: " + exception.Message, exception);
					return false;
				}
			});
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_stoped = true;
				_disposed = true;
			}
		}

		~BaseWorker()
		{
			Dispose(false);
		}
	}
}

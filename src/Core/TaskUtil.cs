using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Utils
{
	public static class TaskUtil
	{
		public static Task FromCanceled (CancellationToken cancellationToken)
		{
			return Task.FromCanceled (cancellationToken);
		}

		public static Task<T> FromCanceled<T> (CancellationToken cancellationToken)
		{
			return Task.FromCanceled<T> (cancellationToken);
		}

		/// <summary>
		/// Calls func up to maxAttempts times. After a fault it tries again only while attempts
		/// remain and shouldRetry says so; otherwise the fault propagates unchanged.
		/// </summary>
		public static async Task<T> RetryOnFault<T> (Func<Task<T>> func, int maxAttempts, Func<Exception, Task<bool>> shouldRetry)
		{
			for (int attempt = 1; ; attempt++) {
				Exception fault;
				try {
					return await func ().ConfigureAwait (false);
				} catch (Exception e) {
					fault = e;
				}
				if (attempt >= maxAttempts || !await shouldRetry (fault).ConfigureAwait (false)) {
					ExceptionDispatchInfo.Capture (fault).Throw ();
				}
			}
		}
	}
}

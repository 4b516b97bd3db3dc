using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace BraviLin.Utils {
	/// <summary>
	/// Helpers for cancellable awaiting and in-place removal from observable collections.
	/// </summary>
	public static class Extensions {
		/// <summary>
		/// https://stackoverflow.com/questions/37117664/invoke-action-while-a-task-executing-and-cancelable/37120600#37120600
		///
		/// Attach this to any task and supply a cancellationToken. When the cancellation token is called, this method
		/// will throw an async exception so that the attached task can be cancelled.
		/// </summary>
		/// <exception cref="OperationCanceledException"></exception>
		public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken) {
			var tcs = new TaskCompletionSource<bool>();
			using(cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs)) {
				// Cancellation only stops the wait; the underlying task keeps running, and its
				// later result or exception is not observed here.
				if(task != await Task.WhenAny(task, tcs.Task)) {
					throw new OperationCanceledException(cancellationToken);
				}
			}

			// Awaiting again unwraps the result or rethrows the task's own exception.
			return await task;
		}

		public static void RemoveAll<T>(this ObservableCollection<T> collection,
					 Func<T, bool> condition) {
			// Iterates backwards so RemoveAt does not shift the indexes still to be visited. Each
			// removal raises its own change notification.
			for(int i = collection.Count - 1; i >= 0; i--) {
				if(condition(collection[i])) {
					collection.RemoveAt(i);
				}
			}
		}
	}
}

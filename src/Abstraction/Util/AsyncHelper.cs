using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MobileThinClient.Abstraction.Util
{
	public static class AsyncHelper
	{
		/// <summary>
		/// Calls the selector for each source with a callback; once every source has called back,
		/// hands all their results, in source order, to onSuccess. A throw goes to onFailure; no
		/// sources give onSuccess with none.
		/// </summary>
		public static void SelectMany<TSource, TResult>(IEnumerable<TSource> sources, Action<TSource, Action<IEnumerable<TResult>>> selector, Action<IEnumerable<TResult>> onSuccess, Action<Exception> onFailure)
		{
			try
			{
				List<TSource> sourceList = sources.ToList();
				var results = new IEnumerable<TResult>[sourceList.Count];
				int remaining = sourceList.Count;
				if (remaining == 0)
				{
					onSuccess(Enumerable.Empty<TResult>());
					return;
				}

				for (int i = 0; i < sourceList.Count; i++)
				{
					int index = i;
					selector(sourceList[index], (IEnumerable<TResult> result) =>
					{
						results[index] = result;
						if (Interlocked.Decrement(ref remaining) == 0)
						{
							onSuccess(results.SelectMany(r => r).ToList());
						}
					});
				}
			}
			catch (Exception ex)
			{
				onFailure(ex);
			}
		}
	}
}

/*
 * A callback-based contract for listing test boards and selecting one by serial number; both
 * results and errors return through the supplied delegates.
 */
using System;
using System.Collections.Generic;

namespace MobileThinClient.Abstraction.Objects.TestBoard.Manager
{
	public interface ITestBoardHelper
	{
		void GetAvailableDevices(Action<IEnumerable<TestBoardInfo>> onSuccess, Action<Exception> onFailure);
		void TrySelectBoard(string serialNumber, Action<ITestBoard> onSuccess, Action<Exception> onFailure);
	}

}

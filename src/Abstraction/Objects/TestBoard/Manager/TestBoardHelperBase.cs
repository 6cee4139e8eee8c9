/*
 * An abstract base that leaves listing and selection to subclasses and holds the exception raised
 * when a serial number matches no board.
 */
using System;
using System.Collections.Generic;

namespace MobileThinClient.Abstraction.Objects.TestBoard.Manager
{
	public abstract class TestBoardHelperBase : ITestBoardHelper
	{
		protected TestBoardManager TestBoardManager { get; private set; }

		public TestBoardHelperBase()
		{
		}

		public abstract void GetAvailableDevices(Action<IEnumerable<TestBoardInfo>> onSuccess, Action<Exception> onFailure);

		public abstract void TrySelectBoard(string serialNumber, Action<ITestBoard> onSuccess, Action<Exception> onFailure);

		/// <summary>
		/// Because this class is nested, outside code reaches it through the base type or a using
		/// static import.
		/// </summary>
		public class BoardNotFoundException : Exception
		{
			public BoardNotFoundException() : base("Board not found")
			{
			}
		}
	}
}

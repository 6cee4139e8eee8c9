/*
 * Lists and selects boards held by the Bluetooth controller, which it resolves from the MvvmCross
 * container. It reports results through success and failure callbacks and never returns them. Only
 * boards marked Initialized appear in the list, copied into TestBoardInfo records. Selection looks
 * up the same serial-number map and hands over the board object stored there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Logging;

namespace MobileThinClient.Abstraction.Objects.TestBoard.Manager
{
	public class BLETestBoardHelper : TestBoardHelperBase
	{
		private readonly IBluetoothController bluetooth;
		private readonly ILogger log;

		public BLETestBoardHelper()
		{
			this.log = Mvx.IoCProvider.Resolve<ILoggerFactory>().CreateLogger(GetType().Name);
			this.bluetooth = Mvx.IoCProvider.Resolve<IBluetoothController>();
		}

		public override void GetAvailableDevices(Action<IEnumerable<TestBoardInfo>> onSuccess, Action<Exception> onFailure)
		{
			try
			{
				// ToList materializes the query inside the try, so a failure while filtering
				// reaches onFailure.
				IEnumerable<TestBoardInfo> results = this.bluetooth.GetBoardsBySerialNumber()
					.Values.Where(b => b.Initialized)
					.Select(b => new TestBoardInfo {BoardType=b.BoardType, Version=b.Version, SerialNumber=b.SerialNumber})
					.ToList();

				this.log.LogDebug("BLETestBoardHelper::GetAvailableDevices: {0} found", results.Count());
				onSuccess(results);
			}
			catch (Exception ex)
			{
				this.log.LogDebug("BLETestBoardHelper::GetAvailableDevices error: {0}", ex.Message);
				onFailure(ex);
			}
		}

		public override void TrySelectBoard(string serialNumber, Action<ITestBoard> onSuccess, Action<Exception> onFailure)
		{
			try
			{
				// An unknown serial number raises BoardNotFoundException, which the catch below
				// passes to onFailure. An exception thrown by onSuccess itself also ends up in
				// onFailure.
				if (this.bluetooth.GetBoardsBySerialNumber().ContainsKey(serialNumber) == false)
				{
					throw new BoardNotFoundException();
				}

				onSuccess(this.bluetooth.GetBoardsBySerialNumber()[serialNumber]);
			}
			catch (Exception ex)
			{
				onFailure(ex);
			}
		}
	}
}

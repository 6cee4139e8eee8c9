/*
 * Connects a JavaScript web page to test boards. The page calls public methods of TestBoardManager
 * by name through the action registered on the web view. Results go back as JavaScript calls such
 * as GetAvailableDevicesComplete(data, error), where exactly one of the two is null.
 * GetAvailableDevices must run before SelectBoard, because it fills the serial-to-helper map that
 * selection reads. The selected board is kept in Board and copied into
 * window.external.TestBoardManager.Board. TestBoardBase supplies shared state for board classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using MobileThinClient.Abstraction.Common;
using MobileThinClient.Abstraction.Objects.TestBoard.Manager;
using MobileThinClient.Abstraction.Util;
using MobileThinClient.CustomViews;
using Microsoft.Extensions.Logging;
using MvvmCross;
using Xamarin.Essentials;
using static MobileThinClient.Abstraction.Objects.TestBoard.Manager.TestBoardHelperBase;

namespace MobileThinClient.Abstraction.Objects.TestBoard
{
	public class TestBoardManager
	{
		/// <summary>
		/// The device list is sent as boards separated by "|" and fields by ";", for example
		/// "S1;T1;1.0|S2;T2;2.0".
		/// </summary>
		private const string boardDelimiter = "|", boardFieldDelimiter = ";";
		public const string NOTIFY_ASYNC = "async";

		/// <summary>
		/// XSQW_I_BLE appends "-BLE" to the type it reads from the board, so a board reporting
		/// "XSQW-I" matches this value.
		/// </summary>
		private const string BLE_BOARD_NAME = "XSQW-I-BLE";

		private JavascriptWebView Browser;

		public ITestBoard Board { get; private set; }
		public BLETestBoardHelper BLETestBoardHelper { get; private set; }

		private List<ITestBoardHelper> testBoardHelpers = new List<ITestBoardHelper>();
		/// <summary>
		/// Entries are added or overwritten during listing and never removed.
		/// </summary>
		private Dictionary<string, ITestBoardHelper> boardSerialToTestBoardHelper = new Dictionary<string, ITestBoardHelper>();
		private readonly ILogger log;

		public TestBoardManager(JavascriptWebView Browser)
		{
			this.Browser = Browser;

			BLETestBoardHelper = new BLETestBoardHelper();
			this.testBoardHelpers.Add(BLETestBoardHelper);
			this.log = Mvx.IoCProvider.Resolve<ILoggerFactory>().CreateLogger(GetType().Name);

			Browser.RegisterAction((string method, object[] args) =>
			{
				// DeclaredOnly limits matches to methods declared on this class, and the
				// IsSpecialName test rejects property accessors such as get_Board, so only
				// ordinary public methods can be called from the page.
				var methodInfo = typeof(TestBoardManager).GetMethod(method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (methodInfo == null || methodInfo.IsSpecialName)
				{
					this.log.LogWarning("Unknown method " + method);
					return;
				}
				this.log.LogDebug("Calling Method " + method);
				methodInfo.Invoke(this, args);
			});
		}

		public void GetAvailableDevices()
		{
			AsyncHelper.SelectMany(this.testBoardHelpers, (ITestBoardHelper testBoardHelper, Action<IEnumerable<TestBoardInfo>> callback) =>
			{
				// Before the results are passed on, each serial number is recorded against the
				// helper that reported it, so SelectBoard can route to that helper. If two helpers
				// report the same serial number, the later one wins.
				testBoardHelper.GetAvailableDevices((IEnumerable<TestBoardInfo> results) =>
				{
					foreach (TestBoardInfo info in results)
					{
						boardSerialToTestBoardHelper[info.SerialNumber] = testBoardHelper;
					}
					callback(results);
				}, this.GetAvailableDevicesFailed);
			}, this.GetAvailableDevicesSucceeded, this.GetAvailableDevicesFailed);
		}

		private void SelectBoardSucceeded(ITestBoard board)
		{
			this.Board = board;
			this.log.LogInformation("SelectBoard({0})", board.SerialNumber ?? "(null)");
			// Values are escaped for a single-quoted literal. A null serial number escapes to
			// null, and concatenation turns it into ''.
			this.Browser.EvaluateJavascript("this.window.external.TestBoardManager.Board.SerialNumber = '" + EscapeJavascriptString(board.SerialNumber) + "';");
			this.Browser.EvaluateJavascript("this.window.external.TestBoardManager.Board.Version = '" + EscapeJavascriptString(board.Version) + "';");
			this.Browser.EvaluateJavascript("this.window.external.TestBoardManager.Board.BoardType = '" + EscapeJavascriptString(board.BoardType) + "';");
			this.Browser.EvaluateJavascript(string.Format("this.window.external.TestBoardManager.Board.Connected = {0};", board.Connected ? "true" : "false"));

			// A null error argument is sent to the page as a JavaScript null.
			InvokeScript("SelectBoardComplete", board.SerialNumber, board.BoardType, null);
		}

		private void SelectBoardFailed(string serialNumber, Exception ex)
		{
			string errorMessage = GetExceptionString(ex);

			this.log.LogError("Error in SelectBoard({0}): {1}", serialNumber ?? "(null)", errorMessage);
			InvokeScript("SelectBoardComplete", serialNumber, null, GetExceptionString(ex));
		}

		public void SelectBoard(string serialNumber)
		{
			try
			{
				// Choosing the current board again skips the disconnect and reports success with
				// the existing object. Choosing a different board disconnects the old one and
				// clears Board first, so a failed lookup leaves no board selected.
				if (this.Board == null || this.Board.SerialNumber != serialNumber)
				{
					if (this.Board != null)
					{
						if (this.Board.Connected)
						{
							this.Board.Disconnect();
						}
						this.Board = null;
					}

					// A null serial number makes ContainsKey throw. The catch below reports that
					// as a failed selection.
					if (this.boardSerialToTestBoardHelper.ContainsKey(serialNumber))
					{
						this.boardSerialToTestBoardHelper[serialNumber].TrySelectBoard(serialNumber, this.SelectBoardSucceeded, (Exception ex) => SelectBoardFailed(serialNumber, ex));
					}
					else
					{
						// Selecting before any listing always ends here.
						SelectBoardFailed(serialNumber, new Exception("Board has not yet been enumerated"));
					}
				}
				else
				{
					SelectBoardSucceeded(this.Board);
				}
			}
			catch (Exception ex)
			{
				SelectBoardFailed(serialNumber, ex);
			}
		}

		/// <summary>
		/// The timeout arrives as text and is converted on the main thread, so a bad number fails
		/// there and not in the catch below. With no board selected the page gets an error reply;
		/// otherwise the write runs only when the selected board's type matches the BLE board name.
		/// </summary>
		public void XSQW_I_BLE_PacketWrite(string hex, string timeoutMS)
		{
			// A failure is reported as (null, message), matching the success shape (hex, null).
			Action<string> handleFailure = (msg) =>
			{
				this.log.LogWarning("PacketWrite error: {0}", msg);
				InvokeScript("XSQW_I_BLE_packetWriteComplete", null, msg);
			};

			try
			{
				// The body runs later on the main thread, so a hex string with an odd length or a
				// bad digit also throws there, outside this try.
				MainThread.BeginInvokeOnMainThread(() =>
				{
					if (Board == null)
					{
						handleFailure("No board has been selected");
					}
					else if (Board.BoardType == BLE_BOARD_NAME)
					{
						int timeout = Convert.ToInt32(timeoutMS);
						(Board as XSQW_I_BLE).WriteValueAsync(hex.GetBytes(), timeout, handleFailure, (byte[] responseData) =>
						{
							// Response bytes are returned as uppercase hex.
							InvokeScript("XSQW_I_BLE_packetWriteComplete", responseData.ToHexString(), null);
						});
					}
				});
			}
			catch (Exception ex)
			{
				handleFailure(ex.Message ?? ex.ToString());
			}
		}

		private void GetAvailableDevicesSucceeded(IEnumerable<TestBoardInfo> devices)
		{
			try
			{
				// An empty device list produces "" and not null, so the page receives an empty
				// string with a null error.
				string devicesText = string.Join(boardDelimiter, devices.Select(d => string.Join(boardFieldDelimiter, d.SerialNumber, d.BoardType, d.Version)));

				log.LogDebug("{0}", devicesText);
				InvokeScript("GetAvailableDevicesComplete", devicesText, null);
			}
			catch (Exception ex)
			{
				GetAvailableDevicesFailed(ex);
			}
		}

		private void GetAvailableDevicesFailed(Exception ex)
		{
			string errorMessage = GetExceptionString(ex);

			this.log.LogError("Error in GetAvailableDevices: {0}", errorMessage);
			InvokeScript("GetAvailableDevicesComplete", null, GetExceptionString(ex));
		}

		/// <summary>
		/// Each non-null argument is escaped and wrapped in double quotes, and null becomes a bare
		/// null, joined by commas. For example, InvokeScript("F", "a\"b", null) sends
		/// F("a\"b",null);. The method name is inserted unescaped.
		/// </summary>
		internal void InvokeScript(string methodName, params string[] args)
		{
			StringBuilder sbArgs = new StringBuilder();
			for (int i = 0; i < args.Length; ++i)
			{
				if (args[i] != null)
				{
					sbArgs.Append("\"");
					sbArgs.Append(EscapeJavascriptString(args[i]));
					if (i == args.Length - 1)
					{
						sbArgs.Append("\"");
					}
					else
					{
						sbArgs.Append("\",");
					}
				}
				else
				{
					sbArgs.Append("null");
					if (i == args.Length - 1)
					{
						sbArgs.Append("");
					}
					else
					{
						sbArgs.Append(",");
					}
				}
			}

			this.log.LogDebug("Javascript Send: " + methodName + "(" + sbArgs.ToString() + ")");
			this.Browser.EvaluateJavascript(methodName + "(" + sbArgs.ToString() + ");");
		}

		private static string EscapeJavascriptString(string value)
		{
			// Backslashes are doubled first so the backslashes added by the later replacements are
			// not doubled again. For example, it's becomes it\'s, and a null input returns null.
			return value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		public static string GetExceptionString(Exception ex)
		{
			string exceptionMessage = null;

			if (ex != null)
			{
				// For example, an InvalidOperationException with message "x" becomes
				// "System.InvalidOperationException: x". A null exception gives null, which
				// InvokeScript sends as a JavaScript null.
				exceptionMessage = string.Format("{0}: {1}", ex.GetType().ToString(), ex.Message ?? "(null)");
			}

			return exceptionMessage;
		}
	}

	/// <summary>
	/// Keeps the device model for subclasses. SerialNumber and Version are settable here, while
	/// BoardType and Connected are left to each board type.
	/// </summary>
	public abstract class TestBoardBase : ITestBoard
	{
		protected Models.DeviceListItemModel Device { get; set; }

		public virtual string SerialNumber { get; set; }

		public abstract string BoardType { get; set; }

		public virtual string Version { get; set; }

		public abstract bool Connected { get; }

		public TestBoardBase(Models.DeviceListItemModel Device)
		{
			this.Device = Device;
		}

		public void Sleep(int ms)
		{
			throw new NotImplementedException();
		}

		public abstract void Connect();

		public abstract void Disconnect();
	}
}

/*
 * Drives one BLE board through a GATT service that has a write characteristic and a read
 * characteristic. The constructor waits for the service and characteristics to resolve. If all
 * three are found, it sends three request packets in sequence to read type, serial and version.
 * Initialized is set and the callback runs only when all three parse to non-empty text.
 * WriteValueAsync writes a packet, then polls the read characteristic until a value different from
 * the last one seen arrives or the timeout passes. LastPacketReceived carries that "last seen"
 * value across all writes, so a response is recognized only by changing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MobileThinClient.Abstraction.Common;
using Microsoft.Extensions.Logging;
using MvvmCross;
using Plugin.BLE.Abstractions.Contracts;

namespace MobileThinClient.Abstraction.Objects.TestBoard
{
	public class XSQW_I_BLE : TestBoardBase
	{
		/// <summary>
		/// These request packets are sent in this order by ReadBoardInfo.
		/// </summary>
		private static byte[] MSG_READ_BOARD_TYPE    = "C007000302010181EC00".GetBytes();
		private static byte[] MSG_READ_BOARD_SERIAL  = "C006000202025B2F00".GetBytes();
		private static byte[] MSG_READ_BOARD_VERSION = "C006000202034B0E00".GetBytes();

		private static Guid SC_SERVICE_GUID = Guid.Parse("{00000000-0001-565f-b60d-98b625ba4cb1}");
		private static Guid SC_CHAR_WRITE_GUID = Guid.Parse("{00000001-0001-565f-b60d-98b625ba4cb1}");
		private static Guid SC_CHAR_READ_GUID  = Guid.Parse("{00000002-0001-565f-b60d-98b625ba4cb1}");

		public readonly ILogger log;

		// Default BLE packet write timeout
		private const int DEFAULT_TIMEOUT = 1000;

		private IService Service { get; set; }
		private ICharacteristic scCharWriteHandle { get; set; }
		private ICharacteristic scCharReadHandle { get; set; }

		public string ReadCharacteristic
		{
			get
			{
				// This is null until CheckHandles has resolved the read characteristic.
				return scCharReadHandle?.Value.ToHexString();
			}
		}

		public string WriteCharacteristic
		{
			get
			{
				return scCharWriteHandle?.Value.ToHexString();
			}
		}

		public Guid DeviceID
		{
			get { return this.Device.Id; }
		}


		public override string BoardType { get; set; }

		public override bool Connected
		{
			get { return this.Device.IsConnected; }
		}

		public bool Initialized { get; private set; }

		private byte[] LastPacketReceived = new byte[0];

		/// <param name="initializedCallback">An optional callback to call when the ble capabilities are fully enumerated</param>
		public XSQW_I_BLE(Models.DeviceListItemModel Device, Action<XSQW_I_BLE> initializedCallback) : base(Device)
		{
			this.log = Mvx.IoCProvider.Resolve<ILoggerFactory>().CreateLogger(GetType().Name);

			// .Result blocks the constructor until the lookups finish. If any handle is missing,
			// no board info is read and Initialized stays false.
			if (CheckHandles().Result)
			{
				ReadBoardInfo((bool success) =>
				{
					if (success)
					{
						Initialized = true;
						this.log.LogDebug("Board initialized: s/n={0}, type={1}, version={2}", this.SerialNumber, this.BoardType, this.Version);

						if (initializedCallback != null)
						{
							initializedCallback(this);
						}
					}
					else
					{
						this.log.LogWarning("ReadBoardInfo initialization failed");
					}
				});
			}
		}

		/// <summary>
		/// Exceptions are logged and swallowed, and success is judged only by all three handles
		/// being non-null, so a partial lookup counts as failure.
		/// </summary>
		private async Task<bool> CheckHandles()
		{
			try
			{
				Service = await this.Device.Device.GetServiceAsync(SC_SERVICE_GUID);
				scCharReadHandle = await Service.GetCharacteristicAsync(SC_CHAR_READ_GUID);
				scCharWriteHandle = await Service.GetCharacteristicAsync(SC_CHAR_WRITE_GUID);
			}
			catch (Exception ex)
			{
				this.log.LogError(ex.Message);
			}
			return Service != null && scCharReadHandle != null && scCharWriteHandle != null;
		}

		private void ReadBoardInfo(Action<bool> callback)
		{
			Action<string> handleFailure = (msg) =>
			{
				this.log.LogWarning("ReadBoardInfo: {0}", msg);
				callback(false);
			};

			// The nesting sends each request only after the previous response arrives. Any failure
			// stops the chain, so callback runs exactly once, with false.
			WriteValueAsync(MSG_READ_BOARD_TYPE, DEFAULT_TIMEOUT, handleFailure, (byte[] boardTypeResponse) =>
			{
				WriteValueAsync(MSG_READ_BOARD_SERIAL, DEFAULT_TIMEOUT, handleFailure, (byte[] serialResponse) =>
				{
					WriteValueAsync(MSG_READ_BOARD_VERSION, DEFAULT_TIMEOUT, handleFailure, (byte[] versionResponse) =>
					{
						ParseBoardInfoResponses(boardTypeResponse, serialResponse, versionResponse, callback);
					});
				});
			});
		}

		/// <summary>
		/// As async void, this cannot be awaited, and outcomes arrive only through the callbacks.
		/// With no write handle it returns without calling either callback.
		/// </summary>
		public async void WriteValueAsync(byte[] data, int timeoutMS, Action<string> handleFailure, Action<byte[]> handleResponse)
		{
			if (this.scCharWriteHandle == null)
			{
				return; //Invalid BLE Service or characteristics
			}
			try
			{
				this.log.LogInformation("Write characteristic value " + data.ToHexString());
				await this.scCharWriteHandle.WriteAsync(data);
				this.log.LogInformation("Wrote value " + data.ToHexString());

				int delayBetweenReads = 50; // ms
				byte[] readPacketData = null;
				Stopwatch stopwatch = new Stopwatch();

				// Wait until the packet is received / timed out
				stopwatch.Start();
				do
				{
					// With a timeout of 1000, 980 ms elapsed and a delay of 50, the sum is 1030,
					// which exceeds 1000, so the delay shrinks to 20.
					if (stopwatch.ElapsedMilliseconds + delayBetweenReads > timeoutMS)
					{
						// Next packet read will exceed the timeout; don't wait longer than the specified delay
						delayBetweenReads = Math.Max(0, timeoutMS - (int)stopwatch.ElapsedMilliseconds);
					}

					if (delayBetweenReads > 0)
					{
						// Thread.Sleep blocks the calling thread between polls.
						System.Threading.Thread.Sleep(delayBetweenReads);
					}

					// Wait until a valid packet has been received or until the read fails (ie due to not connected)
					using (Task<byte[]> readTask = this.ReadValueAsync())
					{
						await readTask;

						// A null result means either no new value or a failed read, and both cases
						// lead to a retry.
						if (readTask.IsCompleted && readTask.Result != null)
						{
							readPacketData = readTask.Result;
							readTask.Dispose();
							break;
						}

						// Read failed
						this.log.LogDebug("BLE read retry");
						// Each retry waits 10 ms longer: 50, 60, 70 and so on, still capped by the
						// timeout check above.
						delayBetweenReads += 10;
					}
				}
				while (stopwatch.ElapsedMilliseconds < timeoutMS);

				stopwatch.Stop();

				if (readPacketData != null)
				{
					this.log.LogDebug("BLE read: {0}", readPacketData.ToHexString());
					handleResponse(readPacketData);
				}
				else
				{
					handleFailure("BLE communication timed out");
				}
			}
			catch (Exception ex)
			{
				this.log.LogError("Could not write data" + ex.Message);
				handleFailure("Could not write data" + ex.Message);
			}
		}

		/// <summary>
		/// Returns the value only when it differs from the previously seen value. It returns null
		/// when the read handle is missing, the value is unchanged, or the read throws.
		/// </summary>
		public async Task<byte[]> ReadValueAsync()
		{
			byte[] result = null;
			if (this.scCharReadHandle == null)
			{
				return result;
			}

			try
			{
				this.log.LogDebug("Reading characteristic value...");
				await this.scCharReadHandle.ReadAsync();
				this.log.LogDebug("Read value " + ReadCharacteristic);

				// Check for a new value received notification
				if (this.LastPacketReceived == null || !this.scCharReadHandle.Value.SequenceEqual(this.LastPacketReceived))
				{
					// Compare the read value against the last known value; if it's different, new data was received.
					this.LastPacketReceived = this.scCharReadHandle.Value;
					result = this.LastPacketReceived;
				}
			}
			catch (Exception ex)
			{
				this.log.LogError("Error " + ex.Message);
			}
			return result;
		}

		#region ParseBoardInfo

		/// <summary>
		/// Sets BoardType, SerialNumber and Version from the three responses, then reports success
		/// only if all three are non-empty.
		/// </summary>
		private void ParseBoardInfoResponses(byte[] boardTypeResponse, byte[] serialResponse, byte[] versionResponse, Action<bool> callback)
		{
			this.BoardType = ParseStringResponse(boardTypeResponse);
			if (!string.IsNullOrEmpty(this.BoardType))
			{
				// Append a BLE specifier to the board type
				this.BoardType += "-BLE";
			}

			this.SerialNumber = ParseStringResponse(serialResponse);

			this.Version = ParseStringResponse(versionResponse);

			// Different boards display major/minor/subminor version numbers differently, so format to match the board type
			if (!string.IsNullOrEmpty(this.BoardType))
			{
				// Each version character becomes one component, so "123" becomes "1.2.3".
				this.Version = string.Join(".", this.Version.ToCharArray());
			}

			// Notify using the provided callback that we've read all of the necessary board information
			bool success = !string.IsNullOrEmpty(this.BoardType) && !string.IsNullOrEmpty(this.SerialNumber) && !string.IsNullOrEmpty(this.Version);

			// Call applicable success callback
			callback(success);
		}

		private string ParseStringResponse(byte[] response)
		{
			string stringValue = null;

			if (response != null &&
				response.Length >= 7 && // 6 byte header + 1 byte footer
				response[4] == 0) // Success response
			{
				// Byte 3 holds a length that includes one byte beyond the text. With response[3] =
				// 4, three ASCII characters are read from bytes 5 through 7.
				stringValue = Encoding.ASCII.GetString(response, 5, response[3] - 1);
			}

			return stringValue;
		}
		#endregion

		public override void Connect()
		{
		}

		public override void Disconnect()
		{
		}
	}
}

/*
 * Describes a test board by its identifying text and connection state, with connect, disconnect
 * and sleep operations.
 */
using System;
namespace MobileThinClient.Abstraction.Objects.TestBoard
{
	public interface ITestBoard
	{
		string SerialNumber { get; }
		string BoardType { get; }
		string Version { get; }

		bool Connected { get; }

		void Sleep(int ms);

		void Connect();
		void Disconnect();
	}
}

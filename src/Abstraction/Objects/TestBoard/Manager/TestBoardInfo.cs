namespace MobileThinClient.Abstraction.Objects.TestBoard.Manager
{
	/// <summary>
	/// What a transport reports of a board it can offer for selection.
	/// </summary>
	public class TestBoardInfo
	{
		public string SerialNumber { get; set; }
		public string BoardType { get; set; }
		public string Version { get; set; }
	}
}

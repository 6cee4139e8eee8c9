using System;
using System.IO;
using System.Linq;
using MobileThinClient.Host;
using MobileThinClient.Models;
using MobileThinClient.ViewModels;
using MvvmCross;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobileThinClient.Tests
{
    /// <summary>The app as Setup joins it, on the stand-in phone, driven as a user and the web page would.</summary>
    public class AppTests
    {
        private const string KitA = "Kit A:1001:XSQW-I:123", KitB = "Kit B:1002:XSQW-I:210";
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Replaced by each Start, so every test begins from a fresh phone.
        /// </summary>
        private Phone phone;

        private void Start(params string[] boards)
        {
            phone = new Phone(output);
            phone.Start(boards);
        }

        /// <summary>What the phone printed from start on; it prints from other threads too.</summary>
        private string Printed(int start = 0)
        {
            lock (output)
            {
                // The writer only grows, so a start taken from an earlier length always lies
                // within it.
                return output.ToString().Substring(start);
            }
        }

        /// <summary>Runs the commands and gives what the phone printed meanwhile.</summary>
        private string Do(params string[] commands)
        {
            // Only text added after this point is returned, e.g. a log of 120 characters before
            // the command gives Substring(120).
            int start = Printed().Length;
            foreach (string command in commands)
            {
                phone.Do(command);
            }
            return Printed(start);
        }

        /// <summary>Lets background work go on until done, for 5 s at most.</summary>
        private void WaitUntil(Func<bool> done)
        {
            // At most 100 rounds of 50 ms; when time runs out it returns without failing, so the
            // assertion after it reports the problem.
            for (int waited = 0; waited < 5000 && !done(); waited += 50)
            {
                phone.Pump(50);
            }
        }

        /// <summary>Connects row's device through the sheet and waits until the phone printed what is expected.</summary>
        private string Connect(int row, string expected = "page: Browser")
        {
            int start = Printed().Length;
            // Tapping the row opens a sheet; Connect picks its action and OK confirms the "Connect
            // to device" dialog.
            Do($"device {row}", "answer Connect", "answer OK");
            // The expected text is printed after connecting, by work that goes on after the
            // commands return.
            WaitUntil(() => Printed(start).Contains(expected));
            return Printed(start);
        }

        /// <summary>
        /// Resolved again on every use, so it reads the container of the latest Start.
        /// </summary>
        private static IBluetoothController Bluetooth => Mvx.IoCProvider.Resolve<IBluetoothController>();

        private string[] SelectedMenu()
            => ((MainPageMasterViewModel)phone.Root.Flyout.BindingContext).MenuItems.Where(m => m.Selected).Select(m => m.Title).ToArray();

        [Fact]
        public void StartShowsMenuAndDevicesAndOpensAPageOnce()
        {
            Start(KitA);
            string started = Printed();
            Assert.Contains("log Information ThinClientApp: App Start", started);
            Assert.Equal(new[] { "Devices", "Browser", "Legal" }, ((MainPageMasterViewModel)phone.Root.Flyout.BindingContext).MenuItems.Select(m => m.Title));
            // The footer carries the current year, so the expected text is built from
            // DateTime.Now.
            Assert.Contains($"1: Devices\n2: Browser\n3: Legal\nIxveren {DateTime.Now.Year}\n== Devices\n1: Kit A | Connect | off", Do("screen"));
            Assert.Equal("Devices", phone.Detail.Title);

            phone.Root.IsPresented = true;
            Assert.Contains("page: Legal", Do("menu 3"));
            Assert.Equal(new[] { "Legal" }, SelectedMenu());
            // Choosing the page already shown must not navigate again, yet it still closes the
            // flyout.
            Assert.DoesNotContain("Navigate", Do("menu 3"));
            Assert.False(phone.Root.IsPresented);
        }

        [Fact]
        public void BrowserWithoutBoardClosesItselfAndKeepsTheMarks()
        {
            Start(KitA);
            Do("menu 3");
            // With no board selected the browser is not shown, and both the page and the menu mark
            // stay on Legal.
            Assert.DoesNotContain("page:", Do("menu 2"));
            Assert.Equal("Legal", phone.Detail.Title);
            Assert.Equal(new[] { "Legal" }, SelectedMenu());
        }

        [Fact]
        public void ConnectThroughTheSheetOpensBrowserAndDisconnectForgetsTheBoard()
        {
            Start(KitA, KitB);
            Assert.Equal(2, Bluetooth.GetDevices().Count);
            // The first dialog comes from choosing Connect on the row's sheet; Cancel must leave
            // the board disconnected.
            Assert.Contains("dialog: Connect to device 'Kit A'? [OK] [Cancel]", Do("device 1", "answer Connect"));
            Do("answer Cancel");
            Assert.False(Bluetooth.GetDevices()[0].IsConnected);

            string connected = Connect(1);
            // Kit A's text gives serial 1001, type XSQW-I-BLE and version 1.2.3 once the board is
            // read.
            Assert.Contains("Board initialized: s/n=1001, type=XSQW-I-BLE, version=1.2.3", connected);
            Assert.Contains("page: Browser", connected);
            Assert.Equal(new[] { "Browser" }, SelectedMenu());
            var board = Bluetooth.GetBoardsBySerialNumber()["1001"];
            Assert.True(board.Initialized && board.Connected);
            Assert.Equal(("XSQW-I-BLE", "1.2.3"), (board.BoardType, board.Version));
            // Both dictionaries must hold the same board object, not copies.
            Assert.Same(board, Bluetooth.GetBoardsByGuid()[board.DeviceID]);

            // Back on the list, a scan lists the connected board once; only one board connects
            // through a row's switch.
            Do("menu 1");
            WaitUntil(() => !Bluetooth.IsRefreshing);
            // Still two devices after the scan: the connected board is not listed again.
            Assert.Equal(2, Bluetooth.GetDevices().Count);
            Assert.DoesNotContain("dialog", Do("switch 2"));

            Assert.Contains("dialog: Kit A [Disconnect] [Cancel]", Do("device 1"));
            Do("answer Cancel");
            // The test expects a refresh to be running once the disconnect sheet is cancelled.
            Assert.True(Bluetooth.IsRefreshing);
            Do("switch 1");
            // Switching the connected row off disconnects it without a dialog and drops it from
            // both dictionaries.
            Assert.Empty(Bluetooth.GetBoardsBySerialNumber());
            Assert.Empty(Bluetooth.GetBoardsByGuid());
            Assert.Contains("1: Kit A | Connect | off", Do("screen"));
            // With no board connected, the second row's switch offers Connect again.
            Assert.Contains("dialog: Kit B [Connect] [Cancel]", Do("switch 2"));
        }

        [Fact]
        public void ScanShowsTheListRefreshingUntilTheScanEnds()
        {
            Start(KitA);
            Assert.Contains("(refreshing)", Do("scan", "screen"));
            WaitUntil(() => !Bluetooth.IsRefreshing);
            Assert.DoesNotContain("(refreshing)", Do("screen"));
            // A second scan that finds Kit A again still leaves one device.
            Assert.Single(Bluetooth.GetDevices());
        }

        [Theory]
        [InlineData("Kit C::XSQW-I:123")]
        [InlineData("Kit D:1004")]
        public void BoardWhoseInfoReadFailsStaysUninitialized(string kit)
        {
            // Kit C has an empty serial and Kit D gives only a name and serial, so reading the
            // board info fails.
            Start(kit);
            // Connect waits for the failure text instead of the browser; the extra wait gives a
            // late browser page time to show up.
            string connected = Connect(1, "ReadBoardInfo initialization failed") + Do("wait 100");
            Assert.Contains("ReadBoardInfo initialization failed", connected);
            Assert.DoesNotContain("page: Browser", connected);
            Assert.False(Bluetooth.GetBoardsByGuid().Values.Single().Initialized);
            // The board is kept by Guid but, not being initialized, never gets a serial entry.
            Assert.Empty(Bluetooth.GetBoardsBySerialNumber());
        }

        private void StartWithBrowser()
        {
            Start(KitA, KitB);
            Connect(1);
            Do("menu 1");
            // Ends with both boards connected and initialized and the browser shown.
            Connect(2);
        }

        [Fact]
        public void PageListsTheInitializedBoards()
        {
            StartWithBrowser();
            Assert.Contains("web view loads http://localhost:8888/SmartCoderDev.html", Printed());
            // Each board is serial;type;version, boards joined by "|", in the order they were
            // connected.
            Assert.Contains("page <- GetAvailableDevicesComplete(\"1001;XSQW-I-BLE;1.2.3|1002;XSQW-I-BLE;2.1.0\",null);", Do("page GetAvailableDevices"));
        }

        [Fact]
        public void PageSelectsOnlyAListedBoard()
        {
            StartWithBrowser();
            // Before GetAvailableDevices has listed the boards even a known serial is refused; the
            // second call shows a quote sent back escaped as \" inside the script.
            Assert.Contains("page <- SelectBoardComplete(\"1001\",null,\"System.Exception: Board has not yet been enumerated\");", Do("page SelectBoard 1001"));
            Assert.Contains("page <- SelectBoardComplete(\"a\\\"b\",null,\"System.Exception: Board has not yet been enumerated\");", Do("page SelectBoard a\"b"));

            Do("page GetAvailableDevices");
            // After the listing, selecting a board first sets four properties on the page's board,
            // then reports completion.
            Assert.Contains("page <- this.window.external.TestBoardManager.Board.SerialNumber = '1001';\n"
                + "page <- this.window.external.TestBoardManager.Board.Version = '1.2.3';\n"
                + "page <- this.window.external.TestBoardManager.Board.BoardType = 'XSQW-I-BLE';\n"
                + "page <- this.window.external.TestBoardManager.Board.Connected = true;\n", Do("page SelectBoard 1001"));
            Assert.Contains("page <- SelectBoardComplete(\"1001\",\"XSQW-I-BLE\",null);", Printed());
        }

        [Fact]
        public void PacketWriteGetsTheBoardsReplyOrTimesOut()
        {
            StartWithBrowser();
            const string request = "page XSQW_I_BLE_PacketWrite C007000302010181EC00 1000";
            // A packet write before any SelectBoard is answered with an error and not sent.
            Assert.Contains("page <- XSQW_I_BLE_packetWriteComplete(null,\"No board has been selected\");", Do(request));
            Do("page GetAvailableDevices", "page SelectBoard 1002");
            string first = Do(request), second = Do(request);
            // The two dots match any byte in that position; the test requires the two replies to
            // differ.
            Assert.Matches("XSQW_I_BLE_packetWriteComplete\\(\"C00B..0700585351572D49000000\",null\\);", first);
            Assert.NotEqual(first, second);
            // This request differs from the first by one byte and the board is expected not to
            // answer, so the wait of 300 runs out.
            Assert.Contains("page <- XSQW_I_BLE_packetWriteComplete(null,\"BLE communication timed out\");",
                Do("page XSQW_I_BLE_PacketWrite C007000302010181ED00 300"));
        }

        [Fact]
        public void PageReachesOnlyTheManagersDeclaredPublicMethods()
        {
            StartWithBrowser();
            string refused = Do("page Foo", "page get_Board", "page ToString", "page InvokeScript GetAvailableDevicesComplete");
            // An accessor, an inherited method and a method of another name are refused like an
            // unknown one: each gets a warning and no reply to the page.
            Assert.Equal(4, refused.Split('\n').Count(l => l.StartsWith("log Warning TestBoardManager: Unknown method")));
            Assert.DoesNotContain("page <-", refused);
        }

        [Fact]
        public void LegalLinksOpenTheirOwnAddressAndTheAppSleepsAndResumes()
        {
            // No boards are needed to reach the Legal page.
            Start();
            Do("menu 3");
            Assert.Contains("open https://vendor.example/terms-conditions-sale/", Do("link 1"));
            Assert.Contains("open https://vendor.example/privacy-policy/", Do("link 2"));
            Assert.Contains("App Sleep", Do("sleep"));
            Assert.Contains("App Resume", Do("resume"));
        }
    }
}

/*
 * Each public DakMdp call is run against serial ports backed by files named COM<n>, and against
 * TCP and UDP ports aimed at loopback listeners. Each test then compares the exact text lines that
 * reached the port. Serial opens a port, registers drivers, runs the calls, and reads the file
 * back after closing. Error cases go through Fails, so each check pins both the numeric code and
 * the message text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MDPFieldTester;
using Xunit;

namespace Tests
{
	/// <summary>
	/// DakMdp's public calls through the DakMDP.dll stand-in. One class, so these tests, which share
	/// the library's ports and its log file, run one at a time.
	/// </summary>
	public class DakMdpTests
	{
		// Opens serial port n (the file COM<n>) with drivers 1 and 2 of 8 columns, makes the calls
		// and returns the lines they sent.
		static string[] Serial(int port, Action<int> calls)
		{
			// Reopening a port keeps the file's earlier lines, as the CloseAllComm test shows, so
			// the file is removed first to leave only this run's output.
			File.Delete("COM" + port);
			DakMdp.OpenComm(port);
			try
			{
				DakMdp.AddDrivers(port, 1, 2, 8, DakMdpBoundary.Fixed);
				calls(port);
			}
			finally { DakMdp.CloseComm(port); }
			return File.ReadAllLines("COM" + port);
		}

		/// <summary>
		/// Assert.Throws matches the exact type, so a subclass such as IndexOutOfRangeException
		/// does not pass here and needs its own check.
		/// </summary>
		static string Fails(Action call) => Assert.Throws<Exception>(call).Message;

		[Fact]
		public void TcpPortSendsToItsDestination()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// The free port the OS picked serves as both the DakMdp port number and the
			// destination's port, and the destination is registered before the port is opened.
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			DakMdp.AddTcpDestination(port, IPAddress.Loopback);
			DakMdp.OpenTcpPort(port);
			// OpenTcpPort has already connected, so the queued connection is accepted after the
			// open call, and stopping the listener afterwards leaves the accepted connection
			// usable.
			using var reader = new StreamReader(listener.AcceptTcpClient().GetStream());
			listener.Stop();
			DakMdp.AddDrivers(port, 1, 1, 16, DakMdpBoundary.Fixed);
			DakMdp.SetDigitString(port, 1, 1, "142");
			DakMdp.CloseTcpPort(port);
			Assert.Equal("SetDigitString 1 1 142", reader.ReadLine());
			// Closing the port ends the stream, so a null second read shows exactly one line was
			// sent.
			Assert.Null(reader.ReadLine());
		}

		[Fact]
		public void UdpPortSendsDatagrams()
		{
			using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			// Keeps Receive from blocking forever if no datagram arrives.
			listener.Client.ReceiveTimeout = 5000;
			int port = ((IPEndPoint) listener.Client.LocalEndPoint).Port;
			DakMdp.AddTcpDestination(port, IPAddress.Loopback);
			DakMdp.OpenUdpPort(port);
			DakMdp.SetHorn(port, 1, 3);
			DakMdp.CloseUdpPort(port);
			IPEndPoint from = null;
			// The call goes out as one datagram whose text ends in a newline, and after
			// CloseUdpPort the same call fails with code 20.
			Assert.Equal("SetHorn 1 3\n", Encoding.ASCII.GetString(listener.Receive(ref from)));
			Assert.StartsWith("DakMDP DLL (20)", Fails(() => DakMdp.SetHorn(port, 1, 3)));
		}

		[Fact]
		public void CloseAllCommClosesEverySerialPort()
		{
			File.Delete("COM41");
			DakMdp.OpenComm(41);
			DakMdp.OpenComm(42);
			DakMdp.SetAutodim(41, 1);
			DakMdp.CloseAllComm();
			// CloseAllComm closed port 42 too, and reopening 41 adds no line, so the file holds
			// only what was sent before the close.
			Assert.StartsWith("DakMDP DLL (20)", Fails(() => DakMdp.SetAutodim(42, 1)));
			DakMdp.OpenComm(41);
			DakMdp.CloseComm(41);
			Assert.Equal(new[] { "SetAutodim 1" }, File.ReadAllLines("COM41"));
		}

		[Fact]
		public void DriverListTakesBothBoundariesButNoDriverTwice()
		{
			Serial(43, port =>
			{
				// Drivers with the Open boundary join the fixed ones from Serial, and the second
				// call repeats driver 4, so it is rejected with code 31.
				DakMdp.AddDrivers(port, 3, 2, 4, DakMdpBoundary.Open);
				Assert.Equal("DakMDP DLL (31): Specified driver is already in the driver list for the specified port.",
					Fails(() => DakMdp.AddDrivers(port, 4, 1, 4, DakMdpBoundary.Fixed)));
			});
		}

		[Fact]
		public void CharactersAndStrings()
		{
			Assert.Equal(new[] { "SetDigit 1 1 7", "SetDigitString 1 2 142", "SetAlpha 2 1 A", "SetAlphaString 2 2 AQI",
				"SetMatrix 1 8 3 X", "SetMatrixString 2 1 2 HELLO C" }, Serial(44, port =>
			{
				DakMdp.SetDigit(port, 1, 1, '7');
				DakMdp.SetDigitString(port, 1, 2, "142");
				DakMdp.SetAlpha(port, 2, 1, 'A');
				DakMdp.SetAlphaString(port, 2, 2, "AQI");
				// The two font flags combine into the single value 3 on the line, and column 8,
				// the last of an 8-column driver, is accepted.
				DakMdp.SetMatrix(port, 1, 8, DakMdpMatrixFont.DoubleStroke | DakMdpMatrixFont.EightHigh, 'X');
				DakMdp.SetMatrixString(port, 2, 1, DakMdpMatrixFont.DoubleStrokeSeven, "HELLO", DakMdpMatrixJustify.Center);
			}));
		}

		[Fact]
		public void SegmentsColumnsAndDriversOff()
		{
			Assert.Equal(new[] { "SetSegment 1 2 5 1", "SetColumn 1 3 6 0", "SetColumnSegments 2 4 255", "SetDriverOff 1 2",
				"SetAllDriversOff" }, Serial(45, port =>
			{
				DakMdp.SetSegment(port, 1, 2, 5, 1);
				DakMdp.SetColumn(port, 1, 3, 6, 0);
				DakMdp.SetColumnSegments(port, 2, 4, 255);
				DakMdp.SetDriverOff(port, 1, 2);
				DakMdp.SetAllDriversOff(port);
			}));
		}

		[Fact]
		public void TestPatterns()
		{
			Assert.Equal(new[] { "RunTestPattern 5", "RunTestPattern 0" }, Serial(46, port =>
			{
				DakMdp.RunTestPattern(port, DakMdpTestPattern.CycleSegments);
				DakMdp.RunTestPattern(port, DakMdpTestPattern.StopTesting);
				// The rejected pattern 6 leaves no line behind, which is why the file has just
				// two.
				Assert.Equal("DakMDP DLL (12): Specified test pattern is not defined.",
					Fails(() => DakMdp.RunTestPattern(port, (DakMdpTestPattern) 6)));
			}));
		}

		[Fact]
		public void HornHoldAndBreakOptions()
		{
			Assert.Equal(new[] { "SetHorn 1 500", "SetHold 1 2 1", "SetBreakOptions 1" }, Serial(47, port =>
			{
				DakMdp.SetHorn(port, 1, 500);
				DakMdp.SetHold(port, 1, 2, 1);
				DakMdp.SetBreakOptions(port, 1);
			}));
		}

		[Fact]
		public void DimmingAndColour()
		{
			Assert.Equal(new[] { "SetDimming 1 2 80", "SetDimScale 10", "SetDimLimit 2 1 50", "SetAutodim 0", "SetColor 1 2 3" },
				Serial(48, port =>
			{
				DakMdp.SetDimming(port, 1, 2, 80);
				DakMdp.SetDimScale(port, 10);
				DakMdp.SetDimLimit(port, 2, 1, 50);
				DakMdp.SetAutodim(port, 0);
				DakMdp.SetColor(port, 1, 2, 3);
			}));
		}

		[Fact]
		public void RtdData()
		{
			Assert.Equal(new[] { "V15SendRTD 2 0123" }, Serial(49, port => DakMdp.V15SendRtd(port, 2, "0123")));
			// The bytes before the zero come out between 2 and 3, and the rest of the six-byte
			// output is zero.
			DakMdp.ConvertMdpToRtdTennis(new byte[] { 0x41, 0x42, 0 }, out byte[] rtd, 6);
			Assert.Equal(new byte[] { 2, 0x41, 0x42, 3, 0, 0 }, rtd);
		}

		[Fact]
		public void LogHoldsSentLinesAndDumps()
		{
			// Removed first so only this test's lines are compared.
			File.Delete("DakMDP.log");
			Serial(50, port =>
			{
				DakMdp.CreateLog(1);
				DakMdp.SetHorn(port, 1, 2);
				DakMdp.DumpBuffer(port);
				DakMdp.CreateLog(0);
				// Log lines carry the port number in front, DumpBuffer writes the sent line a
				// second time, and with logging off it fails with code 40.
				Assert.Equal("DakMDP DLL (40): Error creating or adding to the log file.", Fails(() => DakMdp.DumpBuffer(port)));
			});
			Assert.Equal(new[] { "50 SetHorn 1 2", "50 SetHorn 1 2" }, File.ReadAllLines("DakMDP.log"));
		}

		[Fact]
		public void ReturnCodesBecomeExceptions()
		{
			Assert.Equal("DakMDP DLL (20): Specified port is not open.", Fails(() => DakMdp.SetHorn(51, 1, 1)));
			Serial(51, port =>
			{
				Assert.Equal("DakMDP DLL (30): Specified driver is not in the driver list for the specified port.",
					Fails(() => DakMdp.SetDimming(port, 2, 2, 1)));
				// Three digits from column 7 would need columns 7 to 9, past the 8 columns Serial
				// gave each driver.
				Assert.Equal("DakMDP DLL (32): Specified column number is outside the range of the specified driver.",
					Fails(() => DakMdp.SetDigitString(port, 1, 7, "142")));
				Assert.Equal("DakMDP DLL (11): Specified font is not defined.",
					Fails(() => DakMdp.SetMatrix(port, 1, 1, (DakMdpMatrixFont) 4, 'X')));
				// An undefined justification is not turned into a DakMDP error but escapes as
				// IndexOutOfRangeException.
				Assert.Throws<IndexOutOfRangeException>(() =>
					DakMdp.SetMatrixString(port, 1, 1, DakMdpMatrixFont.SingleStroke, "A", (DakMdpMatrixJustify) 3));
			});
			// A listener is started and stopped at once to find a port with nothing listening, so
			// opening a TCP port there fails with code 21.
			var unused = new TcpListener(IPAddress.Loopback, 0);
			unused.Start();
			int refusing = ((IPEndPoint) unused.LocalEndpoint).Port;
			unused.Stop();
			DakMdp.AddTcpDestination(refusing, IPAddress.Loopback);
			Assert.Equal("DakMDP DLL (21): Specified port could not be opened.", Fails(() => DakMdp.OpenTcpPort(refusing)));
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs the built SignUpdate as its own process against a feed and a sign on 127.0.0.1:3001
	/// started here. One class, so no two of these use port 3001 at once.
	/// </summary>
	public class SignUpdateTests
	{
		// Returns SignUpdate's exit code, its standard error and the lines the sign got (null when
		// no connection came).
		static (int exitCode, string error, List<string> lines) Run(string feedValue, params string[] args)
		{
			var feed = new TcpListener(IPAddress.Loopback, 0);
			var sign = new TcpListener(IPAddress.Loopback, 3001);
			feed.Start();
			sign.Start();
			try
			{
				// Answers one request by reading header lines up to the blank one, then sending
				// feedValue as a complete response whose Content-Length is its length.
				Task.Run(() =>
				{
					using var client = feed.AcceptTcpClient();
					var stream = client.GetStream();
					var request = new StreamReader(stream);
					while (request.ReadLine() != "") { }
					stream.Write(Encoding.ASCII.GetBytes(
						$"HTTP/1.1 200 OK\r\nContent-Length: {feedValue.Length}\r\nConnection: close\r\n\r\n{feedValue}"));
				});
				var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
				start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SignUpdate.dll"));
				foreach (string arg in args)
					start.ArgumentList.Add(arg);
				start.Environment["AQI_URL"] = $"http://127.0.0.1:{((IPEndPoint) feed.LocalEndpoint).Port}/aqiSign.cfm";
				start.Environment["SIGN_IP"] = "127.0.0.1";
				using var process = Process.Start(start);
				// Standard error is read asynchronously while standard output is drained, so
				// neither pipe can fill up and stall the child process.
				var error = process.StandardError.ReadToEndAsync();
				process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// The process has exited, so any connection it made waits in the listener's queue,
				// and an empty queue means SignUpdate never contacted the sign.
				if (!sign.Pending())
					return (process.ExitCode, error.Result, null);
				using var reader = new StreamReader(sign.AcceptTcpClient().GetStream());
				var lines = new List<string>();
				for (string line; (line = reader.ReadLine()) != null; )
					lines.Add(line);
				return (process.ExitCode, error.Result, lines);
			}
			finally
			{
				feed.Stop();
				sign.Stop();
			}
		}

		[Fact]
		public void ArgumentReachesTheSignWithItsCategory()
		{
			var (exitCode, _, lines) = Run("120", "42");
			Assert.Equal(0, exitCode);
			// The argument 42 arrives as 142 and the feed's 120 below as 3120, so a leading digit
			// is put before the value, and the line is sent six times.
			Assert.Equal(Enumerable.Repeat("SetDigitString 1 1 142", 6), lines);
		}

		[Fact]
		public void WithoutArgumentTheFeedValueIsUsed()
		{
			Assert.Equal(Enumerable.Repeat("SetDigitString 1 1 3120", 6), Run("120").lines);
		}

		[Fact]
		public void TextThatIsNoNumberFailsWithoutConnecting()
		{
			var (exitCode, error, lines) = Run("120", "abc");
			Assert.NotEqual(0, exitCode);
			Assert.Contains("FormatException", error);
			Assert.Null(lines);
		}
	}
}

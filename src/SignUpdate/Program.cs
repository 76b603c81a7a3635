using System;
using System.Net;
using System.Text;
using System.IO; 
using System.Threading;
using MDPFieldTester;

// Sign Update
// Retrieves AQI from http://aqi.pca.state.mn.us/aqiSign.cfm
// Formats a message converting an AQI number to an alpha coded number like 1## or 2## or 3## or 4## or 5##
// Sends the message to the sign at 10.2.4.181 

namespace SignUpdate
{
	/// <summary>
	/// Sends one air-quality value, with a category digit in front, to a digit sign over TCP port
	/// 3001.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			StringBuilder feedValue = new StringBuilder();

			// Create a buffer and a reader for the latest AQI from the PCA
			byte[] buffer = new byte[4];
			// The feed is only read when no AQI value is given as the argument.
			if (args.Length == 0)
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("AQI_URL") ?? "http://aqi.pca.state.mn.us/aqiSign.cfm");
				using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				using Stream inputStream = response.GetResponseStream();
			
				// Read the PCA AQI value
				int numBytes = inputStream.Read(buffer, 0, buffer.Length);
				// With no bytes, feedValue stays empty, and int.Parse below throws if that empty text
				// is used.
				if (numBytes != 0)
				{
					feedValue.Append(Encoding.ASCII.GetString(buffer, 0, numBytes));
				}
			}

			string str;
			// A command-line argument takes precedence over the fetched value.
			if (args.Length == 0)	// If no AQI value is inputted, get it from the PCA website
			{
				str = feedValue.ToString();
				Console.WriteLine("No AQI set...Using value from http://aqi.pca.state.mn.us/aqiSign.cfm.");
			}
			else str = args[0];     // Otherwise, use the inputted value

			// Format into an alpha code
			string alpha="";
			// Throws FormatException on non-numeric text, so no message is sent for bad input.
			int aqi = int.Parse(str);
			// Category bands are 0-50, 51-100, 101-150, 151-200 and 201-300. Negative values and
			// values above 300 get "0".
			if (aqi >= 0 && aqi < 51)
				alpha = "1";
			else if (aqi >= 51 && aqi < 101)
				alpha = "2";
			else if (aqi >= 101 && aqi < 151)
				alpha = "3";
			else if (aqi >= 151 && aqi < 201)
				alpha = "4";
			else if (aqi >= 201 && aqi < 301)
				alpha = "5";
			else alpha = "0";
			// The prefix is added to the original text, not the parsed number, e.g. "42" becomes
			// "142" and "075" becomes "2075".
			str = alpha + str;
			Console.WriteLine("Preparing to send Int {0} to the sign...", str);

			// Connect
			Console.WriteLine("Opening tcp port");
			string ip = Environment.GetEnvironmentVariable("SIGN_IP") ?? "10.2.4.181";
			IPAddress addr = IPAddress.Parse(ip);
			// The destination is registered before the port is opened, and the driver is only
			// added once the port is open.
			DakMdp.AddTcpDestination(3001, addr);
			DakMdp.OpenTcpPort(3001);
			Console.WriteLine("Port open...");

			// Create a new driver to send the message on
			DakMdp.AddDrivers(3001, 1, 1, 16, DakMdpBoundary.Fixed);
			Console.WriteLine("Driver Added");

			// Send the message
			int i = 0;
			// The same string is sent six times, one second apart.
			while (i < 6)
			{
				DakMdp.SetDigitString(3001, 1, 1, str);
				Console.WriteLine("Digit string sent");
				Thread.Sleep(1000);
				i++;
			}
		}
	}
}

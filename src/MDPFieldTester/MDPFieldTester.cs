/*
 * Wraps the native DakMDP.dll entry points in a static C# class that turns each integer return
 * code into an exception. Each public method passes its arguments to the matching extern, casting
 * any enum to its int value, and then hands the result to ErrorCodeToException. That helper
 * returns on 0 and throws for every other code. The enums supply the int values for boundary mode,
 * test pattern, font and justification. The error codes show that a call can fail when its port is
 * not open or its driver is not in that port's driver list, so ports are opened and drivers added
 * before data is sent.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;

namespace MDPFieldTester
{
	// Boundaries
	public enum DakMdpBoundary
	{
		Open = 0,  // - allows the drivers to be reordered during processing.
		Fixed = 1  // - preserves the boundaries that are set when the drivers are loaded into the driver list.
	}

	/// <summary>
	/// Each value reaches dakmdpRunTestPattern as its int through RunTestPattern; StopTesting is 0,
	/// and a code the DLL does not know comes back as error 12.
	/// </summary>
	public enum DakMdpTestPattern
	{
		StopTesting = 0,
		AllOn = 1,
		Alternating = 2,
		CycleRows = 3,
		CycleColumns = 4,
		CycleSegments = 5
	}
	
	// Matrix fonts
	[Flags]
	public enum DakMdpMatrixFont
	{
		// Alias values, allow clients to use two layers
		SingleStroke = 0,
		/// <summary>
		/// Several names share a value: bit 1 (value 1) picks eight-high and bit 2 (value 2) picks
		/// double stroke. So DoubleStroke | EightHigh is 2 | 1 = 3, the same as DoubleStrokeEight,
		/// and SingleStroke, SevenHigh and SingleStrokeSeven are all 0.
		/// </summary>
		DoubleStroke = 2,
		SevenHigh = 0,
		EightHigh = 1,
		
		// Full names
		SingleStrokeSeven = 0,
		SingleStrokeEight = 1,
		DoubleStrokeSeven = 2,
		DoubleStrokeEight = 3
	}

	/// <summary>
	/// These values index justifyChars in SetMatrixString, so their order has to stay in step with
	/// that array.
	/// </summary>
	public enum DakMdpMatrixJustify
	{
		Left = 0,
		Center = 1,
		Right = 2
	}

	public static class DakMdp
	{
		// Initialization functions
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpAddDrivers(int nPort, int nStartDriver, int nCount, int nColumns, int nFixBoundary);

		// Communication functions
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpOpenComm(int nPort);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpCloseComm(int nPort);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpCloseAllComm();
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpOpenTCPPort(int nPort);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpAddTCPDestination(int nPort, string szDestination);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpOpenUDPPort(int nPort);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpCloseTCPPort(int nPort);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpCloseUDPPort(int nPort);


		// Function helpers
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetAllDriversOff(int nPort);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetDriverOff(int nPort, int nStartDriver, int nCount);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetSegment(int nPort, int nDriver, int nColumn, int nSegment, int nOn);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetColumn(int nPort, int nDriver, int nColumn, int nCount, int nOn);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpRunTestPattern(int nPort, int nTestType);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetHorn(int nPort, int nOn, int nDuration);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetHold(int nPort, int nStartDriver, int nCount, int nHold);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetColumnSegments(int nPort, int nDriver, int nColumn, byte cSegments);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetDimming(int nPort, int nStartDriver, int nCount, int nBright);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetDimScale(int nPort, int nScale);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetDimLimit(int nPort, int nStartDriver, int nCount, int nLimit);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetAutodim(int nPort, int nDim);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetBreakOptions(int nPort, int nBlank);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetColor(int nPort, int nStartDriver, int nCount, byte byColor);

		/// <summary>
		/// No CharSet is given, so these char and string parameters use the default ANSI
		/// marshalling, and characters outside the system code page do not reach the DLL unchanged.
		/// </summary>
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetDigit(int nPort, int nDriver, int nColumn, char cDigit);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetDigitString(int nPort, int nDriver, int nColumn, string szDigit);

		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetAlpha(int nPort, int nDriver, int nColumn, char cAlpha);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetAlphaString(int nPort, int nDriver, int nColumn, string szAlpha);

		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetMatrix(int nPort, int nDriver, int nColumn, int nFont, char cData);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpSetMatrixString(int nPort, int nDriver, int nColumn, int nFont, string szData, char cJustification);

		// other
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpV15SendRTD(int nPort, int nDriver, string szData);
		/// <summary>
		/// SizeParamIndex = 2 points at nRtdBuffSize, so the marshaller sizes the returned
		/// rtdBuffer from that count and not from anything the DLL reports.
		/// </summary>
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpConvertMdpToRtdTennis(byte[] szMdpBuffer, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out byte[] szRtdBuffer, int nRtdBuffSize);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpCreateLog(int nDoLogging);
		[DllImport("DakMDP.dll")]
		private static extern int dakmdpDumpBuffer(int nPort);


		/// <summary>
		/// Indexed by the DakMdpMatrixJustify value: Left (0) gives 'L', Center (1) gives 'C',
		/// Right (2) gives 'R'. A value outside 0 to 2 throws IndexOutOfRangeException before the
		/// DLL is called.
		/// </summary>
		private static char[] justifyChars = { 'L', 'C', 'R' };

		/// <summary>
		/// Central check for every wrapper. Only 0 returns normally, and every other code throws a
		/// plain Exception. The codes fall into groups: 1x for parameters, font or pattern, 2x for
		/// ports and transmission, 3x for drivers and columns, and 40 for logging. Any code not
		/// listed falls to the default case, so a new DLL code still surfaces as an error.
		/// </summary>
		private static void ErrorCodeToException(int ret)
		{
			// Built before the switch, so the message carries the raw code. For example, 20 gives
			// "DakDMP DLL (20): Specified port is not open."
			string exPrefix = string.Format("DakMDP DLL ({0}): ", ret);
			switch (ret)
			{
				case 0: // Success, no exception
					break;
				case 10:
					throw new Exception(exPrefix + "One or more parameters is invalid.");
				case 11:
					throw new Exception(exPrefix + "Specified font is not defined.");
				case 12:
					throw new Exception(exPrefix + "Specified test pattern is not defined.");
				case 20:
					throw new Exception(exPrefix + "Specified port is not open.");
				case 21:
					throw new Exception(exPrefix + "Specified port could not be opened.");
				case 22:
					throw new Exception(exPrefix + "Specified port could not be closed.");
				case 23:
					throw new Exception(exPrefix + "Transmission error.");
				case 30:
					throw new Exception(exPrefix + "Specified driver is not in the driver list for the specified port.");
				case 31:
					throw new Exception(exPrefix + "Specified driver is already in the driver list for the specified port.");
				case 32:
					throw new Exception(exPrefix + "Specified column number is outside the range of the specified driver.");
				case 40:
					throw new Exception(exPrefix + "Error creating or adding to the log file.");
				default:
					throw new Exception(exPrefix + "The DLL provided an unexpected return code.");
			}
		}

		/// <summary>
		/// The boundary goes over as its int, so Fixed is sent as 1 and Open as 0. A driver already
		/// in the list for this port comes back as error 31 and throws.
		/// </summary>
		public static void AddDrivers(int port, int firstDriver, int driverCount, int columns, DakMdpBoundary boundary)
		{
			int ret = dakmdpAddDrivers(port, firstDriver, driverCount, columns, (int) boundary);
			ErrorCodeToException(ret);
		}

		public static void OpenComm(int port)
		{
			int ret = dakmdpOpenComm(port);
			ErrorCodeToException(ret);
		}

		public static void CloseComm(int port)
		{
			int ret = dakmdpCloseComm(port);
			ErrorCodeToException(ret);
		}

		public static void CloseAllComm()
		{
			int ret = dakmdpCloseAllComm();
			ErrorCodeToException(ret);
		}

		public static void OpenTcpPort(int port)
		{
			int ret = dakmdpOpenTCPPort(port);
			ErrorCodeToException(ret);
		}

		public static void AddTcpDestination(int port, IPAddress ip)
		{
			int ret = dakmdpAddTCPDestination(port, ip.ToString());
			ErrorCodeToException(ret);
		}

		public static void OpenUdpPort(int port)
		{
			int ret = dakmdpOpenUDPPort(port);
			ErrorCodeToException(ret);
		}

		public static void CloseTcpPort(int port)
		{
			int ret = dakmdpCloseTCPPort(port);
			ErrorCodeToException(ret);
		}

		public static void CloseUdpPort(int port)
		{
			int ret = dakmdpCloseUDPPort(port);
			ErrorCodeToException(ret);
		}

		public static void SetAllDriversOff(int port)
		{
			int ret = dakmdpSetAllDriversOff(port);
			ErrorCodeToException(ret);
		}

		public static void SetDriverOff(int port, int firstDriver, int driverCount)
		{
			int ret = dakmdpSetDriverOff(port, firstDriver, driverCount);
			ErrorCodeToException(ret);
		}

		public static void SetSegment(int port, int driver, int column, int segment, int on)
		{
			int ret = dakmdpSetSegment(port, driver, column, segment, on);
			ErrorCodeToException(ret);
		}

		public static void SetColumn(int port, int driver, int column, int count, int on)
		{
			int ret = dakmdpSetColumn(port, driver, column, count, on);
			ErrorCodeToException(ret);
		}

		/// <summary>
		/// The enum is cast straight to int, so a value cast from an undefined number is still
		/// passed through, and only the DLL's own check rejects it.
		/// </summary>
		public static void RunTestPattern(int port, DakMdpTestPattern pattern)
		{
			int ret = dakmdpRunTestPattern(port, (int) pattern);
			ErrorCodeToException(ret);
		}

		public static void SetHorn(int port, int on, int duration)
		{
			int ret = dakmdpSetHorn(port, on, duration);
			ErrorCodeToException(ret);
		}

		public static void SetHold(int port, int firstDriver, int driverCount, int hold)
		{
			int ret = dakmdpSetHold(port, firstDriver, driverCount, hold);
			ErrorCodeToException(ret);
		}

		public static void SetColumnSegments(int port, int driver, int column, byte segments)
		{
			int ret = dakmdpSetColumnSegments(port, driver, column, segments);
			ErrorCodeToException(ret);
		}

		/// <summary>
		/// firstDriver and driverCount give a range of drivers that all get the same bright value
		/// in one native call. Only one return code comes back for the whole range.
		/// </summary>
		public static void SetDimming(int port, int firstDriver, int driverCount, int bright)
		{
			int ret = dakmdpSetDimming(port, firstDriver, driverCount, bright);
			ErrorCodeToException(ret);
		}

		public static void SetDimScale(int port, int scale)
		{
			int ret = dakmdpSetDimScale(port, scale);
			ErrorCodeToException(ret);
		}
		public static void SetDimLimit(int port, int firstDriver, int driverCount, int limit)
		{
			int ret = dakmdpSetDimLimit(port, firstDriver, driverCount, limit);
			ErrorCodeToException(ret);
		}

		public static void SetAutodim(int port, int dim)
		{
			int ret = dakmdpSetAutodim(port, dim);
			ErrorCodeToException(ret);
		}

		public static void SetBreakOptions(int port, int blank)
		{
			int ret = dakmdpSetBreakOptions(port, blank);
			ErrorCodeToException(ret);
		}

		/// <summary>
		/// The color byte goes to the DLL unchanged for each driver in the range, and this wrapper
		/// does no range check of its own.
		/// </summary>
		public static void SetColor(int port, int startDriver, int driverCount, byte color)
		{
			int ret = dakmdpSetColor(port, startDriver, driverCount, color);
			ErrorCodeToException(ret);
		}

		public static void SetDigit(int port, int driver, int column, char digit)
		{
			int ret = dakmdpSetDigit(port, driver, column, digit);
			ErrorCodeToException(ret);
		}

		/// <summary>
		/// The whole string goes to the DLL in one call, starting at firstDriver and firstColumn,
		/// so one return code covers every character. Error 32 means a column fell outside the
		/// driver's range.
		/// </summary>
		public static void SetDigitString(int port, int firstDriver, int firstColumn, string text)
		{
			int ret = dakmdpSetDigitString(port, firstDriver, firstColumn, text);
			ErrorCodeToException(ret);
		}

		public static void SetAlpha(int port, int driver, int column, char alpha)
		{
			int ret = dakmdpSetAlpha(port, driver, column, alpha);
			ErrorCodeToException(ret);
		}

		public static void SetAlphaString(int port, int firstDriver, int firstColumn, string text)
		{
			int ret = dakmdpSetAlphaString(port, firstDriver, firstColumn, text);
			ErrorCodeToException(ret);
		}

		/// <summary>
		/// The flags value is cast to int; for example, DoubleStroke | EightHigh arrives as 3. A
		/// combination the DLL does not define comes back as error 11.
		/// </summary>
		public static void SetMatrix(int port, int driver, int column, DakMdpMatrixFont font, char data)
		{
			int ret = dakmdpSetMatrix(port, driver, column, (int) font, data);
			ErrorCodeToException(ret);
		}

		/// <summary>
		/// Justification is sent as a letter taken from justifyChars, so Center becomes 'C', while
		/// the font still goes as its int value.
		/// </summary>
		public static void SetMatrixString(int port, int driver, int column, DakMdpMatrixFont font, string text, DakMdpMatrixJustify justify)
		{
			int ret = dakmdpSetMatrixString(port, driver, column, (int) font, text, justifyChars[(int) justify]);
			ErrorCodeToException(ret);
		}

		public static void V15SendRtd(int port, int driver, string data)
		{
			int ret = dakmdpV15SendRTD(port, driver, data);
			ErrorCodeToException(ret);
		}


		/// <summary>
		/// The marshaller fills rtdBuffer from the native out array before the return code is
		/// checked. A nonzero code still throws after that.
		/// </summary>
		public static void ConvertMdpToRtdTennis(byte[] mdpBuffer, out byte[] rtdBuffer, int rtdBufferSize)
		{
			int ret = dakmdpConvertMdpToRtdTennis(mdpBuffer, out rtdBuffer, rtdBufferSize);
			ErrorCodeToException(ret);
		}

		/// <summary>
		/// doLogging is passed as a plain int flag. A failure to create or append to the log file
		/// comes back as code 40.
		/// </summary>
		public static void CreateLog(int doLogging)
		{
			int ret = dakmdpCreateLog(doLogging);
			ErrorCodeToException(ret);
		}

		/// <summary>
		/// Like every other wrapper, this throws on any nonzero result, for example code 20 when
		/// the port has not been opened.
		/// </summary>
		public static void DumpBuffer(int port)
		{
			int ret = dakmdpDumpBuffer(port);
			ErrorCodeToException(ret);
		}
	}
}

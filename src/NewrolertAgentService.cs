/*
 * Runs a background loop that watches the alert files named in a JSON config and texts their
 * contents to recipients through a modem on a serial port, using AT commands. Start builds the
 * paths under the roaming application data folder and reads the config once to set up the port. It
 * launches MainThread only when the license file matches a key generated from the BIOS serial
 * number. Each pass of MainThread rereads the config, splits every existing alert file into parts,
 * and sends them to each recipient whose CheckSchedule window covers the present, then deletes the
 * file. Stop cancels the shared token, and WriteToFile logs each step to a daily file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Text.Json;
using Partial_Key_Verification_Lib;
using RalnoVel.CL;

namespace RalnoVel.CL
{
	/// <summary>
	/// Extension helpers that turn an exception and its inner exceptions into one log-ready string.
	/// </summary>
	public static class ExeptionHelper
	{
		/// <summary>
		/// Lazily yields source, then each value nextItem makes from the previous one, and stops at
		/// the first value canContinue rejects; a rejected source yields nothing.
		/// </summary>
		public static IEnumerable<T> FromHierarchy<T>(this T source, Func<T, T> nextItem, Func<T, bool> canContinue)
		{
			for (T current = source; canContinue(current); current = nextItem(current))
			{
				yield return current;
			}
		}

		/// <summary>
		/// Reference-type form that walks the chain until nextItem returns null.
		/// </summary>
		public static IEnumerable<T> FromHierarchy<T>(this T source, Func<T, T> nextItem) where T : class => FromHierarchy(source, nextItem, s => s != null);

		/// <summary>
		/// Joins the message of the exception and of every nested InnerException, outermost first,
		/// one per line.
		/// </summary>
		public static string GetAllMessages(this Exception exception)
		{
			var messages = exception.FromHierarchy(ex => ex.InnerException).Select(ex => ex.Message);
			return String.Join(Environment.NewLine, messages);
		}
	}

	public class NewrolertAgentService : IDisposable
	{
		/// <summary>
		/// These are static, so all instances share them; the two file paths start as a bare
		/// separator plus a file name and only become full paths once Start prefixes this folder.
		/// </summary>
		static string NEWROLERT_DIR_PATH = "";
		static string CONFIG_FILE_PATH = Path.DirectorySeparatorChar + "config.txt";
		static string LICENSE_FILE_PATH = Path.DirectorySeparatorChar + "license.lsc";

		/// <summary>
		/// When true, each alert file is deleted after its pass, whether or not any recipient was
		/// in schedule or any send succeeded.
		/// </summary>
		private const bool DeleteAlertFile = true;
		/// <summary>
		/// Milliseconds waited after each SMS part is sent.
		/// </summary>
		private const int SMS_DELAY_INTERVAL = 5000;
		/// <summary>
		/// Milliseconds between polling passes, and after a config read error.
		/// </summary>
		private const int TASK_DELAY_INTERVAL = 5000;
		/// <summary>
		/// Longest stretch of alert text sent as one SMS; longer text is split into several parts.
		/// </summary>
		private const int MAX_TEXT_SIZE = 150;

		/// <summary>
		/// Created in Start, but opened only inside SendSMS and closed again after each message.
		/// </summary>
		SerialPort port;

		/// <summary>
		/// Taken from _source at construction; MainThread polls it and Stop trips it.
		/// </summary>
		CancellationToken _token;
		CancellationTokenSource _source;

		public NewrolertAgentService()
		{
			_source = new CancellationTokenSource();
			_token = _source.Token;
		}

		public void Start()
		{
			try
			{
				// These paths must be set before the first WriteToFile, because the log folder is
				// built from NEWROLERT_DIR_PATH.
				NEWROLERT_DIR_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Newrolert";
				CONFIG_FILE_PATH = NEWROLERT_DIR_PATH + CONFIG_FILE_PATH;
				LICENSE_FILE_PATH = NEWROLERT_DIR_PATH + LICENSE_FILE_PATH;

				WriteToFile("SMS agent started at " + DateTime.Now);

				CreateBatchFiles();//Create batch files to stop and start service 

				string text = File.ReadAllText(CONFIG_FILE_PATH);

				// This first read only supplies the port name; MainThread rereads the file on
				// every pass.
				ConfigFileClass config = JsonSerializer.Deserialize<ConfigFileClass>(text);

				port = new SerialPort(config.PortName);

				// Fixed modem line settings: 115200 baud, 8 data bits, no parity, one stop bit,
				// with DTR and RTS raised.
				port.BaudRate = 115200;
				port.Parity = Parity.None;
				port.StopBits = StopBits.One;
				port.DataBits = 8;
				port.DtrEnable = true;
				port.RtsEnable = true;
				port.DataReceived += Port_DataReceived;

				// Without a valid license Start returns normally after logging, so the service
				// keeps running but never polls or sends.
				if (SoftwareLicensed())
				{
					Task.Factory.StartNew(MainThread, _token);
				}
				else
				{
					WriteToFile("Product Activation Failed.");
				}

			}
			catch (Exception ex)
			{
				// A setup failure, such as a missing config file or JSON that won't parse, is
				// logged and then rethrown to the caller.
				WriteToFile(ex.GetAllMessages());
				WriteToFile(ex.StackTrace);
				throw;
			}
		}

		public void Stop()
		{
			// Only signals; a pass that is already running finishes its sends and its sleep before
			// the loop sees the request.
			_source.Cancel();
		}


		private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// Modem replies are read and thrown away so the input buffer does not fill; nothing
			// checks them for success.
			port.ReadExisting();
		}


		private void MainThread()
		{
			while (true)
			{
				// Cancellation is checked only here, once per pass.
				if (_token.IsCancellationRequested)
				{
					break;
				}
				ConfigFileClass config;
				try
				{
					string json = File.ReadAllText(CONFIG_FILE_PATH);
					config = JsonSerializer.Deserialize<ConfigFileClass>(json);
				}
				catch (Exception ex)
				{
					// A config that can't be read, such as one caught in the middle of an edit, is
					// read again on the next pass.
					WriteToFile(ex.GetAllMessages());
					WriteToFile("Config Error: " + CONFIG_FILE_PATH + " " + DateTime.Now);
					Thread.Sleep(TASK_DELAY_INTERVAL);
					continue;
				}
				// Setting the name on each pass lets an edited config switch ports without a
				// restart; SendSMS closes the port on both of its paths, so it is closed when
				// renamed here.
				if (port.PortName != config.PortName)
				{
					port.PortName = config.PortName;
				}
				foreach (AlertFileConfig info in config.alertConfig)
				{
					string msg = "";
					int MsgCount = 0;
					List<string> MsgStrings = new List<string>();
					try
					{
						// An alert file that does not exist yet is skipped quietly until a later
						// pass.
						if (File.Exists(info.alertFileName))
						{
							msg = File.ReadAllText(info.alertFileName);
							MsgCount = 0;
							MsgStrings.Clear();
							// Cuts the text into MAX_TEXT_SIZE pieces: 320 characters give 150,
							// 150 and 20, so MsgCount is 3. An empty file still gives one empty
							// part and a MsgCount of 1.
							do
							{
								MsgCount++;
								if (msg.Length > MAX_TEXT_SIZE)
								{
									MsgStrings.Add(msg.Substring(0, MAX_TEXT_SIZE));
									msg = msg.Substring(MAX_TEXT_SIZE);
								}
								else
								{
									MsgStrings.Add(msg);
									break;
								}
							} while (msg.Length > 0);
							WriteToFile("Read OK: " + info.alertFileName + " " + DateTime.Now);
							WriteToFile("MsgCount: " + MsgCount);
						}
						else
						{
							continue;
						}
					}
					catch (Exception ex)
					{
						WriteToFile(ex.GetAllMessages());
						WriteToFile(ex.StackTrace);
						WriteToFile("Read Error: " + info.alertFileName + " " + DateTime.Now);
						continue;
					}
					foreach (Recepients rep in info.recepients)
					{
						bool scheduled = false;
						try
						{
							scheduled = CheckSchedule(rep);
						}
						catch (Exception ex)
						{
							// A recipient whose hours are not numbers is skipped; the others still get
							// the alert.
							WriteToFile(ex.GetAllMessages());
							WriteToFile("Schedule Error: " + rep.PhNo + " " + DateTime.Now);
						}
						if (scheduled)
						{
							// Every part goes to one recipient before the next recipient starts,
							// with SMS_DELAY_INTERVAL after each part, so a 3-part alert to 2
							// recipients spends at least 30 seconds in those pauses.
							int cnt = 0;
							foreach (string str in MsgStrings)
							{
								cnt++;
								WriteToFile("SMS " + cnt + "/" + MsgCount);
								SendSMS(rep.PhNo, str);
								Thread.Sleep(SMS_DELAY_INTERVAL);
							}
						}
					}
					try
					{
						// Runs once per alert file after all recipients, so an alert is sent only
						// once; a file that failed to read above skips this step and stays in
						// place for the next pass.
						if (DeleteAlertFile)
						{
							File.Delete(info.alertFileName);
						}
					}
					catch
					{
						WriteToFile("Delete Error: " + info.alertFileName + " " + DateTime.Now);
					}
				}
				Thread.Sleep(TASK_DELAY_INTERVAL);
			}
		}

		/// <summary>
		/// Reads the license file whole and compares it, untrimmed, with iCamKeygen.generateKey of
		/// the BIOS serial. A missing file, an empty key or an empty serial gives false.
		/// </summary>
		private bool SoftwareLicensed()
		{
			string bios_info = "";
			string licensekey = "";
			bool retVal = false;
			if (File.Exists(LICENSE_FILE_PATH))
			{
				licensekey = File.ReadAllText(LICENSE_FILE_PATH);
			}
			else
			{
				return false;
			}

			bios_info = GetBiosInformation();

			if ((bios_info != "") && (licensekey != ""))
			{
				if (iCamKeygen.generateKey(bios_info) == licensekey)
				{
					retVal = true;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Queries the WMI Win32_BIOS class and keeps the SerialNumber of the last row returned. A
		/// failure goes to the console, not the log, and leaves the result empty, so the license
		/// check fails.
		/// </summary>
		private string GetBiosInformation()
		{
			string key = "";
			try
			{
				ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
				foreach (var item in searcher.Get())
				{
					key = (string)((ManagementObject)item)["SerialNumber"];

				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}

			return key;
		}


		/// <summary>
		/// Checks the day and hour window. Days compare by DayOfWeek value, from Sunday 0 to
		/// Saturday 6, and both ends are inclusive: MON to FRI on a Wednesday gives 1 &lt;= 3 &lt;=
		/// 5, which matches. The range does not wrap, so FRI to MON matches no day. An unrecognised
		/// DaysFrom leaves Sunday as the start.
		/// </summary>
		private bool CheckSchedule(Recepients record)
		{
			DayOfWeek day = DateTime.Today.DayOfWeek;
			bool checkDay = false, checkTime = false;
			DayOfWeek from = DayOfWeek.Sunday, to = DayOfWeek.Sunday;
			switch (record.DaysFrom)
			{
				case "ALL":
					checkDay = true;
					break;
				case "MON":
					from = DayOfWeek.Monday;
					break;
				case "TUE":
					from = DayOfWeek.Tuesday;
					break;
				case "WED":
					from = DayOfWeek.Wednesday;
					break;
				case "THU":
					from = DayOfWeek.Thursday;
					break;
				case "FRI":
					from = DayOfWeek.Friday;
					break;
				case "SAT":
					from = DayOfWeek.Saturday;
					break;
				case "SUN":
					from = DayOfWeek.Sunday;
					break;
			}
			if (checkDay == false)
			{
				// A Sunday start matches on a Sunday without reading DaysTo; any unrecognised
				// DaysTo counts as Sunday.
				if ((from == DayOfWeek.Sunday) && (day == DayOfWeek.Sunday))
				{
					checkDay = true;
				}
				else
				{
					switch (record.DaysTo)
					{
						case "MON":
							to = DayOfWeek.Monday;
							break;
						case "TUE":
							to = DayOfWeek.Tuesday;
							break;
						case "WED":
							to = DayOfWeek.Wednesday;
							break;
						case "THU":
							to = DayOfWeek.Thursday;
							break;
						case "FRI":
							to = DayOfWeek.Friday;
							break;
						case "SAT":
							to = DayOfWeek.Saturday;
							break;
						case "SUN":
						default:
							to = DayOfWeek.Sunday;
							break;
					}
				}
			}
			if ((checkDay == false) && (day >= from && day <= to))
			{
				checkDay = true;
			}

			// Hours use the current hour in a half-open window, so 9 to 18 matches from 9:00 to
			// 17:59. A start of 23 ignores HrsTo and matches only hour 23. A value that is not a
			// number makes Convert.ToInt32 throw to the caller.
			if (checkDay)
			{
				if (record.HrsFrom == "ANY")
				{
					checkTime = true;
				}
				else
				{

					int from_time = Convert.ToInt32(record.HrsFrom);
					int to_time = 0;
					int system_time = DateTime.Now.Hour;
					if (from_time != 23)
					{
						to_time = Convert.ToInt32(record.HrsTo);
					}
					if ((system_time == 23) && (from_time == 23))
					{
						checkTime = true;
					}
					else if ((system_time >= from_time) && (system_time < to_time))
					{
						checkTime = true;
					}
				}
			}
			return checkDay && checkTime;
		}

		/// <summary>
		/// Opens the port for a single message and closes it afterwards. Commands go in a fixed
		/// order, with pauses instead of reading replies: echo off, the AT+CSMP settings, text
		/// mode, then the recipient with +91 in front, then the text and Ctrl+Z. Any exception is
		/// logged with the number and the port is closed, so the loop moves on to the next part.
		/// </summary>
		private void SendSMS(string phNo, string Msg)
		{
			try
			{
				port.Open();
				Thread.Sleep(500);
				port.Write("ATE0\r\n");//To Reduce the echo in the log
				Thread.Sleep(500);
				port.Write("AT+CSMP=17,167,0,0\r\n");
				Thread.Sleep(200);
				port.Write("AT+CMGF=1\r\n");
				Thread.Sleep(200);
				port.Write("AT+CMGS=\"+91" + phNo + "\"\r\n");
				Thread.Sleep(500);
				port.Write(Msg);
				Thread.Sleep(500);
				port.Write(new byte[] { 26, 0 }, 0, 2);//char 26 for Ctrl+Z for sending message
				Thread.Sleep(500);
				port.Close();
				WriteToFile("SMS OK: " + phNo + " " + DateTime.Now);
			}
			catch
			{
				WriteToFile("COM Port Error: " + phNo + " " + DateTime.Now);
				port.Close();
			}
		}

		/// <summary>
		/// Appends one line to today's log file under Logs, named from the culture's short date
		/// with slashes turned into underscores. When today's file does not exist yet, every file
		/// in Logs is deleted first, so only the current day's log is kept.
		/// </summary>
		private void WriteToFile(string Message)
		{
			string path = NEWROLERT_DIR_PATH + Path.DirectorySeparatorChar + "Logs";
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			string filepath = path + Path.DirectorySeparatorChar + "ServiceLog_"
				+ DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
			if (!File.Exists(filepath))
			{
				string[] files = Directory.GetFiles(path);
				foreach (string file in files)
				{
					File.Delete(file);
				}
				using (StreamWriter sw = File.CreateText(filepath))
				{
					sw.WriteLine(Message);
				}
			}
			else
			{
				using (StreamWriter sw = File.AppendText(filepath))
				{
					sw.WriteLine(Message);
				}
			}
		}
		/// <summary>
		/// Writes three helper batch files under SVC, each only if it is missing, so edited copies
		/// are kept. run.bat starts NewrolertAgent.exe from the process's current directory,
		/// kill.bat force-kills it, and srno.bat prints the BIOS serial through wmic.
		/// </summary>
		private void CreateBatchFiles()
		{
			string path = NEWROLERT_DIR_PATH + Path.DirectorySeparatorChar + "SVC";
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			string filepath = path + Path.DirectorySeparatorChar + "run.bat";
			if (!File.Exists(filepath))
			{
				string cmd = "start \"\" \"" + Directory.GetCurrentDirectory() + "\\NewrolertAgent.exe\"\r\n";

				File.WriteAllText(filepath, cmd);
			}

			filepath = path + Path.DirectorySeparatorChar + "kill.bat";
			if (!File.Exists(filepath))
			{
				string cmd = "taskkill /f /im " + "NewrolertAgent.exe" + "\r\n";

				File.WriteAllText(filepath, cmd);
			}
			filepath = path + Path.DirectorySeparatorChar + "srno.bat";
			if (!File.Exists(filepath))
			{
				string cmd = "wmic bios get serialnumber\r\n";
				File.WriteAllText(filepath, cmd);
			}

		}

		/// <summary>
		/// Cancels the loop if that has not been requested yet and releases the port; the loop task
		/// is not awaited.
		/// </summary>
		public void Dispose()
		{
			if (!_token.IsCancellationRequested)
			{
				Stop();
			}
			if (port != null)
			{
				port.Dispose();
			}
			port = null;
			_source = null;
		}
	}
}

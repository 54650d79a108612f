/*
 * Sends Google Analytics measurement hits (events and timings) as form-encoded HTTP POSTs and
 * keeps the hits that fail in a local queue file to resend later. A failed or non-success POST
 * appends one tab-separated key:value line to GA.queue under the local application data folder.
 * Building the singleton and every successful send call flushQueuedData, which trims the queue on
 * a pool thread and then replays each line through sendEvent or sendTiming. The client id sent
 * with each hit is an MD5 of hardware serial numbers read through WMI. trimQueuedData,
 * loadFromFile and saveToFile share one lock around the queue and temp files.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Management;

namespace PCLinkService
{


	class GoogleAnalyticsSDK
	{
		/// <summary>
		/// Guards the queue and temp files; it is an instance field, so it serialises only callers
		/// of the single instance.
		/// </summary>
		private object locker = new object();
		
		const string GA_ID = "UA-00000000-0";
		private static string m_PC_UNIQUE_ID = "";
		/// <summary>
		/// The GoogleAnalyticsUrl app setting, if present, replaces the default collect endpoint.
		/// </summary>
		static readonly string GOOGLE_ANALYTICS_URL = ConfigurationManager.AppSettings["GoogleAnalyticsUrl"] ?? "http://www.google-analytics.com/collect";
		const string PROTOCAL_VERSION = "1";
		/// <summary>
		/// 5 * 1024 * 1024 = 5,242,880 bytes; a queue of this size or larger gets trimmed.
		/// </summary>
		const long MAX_QUEUE_FILE_SIZE = 5*1024*1024;// 5MB
		static string GA_DIRECTORY_PATH;
		static string GA_TEMP_FILE_PATH;
		static string GA_QUEUED_FILE_PATH;
		private static string CLIENT_ID;
		
		/// <summary>
		/// Created on the first getInstance call and reused afterwards.
		/// </summary>
		private static GoogleAnalyticsSDK mGoogleAnalyticsSDK;
		
		private GoogleAnalyticsSDK()
		{
			// Sets the static paths that every file method reads, so they must be assigned before
			// flushQueuedData runs below.
			GA_DIRECTORY_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\PC Link\\ga";
			
			if (!Directory.Exists(GA_DIRECTORY_PATH))
			{
				Directory.CreateDirectory(GA_DIRECTORY_PATH);
			}
			GA_TEMP_FILE_PATH = Path.Combine(GA_DIRECTORY_PATH, "GA.temp");
			GA_QUEUED_FILE_PATH = Path.Combine(GA_DIRECTORY_PATH, "GA.queue");

			// The id must be ready before the flush, because replayed hits carry CLIENT_ID as cid.
			CLIENT_ID = getUniqueIDForCurrentPC();
			flushQueuedData();
		}

		public static GoogleAnalyticsSDK getInstance()
		{
			if (mGoogleAnalyticsSDK == null)
			{
				mGoogleAnalyticsSDK = new GoogleAnalyticsSDK();
			}
			
			return mGoogleAnalyticsSDK;
		}

		public void flushQueuedData()
		{
			
			// Work is started only when a queue file exists; trimming and replay then run in that
			// order on one pool thread.
			if (hasQueuedData())
			{
				ThreadPool.QueueUserWorkItem((state) =>
				{
					//Serial
					trimQueuedData();
					loadFromFile();
				});
			}
		}

		public bool hasQueuedData()
		{
			return File.Exists(GA_QUEUED_FILE_PATH);
		}

		/// <summary>
		/// Posts one event hit with the parameters v, tid, cid, t, ec and ea, plus el and ev only
		/// when they are given; on any failure the hit is queued to disk instead of being lost.
		/// </summary>
		public async Task sendEvent(bool canTrim, string category, string action, string label = null, int? value = null)
		{
			HttpClient client = null;
			Dictionary<string, string> parameters;
			FormUrlEncodedContent postData;
			HttpResponseMessage response = null;

			string.Format("[GA] Request sendEvent: {0}\t{1}\t{2}\t{3}\t{4}\t{5}", canTrim, "event", category, action, label, value);
			try
			{
				
				client = new HttpClient();
				parameters = new Dictionary<string, string>();
				parameters.Add("v", PROTOCAL_VERSION);
				parameters.Add("tid", GA_ID);
				parameters.Add("cid", CLIENT_ID);
				parameters.Add("t", "event");
				parameters.Add("ec", category);
				parameters.Add("ea", action);
				if (label != null)
				{
					parameters.Add("el", label);
				}
				if (value != null)
				{
					parameters.Add("ev", value.ToString());
				}
				postData = new FormUrlEncodedContent(parameters);
				// Sends the body at once instead of waiting for a 100-Continue reply.
				client.DefaultRequestHeaders.ExpectContinue = false;
				response = await client.PostAsync(GOOGLE_ANALYTICS_URL, postData);
				// Turns an HTTP error status into the same queue-to-disk path as a network
				// exception.
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception();
				}

				// A successful post suggests the endpoint is reachable, so any queued hits are
				// replayed now.
				flushQueuedData();
			}
			catch (Exception)
			{
				// The hit is written on a pool thread because saveToFile waits on the lock, which
				// a running replay may hold.
				ThreadPool.QueueUserWorkItem((state) =>
				{
					saveToFile(canTrim, "event", category, action, label, value?.ToString());
				});
			}
			finally
			{
				if (response != null)
				{
					response.Dispose();
				}
				if (client != null)
				{
					client.Dispose();
				}
			}
		}

		/// <summary>
		/// Works like sendEvent but posts a timing hit with utc, utv, utt and the optional utl.
		/// </summary>
		public async Task sendTiming(bool canTrim, string category, string variableName, long time, string label = null)
		{
			HttpClient client = null;
			Dictionary<string, string> parameters;
			FormUrlEncodedContent postData;
			HttpResponseMessage response = null;

			string.Format("[GA] Request sendTiming: {0}\t{1}\t{2}\t{3}\t{4}\t{5}", canTrim, "timing", category, variableName, time, label);
			try
			{
				client = new HttpClient();
				parameters = new Dictionary<string, string>();
				parameters.Add("v", PROTOCAL_VERSION);
				parameters.Add("tid", GA_ID);
				parameters.Add("cid", CLIENT_ID);
				parameters.Add("t", "timing");
				parameters.Add("utc", category);
				parameters.Add("utv", variableName);
				parameters.Add("utt", time.ToString());
				if (label != null)
				{
					parameters.Add("utl", label);
				}
				postData = new FormUrlEncodedContent(parameters);
				client.DefaultRequestHeaders.ExpectContinue = false;
				response = await client.PostAsync(GOOGLE_ANALYTICS_URL, postData);
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception();
				}

				flushQueuedData();
			}
			catch (Exception)
			{
				ThreadPool.QueueUserWorkItem((state) =>
				{
					// The argument order fills the utv, utt and utl slots in saveToFile, in that
					// order.
					saveToFile(canTrim, "timing", category, variableName, time.ToString(), label);
				});
			}
			finally
			{
				if (response != null)
				{
					response.Dispose();
				}
				if (client != null)
				{
					client.Dispose();
				}
			}
		}

		/// <summary>
		/// Copies to GA.temp only the lines whose ct value parses as false; lines marked ct:True,
		/// lines that do not parse and lines whose ct is missing or unreadable are dropped.
		/// </summary>
		private void trimQueuedData()
		{
			lock (locker)
			{
				long fileSize;
				StreamReader inputStreamReader;
				StreamWriter outputStreamWriter;
				string message;
				Dictionary<string, string> messageMap;
				string ct;
				bool trim;

				if (!hasQueuedData())
				{
					return;
				}

				fileSize = new FileInfo(GA_QUEUED_FILE_PATH).Length;
				if (fileSize < MAX_QUEUE_FILE_SIZE)
				{
					return;
				}

				inputStreamReader = new StreamReader(GA_QUEUED_FILE_PATH, Encoding.UTF8);
				outputStreamWriter = new StreamWriter(GA_TEMP_FILE_PATH);
				try
				{
					while ((message = inputStreamReader.ReadLine()) != null)
					{
						try
						{
							messageMap = parseMessage(message);
						}
						catch (Exception)
						{
							continue;
						}
						ct = null;
						trim = false;
						messageMap.TryGetValue("ct", out ct);
						// For example, ct:False is kept, ct:True is dropped, and ct:yes fails
						// TryParse and is dropped.
						if (bool.TryParse(ct, out trim))
						{
							if (!trim)
							{
								outputStreamWriter.WriteLine(message);								
							}
						}
					}
				}
				finally
				{
					if (inputStreamReader != null)
					{
						inputStreamReader.Close();
					}
					if (outputStreamWriter != null)
					{
						outputStreamWriter.Close();
					}
					// The filtered copy replaces the queue; if it is still above the limit, the
					// whole queue is deleted.
					File.Copy(GA_TEMP_FILE_PATH, GA_QUEUED_FILE_PATH, true);
					File.Delete(GA_TEMP_FILE_PATH);

					fileSize = new FileInfo(GA_QUEUED_FILE_PATH).Length;
					if (fileSize > MAX_QUEUE_FILE_SIZE)
					{
						File.Delete(GA_QUEUED_FILE_PATH);
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds the call arguments from one queue line and resends it; a line without t throws
		/// here, and the caller's per-line catch drops it.
		/// </summary>
		private void sendPendingData(string message)
		{
			Dictionary<string, string> messageMap = parseMessage(message);
			string ct = false.ToString();
			string t = null;
			messageMap.TryGetValue("ct", out ct);
			messageMap.TryGetValue("t", out t);
			if (t.Equals("event"))
			{
				string ec = null;
				string ea = null;
				string el = null;
				string ev = null;
				messageMap.TryGetValue("ec", out ec);
				messageMap.TryGetValue("ea", out ea);
				messageMap.TryGetValue("el", out el);
				messageMap.TryGetValue("ev", out ev);
				bool canTrim = false;
				int value = 0;
				// Uses & rather than &&, so both parses always run; a line without ev is sent without a value.
				bool result = bool.TryParse(ct, out canTrim) & (ev == null || int.TryParse(ev, out value));
				if (result)
				{
					sendEvent(canTrim, ec, ea, el, ev == null ? (int?)null : value);
				}
			}
			else if (t.Equals("timing"))
			{
				string utc = null;
				string utv = null;
				string utt = null;
				string utl = null;
				messageMap.TryGetValue("utc", out utc);
				messageMap.TryGetValue("utv", out utv);
				messageMap.TryGetValue("utt", out utt);
				messageMap.TryGetValue("utl", out utl);
				bool canTrim = false;
				long time = 0;
				// A timing line is resent only if both ct and utt parse; for example, utt:abc
				// leaves the line unsent.
				bool result = bool.TryParse(ct, out canTrim) & long.TryParse(utt, out time);
				if (result)
				{
					sendTiming(canTrim, utc, utv, time, utl);
				}			
			}
		}

		/// <summary>
		/// Splits a line on tabs and then each field on its first colon, so "el:a:b" maps el to
		/// "a:b"; a field with no colon or a repeated key throws.
		/// </summary>
		private Dictionary<string, string> parseMessage(string message)
		{
			char[] charSeparators = new char[] { '\t' };
			string[] args = message.Split(charSeparators);
			var pairs = new Dictionary<string, string>();
			char[] charSeparatorsColon = new char[] { ':' };
			for (int i = 0; i < args.Length; i++)
			{
				var item = args[i].Split(charSeparatorsColon, 2);
				pairs.Add(item[0], item[1]);
			}
			return pairs;
		}

		/// <summary>
		/// The queue is moved to GA.temp before replay, so hits that fail again are appended to a
		/// fresh GA.queue by saveToFile once this lock is released.
		/// </summary>
		private void loadFromFile()
		{
			lock (locker)
			{
				StreamReader inputStreamReader = null;
				try
				{
					string message;
				
					if (!hasQueuedData())
					{
						return;
					}
					File.Copy(GA_QUEUED_FILE_PATH, GA_TEMP_FILE_PATH, true);
					File.Delete(GA_QUEUED_FILE_PATH);
					inputStreamReader = new StreamReader(GA_TEMP_FILE_PATH, Encoding.UTF8);
					message = null;
					while ((message = inputStreamReader.ReadLine()) != null)
					{
						try
						{
							sendPendingData(message);
						}
						catch (Exception)
						{
							// A line that cannot be parsed is dropped alone; the lines after it are still resent.
						}
					}
				}
				catch (Exception)
				{
					
				}
				finally
				{
					if (inputStreamReader != null)
					{
						inputStreamReader.Close();
					}
					// The temp copy is removed even when replay stops partway, so any unsent lines
					// left in it are discarded.
					File.Delete(GA_TEMP_FILE_PATH);
				}
			}
		}

		/// <summary>
		/// Appends one line in the format parseMessage reads: ct first, then t and the fields for
		/// that type; an unknown type writes only the ct field.
		/// </summary>
		private void saveToFile(bool canTrim, string type, string category, string arg0, string arg1, string arg2)
		{
			lock (locker)
			{
				StringBuilder builder = new StringBuilder();
				// A bool prints as True or False, which bool.TryParse reads back when the line is
				// trimmed or replayed.
				builder.Append(string.Format("ct:{0}\t", canTrim));
				if (type.Equals("event"))
				{
					builder.Append(string.Format("t:{0}\tec:{1}\tea:{2}", type, category, arg0));
					if (arg1 != null)
					{
						builder.Append(string.Format("\tel:{0}", arg1));
					}
					if (arg2 != null)
					{
						builder.Append(string.Format("\tev:{0}", arg2));
					}
				}
				else if (type.Equals("timing"))
				{
					builder.Append(string.Format("t:{0}\tutc:{1}\tutv:{2}\tutt:{3}", type, category, arg0, arg1));
					if (arg2 != null)
					{
						builder.Append(string.Format("\tutl:{0}", arg2));
					}
				}
				// Opened in append mode, so the file is created if it is missing and earlier lines
				// are kept.
				using (StreamWriter writer = new StreamWriter(GA_QUEUED_FILE_PATH, true, Encoding.UTF8))
				{
					
					if (builder.Length != 0)
					{
						writer.WriteLine(builder.ToString());
						writer.Flush();
					}
				}
			}
		}

		/// <summary>
		/// Turns the 16-byte digest into 32 lowercase hex characters.
		/// </summary>
		static string GetMd5Hash(MD5 md5Hash, string input)
		{
			byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
			StringBuilder sBuilder = new StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				sBuilder.Append(data[i].ToString("x2"));
			}
			return sBuilder.ToString();
		}

		/// <summary>
		/// Builds the id once per process and caches it, since a 32-character hash never leaves the
		/// cache empty.
		/// </summary>
		internal static string getUniqueIDForCurrentPC()
		{
			if (m_PC_UNIQUE_ID.Length == 0)
			{
				string m_CpuHardDriveSerialNumber = string.Empty;
				ManagementObjectSearcher winMediaMgmtObj = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
				if (winMediaMgmtObj != null)
				{
					foreach (ManagementObject item in winMediaMgmtObj.Get())
					{
						// Takes the serial of the first physical medium that reports one.
						if (item["SerialNumber"] != null)
						{
							m_CpuHardDriveSerialNumber = item["SerialNumber"].ToString().Trim();
							break;			// gets the first drive 
						}
					}
				}

				string m_CpuIdentifier = string.Empty;
				// CPU 
				ManagementObject processor = new ManagementObject("Win32_Processor.DeviceID='CPU0'");
				if (processor != null)
				{
					m_CpuIdentifier = processor.GetPropertyValue("ProcessorId").ToString();			// processor id = Computer's CPU Id
				}
				// MainBoard

				string m_MotherBoardSerialNumber = string.Empty;

				ManagementObjectSearcher searcher = new ManagementObjectSearcher(" Select * From Win32_BIOS ");
				if (searcher != null)
				{
					foreach (ManagementObject mo in searcher.Get())
					{
						// If several BIOS objects are returned, the last one's serial is kept.
						m_MotherBoardSerialNumber = Convert.ToString(mo["SerialNumber"]);
					}
				}

				string AdditionalBoardInfo = string.Empty;
				
				ManagementScope MgmtScope = new ManagementScope(@"\\" + Environment.MachineName + @"\root\cimv2");
				if (MgmtScope != null)
				{
					MgmtScope.Connect();
					ManagementObject wmiClass = new ManagementObject(MgmtScope, new ManagementPath("Win32_BaseBoard.Tag=\"Base Board\""), new ObjectGetOptions());

					if (wmiClass != null)
					{
						foreach (PropertyData propData in wmiClass.Properties)
						{
							if (propData.Name == "SerialNumber")
							{
								AdditionalBoardInfo = Convert.ToString(propData.Value);
							}
						}
					}

				}

				string combination;

				using (MD5 md5Hash = MD5.Create())
				{
					// The four values are joined with a fixed separator, so an empty value still
					// holds its place, for example "_PCLink-" between two serials.
					combination = m_CpuHardDriveSerialNumber + "_PCLink-" + m_CpuIdentifier + "_PCLink-" + m_MotherBoardSerialNumber + "_PCLink-" + AdditionalBoardInfo + "_PCLink-";
					m_PC_UNIQUE_ID = GetMd5Hash(md5Hash, combination);
				}
			}

			return m_PC_UNIQUE_ID;
		}
	}
}

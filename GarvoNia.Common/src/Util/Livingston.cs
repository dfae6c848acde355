/*
 * Drives a telnet session on TCP port 23 of a remote unit. A constructor picks the target address,
 * LogOn walks the login, password and command-prompt exchange, ResetPort sends a reset for one
 * serial port, and LogOff quits and closes. Each exchange polls ReadAvailable into a growing
 * string and tests it against the static regexes until a match stops the stopwatch or a time limit
 * passes. All methods share _tcp and _loggedOn, and ResetPort and LogOff act only after LogOn has
 * succeeded on an open connection.
 */
using System;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using NLog;
using System.Net.NetworkInformation;

using GarvoNia.Common.Communication;

namespace GarvoNia.Common.Util
{
	public class Livingston : IDisposable
	{
		/// <summary>
		/// Pings each resolved address up to five times with a 50 ms timeout. The last address that
		/// answers is kept, and if none answers the first listed address is used. Any exception,
		/// such as a failed lookup, is swallowed and leaves the address null.
		/// </summary>
		public Livingston(string dnsName)
		{
			try
			{
				var host = Dns.GetHostEntry(dnsName);
				this._address = null;
				IPAddress firstAddr = null;
				if (host.AddressList.Length > 0)
					firstAddr = host.AddressList[0];
				foreach (IPAddress addr in host.AddressList)
				{
					Ping ping = new Ping();
					for (int i = 0; i < 5; i++)
					{
						PingReply reply = ping.Send(addr, 50);
						if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
						{
							firstAddr = addr;
							break;
						}
					}
				}

				this._address = firstAddr;
			}
			catch { }
		}

		public Livingston(IPAddress address)
		{
			this._address = address;
		}

		/// <summary>
		/// Drops the connection only when it is open, so a closed connection object survives and
		/// LogOn reuses it.
		/// </summary>
		public void Dispose()
		{
			if (this._tcp != null)
				if (this._tcp.IsOpen)
				{
					this._tcp.Close();
					this._tcp = null;
				}
		}

		public bool LoggedOn
		{
			get
			{
				bool ret = false;

				if (this._tcp != null)
					if (this._tcp.IsOpen)
						if (this._loggedOn)
							ret = true;

				return ret;
			}
		}

		/// <summary>
		/// Returns at once when already logged on over an open connection. Otherwise it reuses or
		/// creates the port 23 connection and reopens it, so the exchange starts from a fresh
		/// session. The result is whether the command prompt was reached.
		/// </summary>
		public bool LogOn()
		{
			if ((!this._loggedOn) || (this._tcp == null) || (!this._tcp.IsOpen))
			{
				this._loggedOn = false;

				if (this._tcp == null)
					this._tcp = new CommTCP(this._address, 23);

				this._tcp.MaskTelnet = true;
				this._tcp.ReadTimeout = 1000;
				this._tcp.NewLine = "\r\n";

				if (this._tcp.IsOpen)
					this._tcp.Close();

				if (!this._tcp.IsOpen)
					this._tcp.Open();

				LANMEREXStopwatch sw = LANMEREXStopwatch.StartNew();
				bool detectedPrompt = false;
				string response = string.Empty;

				// Polls every 500 ms for up to 5 s. A match stops the stopwatch, which ends the
				// loop.
				do
				{
					response += this._tcp.ReadAvailable();
					if (s_regLogin.IsMatch(response))
					{
						detectedPrompt = true;
						sw.Stop();
					}
					else
					{
						Thread.Sleep(500);
					}
				} while (sw.IsRunning && sw.ElapsedMilliseconds < 5000);

				// Each later step runs only if the previous prompt was seen, so a missing prompt
				// leaves _loggedOn false.
				if (detectedPrompt)
				{
					this._tcp.WriteLine("!" + "root");

					bool detectedPrompt2 = false;
					sw.Restart();
					response = string.Empty;
					// The password prompt gets only 1 s, polled every 100 ms.
					do
					{
						response += this._tcp.ReadAvailable();
						if (s_regPassword.IsMatch(response))
						{
							detectedPrompt2 = true;
							sw.Stop();
						}
						else
						{
							Thread.Sleep(100);
						}
					} while (sw.IsRunning && sw.ElapsedMilliseconds < 1000);

					if (detectedPrompt2)
					{
						this._tcp.WriteLine("<password>");

						sw.Restart();
						response = string.Empty;
						do
						{
							response += this._tcp.ReadAvailable();
							if (s_regPrompt.IsMatch(response))
							{
								this._loggedOn = true;
								sw.Stop();
							}
							else
							{
								Thread.Sleep(100);
							}
						} while (sw.IsRunning && sw.ElapsedMilliseconds < 5000);
					}
				}
			}

			return this._loggedOn;
		}

		/// <summary>
		/// Returns true only if an empty line brought back the prompt and Goodbye followed quit. In
		/// every case the finally block clears the logged-on flag and closes the connection.
		/// </summary>
		public bool LogOff()
		{
			bool ret = false;
			if (this.LoggedOn)
			{
				try
				{		
					this._tcp.Flush();
					this._tcp.WriteLine(string.Empty);

					string strResponse = string.Empty;
					LANMEREXStopwatch sw = LANMEREXStopwatch.StartNew();
					do
					{
						Thread.Sleep(100);
						strResponse += this._tcp.ReadAvailable();
					}
					while ( !s_regPrompt.IsMatch(strResponse) && sw.Elapsed < TimeSpan.FromSeconds(1) );
					
					if ( s_regPrompt.IsMatch(strResponse) )
					{
						this._tcp.Flush();
						this._tcp.WriteLine("quit");

						strResponse = string.Empty;						
						// The stopwatch is not restarted here, so both waits share one second
						// counted from the first write.
						do
						{
							Thread.Sleep(100);
							strResponse += this._tcp.ReadAvailable();
							if (s_regGoodbye.IsMatch(strResponse))
							{
								sw.Stop();
								ret = true;
							}
						}
						while ( sw.IsRunning && sw.Elapsed < TimeSpan.FromSeconds(1) );
					}				
				}
				catch ( Exception ex )
				{
					LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
				}
				finally
				{
					this._loggedOn = false;
					this._tcp.Close();
				}
			}

			return ret;
		}

		/// <summary>
		/// Accepts ports 6000 to 6029 and subtracts 6000 to get the line number, e.g. 6012 sends
		/// RESET S12. A named system-wide mutex serializes resets across processes, and if the
		/// mutex is not obtained within 5 s the method returns false.
		/// </summary>
		public bool ResetPort(int portNumber)
		{
			bool ret = false;

			if( (6000 > portNumber) || (6029 < portNumber) || !this.LoggedOn )
				return false;

			Mutex mutLivingston = new Mutex(false, "ResetLivingstonPort");
			if (mutLivingston.WaitOne(5000))
			{
				try
				{
					this._tcp.Flush();
					this._tcp.WriteLine(string.Empty);
				
					string strResponse = string.Empty;
					LANMEREXStopwatch sw = LANMEREXStopwatch.StartNew();
					do
					{
						Thread.Sleep(100);
						strResponse += this._tcp.ReadAvailable();
					}
					while ( !s_regPrompt.IsMatch(strResponse) && sw.Elapsed < TimeSpan.FromSeconds(1) );

					if ( s_regPrompt.IsMatch(strResponse) )
					{
						var strCmdResetPort = string.Format("RESET S{0} \r\n", portNumber - 6000);
						this._tcp.Flush();
						this._tcp.WriteLine(strCmdResetPort);
		
						sw.Restart();
						strResponse = string.Empty;
						do
						{
							strResponse += this._tcp.ReadAvailable();
							// Recomputed on each pass over the whole accumulated response, so it
							// reports whether the resetting text appeared before the prompt or the
							// 2 s limit ended the loop.
							ret = s_regResettingPort.IsMatch(strResponse);
							if ( s_regPrompt.IsMatch(strResponse) )
							{
								sw.Stop();
							}
							else
							{
								Thread.Sleep(50);
							}
						}
						while ( sw.IsRunning && sw.ElapsedMilliseconds < 2000 );
					}				
				}
				catch ( Exception ex )
				{
					LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
				}
				finally
				{
					mutLivingston.ReleaseMutex();
				}
			}

			return ret;
		}

		/// <summary>
		/// Null when the DNS constructor could not resolve the name.
		/// </summary>
		private IPAddress _address;
		private CommTCP _tcp;
		private bool _loggedOn;

		private static Regex s_regLogin					= new Regex("login:",		RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
		private static Regex s_regPassword				= new Regex("password:",	RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
		/// <summary>
		/// The word characters are optional, so any '&gt;' in the output counts as a prompt.
		/// </summary>
		private static Regex s_regPrompt				= new Regex(@"\w*>",		RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
		private static readonly Regex s_regGoodbye		= new Regex("Goodbye",		RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
		private static Regex s_regResettingPort			= new Regex("resetting port",	RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
	}
}

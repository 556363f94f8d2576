/*
 * Checks which entries count as detected, how the From and To time window gates alerts, and which
 * messages are logged when the alert settings cannot be used. Monitors run in-process, and IPMsg
 * alerts to a local UDP socket show which monitor detected an entry. Every test begins from the
 * Host.Reset settings, with TestApp and ID 1000 as the only filter rule.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace EventLogMonitor.Tests
{
	public class RuleTests
	{
		public RuleTests()
		{
			Host.Reset();
		}

		static void SetIPMsgAlert(string name, int port)
		{
			Host.Set("", "AlertType", "IPMsg");
			Host.Set("IPMsg", "name", name);
			// One packet per detection, and the name tells apart the monitors that share a socket.
			Host.Set("IPMsg", "SendCount", 1);
			Host.Set(@"IPMsg\distList", "127.0.0.1", port);
		}

		[Fact]
		public void FilterDetectsMatchingEntriesOfOtherSourcesOnly()
		{
			int port;
			using (UdpClient udp = Host.Udp(out port))
			{
				SetIPMsgAlert("monitor", port);
				// Even with its own source in the filter, the monitor's own entry must raise no
				// alert and no log entry.
				Host.Set("SimpleFilter", sEventLogMonitor.sourceName, 1000);
				sEventLogMonitor monitor = new sEventLogMonitor();
				monitor.Start();
				try
				{
					Host.Write(sEventLogMonitor.sourceName, "own entry", 1000);
					Host.Write("TestApp", "other id", 999);
					Host.Write("TestApp", "matching", 1000);
					Assert.EndsWith("\r\nmatching", Host.Receive(udp));
					// The own-source entry must produce neither Detect nor NoDetect; ID 999
					// produces only NoDetect.
					Assert.True(Host.Until(() => Host.LoggedCount("Detect\r\nSource=TestApp, EventID=1000") == 1
						&& Host.LoggedCount("NoDetect\r\nSource=TestApp, EventID=999") == 1));
					udp.Client.ReceiveTimeout = 1500;
					Assert.Throws<SocketException>(() => Host.Receive(udp));
					Assert.Equal(1, Host.LoggedCount("Detect"));
					Assert.Equal(1, Host.LoggedCount("NoDetect"));
				}
				finally
				{
					monitor.Close();
				}
			}
		}

		[Fact]
		public void FromLaterThanNowStopsAlertsUnlessToIsEarlierStill()
		{
			int port;
			using (UdpClient udp = Host.Udp(out port))
			{
				// 23:59:59 is later than now on every run but one in its final second.
				SetIPMsgAlert("late", port);
				Host.Set("", "From", "23:59:59");
				sEventLogMonitor late = new sEventLogMonitor();
				SetIPMsgAlert("now", port);
				Host.Set("", "From", "00:00:00");
				// Each monitor is built right after its settings are written, because all three
				// share one registry key that the next call overwrites.
				sEventLogMonitor now = new sEventLogMonitor();
				// A window over midnight that holds all but the two minutes before now.
				SetIPMsgAlert("overnight", port);
				Host.Set("", "From", DateTime.Now.AddMinutes(-1).ToString("HH:mm:ss"));
				// To is earlier than From, so the window wraps past midnight. At 10:00 this gives
				// From 09:59 and To 09:58, and 10:00 falls inside.
				Host.Set("", "To", DateTime.Now.AddMinutes(-2).ToString("HH:mm:ss"));
				sEventLogMonitor overnight = new sEventLogMonitor();
				late.Start();
				now.Start();
				overnight.Start();
				try
				{
					Host.Write("TestApp", "matching", 1000);
					// The third colon-separated field is the sender name set in the IPMsg
					// settings.
					string[] senders = { Host.Receive(udp).Split(':')[2], Host.Receive(udp).Split(':')[2] };
					Assert.Equal(new[] { "now", "overnight" }, senders.OrderBy(n => n));
					udp.Client.ReceiveTimeout = 1500;
					Assert.Throws<SocketException>(() => Host.Receive(udp));
					// Only now and overnight detect the entry; late logs no Detect.
					Assert.Equal(2, Host.LoggedCount("Detect"));
				}
				finally
				{
					late.Close();
					now.Close();
					overnight.Close();
				}
			}
		}

		[Fact]
		public void SelectionErrorsAreLogged()
		{
			Host.Set("", "AlertType", "SMTP");
			Host.Set("SMTP", "smtpserver", "127.0.0.1");
			// The constructor alone is enough to log the selection errors; SMTP without a distList
			// gives noArgs.
			new sEventLogMonitor();
			Assert.Contains("Error: noArgs (SMTP)", Host.Logged());
			Assert.Contains("No AlertMethod", Host.Logged());

			Host.Reset();
			Host.Set("", "AlertType", "xmlfile");
			Host.Set("", "Plugin", Host.AddInFolder);
			// An empty output path makes loading the add-in fail, and that failure is logged.
			Host.Set("xmlfile", "xmlFilePath", "");
			new sEventLogMonitor();
			Assert.Contains(Host.Logged(), m => m.StartsWith("(AlertMethod)PluginLoad From "));
			Assert.Contains("No AlertMethod", Host.Logged());

			Host.Reset();
			string missing = System.IO.Path.Combine(Host.Dir, "missing");
			Host.Set("", "Plugin", missing);
			new sEventLogMonitor();
			// The Plugin path must be an existing folder.
			Assert.Contains("PluginLoadPath is not Folder (" + missing + ")", Host.Logged());

			Host.Reset();
			// Reset writes no AlertType, so there is no alert method.
			sEventLogMonitor monitor = new sEventLogMonitor();
			Assert.Contains("No AlertMethod", Host.Logged());
			monitor.Start();
			try
			{
				Host.Write("TestApp", "not watched", 999);
				// Without an alert method even the 999 entry logs no NoDetect within 1.5 s.
				Assert.False(Host.Until(() => Host.LoggedCount("NoDetect") > 0, 1500));
			}
			finally
			{
				monitor.Close();
			}
		}
	}
}

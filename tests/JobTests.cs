/*
 * Runs the monitor end to end with each alert type and checks what arrives at the other side. The
 * xmlfile tests launch the real executable as a separate process, once as a console program under
 * mono and once as a service under mono-service. The SMTP and IPMsg tests construct the monitor
 * in-process and stand up a local TCP or UDP listener in place of a server. xUnit builds a fresh
 * instance for each test, so the constructor's reset of settings, log and XML file runs before
 * every test. Each test writes its alerting entry only after the monitor is seen to be watching or
 * listening.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EventLogMonitor.Tests
{
	public class JobTests
	{
		/// <summary>
		/// Kept inside Host.Dir, so it shares the per-process folder with the registry and event
		/// log.
		/// </summary>
		readonly string xmlFile = Path.Combine(Host.Dir, "alerts.xml");

		public JobTests()
		{
			Host.Reset();
			File.Delete(xmlFile);
		}

		void SetXmlFileAlert()
		{
			Host.Set("", "AlertType", "xmlfile");
			// The xmlfile alert comes from the add-in loaded from this folder, and its settings
			// are read from the xmlfile subkey.
			Host.Set("", "Plugin", Host.AddInFolder);
			Host.Set("xmlfile", "xmlFilePath", xmlFile);
		}

		bool EventLineWritten()
		{
			// Looking for the closing tag waits for a complete event element, not just a created
			// file.
			return File.Exists(xmlFile) && File.ReadAllText(xmlFile).Contains("</Event>");
		}

		[Fact]
		public void ConsoleProgramAppendsOneEscapedEventLineAndEndsOnEnter()
		{
			SetXmlFileAlert();
			// The path is quoted so a folder name with spaces stays a single argument.
			Process process = Host.Start("mono", "\"" + Host.Exe + "\"");
			try
			{
				Host.AwaitWatching();
				Host.Write("TestApp", "disk <C:> & more", 1000);
				Assert.True(Host.Until(EventLineWritten));
				// An empty line on the redirected standard input is the Enter that ends the
				// console program, which must then exit with code 0.
				process.StandardInput.WriteLine();
				Assert.True(process.WaitForExit(20000));
				Assert.Equal(0, process.ExitCode);
			}
			finally
			{
				Host.Stop(process);
			}
			string[] lines = File.ReadAllLines(xmlFile);
			// One line only: the probe entries with ID 999 are not in the filter and add nothing
			// to the file.
			Assert.Single(lines);
			Assert.Contains("<Source>TestApp</Source><EventID>1000</EventID>", lines[0]);
			// The characters <, > and & of the message must come out as &lt;, &gt; and &amp;.
			Assert.Contains("<Message>disk &lt;C:&gt; &amp; more</Message>", lines[0]);
		}

		[Fact]
		public void ServiceAlertsAndLogsItsStopOnSigterm()
		{
			SetXmlFileAlert();
			string lockFile = Path.Combine(Host.Dir, "service.lock");
			// With --no-daemon, mono-service stays the process that Start returned, and the -l
			// file receives the service's process id.
			Process process = Host.Start("mono-service", "--no-daemon -l:\"" + lockFile + "\" \"" + Host.Exe + "\" -service");
			try
			{
				Host.AwaitWatching();
				Host.Write("TestApp", "service alert", 1000);
				Assert.True(Host.Until(EventLineWritten));
				Assert.Contains("<Message>service alert</Message>", File.ReadAllText(xmlFile));
				// kill with no signal option sends SIGTERM to the process id read from the lock
				// file.
				Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
				Assert.True(process.WaitForExit(20000));
			}
			finally
			{
				Host.Stop(process);
			}
			// The stop message is checked only after the process is gone, and it must appear
			// exactly once.
			Assert.True(Host.Until(() => Host.LoggedCount("sEventLogMonitor(NTService) is Stoped") == 1));
		}

		[Fact]
		public void SmtpAlertMailsTheMessageToAddressesOfTheDistList()
		{
			// Port 0 lets the system choose a free port, which is then written into the SMTP
			// settings.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Host.Set("", "AlertType", "SMTP");
			Host.Set("SMTP", "smtpserver", "127.0.0.1");
			Host.Set("SMTP", "smtpport", ((IPEndPoint)listener.LocalEndpoint).Port);
			Host.Set(@"SMTP\distList", "admin", "admin@localhost");
			// This value has no @, and the assertion below expects admin as the only recipient.
			Host.Set(@"SMTP\distList", "nobody", "nobody");
			// A busy server: it answers no mail until both entries are detected, so the second
			// alert comes while the first mail is still being sent.
			Task<string[]> mails = Task.Run(() => Host.Until(() => Host.LoggedCount("Detect") == 2, 5000)
				? new[] { ReceiveOneMail(listener), ReceiveOneMail(listener) } : null);
			sEventLogMonitor monitor = new sEventLogMonitor();
			monitor.Start();
			try
			{
				Host.Write("TestApp", "disk full", 1000);
				Host.Write("TestApp", "disk full 2", 1000);
				// The task yields null if two Detect entries are not logged within 5 s; otherwise
				// it holds the two mails in the order they were accepted.
				Assert.True(mails.Wait(30000));
			}
			finally
			{
				monitor.Close();
				listener.Stop();
			}
			Assert.NotNull(mails.Result);
			string[] rcpt = mails.Result[0].Split('\n').Where(l => l.StartsWith("RCPT TO:")).ToArray();
			Assert.Equal(new[] { "RCPT TO:<admin@localhost>" }, rcpt);
			// Lines end in "\n" because ReceiveOneMail rejoins them that way, and the lone "."
			// marks the end of the DATA body.
			Assert.Contains("source=TestApp, Category=(0), CategoryNumber=0, EventID=1000\ndisk full\n.\n", mails.Result[0]);
			Assert.Contains("\ndisk full 2\n.\n", mails.Result[1]);
		}

		// Just the replies that one mail needs; returns what the client sent, lines ending in "\n".
		static string ReceiveOneMail(TcpListener listener)
		{
			StringBuilder received = new StringBuilder();
			// Each call accepts one connection and answers it until QUIT or until the client
			// closes, when ReadLine returns null.
			using (TcpClient client = listener.AcceptTcpClient())
			{
				StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
				StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
				writer.WriteLine("220 localhost");
				bool inData = false;
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					received.Append(line + "\n");
					if (inData)
					{
						// Inside DATA only a line holding just "." ends the body; every earlier
						// line gets no reply.
						inData = line != ".";
						if (!inData) writer.WriteLine("250 queued");
					}
					else if (line.StartsWith("DATA"))
					{
						inData = true;
						writer.WriteLine("354 end with .");
					}
					else if (line.StartsWith("QUIT"))
					{
						writer.WriteLine("221 bye");
						break;
					}
					else
					{
						writer.WriteLine("250 ok");
					}
				}
			}
			return received.ToString();
		}

		[Fact]
		public void IPMsgAlertSendsSendCountPackets()
		{
			int port;
			using (UdpClient udp = Host.Udp(out port))
			{
				Host.Set("", "AlertType", "IPMsg");
				Host.Set("IPMsg", "name", "monitor");
				Host.Set("IPMsg", "pcname", "box");
				// With SendCount 2 the same alert must arrive as two datagrams and no third.
				Host.Set("IPMsg", "SendCount", 2);
				// In distList the value name is the target address and the value is its UDP port.
				Host.Set(@"IPMsg\distList", "127.0.0.1", port);
				sEventLogMonitor monitor = new sEventLogMonitor();
				monitor.Start();
				try
				{
					Host.Write("TestApp", "disk full", 1000);
					for (int i = 0; i < 2; i++)
					{
						// The fields are a version, a packet number, the name, the pcname, a
						// command number and then the message with its header line.
						Assert.Matches(@"^1:\d+:monitor:box:532512:source=TestApp, .*EventID=1000\r\ndisk full$", Host.Receive(udp));
					}
					// The timeout is cut to 1.5 s so that a missing third packet shows up quickly
					// as a SocketException.
					udp.Client.ReceiveTimeout = 1500;
					Assert.Throws<SocketException>(() => Host.Receive(udp));
				}
				finally
				{
					monitor.Close();
				}
			}
		}
	}
}

// Test helpers: Mono's registry and event log kept in a folder of this test run, settings
// written as registry keys, bounded polls, and the monitor started as its own process.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EventLogMonitor.Tests
{
	static class Host
	{
		/// <summary>
		/// The process id keeps concurrent test runs apart, each with its own registry, event log
		/// and files.
		/// </summary>
		public static readonly string Dir = Path.Combine(Path.GetTempPath(), "sEventLogMonitorTests-" + Process.GetCurrentProcess().Id);
		static readonly string RegistryDir = Path.Combine(Dir, "registry");
		/// <summary>
		/// The "local:" prefix makes Mono's EventLog keep its entries as files under this folder.
		/// </summary>
		static readonly string EventLogType = "local:" + Path.Combine(Dir, "eventlog");
		const string Key = @"Software\sEventLogMonitor";

		public static readonly string Exe = typeof(sEventLogMonitor).Assembly.Location;
		// The add-in's own build folder, of the same configuration as this test build.
		public static readonly string AddInFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
			"..", "..", "..", "..", "Plugin.AlertToXML", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));

		/// <summary>
		/// Runs before any use of Host, so the registry and event log of this process point at the
		/// test folder before the first access, and TestApp exists as a source before any entry is
		/// written.
		/// </summary>
		static Host()
		{
			Directory.CreateDirectory(Dir);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", EventLogType);
			EventLog.CreateEventSource("TestApp", "Application");
		}

		/// <summary>Empty Application log; settings SimpleFilter TestApp=1000 with VerboseMode.</summary>
		public static void Reset()
		{
			// Passing false skips the exception when the key does not exist yet, as on a first
			// run.
			Registry.LocalMachine.DeleteSubKeyTree(Key, false);
			new EventLog("Application").Clear();
			Set("", "FilterType", "SimpleFilter");
			Set("", "VerboseMode", "1");
			// The ID goes in as an int, so it is stored as a number and not a string.
			Set("SimpleFilter", "TestApp", 1000);
		}

		public static void Set(string subKey, string name, object value)
		{
			// An empty subKey means the root settings key itself.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey == "" ? Key : Key + "\\" + subKey))
			{
				key.SetValue(name, value);
			}
		}

		public static void Write(string source, string message, int id)
		{
			EventLog.WriteEntry(source, message, EventLogEntryType.Error, id);
		}

		public static string[] Logged()
		{
			// Attempts 0 to 19 sleep 50 ms and retry, so after about one second the twentieth
			// failure is thrown to the test.
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					return new EventLog("Application").Entries.Cast<EventLogEntry>()
						.Where(e => e.Source == sEventLogMonitor.sourceName).Select(e => e.Message).ToArray();
				}
				catch (NullReferenceException) when (attempt < 20)
				{
					// An entry file that another process is still writing reads as null.
					Thread.Sleep(50);
				}
			}
		}

		public static int LoggedCount(string start)
		{
			return Logged().Count(m => m.StartsWith(start));
		}

		public static bool Until(Func<bool> done, int milliseconds = 20000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// The condition is checked before the clock, so it is always tried at least once and a
			// true result wins even after the limit.
			while (!done())
			{
				if (watch.ElapsedMilliseconds > milliseconds) return false;
				Thread.Sleep(100);
			}
			return true;
		}

		/// <summary>Writes TestApp/999 until a watching monitor logs NoDetect for it.</summary>
		public static void AwaitWatching()
		{
			// Each round writes a probe with ID 999, which is not in the filter, and waits up to 1
			// s for its NoDetect entry. Rounds repeat for up to 20 s, so the test knows the
			// monitor is watching before it writes the real entry.
			Assert.True(Until(() => { Write("TestApp", "probe", 999); return Until(() => LoggedCount("NoDetect") > 0, 1000); }));
		}

		public static UdpClient Udp(out int port)
		{
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			// A receive that waits longer than 20 s throws a SocketException, so a missing packet
			// fails the test.
			udp.Client.ReceiveTimeout = 20000;
			port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
			return udp;
		}

		public static string Receive(UdpClient udp)
		{
			IPEndPoint from = null;
			return System.Text.Encoding.Default.GetString(udp.Receive(ref from));
		}

		public static Process Start(string file, string arguments)
		{
			// UseShellExecute must be false for the redirected input and the environment variables
			// below to take effect.
			ProcessStartInfo info = new ProcessStartInfo(file, arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				WorkingDirectory = Dir
			};
			// The child process gets the same registry and event log folders as the test.
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDir;
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = EventLogType;
			return Process.Start(info);
		}

		public static void Stop(Process process)
		{
			// Kill only while the process is still running, then release the handle either way.
			if (!process.HasExited) process.Kill();
			process.Dispose();
		}
	}
}

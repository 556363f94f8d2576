/*
 * Selected by the name "xmlfile", this plugin reads a target path from the HKLM registry value
 * xmlFilePath, then appends each written event log entry to that file as an escaped XML fragment.
 * DoUseThisObject must run first: it creates the lock and sets the file name that Message uses.
 * Failures are reported to the event log under the sEventLogMonitor source.
 */
using System;
using EventLogMonitor;

namespace Plugin.AlertToXML
{
	public class AlertToXML : EventLogMonitor.IAlertMethodImpl
	{
		private string FileName = "";
		private object LockObject;

		public bool DoUseThisObject(string str) 
		{
			bool Ret = false;
			LockObject = new object();
			// Matching ignores case and surrounding whitespace, so " XMLFile " also selects this
			// plugin.
			if (str.ToLower().Trim() == AlertToXML.myAppName.ToLower())
			{
				string RegPath;
				RegPath = @"Software\sEventLogMonitor\" + AlertToXML.myAppName;

				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegPath);
				if (key == null)
				{
					System.Diagnostics.EventLog.WriteEntry("sEventLogMonitor", "RegOpenError (" + RegPath + ")"
						, System.Diagnostics.EventLogEntryType.Error, (int)EventLogIdEnum.PluginLoadErrorRegidstry);
				}
				else
				{
					// A missing value yields the empty default, which leaves Ret false, so the
					// plugin is not used.
					RegPath = (string)key.GetValue("xmlFilePath", "" );
					if ((RegPath != null) && (RegPath != String.Empty) && (0 < RegPath.Length))
					{
						this.FileName = RegPath;
						Ret = true;
					}
					key.Close();
				}

			}
			return Ret;
		}
		public void Message(System.Diagnostics.EntryWrittenEventArgs e)
		{
			// Every field is escaped so that text containing < or & cannot break the markup. The
			// date is when this line runs, not when the entry was written.
			string str = "" +
				"<Date>" + System.Security.SecurityElement.Escape(System.DateTime.Now.ToString()) + @"</Date>" +
				"<Source>" + System.Security.SecurityElement.Escape(e.Entry.Source) + @"</Source>" +
				"<EventID>" + System.Security.SecurityElement.Escape(e.Entry.InstanceId.ToString()) + @"</EventID>" +
				"<Category>" + System.Security.SecurityElement.Escape(e.Entry.Category) + @"</Category>" +
				"<CategoryID>" + System.Security.SecurityElement.Escape(e.Entry.CategoryNumber.ToString()) + @"</CategoryID>" +
				"<Message>" + System.Security.SecurityElement.Escape(e.Entry.Message) + @"</Message>";
			// Each entry becomes one <Event> line, so the file has no single root element.
			str = @"<Event>" + str + @"</Event>";
			System.IO.StreamWriter	w;
			// Appends from concurrent notifications on this instance are serialized.
			lock(LockObject)
			{
				try
				{
					// The file is reopened for every entry, and closed even when a write fails;
					// a failure is logged.
					using (w = new System.IO.StreamWriter(new System.IO.FileStream(this.FileName
						, System.IO.FileMode.Append
						, System.IO.FileAccess.Write)))
					{
						w.WriteLine(str);
						w.Flush();
					}
				}
				catch (System.Exception ex)
				{
					System.Diagnostics.EventLog.WriteEntry("sEventLogMonitor", "Error:" + ex.ToString()
						, System.Diagnostics.EventLogEntryType.Error, (int)EventLogIdEnum.ReadException);
				}
			}
		}

		public override string ToString()
		{
			return "XMLToFile (" + this.FileName + ")";
		}
		public static string myAppName = "xmlfile";
	}
}

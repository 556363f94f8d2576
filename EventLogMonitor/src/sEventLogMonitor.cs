/*
 * Runs as a Windows service that watches local event logs and sends alerts when a written entry
 * matches a configured filter. Service.OnStart builds sEventLogMonitor, whose constructor reads
 * settings under HKLM\Software\sEventLogMonitor, gathers built-in and DLL plugin filters and alert
 * methods, and keeps those whose DoUseThisObject accepts a configured name; Start then subscribes
 * to each target log. Each entry that falls inside the optional From/To time window and does not
 * come from this service's own source is tested against the filters, and on any match every
 * selected alert method's Message runs in parallel. AlertSmtp queues mail sends one after another,
 * and AlertIPMsg sends UDP datagrams to configured endpoints; each reads its own registry subkey
 * when selected.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.Mail;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Threading.Tasks;

namespace EventLogMonitor {
	/// <summary>
	/// Holds the configuration read once by the constructor and the EventLog subscriptions made by
	/// Start; the constructor has to finish before Start, and Close undoes Start.
	/// </summary>
	public class sEventLogMonitor {
		/// <summary>
		/// ソース名
		/// </summary>
		public const string sourceName = "sEventLogMonitor";

		/// <summary>
		/// イベントログの監視オブジェクトのリスト
		/// </summary>
		List<EventLog> myEventLogList = null;
		/// <summary>
		/// 通知手段のリスト
		/// </summary>
		List<IAlertMethodImpl> AlertList = new List<IAlertMethodImpl> ();
		/// <summary>
		/// イベント検知方法のリスト
		/// </summary>
		List<IEventFilterImpl> EventFilterList = new List<IEventFilterImpl> ();
		/// <summary>
		/// 監視対象のイベントログリスト
		/// </summary>
		List<string> TargetEventLogList = new List<string>();

		// IsVerboseがTrueの時はlogに通知に使用したEventIDを出力する。 
		bool IsVerbose = false;

		// 指定された時間帯に起動するようにする設定 
		DateTime FromDateTime = DateTime.Now;
		/// <summary>
		/// Empty means no lower bound. It is set only when the From registry value parses, and
		/// IsCheck treats an empty string as always passing.
		/// </summary>
		string FromDateTimeStr = "";
		/// <summary>
		/// Consulted only when ToDateTimeStr is non-empty; otherwise it keeps the construction time
		/// unused.
		/// </summary>
		DateTime ToDateTime = DateTime.Now;
		string ToDateTimeStr = "";
		/// <summary>
		/// Reads a string registry value and, if it parses as a DateTime, stores both the parsed
		/// value and the raw text; only the time of day is used later. An absent or empty value
		/// leaves both outputs unchanged, while an unparseable one clears outStr so that bound is
		/// ignored.
		/// </summary>
		void GetDateTime(string name, RegistryKey regKey, ref string outStr, ref DateTime outDateTime) {
			string tmpStr = (string)regKey.GetValue(name, "");
			if(tmpStr != null && tmpStr != string.Empty && 0<tmpStr.Length) {
				try {
					outDateTime = DateTime.Parse(tmpStr);
					outStr = tmpStr;
				} catch {
					outStr = "";
				}
			}
		}

		/// <summary>
		/// sEventLogMonitorクラスのコンストラクタ
		/// 設定をLoadしたり、EventLogのHandlerを設定する
		/// </summary>
		public sEventLogMonitor() {
			// Declared outside the try so the key can be closed afterwards whether reading
			// succeeded or threw.
			RegistryKey l_key = null;

			try {
				string keyName = "Software\\sEventLogMonitor";
				// If the key is missing, every list stays empty: the default target log is still
				// added below, but Start subscribes to nothing.
				l_key = Registry.LocalMachine.OpenSubKey(keyName);
				if(l_key == null) {
					EventLog.WriteEntry(sourceName, "No Registry(" + keyName + ")", EventLogEntryType.Error, (int)EventLogIdEnum.RegistryReadError);
				} else {
					{
						GetDateTime("From", l_key, ref FromDateTimeStr, ref FromDateTime);
						GetDateTime("To", l_key, ref ToDateTimeStr, ref ToDateTime);
					}

					// Candidate plugins: built-ins first, then DLL types. Only those accepted by
					// DoUseThisObject for a configured name are copied into AlertList and
					// EventFilterList.
					List<IEventFilterImpl> FilterPluginList = new List<IEventFilterImpl>();
					List<IAlertMethodImpl> AlertPluginList = new List<IAlertMethodImpl> ();
					FilterPluginList.Add(new SimpleFilter());
					AlertPluginList.Add(new AlertSmtp());
					AlertPluginList.Add(new AlertIPMsg());

					{
						// プラグイン
						string pluginPath = (string)l_key.GetValue("Plugin", "");
						if(pluginPath != null && pluginPath != string.Empty && 0<pluginPath.Length) {
							if(System.IO.Directory.Exists (pluginPath) == true) {
								EventLog.WriteEntry(sourceName, "PluginLoad From " + pluginPath, EventLogEntryType.Information, (int)EventLogIdEnum.PluginLoad);
								string extPlugin = ".dll";
								// The EndsWith check below is kept because a three-letter wildcard
								// extension in GetFiles can also match longer extensions that
								// begin with it.
								string[] files = System.IO.Directory.GetFiles (pluginPath, "*" + extPlugin);
								foreach(string pluginFile in files) {
									if(pluginFile.EndsWith(extPlugin)) {
										// A load or GetTypes failure skips the whole file after
										// logging. A failure for a single type, such as
										// CreateInstance finding no parameterless constructor, is
										// logged by the inner catch and the loop continues.
										try {
											Assembly pluginAssembly;
											pluginAssembly = Assembly.LoadFrom (pluginFile);
											Type[] types = pluginAssembly.GetTypes();
											foreach(Type t in types) {
												try {
													// A class implementing both interfaces is
													// instantiated twice, once for each candidate list.
													if (t.IsClass && t.IsPublic && !t.IsAbstract) {
														if(t.GetInterface(typeof(IAlertMethodImpl).FullName) != null) {
															AlertPluginList.Add((IAlertMethodImpl)(pluginAssembly.CreateInstance(t.FullName)));

															EventLog.WriteEntry(sourceName, "(AlertMethod)PluginLoad From " + pluginFile, EventLogEntryType.Information, (int)EventLogIdEnum.PluginLoadFromDLL);
														}
														if(t.GetInterface(typeof(IEventFilterImpl).FullName) != null) {
															FilterPluginList.Add((IEventFilterImpl)(pluginAssembly.CreateInstance(t.FullName)));

															EventLog.WriteEntry(sourceName, "(EventFilter)PluginLoad From " + pluginFile, EventLogEntryType.Information, (int)EventLogIdEnum.PluginLoadFromDLL);
														}
													}
												}
												catch(Exception ex) {
													EventLog.WriteEntry(sourceName, "Error:" + ex.ToString (), EventLogEntryType.Error, (int)EventLogIdEnum.ReadException);
												}
											}
										} catch(Exception ex) {
											EventLog.WriteEntry(sourceName, "Error:" + ex.ToString (), EventLogEntryType.Error, (int)EventLogIdEnum.ReadException);
										}
									}
								}
							} else {
								EventLog.WriteEntry(sourceName, "PluginLoadPath is not Folder (" + pluginPath + ")", EventLogEntryType.Error, (int)EventLogIdEnum.PluginLoad);
							}
						} else {
							EventLog.WriteEntry(sourceName, "NoPluginLoad", EventLogEntryType.Information, (int)EventLogIdEnum.PluginLoad);
						}
					}

					{
						// alertType
						string valStr = (string)l_key.GetValue("AlertType", "");
						// AlertType is a comma-separated name list, and each name is offered to
						// every candidate. A name repeated in the list adds the same instance
						// again, so each alert is then sent twice. DoUseThisObject also loads that
						// plugin's settings; for example, "SMTP,IPMsg" adds AlertSmtp and then
						// AlertIPMsg, each only if it found recipients.
						if(valStr != null && valStr != string.Empty && 0<valStr.Length) {
							string[] useAlertTypeArray = valStr.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
							for (Int32 i = 0; i < useAlertTypeArray.Length; i++) {
								for (Int32 k = 0; k < AlertPluginList.Count; k++) {
									if(AlertPluginList[k].DoUseThisObject(useAlertTypeArray[i])) {
										AlertList.Add(AlertPluginList[k]);
									}
								}
							}
						}
					}

					{
						// EventFilter
						string valStr = (string)l_key.GetValue("FilterType", "");
						// Same selection as AlertType, but for FilterType against the filter
						// candidates.
						if(valStr != null && valStr != string.Empty && 0<valStr.Length) {
							string[] useEventFilterTypeList = valStr.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
							// Select * from FilterPluginList where obj.FilterName in useEventFilterTypeList
							for (Int32 i = 0; i < useEventFilterTypeList.Length; i++) {
								for (Int32 k = 0; k < FilterPluginList.Count; k++) {
									if(FilterPluginList[k].DoUseThisObject(useEventFilterTypeList[i])) {
										EventFilterList.Add(FilterPluginList[k]);
									}
								}
							}
						}
					}

					{
						string valStr;

						valStr = (string)l_key.GetValue("TargetEventLog", "");
						// Names are taken as given, without trimming. For example,
						// "Application,System" gives two logs, while " System" with a leading
						// space stays a different name.
						if(valStr != null && valStr != string.Empty && 0<valStr.Length) {
							string[] splitList = valStr.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
							for(int i=0; i<splitList.Length; i++) {
								TargetEventLogList.Add(splitList[i]);
							}
						}

						valStr = (string)l_key.GetValue("VerboseMode", "");
						// Any non-empty string enables verbose mode, including "0" or "false".
						if(valStr != null && valStr != string.Empty && 0<valStr.Length) {
							IsVerbose = true;
						}
					}
				}
			} catch(Exception ex) {
				// Any exception, including an InvalidCastException from a registry value of the
				// wrong type, stops reading the remaining settings; whatever was collected before
				// it is kept.
				EventLog.WriteEntry(sourceName, "Error:" + ex.ToString (), EventLogEntryType.Error, (int)EventLogIdEnum.ReadException);
			}
			if(l_key != null) {
				try {
					l_key.Close();
				} catch {}
			}

			{
				if(TargetEventLogList.Count == 0) {
					// EventLogの取得対象がない場合
					TargetEventLogList.Add("Application");
				}

				{
					// The summary is logged only when at least one alert method and one filter
					// were selected, the same condition Start uses before subscribing.
					if (0 < AlertList.Count) {
						if (0 < EventFilterList.Count) {
							string configurationStr = "Configuration\r\n\r\n";

							if(FromDateTimeStr != null && FromDateTimeStr != string.Empty && 0<FromDateTimeStr.Length) {
								configurationStr += "From Time is " + FromDateTimeStr + "\r\n";
							}
							if(ToDateTimeStr != null && ToDateTimeStr != string.Empty && 0<ToDateTimeStr.Length) {
								configurationStr += "To Time is " + ToDateTimeStr + "\r\n";
							}

							configurationStr += "EventFilter\r\n";
							{
								for (int i = 0; i < EventFilterList.Count; i++) {
									// Relies on each plugin's ToString override for its
									// description.
									configurationStr += EventFilterList[i].ToString() + "\r\n";
								}
							}
							configurationStr += "\r\nAlertMethod\r\n";
							{
								for (int i = 0; i < AlertList.Count; i++) {
									configurationStr += AlertList[i].ToString() + "\r\n";
								}
							}
							configurationStr += "\r\nTargetEventLog\r\n";
							{
								for (int i = 0; i < TargetEventLogList.Count; i++) {
									configurationStr += TargetEventLogList[i] + "\r\n";
								}
							}


							EventLog.WriteEntry(sourceName, configurationStr, EventLogEntryType.Information, (int)EventLogIdEnum.StartMessage);
						} else {
							EventLog.WriteEntry(sourceName, "No EventFilter", EventLogEntryType.Error, (int)EventLogIdEnum.NoArgsList);
						}
					} else {
						EventLog.WriteEntry(sourceName, "No AlertMethod", EventLogEntryType.Error, (int)EventLogIdEnum.NoArgsList);
					}
				}
			}
		}

		/// <summary>
		/// Returns true when str is empty, meaning that bound is unset. Otherwise it returns true
		/// only when maxDateTime's time of day is not earlier than minDateTime's; dates are
		/// ignored.
		/// </summary>
		bool IsCheck(DateTime minDateTime, DateTime maxDateTime, string str) {
			bool bRet = true;
			if(str != null && str != string.Empty && 0<str.Length) {
				if(maxDateTime.TimeOfDay < minDateTime.TimeOfDay) {
					bRet = false;
				}
			}
			return bRet;
		}

		void EventLog_EntryWritten(object sender, EntryWrittenEventArgs e) {
			DateTime currentDateTime = DateTime.Now;

			// bCheck means "now is at or after From" and bCheckTo means "now is at or before To";
			// an unset bound yields true.
			bool bCheck = IsCheck(FromDateTime, currentDateTime, FromDateTimeStr);
			bool bCheckTo = IsCheck(currentDateTime, ToDateTime, ToDateTimeStr);
			// If From is set and To's time of day is earlier than From's, the window crosses
			// midnight and either bound suffices. Example with From 22:00 and To 06:00: at 23:00
			// bCheck is true and bCheckTo false, so the entry passes; at 12:00 both are false and
			// it is skipped.
			if(0<FromDateTimeStr.Length && !IsCheck(FromDateTime, ToDateTime, ToDateTimeStr)) {
				// ToがFromより前なら日付をまたぐ時間帯なので、どちらかを満たせばよい
				bCheck = bCheck || bCheckTo;
			} else {
				// Otherwise both must hold. For example, From 09:00 and To 18:00 passes at 12:00
				// but not at 20:00.
				bCheck = bCheck && bCheckTo;
			}
			// Entries written under sourceName are skipped so that this service's own verbose or
			// error entries cannot feed back into filters and alerts when their log is monitored.
			if(bCheck) {
				// 自分が発生させたログをさらに分析しないように
				if(e.Entry.Source != sourceName) {
					Int32 logId = -1;
					string str = "";

					// Filters run in parallel and Any can stop at the first match, so filters must
					// tolerate concurrent calls and none is certain to be evaluated.
					bool bDetect = 
					(
						from obj in EventFilterList.AsParallel ()
						where obj.Where(e)
						select obj
					).Any();
					if (bDetect) {
						// ForAll waits for every alert's Message to return. AlertSmtp and
						// AlertIPMsg only queue their sending work there, so this wait is short.
						AlertList.AsParallel().ForAll(obj => obj.Message(e));
						
						str = "Detect";
						logId = (int)EventLogIdEnum.DetectEventLog;
					} else {
						str = "NoDetect";
						logId = (int)EventLogIdEnum.DetectEventLogThrough;
					}
					// Verbose mode logs every checked entry, matched or not, with a different
					// event ID for each outcome.
					if(IsVerbose) {
						EventLog.WriteEntry(sourceName, str
							+ "\r\nSource=" + e.Entry.Source + ", EventID=" + e.Entry.InstanceId
							+ ", Category=" + e.Entry.Category + ", CategoryNumber=" + e.Entry.CategoryNumber,	EventLogEntryType.Information, logId);
					}
				}
			}
		}

		/// <summary>
		/// 監視を開始する
		/// </summary>
		public void Start () {
			//判定ロジック、通知設定がされてなければイベント登録しない
			if (0 < AlertList.Count && 0 < EventFilterList.Count) {
				// Created only here, so Close has nothing to do until Start has run with both
				// lists non-empty.
				myEventLogList = new List<EventLog>();
				for (Int32 i = 0; i < TargetEventLogList.Count; i++) {
					try {
						EventLog tmpEventLog = new EventLog ();
						// "." is the local machine.
						tmpEventLog.MachineName = ".";
						tmpEventLog.Log = TargetEventLogList[i];
						// An invalid log name makes one of these steps throw. The catch logs it
						// and skips that log, while the other logs are still watched.
						tmpEventLog.EnableRaisingEvents = true;
						tmpEventLog.EntryWritten += new EntryWrittenEventHandler (EventLog_EntryWritten);
						myEventLogList.Add(tmpEventLog);
					} catch {
						EventLog.WriteEntry(sourceName, "NotFoundEventlog : " + TargetEventLogList[i], EventLogEntryType.Error, (int)EventLogIdEnum.NotFoundEventLog);
					}
				}
			}
		}

		/// <summary>
		/// 監視をストップする
		/// </summary>
		public void Close () {
			if(myEventLogList != null) {
				for(int i=0; i<myEventLogList.Count; i++) {
					// Closing each EventLog stops its EntryWritten events; the list itself is
					// kept.
					myEventLogList[i].Close();
				}
			}
		}
	}

	/// <summary>
	/// Service host: OnStart builds and starts a monitor, and OnStop closes and releases it.
	/// </summary>
	public class Service : ServiceBase {
		private System.ComponentModel.IContainer components;
		private sEventLogMonitor sEventLogMonitorObj;

		protected override void Dispose (bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent () {
			this.ServiceName = "Service";
		}

		public Service () {
			InitializeComponent();
		}

		protected override void OnStart (string[] args) {
			// The constructor reads the registry and loads plugins synchronously, so all
			// configuration work finishes inside OnStart before the started entry is written.
			sEventLogMonitorObj = new sEventLogMonitor ();
			sEventLogMonitorObj.Start ();

			EventLog.WriteEntry(sEventLogMonitor.sourceName, sEventLogMonitor.sourceName + "(NTService) is Started", EventLogEntryType.Information, 1118);
		}

		protected override void OnStop () {
			// Assumes OnStart ran and set sEventLogMonitorObj.
			sEventLogMonitorObj.Close ();
			sEventLogMonitorObj = null;

			EventLog.WriteEntry(sEventLogMonitor.sourceName, sEventLogMonitor.sourceName + "(NTService) is Stoped", EventLogEntryType.Information, 1117);
		}
	}

	/// <summary>
	/// Reports a match when an entry's Source and InstanceId equal a pair configured in the
	/// SimpleFilter subkey.
	/// </summary>
	public class SimpleFilter : IEventFilterImpl{
		public bool DoUseThisObject(string str) {
			bool bRet = false;
			// Case-insensitive comparison with the enum name. Unlike the alert plugins, str is not
			// trimmed here.
			if(str.ToLower() == EventFilterEnum.SimpleFilter.ToString().ToLower()) {
				RegistryKey l_key = null;
				try {
					string keyName = "Software\\sEventLogMonitor\\" + EventFilterEnum.SimpleFilter.ToString();
					l_key = Registry.LocalMachine.OpenSubKey(keyName);
					if(l_key == null) {
						EventLog.WriteEntry(sEventLogMonitor.sourceName, "No Registry(" + keyName + ")", EventLogEntryType.Error, (int)EventLogIdEnum.RegistryReadError);
					} else {
						filterList = new Dictionary<string, long>();

						// Each value name is an event source and its DWORD data the InstanceId to
						// match; for example, a value named SourceA with data 1000 adds (SourceA,
						// 1000). A non-DWORD value makes the int cast throw, which ends the loop
						// through the catch.
						foreach(string s1 in l_key.GetValueNames()) {
							long eventId = (int)l_key.GetValue(s1, -1);
							// -1 is the fallback if the value vanished, so the check also excludes
							// any negative data.
							if(s1 != null && s1 != string.Empty && 0 < s1.Length && -1<eventId) {
								filterList.Add(s1, eventId);
							}
						}

						bRet = true;
					}
				} catch(Exception ex) {
					EventLog.WriteEntry(sEventLogMonitor.sourceName, "Error:" + ex.ToString (), EventLogEntryType.Error, (int)EventLogIdEnum.ReadException);
				}
				if(l_key != null) {
					try {
						l_key.Close();
					} catch {}
				}
				// A missing subkey or no valid pairs rejects the filter even though the name
				// matched.
				if (filterList == null || filterList.Count == 0) {
					// フィルタ条件がない場合
					EventLog.WriteEntry(sEventLogMonitor.sourceName, "Error: noArgs (" + EventFilterEnum.SimpleFilter.ToString() + ")", EventLogEntryType.Error, (int)EventLogIdEnum.NoArgsList);
					bRet = false;
				}
			}

			return bRet;
		}
		public bool Where(EntryWrittenEventArgs e) {
			bool bDetect = false;
			try {
				// Compared against InstanceId, so the configured number has to equal that property
				// exactly. Any exception, for instance filterList still being null, is swallowed
				// and counts as no match.
				bDetect = 
				(
					from obj in filterList.AsParallel ()
					where (
						(obj.Key == e.Entry.Source)
						&&
						(obj.Value == e.Entry.InstanceId)
					)
					select obj
				).Any();
			} catch {}
			return bDetect;
		}

		/// <summary>
		/// Filled by DoUseThisObject. Because it is a Dictionary keyed by source, each source
		/// carries only one event ID.
		/// </summary>
		Dictionary<string, long> filterList = null;

		public override string ToString() {
			string str = EventFilterEnum.SimpleFilter.ToString() + "\r\n";

			// Needs a successful DoUseThisObject first, so that filterList is set.
			foreach(string s1 in filterList.Keys) {
				str += "sopurceName=" + s1 + ", EventID=" + filterList[s1] + "\r\n";
			}

			return str;
		}
	}

/*************************
	通知手段の基底クラス
*************************/
	public abstract class AlertMethodBase : IAlertMethodImpl{
		/// <summary>
		/// Called by the sEventLogMonitor constructor with each configured name; returning true
		/// puts this instance into the active alert list.
		/// </summary>
		public abstract bool DoUseThisObject(string str);
		public abstract void Message(string str);

		/// <summary>
		/// Formats the source, category and InstanceId, then the entry's message on a new line, and
		/// hands the result to Message(string). Subclasses therefore only implement the string
		/// overload.
		/// </summary>
		public virtual void Message(EntryWrittenEventArgs e) {
			string str = "source=" + e.Entry.Source 
				+ ", Category=" + e.Entry.Category + ", CategoryNumber=" + e.Entry.CategoryNumber 
				+ ", EventID=" + e.Entry.InstanceId + "\r\n" + e.Entry.Message;

			Message(str);
		}
	}
/***********************
	Smtpクラスの実態
	Pluginも可能
***********************/
	public class AlertSmtp : AlertMethodBase{
		/// <summary>
		/// Also compared with Encoding.WebName to decide whether the subject is pre-encoded.
		/// </summary>
		public const string DefaultEncoding = "iso-2022-jp";

		public const string regEncoding = "encoding";

		public const string regSmtpServer = "smtpserver";
		public const string regSmtpPort = "smtpport";

		public const string regSmtpSSL = "smtpSSL";
		public const string regSmtpNoCheckCert = "smtpNoCheckCert";
		public const string regSmtpClientCertFile = "smtpClientCertFile";
		public const string regSmtpClientCertPassword = "smtpClientCertPassword";

		public const string regSmtpUserName = "smtpUserName";
		public const string regSmtpPassword = "smtpPassword";
		public const string regMailFrom = "mailFrom";
		public const string regMailSubject = "mailSubject";

		public const string regDistList = "distList";

		public const string DefaultSmtpServer = "127.0.0.1";
		public const int DefaultSmtpPort = 25;
		public const string DefaultMailFrom = "root@localhost";
		public const string DefaultMailSubject = "Subject";

		SmtpClient SmtpClient = null;
		string Subject = null;
		string RealSubject = null;
		MailAddress MailFrom = null;
		MailAddressCollection DistList = null;
		/// <summary>
		/// Tail of the chain of pending sends. It starts completed, so the first continuation runs
		/// at once.
		/// </summary>
		Task LastSend = Task.CompletedTask;


		Encoding Encoding;
	
		public AlertSmtp () {
		}

		public override bool DoUseThisObject(string str) {
			bool bRet = false;
			// Name match is trimmed and case-insensitive.
			if(str.Trim().ToLower() == AlertMethodEnum.SMTP.ToString().ToLower()) {
				RegistryKey l_key = null;
				try {
					string keyName = "Software\\sEventLogMonitor\\" + AlertMethodEnum.SMTP.ToString();
					l_key = Registry.LocalMachine.OpenSubKey(keyName);

					if(l_key == null) {
						EventLog.WriteEntry(sEventLogMonitor.sourceName, "No Registry(" + keyName + ")", EventLogEntryType.Error, (int)EventLogIdEnum.RegistryReadError);
					} else {
						{
							string encodingStr = (string)l_key.GetValue(regEncoding, DefaultEncoding);
							// GetEncoding throws for an unknown name, which skips the remaining
							// settings through the outer catch.
							Encoding = Encoding.GetEncoding(encodingStr);
						}

						{
							string SmtpServer = (string)l_key.GetValue(regSmtpServer, DefaultSmtpServer);
							// The port has to be a DWORD. Zero, negative values or values above
							// 65535 fall back to 25; for example, 70000 becomes 25.
							Int32 SmtpPort = (int)l_key.GetValue(regSmtpPort, DefaultSmtpPort);
							if(0>=SmtpPort || SmtpPort>65535) {
								SmtpPort = DefaultSmtpPort;
							}
							SmtpClient = new SmtpClient(SmtpServer, SmtpPort);
						}
						
						{
							// Both are reset before the optional SSL and credential settings
							// below.
							SmtpClient.EnableSsl = false;
							SmtpClient.Credentials = null;

							// SSL通信を行う設定が必要にその設定を行う
							string valStr;

							valStr = (string)l_key.GetValue(regSmtpSSL, null);
							// Only the text "true", in any letter case, enables SSL.
							if(valStr != null && valStr != string.Empty && 0<valStr.Length && valStr.ToLower() == "true") {
								SmtpClient.EnableSsl = true;

								valStr = (string)l_key.GetValue(regSmtpClientCertFile, null);
								if(valStr != null && valStr != string.Empty && 0<valStr.Length) {
									// If the certificate cannot be loaded, the error is logged and
									// setup continues without it.
									try {
										// クライアント認証用の証明書を追加します。
										string certFile = valStr;
										valStr = (string)l_key.GetValue(regSmtpClientCertPassword, null);
										if(valStr != null && valStr != string.Empty && 0<valStr.Length) {
											// クライアント認証用の完全な証明書を追加します。
											SmtpClient.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(certFile, valStr));
										} else {
											// クライアント認証用の公開鍵証明書を追加します。
											SmtpClient.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(certFile));
										}
									} catch(Exception e) {
										EventLog.WriteEntry(sEventLogMonitor.sourceName, "Error: CertError (" + e.ToString () + ")", EventLogEntryType.Error, (int)EventLogIdEnum.CertificationError);
									}
								}

								valStr = (string)l_key.GetValue(regSmtpNoCheckCert, null);
								if(valStr != null && valStr != string.Empty && 0<valStr.Length && valStr.ToLower() == "true") {
									System.Net.ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallbackNone;
								}
							}
						}

						{
							string mailFrom = (string)l_key.GetValue(regMailFrom, DefaultMailFrom);
							// An invalid From address throws before recipients are read, so
							// DistList stays null and the method is rejected.
							MailFrom = new MailAddress(mailFrom);
						}

						{
							string smtpUserName = (string)l_key.GetValue(regSmtpUserName, "");
							string smtpPassword = (string)l_key.GetValue(regSmtpPassword, "");

							// Credentials are set only when a user name is present; the password
							// may be empty.
							if(smtpUserName != null && smtpUserName != string.Empty && 0<smtpUserName.Length) {
								SmtpClient.Credentials = new System.Net.NetworkCredential(smtpUserName, smtpPassword);
							}
						}

						{
							Subject = (string)l_key.GetValue(regMailSubject, DefaultMailSubject);

							RealSubject = Subject;
							// For iso-2022-jp, the subject is made into an encoded word by hand,
							// with the Base64 of its encoded bytes placed inside
							// =?charset?B?...?=. For example, "Subject" becomes
							// =?<BodyName>?B?U3ViamVjdA==?=. Other encodings leave the subject
							// text unchanged.
							if(Encoding.WebName.ToLower() == DefaultEncoding) {
								// iso-2022-jpの場合はEncodeしておく
								RealSubject = System.Convert.ToBase64String(Encoding.GetBytes(RealSubject));
								RealSubject = "=?" + Encoding.BodyName + "?B?" + RealSubject + "?=";
							}
						}

						{
							DistList = new MailAddressCollection();
							RegistryKey l_key2 = l_key.OpenSubKey(regDistList);
							if(l_key2 == null) {
								EventLog.WriteEntry(sEventLogMonitor.sourceName, "No Registry(RCPT list)(" + regDistList + ")", EventLogEntryType.Error, (int)EventLogIdEnum.RegistryReadError);
							} else {
								string valueStr;
								// Value names are ignored and each value's data is one address. It
								// must contain '@' after at least one character, so "@host" and
								// "user" are skipped, while a malformed address that has an '@'
								// makes MailAddress throw and ends setup.
								foreach(string s1 in l_key2.GetValueNames()) {
									valueStr = (string)l_key2.GetValue(s1, null);

									if(valueStr != null && valueStr != string.Empty && 0<valueStr.Length) {
										int indexAt = valueStr.IndexOf('@');
										if(0<indexAt && indexAt<valueStr.Length) {
											DistList.Add(new MailAddress(valueStr));
										}
									}
								}
							}

							// The method is accepted only with at least one recipient.
							if(0<DistList.Count) {
								bRet = true;
							} else {
								bRet = false;
							}

							if(l_key2 != null) {
								try {
									l_key2.Close();
								} catch {}
							}
						}
					}
				} catch(Exception ex) {
					EventLog.WriteEntry(sEventLogMonitor.sourceName, "Error:" + ex.ToString (), EventLogEntryType.Error, (int)EventLogIdEnum.ReadException);
				}
				if(l_key != null) {
					try {
						l_key.Close();
					} catch {}
				}
				if (DistList == null || DistList.Count == 0) {
					// 送信先がない場合
					EventLog.WriteEntry(sEventLogMonitor.sourceName, "Error: noArgs (" + AlertMethodEnum.SMTP.ToString() + ")", EventLogEntryType.Error, (int)EventLogIdEnum.NoArgsList);
					bRet = false;
				}
			}

			return bRet;
		}

		/*********************************
		サーバー認証ファイルが無い場合も含め常にサーバを信用する
		*********************************/
		static bool RemoteCertificateValidationCallbackNone(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
			return true;
		}

		/// <summary>
		/// Builds one mail addressed to every recipient and appends its send to the LastSend chain.
		/// It returns before the mail is actually sent.
		/// </summary>
		public override void Message(string str) {
			MailMessage message = new MailMessage();
			message.From = MailFrom;
			message.Subject = RealSubject;
			foreach(MailAddress mailAddress in DistList) {
				message.To.Add(mailAddress);
			}

			{
				string body = str;

				// Line ends are normalised to LF, and one LF is prepended so a dot at the very
				// start is handled too. Every line starting with '.' then gets a second dot, and
				// the added LF is removed. Example: ".x" CRLF "y" becomes "..x" LF "y".
				body = "\n" + body.Replace("\r\n", "\n").Replace("\r", "\n");
				body = body.Replace("\n.", "\n..");
				body = body.Substring("\n".Length);

				{
				AlternateView view = AlternateView.CreateAlternateViewFromString(body,
					Encoding, "text/plain");
				// SevenBit means the body bytes in the chosen encoding are written without Base64
				// or quoted-printable.
				view.TransferEncoding = System.Net.Mime.TransferEncoding.SevenBit;
				message.AlternateViews.Add(view);

				// 送信中のSmtpClientは次の送信を受け付けないので、前の送信が終わってから送る
				lock(SmtpClient) {
					// Each send continues the previous task whatever its outcome, so sends run one
					// at a time in call order and a failed send does not block later ones. The
					// lock stops concurrent callers from both chaining onto the same LastSend. The
					// message is disposed after its send.
					LastSend = LastSend.ContinueWith(t => { using(message) { SmtpClient.Send(message); } });
				}
				}
			}
		}

		/// <summary>
		/// Needs a successful DoUseThisObject, because SmtpClient, MailFrom and DistList are set
		/// there.
		/// </summary>
		public override string ToString() {
			string str = AlertMethodEnum.SMTP.ToString() + "\r\nMailServer: " + SmtpClient.Host + ":" + SmtpClient.Port;

			if(SmtpClient.EnableSsl) {
				str += "(SSL)";
			}
			str += "\r\n";

			if(SmtpClient.Credentials != null) {
				// The cast holds because Credentials is only ever assigned a NetworkCredential or
				// null.
				NetworkCredential nw = (NetworkCredential)SmtpClient.Credentials;
				str += "Username=" + nw.UserName;
			}

			str += "Subject:" + Subject + "\r\n";
			str += "MailFrom=" + MailFrom.ToString() + "\r\n";
			str += "RectTo\r\n";
			foreach(MailAddress mailAddr in DistList) {
				str += mailAddr.ToString() + "\r\n";
			}

			return str;
		}
	}

	/// <summary>
	/// RunInstaller(true) lets installation tools find this installer in the assembly.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ComponentModel.IContainer components = null;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region コンポーネント デザイナで生成されたコード

		/// <summary>
		/// Registers a process installer running as LocalSystem and a service installer named
		/// sEventlogMonitor.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.Description = "イベントログを監視してメール通知する";
			this.serviceInstaller1.DisplayName = "sEventlogMonitor";
			this.serviceInstaller1.ServiceName = "sEventlogMonitor";
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
			this.serviceProcessInstaller1,
			this.serviceInstaller1});

		}
		#endregion
		}

	/*******************************
	UDPクラスの実装
	Pluginも可能
	*******************************/
	public class AlertIPMsg : AlertMethodBase {
		public const string regDistList = "distList";

		public const string DefaultPCName = "pcname";
		public const string regPCName = "pcname";
		public const string DefaultName = "name";
		public const string regName = "name";
		public const Int32 DefaultSendCount = 5;
		public const string regSendCount = "SendCount";
		public const Int32 DefaultIpMsgPort = 2425;

		/// <summary>
		/// Filled by DoUseThisObject; it stays null if the name never matched or the key was
		/// missing.
		/// </summary>
		List<IPEndPoint> DistList = null;
		string name;
		string pcname;
		Int32 SendCount = DefaultSendCount;

		/// <summary>
		/// Incremented under lock(this) in Message so that each datagram text carries a distinct
		/// number, starting at 1.
		/// </summary>
		ulong packetNo = 1;

		public AlertIPMsg () {
		}
	
		public override bool DoUseThisObject(string str) {
			bool bRet = false;
			if(str.Trim().ToLower() == AlertMethodEnum.IPMsg.ToString().ToLower()) {
				RegistryKey l_key = null;

				try {
					string keyName = "Software\\sEventLogMonitor\\" + AlertMethodEnum.IPMsg.ToString();
					l_key = Registry.LocalMachine.OpenSubKey(keyName);

					if(l_key == null) {
						EventLog.WriteEntry(sEventLogMonitor.sourceName, "No Registry(" + keyName + ")", EventLogEntryType.Error, (int)EventLogIdEnum.RegistryReadError);
					} else {
						pcname = (string)l_key.GetValue(regPCName, DefaultPCName);
						name = (string)l_key.GetValue(regName, DefaultName);
						// SendCount has to be a DWORD; zero or a negative value keeps the current
						// count, which is 5 by default.
						Int32 sendCount = (int)l_key.GetValue(regSendCount, DefaultSendCount);
						if(0<sendCount) {
							SendCount = sendCount;
						}

						DistList = new List<IPEndPoint>();
						{
							RegistryKey l_key2 = l_key.OpenSubKey(regDistList);
							if(l_key2 == null) {
								EventLog.WriteEntry(sEventLogMonitor.sourceName, "No Registry(RCPT list)(" + regDistList + ")", EventLogEntryType.Error, (int)EventLogIdEnum.RegistryReadError);
							} else {
								foreach(string s1 in l_key2.GetValueNames()) {
									try {
										// Each value name is an IP address and its DWORD data the
										// port. Ports outside 1 to 65535 fall back to 2425, and an
										// unparseable name or non-DWORD data skips just that
										// entry.
										Int32 ipmsgPort = (int)l_key2.GetValue(s1, DefaultIpMsgPort);
										if(s1 != null && s1 != string.Empty && 0<s1.Length) {
											if(0>=ipmsgPort || ipmsgPort>65535) {
												ipmsgPort = DefaultIpMsgPort;
											}

											DistList.Add(new IPEndPoint (IPAddress.Parse (s1), ipmsgPort));
										}
									} catch {
									}
								}
							}

							if(0 < DistList.Count) {
								bRet = true;
							}

							if(l_key2 != null) {
								try {
									l_key2.Close();
								} catch {}
							}
						}
					}
				} catch(Exception ex) {
					EventLog.WriteEntry(sEventLogMonitor.sourceName, "Error:" + ex.ToString (), EventLogEntryType.Error, (int)EventLogIdEnum.ReadException);
				}
				if(l_key != null) {
					try {
						l_key.Close();
					} catch {}
				}
				if (DistList == null || DistList.Count == 0) {
					// 送信先がない場合
					EventLog.WriteEntry(sEventLogMonitor.sourceName, "Error: noArgs (" + AlertMethodEnum.IPMsg.ToString() + ")", EventLogEntryType.Error, (int)EventLogIdEnum.NoArgsList);
					bRet = false;
				}
			}
			return bRet;
		}

		public override void Message(string str) {
			string mes;
			lock(this) {
				// Fields are joined with ':' in fixed order, and packetNo is read and incremented
				// atomically; the first call uses 1 and leaves 2.
				mes = "1:" + (packetNo++) + ":" + name + ":" + pcname + ":532512:" + str;
			}

			// The same byte array is shared by every endpoint and repeat.
			byte[] packet = System.Text.Encoding.Default.GetBytes(mes);

			// Sending runs on a background task, so Message returns at once. Endpoints are handled
			// in parallel, each with its own UdpClient sending the identical packet SendCount
			// times, and exceptions there are not reported back.
			Task.Factory.StartNew(() => {
				DistList.AsParallel().ForAll(obj => {
					using(UdpClient udpClient = new UdpClient()) {
						for (Int32 i = 0; i < SendCount; i++) {
							udpClient.Send(packet, packet.Length, obj);
						}
					}
				});
			});
		}

		/// <summary>
		/// Needs a successful DoUseThisObject, so that DistList is not null.
		/// </summary>
		public override string ToString() {
			string str = AlertMethodEnum.IPMsg.ToString() + "\r\n";
			str += "name/PCname: " + name + "/" + pcname + "\r\n";
			str += "SendCount: " + SendCount + "\r\n";
			str += "DistList\r\n";
			foreach(IPEndPoint ipendPoint in DistList) {
				str += ipendPoint.ToString() + "\r\n";
			}

			return str;
		}
	}
}

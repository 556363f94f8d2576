/*
 * Makes sure the sEventLogMonitor event source exists, then picks a run mode from the first
 * command-line argument. With -service it hands the process to the service control manager. With
 * -install or -uninstall it runs the managed installer on this executable. After an install, the
 * registered ImagePath gets " -service" appended, so the service manager later starts the program
 * in the first mode. Any other argument, or none, prints version and usage text and runs the
 * monitor in the console until a line is read from standard input.
 */
using System;
using System.ServiceProcess;

namespace EventLogMonitor
{
    class Program
    {
        static void Main(string[] args)
        {
            //基本OSにログ出力機能が無い場合は、明示的に機能を追加
            try
            {
                // SourceExists can throw when some logs cannot be searched. The catch then tries
                // to create the source directly. An empty log name makes CreateEventSource use the
                // Application log, so both paths aim at the same log.
                if (!System.Diagnostics.EventLog.SourceExists("sEventLogMonitor"))
                {
                    System.Diagnostics.EventLog.CreateEventSource("sEventLogMonitor", "");
                }
            }
            catch
            {
                System.Diagnostics.EventLog.CreateEventSource("sEventLogMonitor", "Application");
            }
            
            // The entry assembly's path is what the installer registers, and it is where the
            // console banner takes its file name.
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
            string asmPath = asm.Location;
            
            string pMode = "";
            if (0 < args.Length)
            {
                // Only the first argument is read, and lower-casing it makes -Service, -SERVICE
                // and -service all match; extra arguments are ignored.
                pMode = args[0].ToLower();
            }  
            
            switch (pMode)
            {
                case "-service":
                    //サービスとして起動した場合は、サービスを開始します
                    ServiceBase[] services = new ServiceBase[] { new Service() };
                    // Run blocks until the service stops, so the break is reached only on
                    // shutdown.
                    ServiceBase.Run(services);
                    break;

                case "-uninstall":
                    //インストール済みのサービスになっている場合は、アンインストールを行う
                    if (ServiceExists("sEventLogMonitor"))
                    {
                        Program.ServiceInstall(asmPath, false);
                        System.Diagnostics.EventLog.WriteEntry("sEventLogMonitor", "sEventLogMonitor(NTService) is unInstalled", System.Diagnostics.EventLogEntryType.Information, 1120);
                    }
                    else
                    {
                        System.Console.WriteLine("Service UnInstall Error");
                    }
                    break;

                case "-install":
                    //未インストールのサービスの場合は、インストールしてサービスと登録を行う
                    if (!ServiceExists("sEventLogMonitor"))
                    {
                        // The installer registers the bare executable path. Appending the flag
                        // means a value of app.exe becomes "app.exe -service". Without it, a
                        // service start would fall into the console branch and wait on ReadLine.
                        // If the key or the value is missing, the path stays unchanged and nothing
                        // reports it.
                        Program.ServiceInstall(asmPath, true);
                        //サービスとして動作するため引数に -Service を付与
                        string keyPath = "SYSTEM\\CurrentControlSet\\services\\sEventLogMonitor";
                        string valName = "ImagePath";
                        Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, true);
                        if (regKey != null)
                        {
                            string imagePath = (string)regKey.GetValue(valName);
                            if (imagePath != null)
                            {
                                imagePath = imagePath + " -service";
                                regKey.SetValue(valName, imagePath);
                            }
                        }

                        System.Diagnostics.EventLog.WriteEntry("sEventLogMonitor", "sEventLogMonitor(NTService) is Installed", System.Diagnostics.EventLogEntryType.Information, 1119);
                    }
                    else
                    {
                        System.Console.WriteLine("Service Install Error");
                    }
                    break;

                default:
                    System.Diagnostics.FileVersionInfo ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

                    string fileName = asm.Location;
                    // Taking the last backslash-separated piece keeps only the file name, so
                    // C:\tools\mon.exe gives mon.exe.
                    string[] sp = fileName.Split('\\');
                    fileName = sp[sp.Length - 1];


                    System.Console.Error.WriteLine(fileName + " ver " + ver.FileVersion);
                    System.Console.Error.WriteLine("                            created by contact@mail.example\n");
                    System.Console.Error.WriteLine(fileName + " [options]\n");

                    //.NETモジュールのバージョン
                    string runtimever = System.Reflection.Assembly.GetExecutingAssembly().ImageRuntimeVersion;
                    System.Console.Error.WriteLine("      Compiled ver." + runtimever);

                    //.NETモジュールの bit
                    runtimever = System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion();
                    // IntPtr.Size reflects the running process, so a 32-bit process on a 64-bit OS
                    // still reports Win32.
                    if (IntPtr.Size == 4)
                    {
                        runtimever += "(Win32)";
                    }
                    else if (IntPtr.Size == 8)
                    {
                        runtimever += "(Win64)";
                    }
                    else
                    {
                        runtimever += "(IntPtr.Size=" + IntPtr.Size + ")";
                    }
                    System.Console.Error.WriteLine("           Run ver." + runtimever);



                    System.Console.Error.WriteLine("-----------------------------------------");
                    System.Console.WriteLine("     -install  : Install to WindowsNT Service");
                    System.Console.WriteLine("     -uninstall: UnInstall to WindowsNT Service");
                    System.Console.Error.WriteLine("-----------------------------------------");

                    // In console mode the monitor runs until Enter is pressed, then Close is
                    // called on the same instance.
                    sEventLogMonitor server = new sEventLogMonitor();
                    server.Start();
                    System.Console.ReadLine();
                    server.Close();
                    break;
            }
        }

        public static bool ServiceExists(string serviceName)
        {
            bool bRet = false;
            System.ServiceProcess.ServiceController[] srvList = System.ServiceProcess.ServiceController.GetServices();
            foreach (System.ServiceProcess.ServiceController ctr in srvList)
            {
                // The third argument true makes the comparison ignore case. The loop stops at the
                // first match and returns false when no installed service matches.
                if (String.Compare(ctr.ServiceName, serviceName, true) == 0)
                {
                    bRet = true;
                    break;
                }
            }
            return bRet;
        }

        /// <summary>
        /// mode true installs the assembly at assemblyPath; false uninstalls it.
        /// </summary>
        private static void ServiceInstall(string assemblyPath, bool mode)
        {
            // Install passes just the path, and uninstall passes "/u" before it. Writing the path
            // into the last slot fills the only element in one case and the second element in the
            // other.
            String[] cmdline = null;
            if (mode)
            {
                cmdline = new string[1];
            }
            else
            {
                cmdline = new string[2];
                cmdline[0] = "/u";
            }

            cmdline[cmdline.Length - 1] = assemblyPath;
            System.Configuration.Install.ManagedInstallerClass.InstallHelper(cmdline);
        }

    }
}

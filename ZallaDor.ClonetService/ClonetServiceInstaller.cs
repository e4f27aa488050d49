/*
 * Registers the running executable as a Windows service when an installer tool runs the installers
 * of this assembly; the RunInstaller attribute is what lets such tools find the class. The
 * constructor adds two child installers: a process installer that sets the LocalSystem account,
 * and a service installer that sets automatic start, the name and display name, and a two-language
 * description. The service name and path are static values, read once from the current process and
 * the entry assembly. Dispose releases both child installers before the base class does its own
 * cleanup.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;

namespace ZallaDor.ClonetService
{
    [RunInstaller(true)]
    public class ClonetServiceInstaller : Installer
    {
        private readonly ServiceInstaller m_serviceInstaller;
        private readonly ServiceProcessInstaller m_processInstaller;

        /// <summary>
        /// Process.ProcessName has no file extension, so the service name is the bare name of the
        /// process that evaluates this value. It is read once, on first use of the class, and
        /// shared by every instance.
        /// </summary>
        private static readonly string m_serviceName = Process.GetCurrentProcess().ProcessName;
        /// <summary>
        /// Full file path of the entry assembly. The description places it in quotes so the service
        /// properties show where the executable lives.
        /// </summary>
        private static readonly string m_servicePath = Assembly.GetEntryAssembly().Location;

        public ClonetServiceInstaller()
        {
            m_processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };
            Installers.Add(m_processInstaller);

            // In the description, {0} is Environment.NewLine and {1} is ServicePath. The English
            // text and the Czech text are separated by blank lines, and the quoted location comes
            // last.
            m_serviceInstaller = new ServiceInstaller
            {
                StartType = ServiceStartMode.Automatic,
                ServiceName = ServiceName,
                DisplayName = ServiceName,
                Description = String.Format("Clonet communication module.{0}Mediates communication with ServerVAN, ClonetWeb and ClonetConsole  modules. It is part of the ZALLADOR eVAN 2013 project.{0}{0}Komunikační modul Clonet.{0}Zprostředkovává komunikaci s moduly ServerVAN, ClonetWeb a ClonetConsole. Je součástí projektu ZALLADOR eVAN 2015.{0}{0}Location / Umístění:{0}\"{1}\"", Environment.NewLine, ServicePath)
            };
            Installers.Add(m_serviceInstaller);
        }

        public static string ServiceName
        {
            get
            {
                return m_serviceName;
            }
        }

        public static string ServicePath
        {
            get
            {
                return m_servicePath;
            }
        }

        /// <summary>
        /// Both child installers are disposed whatever the disposing flag is. The null checks cover
        /// a constructor that failed before it assigned them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (m_serviceInstaller != null)
            {
                m_serviceInstaller.Dispose();
            }

            if (m_processInstaller != null)
            {
                m_processInstaller.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}

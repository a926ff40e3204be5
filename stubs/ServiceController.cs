// Stand-in for the Service Control Manager, off Windows, where Mono's ServiceController.GetServices()
// is not implemented. The installed services are the files of the folder that the environment
// variable DIAGNOSTICS_SERVICES names: one per service, named after it, holding its command line.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    /// <summary>
    /// The states of a service that the checks read, with Windows' values.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    /// <summary>
    /// An installed service.
    /// </summary>
    public class ServiceController
    {
        private readonly string m_Executable;

        private ServiceController(string file)
        {
            ServiceName = Path.GetFileName(file);
            var command = File.ReadAllText(file).Trim();
            m_Executable = command.StartsWith("\"") ? command.Substring(1, command.IndexOf('"', 1) - 1) : command.Split(' ')[0];
        }

        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        public string ServiceName { get; private set; }

        /// <summary>
        /// Gets Running while a process of the service's executable runs, else Stopped.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                var running = Directory.GetDirectories("/proc").Any(process => ReadExecutable(process) == m_Executable);
                return running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Gets the services declared in the folder that DIAGNOSTICS_SERVICES names.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            var folder = Environment.GetEnvironmentVariable("DIAGNOSTICS_SERVICES");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(file => new ServiceController(file)).ToArray() : new ServiceController[0];
        }

        /// <summary>
        /// The executable of a process folder under /proc, as its command line names it.
        /// </summary>
        private static string ReadExecutable(string processFolder)
        {
            try
            {
                return File.ReadAllText(Path.Combine(processFolder, "cmdline")).Split('\0')[0];
            }
            catch (IOException)
            {
                // Not a process, or it has ended.
                return null;
            }
        }
    }
}

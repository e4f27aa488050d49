/*
 * Entry point that runs a new ClonetWorker inside SimpleService as a Windows service.
 */
using System.ServiceProcess;

namespace ZallaDor.ClonetService {
	static class Program {
		static void Main() {
			ServiceBase.Run(new SimpleService(new ClonetWorker()));
		}
	}
}

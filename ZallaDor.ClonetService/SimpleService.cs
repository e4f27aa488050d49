using System.ServiceProcess;
using System.Threading;

namespace ZallaDor.ClonetService {
	/// <summary>
	/// The Windows service that drives a worker: OnStart runs Init and then Run on its own thread, OnStop runs Cleanup.
	/// </summary>
	class SimpleService : ServiceBase {
		private readonly ISimpleServiceWorker m_Worker;
		private Thread m_WorkerThread;

		public SimpleService(ISimpleServiceWorker worker) {
			m_Worker = worker;
			ServiceName = ClonetServiceInstaller.ServiceName;
		}

		protected override void OnStart(string[] args) {
			m_Worker.Init();
			m_WorkerThread = new Thread(m_Worker.Run);
			m_WorkerThread.Start();
		}

		protected override void OnStop() {
			m_Worker.Cleanup();
			m_WorkerThread.Join();
		}
	}
}

/*
 * Declares a worker contract of three parameterless void operations: Init, Run, Cleanup.
 */
using NLog;

namespace ZallaDor.ClonetService {
	interface ISimpleServiceWorker {
		void Init();
		void Run();
		void Cleanup();
	}
}

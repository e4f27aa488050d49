/*
 * Runs a timer-driven file exchange with a server over HTTP or HTTPS: outgoing files from
 * configured local folders are posted one by one, then files waiting on the server are fetched,
 * saved locally and confirmed. Init loads the configuration and starts a one-second timer; its
 * callback, TimerProc1, starts a transfer when the auto or bi time computed by CalcNextTimeEvent
 * has passed. A due transfer flows through OnTimedTransfer, TryConnectToHost, TryConnectToFTP and
 * TimerProc2, which tests server A, then server B, with retries; on success StartSend runs
 * AllCopyThread synchronously. AllCopyThread sends first and receives only if sending left no
 * error; OnMyCopyThreadEnd then logs, reloads a newly received configuration and re-arms the
 * schedule. The send and receive paths share per-file state in fields (source and target names,
 * the open received file, the file-search cursor, the script type), and TimerProc1 starts nothing
 * while m_FTPState is not ENotConnected.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Net;
using System.Threading;

namespace ZallaDor.ClonetLib
{
    // Class to encapsulate script HTTPS connection.
    public class ClonetEngine
    {
        /// <summary>
        /// Created in Init with a back-reference to this engine; SendAllByFTPEngine is called on it
        /// after a transfer ends and after all connection attempts fail.
        /// </summary>
        public CloMail m_MailEngine;
        /// <summary>
        /// Loaded in Init; supplies the paths, schedule times, server settings and credentials used
        /// here, and is reloaded through Load23 after a transfer that received a new configuration
        /// file.
        /// </summary>
        public ConfigData m_ConfigData;
        /// <summary>
        /// Shares m_ConfigData; LoadWarning saves placeholder text into it when it cannot be
        /// loaded.
        /// </summary>
        public WarningFile m_WarningFile;
        /// <summary>
        /// Per-transfer counters, error flag and text, and received message names; cleared by
        /// ResetSummary and read by OnMyCopyThreadEnd.
        /// </summary>
        public Summary m_Summary;
        /// <summary>
        /// Set when a configuration file is saved during receive; makes OnMyCopyThreadEnd reload
        /// the configuration.
        /// </summary>
        private bool m_ConfigReceived;
        private bool m_WarningReceived;
        private int m_MessagesReceived;
        private bool m_TransferInProgress;
        /// <summary>
        /// Kind of the last transfer; CalcNextTimeEvent handles EManual differently from the other
        /// values when re-arming the schedule.
        /// </summary>
        private LastConnType m_LastConnType;
        /// <summary>
        /// While set, TimerProc1 compares m_NextAutoTime with the current time and starts a
        /// transfer once it has passed.
        /// </summary>
        private bool m_AutoTimeActive;
        private DateTime m_NextAutoTime;
        /// <summary>
        /// Second schedule, armed only after files were sent and m_SendEmpty is off; TimerProc1
        /// uses whichever of the two armed times comes first.
        /// </summary>
        private bool m_BiTimeActive;
        private DateTime m_NextBiTime;
        /// <summary>
        /// Number of files handled in the last send run; a nonzero value makes CalcNextTimeEvent
        /// arm the bi schedule as well as the auto one.
        /// </summary>
        private int m_LastSendFiles;
        /// <summary>
        /// Size of the file last returned by FindFirstLocalFile or FindNextLocalFile, taken by
        /// opening it.
        /// </summary>
        private int m_FoundFileSize;
        private int m_FilesToSend;
        /// <summary>
        /// Per-file working names shared between methods: on send, the local path and the remote
        /// name (later reused for the backup path); on receive, the remote path and the local
        /// target path.
        /// </summary>
        private String m_SourceFile;
        private String m_TargetFile;
        /// <summary>
        /// Target file of the receive in progress; OpenReceivedFile creates it, ReceivedFileData
        /// writes to it and CloseReceivedFile closes it.
        /// </summary>
        private FileStream m_ReceivedFile;
        /// <summary>
        /// Counter for generated message file names; reset to 0 at the start of each receive run
        /// and raised once per .MSG file.
        /// </summary>
        private int m_MessageCnt;
        /// <summary>
        /// Time stamp taken once per receive run; it goes into the timestamp file and into every
        /// generated message file name of that run.
        /// </summary>
        private DateTime m_ReceiveNow;
        private ReceivedFileType m_ReceivedType;
        private String m_MessageFileName;
        /// <summary>
        /// Index into m_BiDirMap of the path being received, or -1001, -1002 or -1003 for the NCTS
        /// production, test and delivery receives.
        /// </summary>
        private int m_ReceivedActualPath;
        /// <summary>
        /// Uppercased remote name of the current received file; this is the name confirmed back to
        /// the server and written to the receive log.
        /// </summary>
        private String m_ActualFileName;
        /// <summary>
        /// Remote names of files received completely in the current HttpsReceiveFiles call; cleared
        /// at its start and posted by ConfirmHttpsFiles.
        /// </summary>
        private ArrayList m_FilesForConfirm;
        /// <summary>
        /// Set when a schedule could not be armed because of weekend or work-hour limits;
        /// TimerProc1 then keeps testing the hours and arms an immediate transfer once they allow
        /// it.
        /// </summary>
        private bool m_CanceledByWorkTime;
        /// <summary>
        /// Selects which configured server scripts the request builders use; set before each send
        /// or receive.
        /// </summary>
        private ScriptType m_ScriptType;
        /// <summary>
        /// Periodic one-second timer that drives TimerProc1.
        /// </summary>
        private System.Threading.Timer m_timer1;
        /// <summary>
        /// One-shot retry timer for TimerProc2; created disarmed and armed only after a failed
        /// connection attempt.
        /// </summary>
        private System.Threading.Timer m_timer2;
        /// <summary>
        /// 1 when the running timed transfer came from the auto schedule, 2 when it came from the
        /// bi schedule; only 1 skips the connection when there is nothing to send.
        /// </summary>
        private int m_ActiveConnectionType;
        /// <summary>
        /// Failed connection attempts in the current TryConnectToFTP cycle.
        /// </summary>
        private int m_ConnectCnt;
        /// <summary>
        /// Event log with source Clonet, used only by WriteToSystemLog; it must exist before the
        /// first log call in Init.
        /// </summary>
        private System.Diagnostics.EventLog m_EventLog;

        private enum CONNState { ENotConnected, EConnectInProgress, EEstablished };
        /// <summary>
        /// ENotConnected is the only state in which TimerProc1 starts a transfer.
        /// </summary>
        private CONNState m_FTPState;
        private enum RequestedOperation { EManualTransfer, ETimedTransfer, EIWeb };
        /// <summary>
        /// Not assigned before the first timed transfer, so it starts as EManualTransfer, the first
        /// member of the enum.
        /// </summary>
        private RequestedOperation m_ReqOperation;
        private int m_RASRequestedCount;

        /// <summary>
        /// Kind of the last completed or skipped transfer, consulted by CalcNextTimeEvent.
        /// </summary>
        private enum LastConnType
        {
            ENone,
            EManual,
            EAutoTime,
            EBiTime
        };
        /// <summary>
        /// Classification of a received file made by OpenReceivedFile; CloseReceivedFile uses it to
        /// choose the logging, counting and confirmation.
        /// </summary>
        private enum ReceivedFileType
        {
            EUnknown,
            EDelivery,
            EMessage,
            EWarning,
            EFile,
            EConfig
        };
        /// <summary>
        /// Group of server scripts the request builders pick from; ENormal uses the default
        /// scripts.
        /// </summary>
        private enum ScriptType
        {
            ENormal,
            ENCTS,
            ENCTSTest,
            ENCTSDelivery
        };

        /// <summary>
        /// Does no setup; Init must run before any other member, because it creates the
        /// configuration, summary, lists and timers those members use.
        /// </summary>
        public ClonetEngine()
        {
        }
        /// <summary>
        /// Thread entry point: builds an engine, initialises it and blocks in Run. A failed Init
        /// returns at once, and any exception ends the thread without a log entry.
        /// </summary>
        public static void MainThreadFunction()
        {
            ClonetEngine engine = null;
            try
            {
                engine = new ClonetEngine();
                if (!engine.Init())
                {
                    return;
                }
                engine.Run();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns false, after an event-log entry, when the configuration files cannot be loaded
        /// or the needed folders cannot be created; otherwise it arms the schedule, starts both
        /// timers and returns true.
        /// </summary>
        public bool Init()
        {
            // The event log is created first because every failure branch below writes to it.
            m_EventLog = new System.Diagnostics.EventLog();
            m_EventLog.Source = "Clonet";
            WriteToSystemLog("Init started");
            m_ConfigData = new ConfigData();
            m_WarningFile = new WarningFile();
            m_WarningFile.SetConfigData(m_ConfigData);
            m_Summary = new Summary();
            m_FilesForConfirm = new ArrayList();

            m_MailEngine = new CloMail();
            m_MailEngine.ClonetEngine = this;

            // Each failure below is logged and makes Init return false, so MainThreadFunction ends
            // without starting the timers.
            try
            {
                if (!m_ConfigData.Load23())
                {
                    WriteToSystemLog("Nepodarilo se nacist .in2 nebo .in3 soubor");
                    return false;
                }
                // A missing or unreadable warning file is not fatal; a new one is written from the
                // current contents of m_WarningFile.
                if (!m_WarningFile.Load())
                {
                    m_WarningFile.Save();
                }
                bool dummy;
                if (!m_ConfigData.Load1(out dummy))
                {
                    WriteToSystemLog("Nepodarilo se nacíst .in1");
                    return false;
                }

                if (!m_ConfigData.MakeSureAllPathExists())
                {
                    WriteToSystemLog("Nepodarilo se vytvorit vsechny potřebné cesty");
                    return false;
                }
            }
            catch (Exception ex)
            {
                WriteToSystemLog("Nepodarilo se inicializovat aplikaci - " + ex.ToString());
                return false;
            }
            
            m_CanceledByWorkTime = false;
            // With m_SendAfterStart the auto schedule is armed for the current moment, so the
            // first TimerProc1 call, or the tick after it, finds it due. Otherwise the normal
            // rules apply, starting from a state with no previous connection.
            if (m_ConfigData.m_SendAfterStart)
            {
                CalcNextTimeEvent(1);
            }
            else
            {
                CalcNextTimeEvent(0);
            }

            // m_timer2 must exist before TimerProc1 runs, because a due transfer reaches
            // TimerProc2, which calls m_timer2.Change first.
            m_timer2 = new System.Threading.Timer(TimerProc2, null, Timeout.Infinite, Timeout.Infinite);
            // This direct call runs on the calling thread, so a transfer that is already due
            // completes before Init returns and before the periodic timer starts.
            TimerProc1(null);
            // From here on ticks arrive every second on thread-pool threads.
            m_timer1 = new System.Threading.Timer(TimerProc1, null, 1000, 1000);

            WriteToSystemLog("Init end");

            return true;
        }

        /// <summary>
        /// Never returns; it only keeps the calling thread alive while the timers do the work.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Re-arms the auto and bi schedules after a transfer, a skipped transfer or an error. With
        /// aIsFirstTime 1 it arms an immediate auto transfer and ignores work hours. Otherwise
        /// manual mode disarms both, and each arming path first checks weekend and work hours,
        /// setting m_CanceledByWorkTime and leaving both disarmed when they forbid it. Times count
        /// from now: with m_AutoTime 00:30:00 and a call at 14:00, the next auto transfer is at
        /// 14:30.
        /// </summary>
        private void CalcNextTimeEvent(int aIsFirstTime)
        {
            DateTime dtNow = DateTime.Now, NowTest;

            // A fixed date keeps only the time of day. Whole DateTime values are compared with
            // m_RunTimeStart and m_RunTimeEnd, so those limits must carry the same date for the
            // test to work by time of day.
            NowTest = new DateTime(1999, 1, 1, dtNow.Hour, dtNow.Minute, dtNow.Second);

            m_CanceledByWorkTime = false;

            if (aIsFirstTime == 1)
            {
                m_NextAutoTime = dtNow;
                m_AutoTimeActive = true;
                m_BiTimeActive = false;
                return;
            }

            if (m_ConfigData.m_UseManual)
            {
                m_AutoTimeActive = false;
                m_BiTimeActive = false;
                return;
            }

            // Only the hour, minute and second of the configured times are used, as intervals; any
            // date part is ignored, so an interval is always under 24 hours.
            TimeSpan autoTs = new TimeSpan(0, m_ConfigData.m_AutoTime.Hour, m_ConfigData.m_AutoTime.Minute, m_ConfigData.m_AutoTime.Second);
            TimeSpan biTs = new TimeSpan(0, m_ConfigData.m_BiTime.Hour, m_ConfigData.m_BiTime.Minute, m_ConfigData.m_BiTime.Second);

            // After a manual transfer both schedules are rebuilt from now, even if the auto
            // schedule was still armed; the bi schedule is added only when files were sent and
            // empty transfers are not allowed.
            if (m_LastConnType == LastConnType.EManual)
            {
                if (m_LastSendFiles != 0)
                {
                    m_AutoTimeActive = false;
                    m_BiTimeActive = false;
                    if (!weekendAndWorkHoursTest(dtNow, NowTest))
                    {
                        m_CanceledByWorkTime = true;
                        return;
                    }
                    m_NextAutoTime = dtNow;
                    m_NextAutoTime += autoTs;
                    m_AutoTimeActive = true;
                    if (!m_ConfigData.m_SendEmpty)
                    {
                        m_NextBiTime = dtNow;
                        m_NextBiTime += biTs;
                        m_BiTimeActive = true;
                    }
                }
                else
                {
                    m_BiTimeActive = false;
                    m_AutoTimeActive = false;
                    if (!weekendAndWorkHoursTest(dtNow, NowTest))
                    {
                        m_CanceledByWorkTime = true;
                        return;
                    }
                    m_NextAutoTime = dtNow;
                    m_NextAutoTime += autoTs;
                    m_AutoTimeActive = true;
                }
                return;
            }

            if (m_LastSendFiles != 0)
            {
                m_AutoTimeActive = false;
                m_BiTimeActive = false;
                if (!weekendAndWorkHoursTest(dtNow, NowTest))
                {
                    m_CanceledByWorkTime = true;
                    return;
                }
                m_NextAutoTime = dtNow;
                m_NextAutoTime += autoTs;
                m_AutoTimeActive = true;
                if (!m_ConfigData.m_SendEmpty)
                {
                    m_NextBiTime = dtNow;
                    m_NextBiTime += biTs;
                    m_BiTimeActive = true;
                }
            }
            else
            {
                // After a timed transfer that sent nothing, an auto time that is still armed is
                // kept instead of being pushed back. For example, when the bi schedule fired and
                // found nothing to send, the pending auto time stays.
                if (m_AutoTimeActive)
                {
                    m_BiTimeActive = false;
                    return;
                }
                m_BiTimeActive = false;
                m_AutoTimeActive = false;
                if (!weekendAndWorkHoursTest(dtNow, NowTest))
                {
                    m_CanceledByWorkTime = true;
                    return;
                }
                m_NextAutoTime = dtNow;
                m_NextAutoTime += autoTs;
                m_AutoTimeActive = true;
            }
        }

        /// <summary>
        /// Returns false on Saturday or Sunday when m_WeekendStop is set, and when testnow lies
        /// outside the range from m_RunTimeStart to m_RunTimeEnd; a time exactly equal to either
        /// limit passes.
        /// </summary>
        private bool weekendAndWorkHoursTest(DateTime nowtime, DateTime testnow)
        {
            DayOfWeek dow;
            dow = nowtime.DayOfWeek;

            if (m_ConfigData.m_WeekendStop)
            {
                if ((dow == DayOfWeek.Saturday) || (dow == DayOfWeek.Sunday))
                {
                    return false;
                }
            }

            if (testnow > m_ConfigData.m_RunTimeEnd)
            {
                return false;
            }

            if (testnow < m_ConfigData.m_RunTimeStart)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same test that CalcNextTimeEvent uses, so TimerProc1 can poll it while a
        /// schedule is held back by work hours.
        /// </summary>
        private bool TestWorkHoursInTimer()
        {
            DateTime dtNow = DateTime.Now, NowTest;

            NowTest = new DateTime(1999, 1, 1, dtNow.Hour, dtNow.Minute, dtNow.Second);

            return weekendAndWorkHoursTest(dtNow, NowTest);
        }

        /// <summary>
        /// Starts a connection cycle: sets the attempt limit, resets the failure count and marks
        /// the state as connecting, then makes the first attempt synchronously; later attempts come
        /// from m_timer2.
        /// </summary>
        public void TryConnectToFTP()
        {
            // This overwrites whatever retry count the configuration loaded.
            m_ConfigData.m_FTPRetry = 5;
            m_ConnectCnt = 0;
            m_FTPState = CONNState.EConnectInProgress;
            TimerProc2(null);
        }

        /// <summary>
        /// Clears all summary counters, the error text, the received message names and
        /// m_LastSendFiles. It runs before each connection attempt and again in StartSend, so the
        /// summary reflects only the current transfer.
        /// </summary>
        private void ResetSummary()
        {
            m_Summary.m_ErrorValid = 0;
            m_Summary.m_RcvValid = 0;
            m_Summary.m_SendValid = 0;
            m_Summary.m_ErrorCountValid = 0;
            m_Summary.m_RcvCount = 0;
            m_Summary.m_SendCount = 0;
            m_Summary.m_ErrorCount = 0;
            m_Summary.m_Error = "";
            m_Summary.m_ReceivedMessages.Clear();
            m_LastSendFiles = 0;
        }

        /// <summary>
        /// Called after each transfer, when a received warning file may have replaced the one on
        /// disk; if it cannot be loaded, a placeholder text is saved in its place.
        /// </summary>
        private void LoadWarning()
        {
            if (!m_WarningFile.Load())
            {
                m_WarningFile.m_Text = "Soubor pro prijem upozorneni byl zrejme odstranen.\n" +
                   "Pri dalším spojení by mel byt jeho aktualni obsah obnoven.\n" +
                   "Pokud ne, prosim informujte spravce systemu CloPort/CloNet";
                m_WarningFile.Save();
            }
        }

        /// <summary>
        /// Always reports success; the server is actually tested later, in TimerProc2.
        /// </summary>
        private bool TryConnectToHost() // Just trigger OK event pro FTP scripty.
        {
            OnMyHostConnected();
            return true;
        }

        /// <summary>
        /// Entry point from TimerProc1 for a due schedule. An auto-schedule transfer
        /// (m_ActiveConnectionType 1) with m_SendEmpty off goes ahead only if GetFilesToSend finds
        /// something. Otherwise it is logged as skipped and recorded as a manual connection with no
        /// files, so CalcNextTimeEvent re-arms only the auto schedule, one interval from now. A
        /// bi-schedule transfer always connects.
        /// </summary>
        private void OnTimedTransfer()
        {
            m_ReqOperation = RequestedOperation.ETimedTransfer;
            m_RASRequestedCount = m_ConfigData.m_RASTryCount;
            if (m_ActiveConnectionType == 1)
            {
                if (m_ConfigData.m_SendEmpty)
                {
                    TryConnectToHost();
                    return;
                }
                if (GetFilesToSend() != 0)
                {
                    TryConnectToHost();
                    return;
                }
                SendMsgToLog("V dobe spojeni nebyly zadne soubory k odeslani. Spojeni se neuskutecnilo.");
                m_LastConnType = LastConnType.EManual;
                m_LastSendFiles = 0;
                CalcNextTimeEvent(0);
                return;
            }
            TryConnectToHost();
        }

        /// <summary>
        /// Both transfer kinds start the same connection cycle; EIWeb triggers nothing here.
        /// </summary>
        private void OnMyHostConnected()
        {
            switch (m_ReqOperation)
            {
            case RequestedOperation.EManualTransfer:
                TryConnectToFTP();
                break;
            case RequestedOperation.ETimedTransfer:
                TryConnectToFTP();
                break;
            }
        }

        /// <summary>
        /// Runs on the thread that made the successful attempt. StartSend performs the whole
        /// transfer before this returns, and m_FTPState stays EEstablished until OnMyCopyThreadEnd
        /// resets it.
        /// </summary>
        private void OnMyFTPOK()
        {
            SendMsgToLog("Sluzba navazala spojeni se serverem.");
            m_FTPState = CONNState.EEstablished;
            StartSend();
        }

        /// <summary>
        /// Called once all attempts have failed, with the error text just set by TimerProc2.
        /// m_LastConnType is left unchanged, and m_LastSendFiles was already zeroed by
        /// ResetSummary, so the schedule is rebuilt as if nothing was sent.
        /// </summary>
        private void OnMyFTPError()
        {
            m_FTPState = CONNState.ENotConnected;
            SendMsgToLog("Chyba: " + m_Summary.m_Error);
            CalcNextTimeEvent(0);
            m_MailEngine.SendAllByFTPEngine();
        }

        /// <summary>
        /// Finishes a transfer. lParam 0 means success, 1 a send error and 2 a receive error, as
        /// passed by AllCopyThread. A count is shown only when its valid flag is nonzero. The
        /// received count is m_RcvCount, which only ordinary files raise; deliveries raise
        /// m_RcvValid alone, so two files and one delivery show Prijato:2.
        /// </summary>
        private void OnMyCopyThreadEnd(int lParam)
        {
            string ss;
            int SendCnt, ReceiveCnt, ErrorCnt;

            switch (lParam)
            {
            // Down Load is OK
            case 0:
                if (m_Summary.m_SendValid != 0)
                    SendCnt = m_Summary.m_SendCount;
                else
                    SendCnt = 0;
                if (m_Summary.m_RcvValid != 0)
                    ReceiveCnt = m_Summary.m_RcvCount;
                else
                    ReceiveCnt = 0;
                if (m_Summary.m_ErrorCountValid != 0)
                    ErrorCnt = m_Summary.m_ErrorCount;
                else
                    ErrorCnt = 0;
                ss = String.Format(
                   "Prenos dat byl ukoncen. Odeslano:{0} Prijato:{1} Nelze odeslat:{2}",
                   SendCnt, ReceiveCnt, ErrorCnt);
                SendMsgToLog(ss);
                break;

            // FTP process ended - transmit error
            case 1:
                ss = "Chyba odeslani: ";
                ss += m_Summary.m_Error;
                SendMsgToLog(ss);
                break;

            case 2:
                ss = "Chyba prijmu: ";
                ss += m_Summary.m_Error;
                SendMsgToLog(ss);
                break;
            }

            // From here on the engine is idle again, so TimerProc1 may start the next transfer
            // once the schedule is re-armed below.
            m_FTPState = CONNState.ENotConnected;
            LoadWarning();
            // A timed transfer from either schedule is recorded as EAutoTime; for other values of
            // m_ReqOperation, m_LastConnType keeps its old value.
            switch (m_ReqOperation)
            {
            case RequestedOperation.EManualTransfer:
                m_LastConnType = LastConnType.EManual;
                break;

            case RequestedOperation.ETimedTransfer:
                m_LastConnType = LastConnType.EAutoTime;
                break;
            }
            // The new configuration file was saved during receive; reloading it makes the next
            // schedule calculation and transfer use it.
            if (m_ConfigReceived)
            {
                m_ConfigData.Load23();
            }
            CalcNextTimeEvent(0);
            m_MailEngine.SendAllByFTPEngine();
        }

        /// <summary>
        /// Makes one connection attempt. It tries server A and, if the test request fails, server
        /// B; success continues into the transfer on this thread. A failure counts the attempt and
        /// re-arms m_timer2 for one more try after m_FTPTimeout milliseconds, until m_FTPRetry
        /// attempts have failed. With the limit of 5 set by TryConnectToFTP, failed attempts 1 to 4
        /// schedule a retry and the fifth failure reports the error.
        /// </summary>
        private void TimerProc2(object state)
        {
            try
            {
                //FTP Connect Process
                String ss;
                bool connected;

                // Disarms the retry timer first, so a pending retry cannot fire while this
                // attempt, and any transfer it starts, is running.
                m_timer2.Change(Timeout.Infinite, Timeout.Infinite);
                ss = String.Format("Pripojuji se k CLOPORT serveru. Pokus {0}/{1} ...", m_ConnectCnt + 1, m_ConfigData.m_FTPRetry);
                SendMsgToLog(ss);

                // Each attempt starts from an empty summary, so the later checks of m_ErrorValid
                // see only errors of this transfer.
                ResetSummary();
                m_ConfigData.SetHTTPSServerA();
                if (!TestHTTPSConnection())
                {
                    m_ConfigData.SetHTTPSServerB();
                    if (!TestHTTPSConnection())
                    {
                        connected = false;
                    }
                    else
                    {
                        connected = true;
                    }
                }
                else
                {
                    connected = true;
                }
                if (connected)
                {
                    OnMyFTPOK();
                }
                else
                {
                    m_ConnectCnt++;
                    if (m_ConnectCnt >= m_ConfigData.m_FTPRetry)
                    {
                        SetErrorToSummary("Nelze se pripojit k CLOPORT serveru");
                        OnMyFTPError();
                        return;
                    }
                    m_timer2.Change(m_ConfigData.m_FTPTimeout, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                // On an exception the state is reset and the schedule recalculated, so TimerProc1
                // can start a later transfer; m_MailEngine is not called on this path.
                WriteToSystemLog("Chyba - TimeProc2: " + ex.ToString());
                m_FTPState = CONNState.ENotConnected;
                CalcNextTimeEvent(0);
            }
        }

        /// <summary>
        /// Checks every second whether the earliest armed time has passed and, if so, starts a
        /// timed transfer. The timer is disarmed before the transfer, so one expiry triggers only
        /// one transfer. The transfer runs on the timer thread, and ticks while a transfer is in
        /// progress are skipped.
        /// </summary>
        private void TimerProc1(object state)
        {
            try
            {
                int ActiveType; //AutoTime=1, BiTime=2
                DateTime actTime, nowTime;
                TimeSpan nextTs;

                ActiveType = 1;
                nextTs = new TimeSpan(0, 0, 0, 0);
                actTime = new DateTime(1999, 1, 1);
                nowTime = DateTime.Now;

                // Also covers the connecting state, so ticks that arrive while TimerProc2 waits to
                // retry start nothing.
                if (m_FTPState != CONNState.ENotConnected)
                {
                    return;
                }
                // Check time
                if (!m_AutoTimeActive && !m_BiTimeActive)
                {
                    // Both schedules are off. If work-hour limits caused that, the first tick
                    // inside the allowed hours arms an immediate auto transfer through
                    // CalcNextTimeEvent(1).
                    if (m_CanceledByWorkTime)
                    {
                        if (TestWorkHoursInTimer())
                        {
                            CalcNextTimeEvent(1);
                        }
                    }
                    return;
                }

                if (m_AutoTimeActive && m_BiTimeActive)
                {
                    // Strict comparison: equal times choose the bi schedule.
                    if (m_NextAutoTime < m_NextBiTime)
                    {
                        actTime = m_NextAutoTime;
                        ActiveType = 1;
                    }
                    else
                    {
                        actTime = m_NextBiTime;
                        ActiveType = 2;
                    }
                }
                else
                {
                    // Only one of the two flags is set here, so exactly one of these branches
                    // assigns actTime.
                    if (m_AutoTimeActive)
                    {
                        actTime = m_NextAutoTime;
                        ActiveType = 1;
                    }
                    if (m_BiTimeActive)
                    {
                        actTime = m_NextBiTime;
                        ActiveType = 2;
                    }
                }
                // Negative once the armed time has passed; a time equal to now waits for the next
                // tick.
                nextTs = actTime - nowTime;
                if (nextTs.TotalSeconds < 0)
                {
                    // Disarming before OnTimedTransfer keeps the same expiry from firing again;
                    // CalcNextTimeEvent re-arms after the transfer.
                    if (ActiveType == 1)
                    {
                        m_AutoTimeActive = false;
                        m_ActiveConnectionType = 1;
                    }
                    else
                    {
                        m_BiTimeActive = false;
                        m_ActiveConnectionType = 2;
                    }
                    OnTimedTransfer();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the whole transfer that ran inside
                // OnTimedTransfer, is logged and the schedule recalculated, so later ticks can
                // still start transfers.
                WriteToSystemLog("Chyba - TimeProc2: " + ex.ToString());
                CalcNextTimeEvent(0);
            }
        }

        private void SetScriptType(ScriptType type)
        {
            m_ScriptType = type;
        }

        private ScriptType GetScriptType()
        {
            return m_ScriptType;
        }

        private void WriteToSystemLog(String text)
        {
            m_EventLog.WriteEntry(text);
        }

        /// <summary>
        /// Empties send.log in m_DefaultPath at the start of each send run, so it holds only that
        /// run's lines.
        /// </summary>
        private void StartSendLog()
        {
            startMailLog("send.log");
        }

        /// <summary>
        /// Empties receive.log in m_DefaultPath at the start of each receive run.
        /// </summary>
        private void StartReceiveLog()
        {
            startMailLog("receive.log");
        }
         
        /// <summary>
        /// File.Create already creates the file or cuts it to zero length; an exception from
        /// File.Create itself is not caught here.
        /// </summary>
        private void startMailLog(String aFileName)
        {
            FileStream logFile;
            logFile = File.Create(m_ConfigData.m_DefaultPath + aFileName);
            try
            {
                logFile.SetLength(0);
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                logFile.Close();
            }
        }

        /// <summary>
        /// Logs one sent file to send.log and, when m_SeparateLog is set, to the monthly file log.
        /// The line reads source then target: the local path, an arrow, then the remote name.
        /// </summary>
        private void SendMsgToSendLog(String aRemoteName, String aLocalName)
        {
            sendMsgToMailLog("send.log", aRemoteName, aLocalName);
            if (m_ConfigData.m_SeparateLog)
            {
                sendMsgToFileLog(aRemoteName, aLocalName);
            }
        }

        /// <summary>
        /// Swaps the arguments before passing them on, so receive lines also read source then
        /// target: the remote name, an arrow, then the local path it was saved to.
        /// </summary>
        private void SendMsgToReceiveLog(String aRemoteName, String aLocalName)
        {
            sendMsgToMailLog("receive.log", aLocalName, aRemoteName);
            if (m_ConfigData.m_SeparateLog)
            {
                sendMsgToFileLog(aLocalName, aRemoteName);
            }
        }

        /// <summary>
        /// Appends to a monthly file in m_LogDir named Soubory followed by the two-digit month and
        /// the four-digit year, so month 7 gives a name starting Soubory07.
        /// </summary>
        private void sendMsgToFileLog(String aRemoteName, String aLocalName)
        {
            DateTime now;
            String ss, filename;
            now = DateTime.Now;
            filename = m_ConfigData.m_LogDir +
                String.Format("Soubory{0:00}{1:0000}.txt",
                        now.Month, now.Year);
            ss = NowTimeString() + aLocalName + " -> " + aRemoteName;
            AppendLineToFile(filename, ss);
        }

        /// <summary>
        /// Appends one time-stamped line to the named file in m_DefaultPath.
        /// </summary>
        private void sendMsgToMailLog(String aFileName, String aRemoteName, String aLocalName)
        {
            String ss, filename;
            filename = m_ConfigData.m_DefaultPath + aFileName;
            ss = NowTimeString() + aLocalName + " -> " + aRemoteName;
            AppendLineToFile(filename, ss);
        }

        /// <summary>
        /// General activity log: one time-stamped line appended to the month's Log file in
        /// m_LogDir, named like the file log but with the prefix Log. Write failures are swallowed
        /// by AppendLineToFile, so logging does not interrupt a transfer.
        /// </summary>
        public void SendMsgToLog(String aMessage)
        {
            DateTime now;
            String filename;
            now = DateTime.Now;
            filename = m_ConfigData.m_LogDir +
                String.Format("Log{0:00}{1:0000}.txt",
                        now.Month, now.Year);
            AppendLineToFile(filename, NowTimeString() + aMessage);
        }

        /// <summary>
        /// Appends to the file, or creates it, writes one line, and closes the writer on every
        /// path, including when writing fails; any exception is swallowed and the line is lost.
        /// </summary>
        private void AppendLineToFile(String filename, String text)
        {
            StreamWriter sw = null;
            try
            {
                if (File.Exists(filename))
                {
                    sw = File.AppendText(filename);
                }
                else
                {
                    sw = File.CreateText(filename);
                }
                sw.WriteLine(text);
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                    sw = null;
                }
            }
        }

        /// <summary>
        /// Produces DD.MM.YYYY HH:MM:SS followed by a space, so the message text can follow
        /// directly.
        /// </summary>
        private String NowTimeString()
        {
            DateTime now;
            String ss;
            now = DateTime.Now;
            ss = String.Format("{0:00}.{1:00}.{2:0000} {3:00}:{4:00}:{5:00} ",
                now.Day, now.Month, now.Year, now.Hour, now.Minute, now.Second);
            return ss;
        }

        /// <summary>
        /// Request for the fixed page test.htm, used only to probe whether a server answers.
        /// </summary>
        private HttpWebRequest CreateTestRequest()
        {
            return CreateRequest("test.htm");
        }

        /// <summary>
        /// Picks the confirmation script that matches m_ScriptType; ENormal and any value not
        /// listed use ConfirmScript.
        /// </summary>
        private HttpWebRequest CreateConfirmRequest()
        {
            string script;

            switch (m_ScriptType)
            {
            default:
                script = m_ConfigData.m_HTTPS.ConfirmScript;
                break;
            case ScriptType.ENCTS:
                script = m_ConfigData.m_HTTPS.NCTSConfirmScript;
                break;
            case ScriptType.ENCTSTest:
                script = m_ConfigData.m_HTTPS.NCTSTestConfirmScript;
                break;
            case ScriptType.ENCTSDelivery:
                script = m_ConfigData.m_HTTPS.NCTSDeliveryConfirmScript;
                break;
            }
            return CreateRequest(script);
        }

        /// <summary>
        /// Script used by SendHttpsFile for uploads. ENCTSDelivery has no case here, so it falls to
        /// the default ReceiveScript, as ENormal does.
        /// </summary>
        private HttpWebRequest CreateReceiveRequest()
        {
            string script;

            switch (m_ScriptType)
            {
            default:
                script = m_ConfigData.m_HTTPS.ReceiveScript;
                break;
            case ScriptType.ENCTS:
                script = m_ConfigData.m_HTTPS.NCTSReceiveScript;
                break;
            case ScriptType.ENCTSTest:
                script = m_ConfigData.m_HTTPS.NCTSTestReceiveScript;
                break;
            }
            return CreateRequest(script);
        }

        /// <summary>
        /// Script used by ReceiveHttpsFiles for its download request, chosen per m_ScriptType;
        /// ENormal uses SendScript.
        /// </summary>
        private HttpWebRequest CreateSendRequest()
        {
            string script;

            switch (m_ScriptType)
            {
            default:
                script = m_ConfigData.m_HTTPS.SendScript;
                break;
            case ScriptType.ENCTS:
                script = m_ConfigData.m_HTTPS.NCTSSendScript;
                break;
            case ScriptType.ENCTSTest:
                script = m_ConfigData.m_HTTPS.NCTSTestSendScript;
                break;
            case ScriptType.ENCTSDelivery:
                script = m_ConfigData.m_HTTPS.NCTSDeliverySendScript;
                break;
            }
            return CreateRequest(script);
        }

        /// <summary>
        /// Builds a request for the script on the configured host, with the configured user and
        /// password as credentials and, when m_UseProxy is set, a proxy with its own credentials;
        /// callers set the method and body.
        /// </summary>
        private HttpWebRequest CreateRequest(string script)
        {
            HttpWebRequest webReq;
            NetworkCredential myNetworkCredential;

            webReq = (HttpWebRequest)System.Net.WebRequest.Create(CreateUriText(script));

            //Add the network credentials to the request.
            myNetworkCredential = new NetworkCredential(m_ConfigData.m_HTTPS.User, m_ConfigData.m_HTTPS.Password);
            webReq.Credentials = myNetworkCredential;

            if (m_ConfigData.m_UseProxy)
            {
                WebProxy myProxy;
                myProxy = new WebProxy(m_ConfigData.m_ProxyAddress, Convert.ToInt32(m_ConfigData.m_ProxyPort));
                myProxy.Credentials = new NetworkCredential(m_ConfigData.m_ProxyName, m_ConfigData.m_ProxyPassword);
                webReq.Proxy = myProxy;
            }
            return webReq;
        }
        
        private string CreateUriText(string script)
        {
            String urlText;

            if (m_ConfigData.m_HTTPS.Secure.ToLower() == "1")
            {
                urlText = "https://";
            }
            else
            {
                urlText = "http://";
            }
            urlText += m_ConfigData.m_HTTPS.Host + ":" + m_ConfigData.m_HTTPS.Port +
                "/" + script;
            return urlText;
        }

        /// <summary>
        /// Marks the summary as failed and replaces any earlier error text; AllCopyThread and
        /// ProcessSendFile test m_ErrorValid to decide what happens next.
        /// </summary>
        private void SetErrorToSummary(String aError)
        {
            m_Summary.m_ErrorValid = 1;
            m_Summary.m_Error = aError;
        }

        /// <summary>
        /// Chooses where a received file goes and creates it. Returns 1 with m_ReceivedFile open,
        /// or 0 when the name is rejected or the file cannot be created. The name is uppercased
        /// first, so the comparisons with CP_CLI.IN3, WARNING.@@@ and MSG match whatever case the
        /// server sends.
        /// </summary>
        private int OpenReceivedFile(String aFileName)
        {
            String ext;

            aFileName = aFileName.ToUpper();

            // Extension without the dot, or an empty string when there is none.
            ext = Path.GetExtension(aFileName);
            if (ext == null)
                ext = "";
            else
                ext = ext.Replace(".", "");

            // Negative codes are the NCTS receives, which have no m_BiDirMap entry; for them the
            // remote folder part is empty.
            if (m_ReceivedActualPath == -1001)   // NCTS production
            {
                m_SourceFile = "";           
            }
            else if (m_ReceivedActualPath == -1002)    // NCTS Test
            {
                m_SourceFile = "";
            }
           else if (m_ReceivedActualPath == -1003)    // NCTS Delivery
            {
                m_SourceFile = "";
            }
            else
            {
                m_SourceFile = m_ConfigData.m_BiDirMap[m_ReceivedActualPath].m_FTPDir;
            }

            // m_SourceFile ends up as the remote folder plus the name, while m_ActualFileName
            // keeps the bare uppercased name that is later confirmed.
            m_SourceFile = Backslash.EnsureRight(m_SourceFile);
            m_SourceFile += aFileName;
            m_ActualFileName = aFileName;

            // Colons become underscores. Any other character reported by
            // Path.GetInvalidFileNameChars, such as a slash, or a name made only of dots, rejects
            // the file.
            aFileName = aFileName.Replace(":", "_");
            if (aFileName.Length == 0 || aFileName == "." || aFileName == ".." ||
                aFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return 0;
            }
            // For ordinary paths the kind of file decides the folder. The configuration file and
            // the warning file go to m_DefaultPath under fixed names. An extension starting with E
            // marks a delivery, which goes to m_DeliveryDir; .MSG marks a message, which goes to
            // m_MessageDir; anything else goes to m_InDir. Delivery and file targets add the
            // path's local folder from m_BiDirMap.
            if ((m_ReceivedActualPath != -1001) && (m_ReceivedActualPath != -1002) && (m_ReceivedActualPath != -1003))
            {
                if (aFileName == "CP_CLI.IN3")
                {
                    m_ReceivedType = ReceivedFileType.EConfig;
                    m_TargetFile = m_ConfigData.m_DefaultPath;
                    m_TargetFile += "cp_cli.in3";
                }
                else
                {
                    if (aFileName == "WARNING.@@@")   // Warning
                    {
                        m_ReceivedType = ReceivedFileType.EWarning;
                        m_TargetFile = m_ConfigData.m_DefaultPath;
                        m_TargetFile += "cloport.ini";
                        // Clears attributes such as read-only so that File.Create below can
                        // overwrite the existing file. This call is outside the try, so if it
                        // fails the exception passes through ProcessReceivedData to
                        // ReceiveHttpsFiles, which reports status 1.
                        File.SetAttributes(m_TargetFile, FileAttributes.Normal);
                    }
                    else
                    {                       
                        if (ext.Length > 0 && (ext[0] == 'E' || ext[0] == 'e'))
                        {
                            m_ReceivedType = ReceivedFileType.EDelivery;
                            m_TargetFile = m_ConfigData.m_DeliveryDir;
                            m_TargetFile += m_ConfigData.m_BiDirMap[m_ReceivedActualPath].m_LocalDir;
                            m_TargetFile = Backslash.EnsureRight(m_TargetFile);
                            m_TargetFile += aFileName;
                        }
                        else
                        {
                            if (ext == "MSG")
                            {
                                m_ReceivedType = ReceivedFileType.EMessage;
                                // Messages get a generated name instead of the remote one: the
                                // day, month, year, hour, minute and second of m_ReceiveNow, then
                                // the run's counter as a three-digit extension. The first message
                                // of a run ends in .000 and the third in .002.
                                m_MessageFileName = String.Format("MSG{0:00}{1:00}{2:0000}{3:00}{4:00}{5:00}.{6:000}",
                                    m_ReceiveNow.Day, m_ReceiveNow.Month, m_ReceiveNow.Year,
                                    m_ReceiveNow.Hour, m_ReceiveNow.Minute, m_ReceiveNow.Second, m_MessageCnt);
                                m_TargetFile = m_ConfigData.m_MessageDir;
                                m_TargetFile += m_MessageFileName;
                                m_MessageCnt++;
                            }
                            else
                            {
                                m_ReceivedType = ReceivedFileType.EFile;
                                m_TargetFile = m_ConfigData.m_InDir;
                                m_TargetFile += m_ConfigData.m_BiDirMap[m_ReceivedActualPath].m_LocalDir;
                                m_TargetFile = Backslash.EnsureRight(m_TargetFile);
                                m_TargetFile += aFileName;
                            }
                        }
                    }
                }
            }
            else
            {
                // NCTS receives have no delivery or message kinds: apart from the configuration
                // and warning files, everything is stored as a plain file in the folder of that
                // NCTS variant.
                if (aFileName == "CP_CLI.IN3")
                {
                    m_ReceivedType = ReceivedFileType.EConfig;
                    m_TargetFile = m_ConfigData.m_DefaultPath;
                    m_TargetFile += "cp_cli.in3";
                }
                else
                {

                    if (aFileName == "WARNING.@@@")   // Warning
                    {
                        m_ReceivedType = ReceivedFileType.EWarning;
                        m_TargetFile = m_ConfigData.m_DefaultPath;
                        m_TargetFile += "cloport.ini";
                        File.SetAttributes(m_TargetFile, FileAttributes.Normal);
                    }
                    else
                    {
                        m_ReceivedType = ReceivedFileType.EFile;
                        if (m_ReceivedActualPath == -1001)
                        {
                            m_TargetFile = m_ConfigData.m_NCTSInDir;
                        }
                        else if (m_ReceivedActualPath == -1002)
                        {
                            m_TargetFile = m_ConfigData.m_NCTSTestInDir;
                        }
                        
                        else if (m_ReceivedActualPath == -1003)
                        {
                            m_TargetFile = m_ConfigData.m_NCTSDeliveryDir;
                        }
                        m_TargetFile = Backslash.EnsureRight(m_TargetFile);
                        m_TargetFile += aFileName;
                    }
                }
            }

            // The created file stays open in m_ReceivedFile until CloseReceivedFile; File.Create
            // replaces an existing file of the same name.
            try
            {
                m_ReceivedFile = File.Create(m_TargetFile);
            }
            catch
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Writes one received line to the open file. Returns 0 for an empty Base64 line, which is
        /// skipped, and 1 when Base64 decoding fails, which drops the line. Every caller ignores
        /// the return value.
        /// </summary>
        private int ReceivedFileData(String aData, int forcebase64)
        {
            int Base64;
            int len;
            byte[] buffer;

            len = aData.Length;

            if (m_ConfigData.m_HTTPS.Base64 == "1")
            {
                Base64 = 1;
            }
            else
            {
                Base64 = 0;
            }
            // The NCTS receives pass 1 here, so their data is always decoded as Base64 whatever
            // the configuration says.
            if (forcebase64 == 1)
            {
                Base64 = 1;
            }
            if (len == 0 && Base64 == 1)
            {
                return 0;
            }

            // In Base64 mode each line is decoded on its own and written without a line break, so
            // each line must be whole Base64 groups of 4 characters; a 76-character line yields 57
            // bytes.
            if (Base64 == 1)
            {
                buffer = null;
                try
                {
                    buffer = Convert.FromBase64String(aData); 
                }
                catch
                {
                    return 1;
                }
                m_ReceivedFile.Write(buffer, 0, buffer.Length);
            }
            else
            {
                // Text mode writes the line as UTF-8 followed by CR LF, so the saved file has CR
                // LF line endings whatever the server sent, and an empty line becomes just CR LF.
                buffer = Encoding.UTF8.GetBytes(aData);
                m_ReceivedFile.Write(buffer, 0, buffer.Length);
                byte[] ba = { 13, 10 };
                m_ReceivedFile.Write(ba, 0, 2);
            }
            return 0;
        }

        /// <summary>
        /// aStatus true means the file was cut off: it is only closed, and is neither counted,
        /// logged nor confirmed. With false, the kind of file decides the bookkeeping, and every
        /// kind except the warning file is added to m_FilesForConfirm.
        /// </summary>
        private void CloseReceivedFile(bool aStatus)
        {
            String msg;
            m_ReceivedFile.Close();
            if (aStatus)
            {
                return;
            }
            switch (m_ReceivedType)
            {
            case ReceivedFileType.EConfig:
                SendMsgToLog("Uložena nová konfigurace");
                m_ConfigReceived = true;
                m_FilesForConfirm.Add(m_ActualFileName);
                break;
            // The warning file is listed among the received messages under a fixed name but is not
            // confirmed.
            case ReceivedFileType.EWarning:
                m_WarningReceived = true;
                m_Summary.m_ReceivedMessages.Add("warning.@@@");
                break;
            case ReceivedFileType.EDelivery:
                m_Summary.m_RcvValid++;
                msg = String.Format("Doručenka uložena do {0}", m_TargetFile);
                SendMsgToLog(msg);
                SendMsgToReceiveLog(m_ActualFileName, m_TargetFile);
                m_FilesForConfirm.Add(m_ActualFileName);
                break;
            case ReceivedFileType.EMessage:
                m_MessagesReceived++;
                // m_MessageCnt was already raised in OpenReceivedFile, so the logged number is one
                // higher than the file's extension: the file ending .000 is logged as message 1.
                msg = String.Format("Zprava číslo {0} uložena do {1}", m_MessageCnt, m_TargetFile);
                SendMsgToLog(msg);
                m_Summary.m_ReceivedMessages.Add(m_MessageFileName);
                m_FilesForConfirm.Add(m_ActualFileName);
                break;
            case ReceivedFileType.EFile:
                msg = String.Format("Soubor uložen do {0}", m_TargetFile);
                m_Summary.m_RcvValid++;
                m_Summary.m_RcvCount++;
                SendMsgToLog(msg);
                SendMsgToReceiveLog(m_ActualFileName, m_TargetFile);
                m_FilesForConfirm.Add(m_ActualFileName);
                break;
            }
            return;
        }

        /// <summary>
        /// Parses the XML error answer that a script sends with status 406, line by line after
        /// trimming: an XML declaration, an exact &lt;error&gt; line, a line with
        /// &lt;log&gt;...&lt;/log&gt;, an optional line with &lt;message&gt;...&lt;/message&gt;,
        /// and a line containing &lt;/error&gt;. It returns -2 for any other status, -1 when a line
        /// does not fit or the stream ends early, and 0 on success. For the lines &lt;?xml
        /// version="1.0"?&gt;, &lt;error&gt;, &lt;log&gt;L&lt;/log&gt;,
        /// &lt;message&gt;M&lt;/message&gt;, &lt;/error&gt; it logs L and sets M as the summary
        /// error.
        /// </summary>
        private int GetErrorResponse(Stream strm, int status)
        {
            String strt, errormsg, log;
            int STAT = 0;
            int start, end, length;
            bool done;
            StreamReader strmRdr;

            if (status != 406)
            {
                return -2;
            }
            done = false;
            errormsg = "";
            log = "";
            strmRdr = new StreamReader(strm);
            while (!done)
            {
                strt = strmRdr.ReadLine();
                if (strt == null)
                {
                    return -1;
                }
                strt = strt.Trim();
                switch (STAT)
                {
                case 0: // Check "<?xml version="1.0" ... "
                    // The first 19 characters must match the start of the declaration, compared
                    // case-insensitively; anything after them is not checked.
                    if (strt.Length < 19)
                    {
                        return -1;
                    }
                    if (strt.Substring(0, 19).ToLower().CompareTo("<?xml version=\"1.0\"") != 0)
                    {
                        return -1;
                    }
                    STAT = 1;
                    break;

                case 1:  // Check error tag
                    if (strt.ToLower().CompareTo("<error>") != 0)
                    {
                        return -1;
                    }
                    STAT = 2;
                    break;

                case 2: // Retrieve log tag
                    start = strt.IndexOf("<log>");
                    if (start == -1)
                    {
                        return -1;
                    }
                    // Skips the 5 characters of <log> to reach the start of the text.
                    start += 5;
                    end = strt.IndexOf("</log>");
                    if (end == -1)
                    {
                        return -1;
                    }
                    length = end - start;
                    log = strt.Substring(start, length);
                    STAT = 3;
                    break;

                case 3: // Check end of error or message tag
                    if (strt.IndexOf("</error>") != -1)
                    {
                        done = true;
                    }
                    else
                    {
                        start = strt.IndexOf("<message>");
                        if (start == -1)
                        {
                            return -1;
                        }
                        // 9 is the length of <message>.
                        start += 9;
                        end = strt.IndexOf("</message>");
                        if (end == -1)
                        {
                            return -1;
                        }
                        length = end - start;
                        errormsg = strt.Substring(start, length);
                        STAT = 4;
                    }
                    break;

                case 4: // Wait for end of error 
                    if (strt.IndexOf("</error>") != -1)
                    {
                        done = true;
                    }
                    else
                    {
                        return -1;
                    }
                    break;
                }
            }
            SendMsgToLog(log);
            if (errormsg != "")
            {
                SetErrorToSummary(errormsg);
            }
            return 0;
        }

        // Decode Multipart/Mixed received data, Save them to file 
        private int ProcessReceivedData(HttpWebResponse resp, Stream strm, String boundarystr, String endstr, String aReceivePath)
        {
            // The parser is a state machine over lines. State -1 waits for the first boundary.
            // States 1 to 4 check the part headers in fixed order: Content-Type,
            // Content-Disposition, X-File-Flags, then a blank line. State 5 copies data lines.
            // State 0 skips a part whose headers differ, up to the next boundary. The result is 1
            // when the stream ended inside a file and 0 otherwise.
            String strt, filename;
            int STAT = -1;
            bool fileIsOpen = false;
            bool done = false;
            StreamReader strmRdr;
            int Status = 0;

            filename = "";
            strmRdr = new StreamReader(strm);
            while (!done)
            {
                strt = strmRdr.ReadLine();
                if (strt == null)
                {
                    // A stream that ends while a file is open leaves that file incomplete; it is
                    // closed with status true, so it is neither counted nor confirmed.
                    if (fileIsOpen)
                    {
                        CloseReceivedFile(true);
                        Status = 1;
                        break;
                    }
                    break;
                }
                switch (STAT)
                {
                case -1:    // Wait for boundary string
                case 0:     // Skip the rest of a part whose headers differ, up to the next boundary
                    if (strt.StartsWith(boundarystr, StringComparison.Ordinal))
                    {
                        STAT = 1;
                    }
                    break;

                case 1: // Test Content - Type
                    // Header lines must match exactly, including case and spacing; a part in any
                    // other form is skipped rather than failing the whole receive.
                    if (strt != "Content-Type: application/X-Cloport")
                    {
                        STAT = 0;   // Try next file
                    }
                    else
                    {
                        STAT++;
                    }
                    break;

                case 2: // Test filename
                    if (aReceivePath.Length != 0)
                    {
                        if (!strt.StartsWith("Content-Disposition: attachment; filename=\"", StringComparison.Ordinal))
                        {
                            STAT = 0;   // Try next file
                        }
                        else
                        {
                            // With a path the name is quoted: 43 is the length of the prefix
                            // including the opening quote, and the last character, the closing
                            // quote, is dropped. Without a path the name is unquoted, and
                            // everything after the 42-character prefix is the name.
                            filename = strt.Substring(43, strt.Length - 44);
                            STAT++;
                        }
                    }
                    else
                    {
                        if (!strt.StartsWith("Content-Disposition: attachment; filename=", StringComparison.Ordinal))
                        {
                            STAT = 0;   // Try next file
                        }
                        else
                        {
                            filename = strt.Substring(42);
                            STAT++;
                        }
                    }
                    break;

                case 3: // Test flags
                    if (strt != "X-File-Flags: None")
                    {
                        STAT = 0;   // Try next file
                    }
                    else
                    {
                        STAT++;
                    }
                    break;

                case 4: // Test start flag
                    if (strt != "")
                    {
                        STAT = 0;   // Try next file
                    }
                    else
                    {
                        STAT++;
                        // State 5 runs even when the file could not be opened, so the data lines
                        // are still consumed; they are skipped, and the file is not confirmed.
                        if (OpenReceivedFile(filename) == 0)
                        {
                            fileIsOpen = false;
                        }
                        else
                        {
                            fileIsOpen = true;
                        }
                    }
                    break;

                case 5: // Read data until "<boundary>--"
                    if (!fileIsOpen && !strt.StartsWith(boundarystr, StringComparison.Ordinal))
                    {
                        break;
                    }
                    // A line shorter than the boundary string cannot be a boundary, so it is data.
                    // With boundary unique_boundary the boundary string has 17 characters, so any
                    // line of 16 or fewer is written as data.
                    if (strt.Length < boundarystr.Length)
                    {
                        // A nonempty receive path means an ordinary path, whose data mode follows
                        // the configuration; the NCTS receives, which pass an empty path, force
                        // Base64.
                        if (aReceivePath.Length != 0)
                        {
                            ReceivedFileData(strt, 0);
                        }
                        else
                        {
                            ReceivedFileData(strt, 1);
                        }
                    }
                    else
                    {
                        // A boundary line closes the current file as complete and makes the parser
                        // expect the next part's headers; the closing form, the boundary plus --,
                        // ends the parse even if more lines follow.
                        if (strt.Substring(0, boundarystr.Length) == boundarystr)
                        {
                            if (fileIsOpen)
                            {
                                CloseReceivedFile(false);
                                fileIsOpen = false;
                            }
                            STAT = 1;
                            if (strt == endstr)
                            {
                                done = true;
                            }
                        }
                        else
                        {
                            if (aReceivePath.Length != 0)
                            {
                                ReceivedFileData(strt, 0);
                            }
                            else
                            {
                                ReceivedFileData(strt, 1);
                            }
                        }
                    }
                    break;
                }
            }
            return Status;
        }

        /// <summary>
        /// GetResponse throws a WebException for an error status such as 406; its response is
        /// returned instead, so the callers can read the error answer.
        /// </summary>
        private static HttpWebResponse GetResponse(HttpWebRequest webReq)
        {
            try
            {
                return (HttpWebResponse)webReq.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw;
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>
        /// Posts an XML list of the received remote names to the confirmation script: the
        /// declaration, the user element, a path element when aPathName is not empty, and one
        /// confirmation element per name. It returns the HTTP status for 200 or 204, and 1 for any
        /// other status after parsing a possible 406 error answer. It returns 0 when no response
        /// arrives at all, because the catch leaves Status at its starting value; HttpsReceiveFiles
        /// treats 0 and 1 alike as failure.
        /// </summary>
        private int ConfirmHttpsFiles(String aName, String aPassw, String aPathName, ArrayList aFileNames)
        {
            HttpWebRequest webReq;
            HttpWebResponse webResp = null;
            int Status = 0, i;
            String str;
            Stream strm;
            Byte[] bdata;
            
            str = "";
            str += "<?xml version=\"1.0\"?>\r\n";
            str += String.Format("<user name=\"{0}\" password=\"{1}\"/>\r\n", aName, aPassw);
            if (aPathName.Length != 0)
            {
                str += "<path name=\"";
                str += aPathName;
                str += "\"/>\r\n";
            }

            if (aPathName.Length != 0)
            {
                for (i = 0; i < aFileNames.Count; i++)
                {
                    str += "<confirmation filename=\"";
                    str += (String)(aFileNames[i]);
                    str += "\">\r\n";
                }
            }
            else
            {
                for (i = 0; i < aFileNames.Count; i++)
                {
                    str += "<confirmation filename=\"";
                    str += (String)(aFileNames[i]);
                    str += "\">\r\n";
                }
            }
            // ContentLength must be the byte count of the UTF-8 body, and it is set before the
            // request stream is opened.
            bdata = Encoding.UTF8.GetBytes(str);

            webReq = CreateConfirmRequest();
            webReq.ContentType = "text/xml";
            webReq.Method = "POST";
            webReq.ContentLength = bdata.Length;

            //Getting a Http Request Stream based on e HttpWebRequest instance
            strm = webReq.GetRequestStream();

            //Writing the bytes to the Stream
            strm.Write(bdata, 0, bdata.Length);
            //Closing the Stream Object. This is very important cause unless 
            //you Close the object the request will not be sent to the server
            strm.Close();
            try
            {
                // GetResponse also returns the response for error statuses, so a 406 answer
                // reaches the parsing below instead of the catch.
                webResp = GetResponse(webReq);
                Status = (int)webResp.StatusCode;
                // Any status other than 200 or 204 counts as failure; the body is parsed only for
                // its error text.
                switch (Status)
                {
                default:
                    strm = webResp.GetResponseStream();
                    try
                    {
                        if (GetErrorResponse(strm, Status) < 0)
                        {
                            SetErrorToSummary("Nastala chyba při přenosu souborů.");
                        }
                    }
                    catch
                    {
                        Status = 1;
                    }
                    finally
                    {
                        strm.Close();
                    }
                    Status = 1;
                    break;
                case 200:
                case 204:
                    break;
                }
            }
            catch
            {
                SetErrorToSummary("Nelze potvrdit příjem souborů");
            }
            finally
            {
                if (webResp != null)
                {
                    webResp.Close();
                }
            }
            return Status;
        }

        /// <summary>
        /// Uploads one local file as a multipart/mixed POST with the boundary unique_boundary. The
        /// first part is text/xml with the user credentials; the second is application/X-Cloport
        /// with the remote name, the flags, an optional X-Target-Path header and the content.
        /// Returns 202 when the server accepts the file, 0 when the local file cannot be read, and
        /// 1 for any other status or when no response arrives; CopyLocalToHTTPS accepts only 202.
        /// </summary>
        public int SendHttpsFile(
            String aName,           // Name of the user
            String aPassw,          // User's password
            String aSource,         // Local name 
            String aTargetPath,     // Remote path
            String aTargetFile,     // Remote name suggestion - then cgi can change the name
            bool forcebase64)
        {
            HttpWebRequest webReq;
            HttpWebResponse webResp = null;
            FileStream fileRead = null;
            int Base64;
            
            int size, pos, toRead, read;
            int StatusCode;

            String rfilename = aTargetFile;         // Remote (server's side) file name
            String rpath = aTargetPath;

            String attachmentHeader;
            Byte[] bdata=null;

            rpath = Backslash.CutLeft(aTargetPath);

            attachmentHeader = "";
            attachmentHeader += "--unique_boundary\r\n";
            attachmentHeader += "Content-Type: text/xml\r\n\r\n";
            attachmentHeader += "<?xml version=\"1.0\"?>\r\n";
            attachmentHeader += String.Format("<user name=\"{0}\" password=\"{1}\"/>\r\n", aName, aPassw);
            attachmentHeader += "--unique_boundary\r\n";
            attachmentHeader += "Content-Type: application/X-Cloport\r\n";
            attachmentHeader += "Content-Disposition: attachment; filename=\"";
            attachmentHeader += rfilename;
            attachmentHeader += "\"\r\n";

            attachmentHeader += "X-File-Flags: None\r\n";
            // The header is added only when the given target path is not empty; its value is the
            // path after Backslash.CutLeft.
            if (aTargetPath.Length != 0)
            {
                attachmentHeader += "X-Target-Path: ";
                attachmentHeader += rpath;
                attachmentHeader += "\r\n";
            }
            attachmentHeader += "\r\n";

            //Open the file specified by "filename" in read mode

            fileRead = null;
            bdata = null;

            try
            {
                // The whole file is read into memory in steps of at most 1024 bytes; a 2500-byte
                // file is read as 1024, 1024 and 452 bytes.
                fileRead = File.OpenRead(aSource);   // Only allready existing - don't lock!
                bdata = new Byte[fileRead.Length];
                size = (int)fileRead.Length;
                pos = 0;
                if (size < 1024)
                {
                    toRead = size;
                }
                else
                {
                    toRead = 1024;
                }
                read = fileRead.Read(bdata, 0, toRead);
                size -= toRead;
                while (size > 0)
                {
                    pos += read;
                    if (size < 1024)
                    {
                        toRead = size;
                    }
                    else
                    {
                        toRead = 1024;
                    }
                    read = fileRead.Read(bdata, pos, toRead);
                    size -= toRead;
                }
            }
            catch (Exception)
            {
                // A missing or locked file ends the upload before any request is made.
                return 0;
            }
            finally
            {
                if (fileRead != null)
                {
                    fileRead.Close();
                }
            }

            if (m_ConfigData.m_HTTPS.Base64 == "1")
            {
                Base64 = 1;
            }
            else
            {
                Base64 = 0;
            }

            if (forcebase64)
            {
                Base64 = 1;
            }
            // Base64 content goes on one long line followed by CR LF. Text mode inserts the bytes
            // decoded as UTF-8, which are encoded to UTF-8 again when the whole body is turned
            // into bytes below.
            if (Base64 == 1)
            {
                attachmentHeader += Convert.ToBase64String(bdata);
                attachmentHeader += "\r\n";
            }
            else
            {
                attachmentHeader += Encoding.UTF8.GetString(bdata);
            }
            attachmentHeader += "\r\n--unique_boundary--\r\n";

            bdata = Encoding.UTF8.GetBytes(attachmentHeader);

            // The upload goes to the script that CreateReceiveRequest selects for the current
            // m_ScriptType.
            webReq = CreateReceiveRequest();
            webReq.ContentType = "multipart/mixed; boundary=\"unique_boundary\"";
            webReq.Method = "POST";
            webReq.ContentLength = bdata.Length;

            //Getting a Http Request Stream based on e HttpWebRequest instance
            Stream postStream;

            postStream = webReq.GetRequestStream();

            //Writing the bytes to the Stream
            postStream.Write(bdata, 0, bdata.Length);

            //Closing the Stream Object. This is very important cause unless 
            //you Close the object the request will not be sent to the server
            postStream.Close();
            webResp = null;
            try
            {
                webResp = GetResponse(webReq);
                StatusCode = (int)webResp.StatusCode;
                // 202 is the only accepted status; for any other, the error answer is parsed for
                // its text and 1 is returned.
                if (StatusCode != 202)
                {
                    Stream strm;
                    strm = webResp.GetResponseStream();
                    try
                    {
                        if (GetErrorResponse(strm, StatusCode) < 0)
                        {
                            SetErrorToSummary("Nastala chyba při přenosu souborů.");
                        }
                    }
                    catch
                    {
                        StatusCode = 1;
                    }
                    finally
                    {
                        strm.Close();
                    }
                    StatusCode = 1;
                }
            }
            catch
            {
                StatusCode = 1;    // There is no support for 202 and was thrown exception
            }
            finally
            {
                if (webResp != null)
                {
                    webResp.Close();
                }
            }
            return StatusCode;
        }

        /// <summary>
        /// Asks the server for waiting files by posting the user and, for ordinary paths, the
        /// remote path, then decodes a 200 answer with ProcessReceivedData. Returns 200 after a
        /// multipart answer has been processed, 204 when nothing is waiting, and 1 for any other
        /// status or an exception. An exception also closes a received file left open.
        /// </summary>
        public int ReceiveHttpsFiles(
            String aName,           // Name of the user
            String aPassw,          // User's password
            String aReceivePath)    // User's selective scanning from this path
        {
            String strt, boundary, boundarystr, endstr;
            ASCIIEncoding ascii = new ASCIIEncoding();
            HttpWebRequest webReq;
            HttpWebResponse webResp;
            Stream strm = null, strm1;
            int StatusCode = 0;

            webReq = null;

            // Create POST data and convert it to a byte array.
            strt = "<?xml version=\"1.0\"?>\r\n";
            strt += String.Format("<user name=\"{0}\" password=\"{1}\"/>\r\n", aName, aPassw);
            if (aReceivePath.Length != 0)
            {
                strt += String.Format("<path name=\"{0}\"/>\r\n", aReceivePath);
            }
            // ASCII encoding turns any non-ASCII character in the user, password or path into '?'.
            byte[] bdata = ascii.GetBytes(strt);

            // The request goes to the script that CreateSendRequest selects for the current
            // m_ScriptType.
            webReq = CreateSendRequest();

            // Set the http method to POST.
            webReq.Method = "POST";
            webReq.ContentType = "text/xml";

            // Set the content length of the string being posted.
            webReq.ContentLength = bdata.Length;

            //Getting a Http Request Stream based on e HttpWebRequest instance
            Stream postStream = webReq.GetRequestStream();

            //Writing the bytes to the Stream
            postStream.Write(bdata, 0, bdata.Length);

            //Closing the Stream Object. This is very important cause unless 
            //you Close the object the request will not be sent to the server
            postStream.Close();

            webResp = null;
            try
            {
                webResp = GetResponse(webReq);
                StatusCode = (int)webResp.StatusCode;
                strm = webResp.GetResponseStream();

                if (StatusCode == 200)
                {
                    String contenttype;
                    contenttype = webResp.ContentType;
                    // With a path the boundary is expected in quotes: from multipart/mixed;
                    // boundary="abc" the 27-character prefix and the closing quote are dropped,
                    // leaving abc. Any other Content-Type falls back to unique_boundary. A
                    // Content-Type shorter than the prefix makes Substring throw, which the catch
                    // turns into status 1.
                    if (aReceivePath.Length != 0)
                    {
                        if (contenttype.Substring(0, 27) == "multipart/mixed; boundary=\"")
                        {
                            boundary = contenttype.Substring(27, contenttype.Length - 28);
                        }
                        else
                        {
                            boundary = "unique_boundary";
                        }
                    }
                    else
                    {
                        if (contenttype.Substring(0, 26) == "multipart/mixed; boundary=")
                        {
                            int ind;
                            // For an unquoted boundary, the value stops at the next ';'. With no
                            // ';', it is the rest of the header.
                            ind = contenttype.IndexOf(';', 26);
                            if (ind == -1)
                            {
                                boundary = contenttype.Substring(26);
                            }
                            else
                            {
                                boundary = contenttype.Substring(26, ind - 26);
                            }
                        }
                        else
                        {
                            boundary = "unique_boundary";
                        }
                    }
                    // Each part starts with -- plus the boundary, and the last one ends with a
                    // further --, so boundary abc gives --abc and --abc--.
                    boundarystr = "--" + boundary;

                    endstr = boundarystr;
                    endstr += "--";

                    ProcessReceivedData(webResp, strm, boundarystr, endstr, aReceivePath);
                }
                else if (StatusCode == 204)
                {
                }
                else
                {
                    strm1 = webResp.GetResponseStream();
                    try
                    {
                        if (GetErrorResponse(strm1, StatusCode) < 0)
                        {
                            SetErrorToSummary("Nastala chyba při přenosu souborů.");
                        }
                    }
                    catch
                    {
                        StatusCode = 1;
                    }
                    finally
                    {
                        strm1.Close();
                    }
                    StatusCode = 1;
                }
            }
            catch
            {
                StatusCode = 1;    // There is no support for 202 and was thrown exception
                if (m_ReceivedFile != null)
                {
                    m_ReceivedFile.Close();
                }
            }
            finally
            {
                if (webResp != null)
                {
                    webResp.Close();
                }
            }
            return StatusCode;
        }
       
        /// <summary>
        /// Probes the current server with a GET of test.htm and reads the answer 1024 bytes at a
        /// time until a shorter read. Unlike the other requests it calls GetResponse directly, so
        /// an error status also throws; any exception is logged and gives false.
        /// </summary>
        public bool TestHTTPSConnection()
        {
            HttpWebRequest webReq;
            HttpWebResponse webResp = null;
            byte[] data = new byte[1024];
            Stream strm = null;
            Int32 size;

            webReq = CreateTestRequest();
        
            try
            {
                webResp = (HttpWebResponse)webReq.GetResponse();
                strm = webResp.GetResponseStream();
                size = strm.Read(data, 0, 1024);
                while (size == 1024)
                {
                    size = strm.Read(data, 0, 1024);
                }
            }
            catch (Exception ex)
            {
                SendMsgToLog("TestHTTPSConnection: " + ex.Message);
                return false;
            }
            finally
            {
                if (strm != null)
                {
                    strm.Close();
                }
                if (webResp != null)
                {
                    webResp.Close();
                }
            }
            return true;
        }
        
        /// <summary>
        /// Starts an enumeration over a snapshot of the matching files. It returns the first file's
        /// name without its folder, or an empty string when nothing matches, and sets
        /// m_FoundFileSize by opening the file; a failure to open is rethrown. The snapshot and the
        /// cursor are shared fields, so only one enumeration may run at a time, and deleting files
        /// during it does not change what it returns.
        /// </summary>
        private string FindFirstLocalFile(string aPath, string aMask)
        {
            m_findfiles = Directory.GetFiles(aPath, aMask);
            // The cursor points at the next entry to return, which is entry 1 because entry 0 is
            // returned now.
            m_actualfindfile = 1;

            if (m_findfiles.Length == 0)
            {
                return "";
            }

            String str = m_findfiles[0];
            
            FileStream strm = null;
            try
            {
                strm = File.OpenRead(str);
                m_FoundFileSize = (int)strm.Length;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (strm != null)
                {
                    strm.Close();
                }
            }
            return (Path.GetFileName(str));
        }

        /// <summary>
        /// Returns the entry at the cursor and moves the cursor on, or returns an empty string at
        /// the end. With three matches, FindFirstLocalFile returns entry 0, the following calls
        /// return entries 1 and 2, and the next one returns an empty string. It must follow
        /// FindFirstLocalFile, since the snapshot is null after FindLocalClose.
        /// </summary>
        private string FindNextLocalFile()
        {            
            if (m_actualfindfile == m_findfiles.Length)
            {
                return "";
            }

            String str = m_findfiles[m_actualfindfile];

            FileStream strm = null;

            try
            {
                strm = File.OpenRead(str);
                m_FoundFileSize = (int)strm.Length;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (strm != null)
                {
                    strm.Close();
                }
            }
            m_actualfindfile++;
            return (Path.GetFileName(str));
        }

        /// <summary>
        /// Releases the snapshot; the next enumeration must start with FindFirstLocalFile.
        /// </summary>
        private void FindLocalClose()
        {
            m_findfiles = null;
        }

        private string[] m_findfiles;

        private int m_actualfindfile;

        /// <summary>
        /// Builds the search pattern for one send path from m_CuDirMap: its local folder after
        /// Backslash.EnsureRight, its file mask, and then either the extension at aExtNum in
        /// m_SelectedExt or .* when aExtNum is -1. With mask M and extension X the pattern ends in
        /// M.X. The caller searches with it in m_OutDir.
        /// </summary>
        private String CreateSendLocalFileMask(int aPathNum, int aExtNum)
        {
            string localMask;
            localMask = Backslash.EnsureRight(m_ConfigData.m_CuDirMap[aPathNum].m_LocalDir);
            localMask += m_ConfigData.m_CuDirMap[aPathNum].m_Mask;
            if (aExtNum == -1)
            {
                localMask += ".*";
            }
            else
            {
                localMask += ".";
                localMask += m_ConfigData.m_SelectedExt[aExtNum] ;
            }
            return localMask;
        }

        /// <summary>
        /// Counts the files a send run would find by enumerating the same patterns. For each path
        /// it makes one pass per selected extension when m_ExtEnabled is set, or a single .* pass
        /// otherwise. When m_UseNCTS is set it adds every file in the NCTS and NCTS test out
        /// folders.
        /// </summary>
        private int GetFilesToSend()
        {
            int FilesToSend;
            String file;
            int i, j;

            FilesToSend = 0;
            if (m_ConfigData.m_ExtEnabled)
            {
                int pathsCnt = m_ConfigData.m_CuDirMap.Count;
                for (i = 0; i < pathsCnt; i++)
                {
                    int extsCnt = m_ConfigData.m_SelectedExt.Count;
                    for (j = 0; j < extsCnt; j++)
                    {
                        file = FindFirstLocalFile(m_ConfigData.m_OutDir,
                            CreateSendLocalFileMask(i, j));
                        while (file != "")
                        {
                            FilesToSend++;
                            file = FindNextLocalFile();
                        }
                        FindLocalClose();
                    }
                }
            }
            else
            {
                int pathsCnt = m_ConfigData.m_CuDirMap.Count;
                for (i = 0; i <pathsCnt; i++)
                {
                    file = FindFirstLocalFile(m_ConfigData.m_OutDir,
                        CreateSendLocalFileMask(i, -1));
                    while (file != "")
                    {
                        FilesToSend++;
                        file = FindNextLocalFile();
                    }
                    FindLocalClose();
                }
            }
            if (m_ConfigData.m_UseNCTS)
            {
                file = FindFirstLocalFile(m_ConfigData.m_NCTSOutDir, "*.*");
                while (file != "")
                {
                    FilesToSend++;
                    file = FindNextLocalFile();
                }
                FindLocalClose();

                file = FindFirstLocalFile(m_ConfigData.m_NCTSTestOutDir, "*.*");
                while (file != "")
                {
                    FilesToSend++;
                    file = FindNextLocalFile();
                }
                FindLocalClose();
            }
            return FilesToSend;
        }

        /// <summary>
        /// A backup with the same name already present is overwritten by the newly sent file. A
        /// failed copy returns false; that result is ignored and the backup is still logged.
        /// </summary>
        private bool CopyLocalFile()
        {
            try
            {
                File.Copy(m_SourceFile, m_TargetFile, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads m_SourceFile under the remote name in m_TargetFile. The NCTS codes send with no
        /// target path and with Base64 forced; an ordinary path sends to its m_CuDirMap remote
        /// folder with one leading slash or backslash removed. Only a 202 answer counts as success,
        /// and only then is the file written to the send logs.
        /// </summary>
        private bool CopyLocalToHTTPS(int aPathNum)
        {
            String targetpath;
            bool forcebase64;
            if ((aPathNum == -1001) || (aPathNum == -1002))
            {
                targetpath = "";
                forcebase64 = true;
            }
            else
            {
                targetpath = m_ConfigData.m_CuDirMap[aPathNum].m_FTPDir;
                if ((targetpath[0] == '/') || (targetpath[0] == '\\'))
                {
                    targetpath = targetpath.Substring(1);
                }
                forcebase64 = false;
            }
            if (SendHttpsFile(
                m_ConfigData.m_HTTPS.User, m_ConfigData.m_HTTPS.Password,
                m_SourceFile, targetpath, m_TargetFile, forcebase64) != 202)
            {
                return false;
            }
            SendMsgToSendLog(m_TargetFile, m_SourceFile);
            return true;
        }

        /// <summary>
        /// Sends one file and removes it locally. Returns 1 when the file was sent and deleted, and
        /// also when an ordinary file failed to send, so the caller moves on to the next file.
        /// Returns -1 when an NCTS file failed, which stops SendThread, and 0 when the file was
        /// sent but could not be deleted. A failure is logged and set as the summary error only if
        /// no error is set yet, but every failure raises the error count.
        /// </summary>
        private int ProcessSendFile(string aFileName, int aPathNum)
        {
            string msg;
            bool r;

            if (aPathNum == -1001)          //NCTS
            {
                m_SourceFile = m_ConfigData.m_NCTSOutDir;
            }
            else if (aPathNum == -1002)     //NCTS Test
            {
                m_SourceFile = m_ConfigData.m_NCTSTestOutDir;
            }
            else
            {
                m_SourceFile = m_ConfigData.m_OutDir;
                m_SourceFile += m_ConfigData.m_CuDirMap[aPathNum].m_LocalDir;
            }
            m_SourceFile = Backslash.EnsureRight(m_SourceFile);
            m_SourceFile += aFileName;
            // Before the upload m_TargetFile holds the bare name, used as the suggested remote
            // name.
            m_TargetFile = aFileName;

            if (aPathNum == -1001)
            {
                SetScriptType(ScriptType.ENCTS);
                r = CopyLocalToHTTPS(aPathNum);
            }
            else if (aPathNum == -1002)
            {
                SetScriptType(ScriptType.ENCTSTest);
                r = CopyLocalToHTTPS(aPathNum);
            }
            else
            {
                SetScriptType(ScriptType.ENormal);
                r = CopyLocalToHTTPS(aPathNum);
            }
            if (!r)
            {
                if (m_Summary.m_ErrorValid == 0)
                {
                    msg = String.Format("Nepodařilo se odeslat soubor {0}", m_SourceFile);
                    SendMsgToLog(msg);
                    SetErrorToSummary(String.Format("Nelze odeslat {0}", m_SourceFile));
                }
                m_Summary.m_ErrorCountValid++;
                m_Summary.m_ErrorCount++;
                if ((aPathNum == -1001) || (aPathNum == -1002))
                {
                    return -1;
                }
                return 1;
            }
            msg = String.Format("Odeslán soubor {0}", m_SourceFile);
            m_Summary.m_SendCount++;
            m_Summary.m_SendValid++;
            SendMsgToLog(msg);

            // After a successful send of an ordinary file, and only with m_BackupStart set, a copy
            // goes to m_BackupDir plus the path's local folder; m_TargetFile is reused for that
            // path.
            if ((aPathNum != -1001) && (aPathNum != -1002) &&
                (m_ConfigData.m_BackupStart == true))
            {
                m_TargetFile = m_ConfigData.m_BackupDir;
                m_TargetFile += m_ConfigData.m_CuDirMap[aPathNum].m_LocalDir;
                m_TargetFile = Backslash.EnsureRight(m_TargetFile);
                m_TargetFile += aFileName;
                CopyLocalFile();
                msg = String.Format("Provedena záloha souboru {0} do souboru {1}", m_SourceFile, m_TargetFile);
                SendMsgToLog(msg);
            }

            try
            {
                // The local file is deleted only after a successful send, so a file that failed
                // stays in place and is found again by a later transfer.
                File.Delete(m_SourceFile);
            }
            catch
            {
                msg = String.Format("Nepodařilo se vymazat soubor {0}", m_SourceFile);
                SendMsgToLog(msg);
                return 0;
            }
            msg = String.Format("Vymazán soubor {0}", m_SourceFile);
            SendMsgToLog(msg);
            return 1;
        }

        /// <summary>
        /// Receives one remote path and confirms what arrived. Returns 0 when the server answered
        /// 204, or answered 200 and the confirmation succeeded or had nothing to confirm; anything
        /// else is logged and returns 1. For example, a 200 answer with two saved files posts both
        /// names to ConfirmHttpsFiles, and a confirmation result of 1 or 0 makes the result 1.
        /// </summary>
        public int HttpsReceiveFiles(string remotepath)
        {
            int r;
            int Status = 0;
            String msg;

            // The confirmation list is per path, so names received for one path are never
            // confirmed with the next.
            m_FilesForConfirm.Clear();
            r = ReceiveHttpsFiles(m_ConfigData.m_HTTPS.User, m_ConfigData.m_HTTPS.Password, remotepath);
            if (r == 200)
            {
                int result_conf;
                if (m_FilesForConfirm.Count != 0)
                {
                    result_conf = ConfirmHttpsFiles(m_ConfigData.m_HTTPS.User, m_ConfigData.m_HTTPS.Password, remotepath, m_FilesForConfirm);
                }
                else
                {
                    result_conf = 200;
                }
                switch (result_conf)
                {
                case 200:
                case 204:
                    Status = 0;
                    break;
                default:
                    msg = String.Format("ConfirmHttpsFiles Error - Response: {0}", result_conf);
                    SendMsgToLog(msg);
                    Status = 1;
                    break;
                }
            }
            else if (r == 204)
            {
                Status = 0;
            }
            else
            {
                msg = String.Format("ReceiveHttpsFiles Error - Response: {0}", r);
                SendMsgToLog(msg);
                Status = 1;
            }
            return Status;
        }

        /// <summary>
        /// Receive run: writes a timestamp file into m_MessageDir and empties receive.log. It then
        /// receives each m_BiDirMap path when IsCloXXXConfigured allows it and, with m_UseNCTS, the
        /// NCTS production, test and delivery variants in that order. The first path that returns 1
        /// stops all later ones. AllCopyThread ignores the returned status and decides from
        /// m_Summary.m_ErrorValid.
        /// </summary>
        private int HttpsReceiveThread()
        {
            String str, path;
            int status = 0;
            int cnt, i = 0;
            

            // Resetting the counter and the stamp here keeps generated message names unique within
            // a run by their counter and ties them to this run's start time.
            m_MessageCnt = 0;
            m_ReceiveNow = DateTime.Now;
            path = m_ConfigData.m_MessageDir;
            path += "timestamp";
            StreamWriter strm = null;
            try
            {
                strm = File.CreateText(path);
                // The stamp is the day, month, four-digit year, hour, minute and second as 14
                // digits; a failure to write it is ignored.
                str = String.Format("{0:D2}{1:D2}{2:D4}{3:D2}{4:D2}{5:D2}",
                  m_ReceiveNow.Day, m_ReceiveNow.Month, m_ReceiveNow.Year,
                  m_ReceiveNow.Hour, m_ReceiveNow.Minute, m_ReceiveNow.Second);
                strm.Write(str);
            }
            catch
            {
            }
            finally
            {
                if (strm != null)
                {
                    strm.Close();
                }
            }

            StartReceiveLog();

            cnt = m_ConfigData.m_BiDirMap.Count;
            if (m_ConfigData.IsCloXXXConfigured())
            {
                SetScriptType(ScriptType.ENormal);
                for (i = 0; i < cnt; i++)
                {
                    m_ReceivedActualPath = i;
                    String localpath;
                    localpath = m_ConfigData.m_BiDirMap[i].m_FTPDir;
                    // A leading slash or backslash is removed from the remote folder before it is
                    // posted as the path.
                    if ((localpath[0] == '/') || (localpath[0] == '\\'))
                    {
                        localpath = localpath.Substring(1);
                    }
                    status = HttpsReceiveFiles(localpath);
                    if (status == 1)
                        break;
                }
            }
            if (m_ConfigData.m_UseNCTS)
            {
                if (status != 1)
                {
                    SetScriptType(ScriptType.ENCTS);
                    m_ReceivedActualPath = -1001;
                    status = HttpsReceiveFiles("");
                }
                if (status != 1)
                {
                    SetScriptType(ScriptType.ENCTSTest);
                    m_ReceivedActualPath = -1002;
                    status = HttpsReceiveFiles("");
                }
                if (status != 1)
                {
                    SetScriptType(ScriptType.ENCTSDelivery);
                    m_ReceivedActualPath = -1003;
                    status = HttpsReceiveFiles("");
                }
            }
            return status;
        }

        /// <summary>
        /// Send run: empties send.log and, when IsCloXXXConfigured allows it, sends every file in
        /// m_OutDir that matches each m_CuDirMap path's patterns. Then, with m_UseNCTS, it sends
        /// every file in the NCTS and NCTS test out folders. Only an NCTS failure, returned as -1
        /// by ProcessSendFile, stops the run; an ordinary failure is counted and the next file is
        /// tried.
        /// </summary>
        private int SendThread()
        {
            int i, j, files;
            String file;
            int status = 0;

            StartSendLog();

            files = 0;
            if (m_ConfigData.IsCloXXXConfigured())
            {
                if (m_ConfigData.m_ExtEnabled)
                {
                    int pathsCnt = m_ConfigData.m_CuDirMap.Count;
                    for (i = 0; i < pathsCnt; i++)
                    {
                        int extsCnt = m_ConfigData.m_SelectedExt.Count;
                        for (j = 0; j < extsCnt; j++)
                        {
                            file = FindFirstLocalFile(m_ConfigData.m_OutDir,
                                CreateSendLocalFileMask(i, j));
                            while (file != "")
                            {
                                files++;
                                if (ProcessSendFile(file, i) == -1)
                                {
                                    status = 1;
                                    break;
                                }
                                // Counts every file handled so far, sent or not; CalcNextTimeEvent
                                // reads it to decide whether to arm the bi schedule.
                                m_LastSendFiles = files;
                                file = FindNextLocalFile();
                            }
                            FindLocalClose();
                            if (status == 1)
                                break;
                        }
                    }
                }
                else
                {
                    int pathsCnt = m_ConfigData.m_CuDirMap.Count;
                    for (i = 0; i < pathsCnt; i++)
                    {
                        file = FindFirstLocalFile(m_ConfigData.m_OutDir,
                            CreateSendLocalFileMask(i, -1));
                        while (file != "")
                        {
                            files++;
                            if (ProcessSendFile(file, i) == -1)
                            {
                                status = 1;
                                break;
                            }
                            m_LastSendFiles = files;
                            file = FindNextLocalFile();
                        }
                        FindLocalClose();
                        if (status == 1)
                            break;
                    }
                }
            }
            if (m_ConfigData.m_UseNCTS)
            {
                // type takes the values 1001 and 1002, which are negated into the path codes -1001
                // and -1002; NCTS delivery files are not sent here.
                for (int type = 1001; type < 1003; type++)
                {
                    if (type == 1001)
                    {
                        file = FindFirstLocalFile(m_ConfigData.m_NCTSOutDir, "*.*");
                    }
                    else
                    {
                        file = FindFirstLocalFile(m_ConfigData.m_NCTSTestOutDir, "*.*");
                    }
                    while (file != "")
                    {
                        files++;
                        if (ProcessSendFile(file, -type) == -1)
                        {
                            status = 1;
                            break;
                        }
                        m_LastSendFiles = files;
                        file = FindNextLocalFile();
                    }
                    FindLocalClose();
                    if (status == 1)
                        break;
                }
            }
            return status;
        }

        /// <summary>
        /// Runs one transfer on the current thread. It sends first and receives only if sending
        /// left no error in the summary, then calls OnMyCopyThreadEnd with 0, with 1 for a send
        /// failure or with 2 for a receive failure. An exception in either phase is reported as a
        /// critical error for that phase. The return value is always 0.
        /// </summary>
        private int AllCopyThread()
        {
            m_WarningReceived = false;
            m_ConfigReceived = false;
            m_MessagesReceived = 0;
            m_TransferInProgress = true;

            // Send data
            try
            {
                SendThread();
            } catch
            {
                m_Summary.m_ErrorValid = 1;
                m_Summary.m_Error = "Kritická chyba";
                m_TransferInProgress = false;                
                OnMyCopyThreadEnd(1);
                return 0;
            }
            // Any summary error from sending, even from a single file, skips the receive phase of
            // this transfer.
            if (m_Summary.m_ErrorValid != 0)
            {
                m_TransferInProgress = false;                
                OnMyCopyThreadEnd(1);
                return 0;
            }

            // Receive data
            try
            {
                HttpsReceiveThread();
            } catch 
            {
                m_Summary.m_ErrorValid = 1;
                m_Summary.m_Error = "Kritická chyba";
                m_TransferInProgress = false;          
                OnMyCopyThreadEnd(2);
                return 0;
            }
            m_TransferInProgress = false;
            if (m_Summary.m_ErrorValid != 0)
            {
                OnMyCopyThreadEnd(2);
            }
            else
            {
                OnMyCopyThreadEnd(0);
            }
            return 0;
        }
      
        private int NextSend()
        {
            return 1;
        }

        /// <summary>
        /// Counts the files to send into m_FilesToSend, clears the summary and runs the whole
        /// transfer synchronously before returning 1.
        /// </summary>
        public int StartSend()
        {
            m_FilesToSend = GetFilesToSend();
            ResetSummary();
            AllCopyThread();
            return 1;
        }
    }
}

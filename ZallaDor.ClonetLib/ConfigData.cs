/*
 * Holds the client's settings as public fields and moves them between memory, a settings file with
 * one tag per line, and a second source read through ConfigFile. Load1 reads the file at
 * m_IniFilePathAndName through ParseFile, which splits each <tag>value</tag> line and passes it to
 * ProcessTag_Ini1. Save writes tags of the same form through the WriteTag overloads, which share
 * the m_file writer. Load23 reads cp_cli.in3 or cp_cli.in2 and copies its values in through
 * SetFromConfigFile. Load1 clears m_UseNCTS unless m_EnableNCTS is set, so Load23 has to run
 * before Load1 for NCTS use to survive. MakeSureAllPathExists creates the configured directories
 * and records failures in the per-directory error flags, which HavePathError and GetPageForError
 * read.
 */
using System;
using System.IO;
using System.Collections;

namespace ZallaDor.ClonetLib
{
    /// <summary>
    /// Every field is public, so any code can change settings between a load and a save; the
    /// methods here only load, save, copy and check them.
    /// </summary>
    public class ConfigData
    {
        /// <summary>
        /// Writer shared by Save and every WriteTag overload. It is non-null only while Save runs,
        /// so a WriteTag call outside Save would meet a null reference.
        /// </summary>
        private StreamWriter m_file;

        //Slec Data

        public int m_RASTryInterval;
		public int	m_RASTryCount;
		public bool	m_UseEmergency;
		public  string	m_RASName;

		/// <summary>
		/// Each of these eleven flags marks a directory that MakeSureAllPathExists could not
		/// create. ClearErrors resets them, HavePathError reports whether any is set, and
		/// GetPageForError maps the first one set to a page number.
		/// </summary>
		public bool		m_InDirError;
		public bool		m_OutDirError;
		public bool		m_DeliveryDirError;
		public bool		m_BackupDirError;
		public bool		m_MessageDirError;
		public bool		m_LogDirError;
		public bool		m_NCTSInDirError;
		public bool		m_NCTSOutDirError;
		public bool		m_NCTSTestInDirError;
		public bool		m_NCTSTestOutDirError;
		public bool		m_NCTSDeliveryDirError;




		public int m_Channel;

		/// <summary>
		/// Read from the usencts tag, but Load1 forces it back to false whenever m_EnableNCTS is
		/// false. When it is true, MakeSureAllPathExists also creates the NCTS directories and the
		/// CRL path.
		/// </summary>
		public bool	m_UseNCTS;

		public  string	m_InDir;
		public  string	m_OutDir;
		public  string	m_DeliveryDir;
		public  string	m_BackupDir;
		public  string	m_MessageDir;
		public  string	m_LogDir;
		public  string	m_NCTSInDir;
		public  string	m_NCTSOutDir;
		public  string	m_NCTSTestInDir;
		public  string	m_NCTSTestOutDir;
		public  string	m_NCTSDeliveryDir;
		public  string	m_NCTSCRLDir;
		/// <summary>
		/// For these two and for m_RunTimeStart and m_RunTimeEnd, only hour, minute and second are
		/// written and read back. InitToDefault and StringToCTime put them on 1 January 1999.
		/// </summary>
		public System.DateTime m_AutoTime;
		public System.DateTime m_BiTime;

		public System.DateTime	m_RunTimeStart;
		public System.DateTime	m_RunTimeEnd;
		public System.DateTime	m_RepeateTime;
		public bool		m_BackupStart;
		public bool		m_SeparateLog;
		public bool		m_UseManual;
        public bool     m_UseRAS;
		public bool		m_SendEmpty;
		public bool		m_WeekendStop;
		public bool		m_MailStart;
		public string	m_SMTP_ProfilePassword;
		public string	m_SMTP_ProfileName;

		/// <summary>
		/// m_PosibleExt is filled from the ConfigFile extension list by SetFromConfigFile.
		/// m_SelectedExt holds the values of extension tags, and Save writes it back with one tag
		/// per entry.
		/// </summary>
		public ArrayList	m_PosibleExt;
		public ArrayList	m_SelectedExt;
		public bool		m_ExtEnabled;
		public int		m_DialRetry;
		public int		m_DialTimeout;
		public int		m_FTPRetry;
		public int		m_FTPTimeout;
		public string	m_RASPrefix;
		public string	m_RASUser;
		public string	m_RASPassword;
		public string	m_RASPhone;
		public string	m_RASEmergencyPhone;
		public bool		m_RASEnableEmergency;
		public bool		m_RASOverwrite;
		public string	m_InetUser;
		public string	m_InetPassword;
		public string	m_InetPhone;
		public bool		m_EnableNCTS;
		/// <summary>
		/// m_HTTPS is the active server and the other four hold alternatives. The SetHTTPSServer
		/// methods fill m_HTTPS from one of them through Set instead of replacing the reference.
		/// </summary>
		public ServerSettings	m_HTTPS;
		public ServerSettings	m_A_HTTPS;
		public ServerSettings	m_B_HTTPS;
		public ServerSettings	m_Cloport_A_HTTPS;
		public ServerSettings	m_Cloport_B_HTTPS;
		public bool		m_EnableIWeb;
		public string	m_RunProgram;
		public string	m_CRLPath;
		/// <summary>
		/// Directory maps taken from ConfigFile; MakeSureAllPathExists appends each entry's
		/// m_LocalDir to a base directory to build the subdirectories it creates.
		/// </summary>
		public DirMapContainer	m_CuDirMap;
		public DirMapContainer	m_BiDirMap;
		public MailItemContainer	m_MailList;
        /// <summary>
        /// Full path of the tag settings file. Its first character also serves as the drive letter
        /// that createPathFromDrive puts in place of '!'.
        /// </summary>
        public string   m_IniFilePathAndName;


		public string	m_DefaultPath;
		public bool		m_UseProxy;
		public string	m_ProxyAddress;
		public string	m_ProxyPort;
		public string	m_ProxyName;
		public string	m_ProxyPassword;
		public bool		m_SendAfterStart;
		public string	m_PreConnectPath;
		public string	m_PostConnectPath;

		/// <summary>
		/// Page numbers returned by GetPageForError: 0 for the general directories and 5 for the
		/// NCTS directories.
		/// </summary>
		private const int DIRPAGE			= 0;
		private const int NCTSDIRPAGE		= 5;

        /// <summary>
        /// Allocates every list and server-settings object, so later methods can call Clear, Add,
        /// Copy and Set on them without null checks. Scalar fields keep their type defaults until a
        /// load, a copy or InitToDefault sets them.
        /// </summary>
        public ConfigData()
        {
	        m_PosibleExt	= new ArrayList();
	        m_SelectedExt	= new ArrayList();
	        m_CuDirMap	= new DirMapContainer();
	        m_BiDirMap	= new DirMapContainer();
	        m_MailList	= new MailItemContainer();

	        m_DefaultPath	= Helper.AppDir;
	        // The file name is appended to Helper.AppDir with no separator inserted, so the result
	        // is a path inside that folder only if AppDir already ends with one.
	        m_IniFilePathAndName	= m_DefaultPath;
	        m_IniFilePathAndName	+= "cp_cli.in1";
            m_HTTPS         = new ServerSettings();
            m_A_HTTPS       = new ServerSettings();
            m_B_HTTPS       = new ServerSettings();
            m_Cloport_A_HTTPS = new ServerSettings();
            m_Cloport_B_HTTPS = new ServerSettings();

        }



        /// <summary>
        /// Replaces every '!' with the first character of m_IniFilePathAndName. For example, if
        /// that path starts with D, !:\prenos\in becomes D:\prenos\in. An empty
        /// m_IniFilePathAndName makes the indexer throw.
        /// </summary>
        private string	createPathFromDrive(string path)
        {
            return(path.Replace('!',m_IniFilePathAndName[0]));
        }

        /// <summary>
        /// Checks the flags in a fixed order and returns the page of the first one set, so a
        /// general directory error wins over an NCTS one. With no flag set it still returns
        /// DIRPAGE, so a result of 0 alone does not show that an error exists; HavePathError tells
        /// that.
        /// </summary>
        private int	GetPageForError()
        {
            if(m_InDirError)
                return DIRPAGE;
            if(m_OutDirError)
                return DIRPAGE;
            if(m_DeliveryDirError)
                return DIRPAGE;
            if(m_BackupDirError)
                return DIRPAGE;
            if(m_MessageDirError)
                return DIRPAGE;
            if(m_LogDirError)
                return DIRPAGE;
            if(m_NCTSInDirError)
                return NCTSDIRPAGE;
            if(m_NCTSOutDirError)
                return NCTSDIRPAGE;
            if(m_NCTSTestInDirError)
                return NCTSDIRPAGE;
            if(m_NCTSTestOutDirError)
                return NCTSDIRPAGE;
            if(m_NCTSDeliveryDirError)
                return NCTSDIRPAGE;

            return DIRPAGE;
        }

        /// <summary>
        /// True when any of the eleven directory error flags is set; MakeSureAllPathExists uses it
        /// to turn flagged failures into a false result.
        /// </summary>
        private  bool HavePathError()
        {
            if(m_InDirError)
                return true;
            if(m_OutDirError)
                return true;
            if(m_DeliveryDirError)
                return true;
            if(m_BackupDirError)
                return true;
            if(m_MessageDirError)
                return true;
            if(m_LogDirError)
                return true;
            if(m_NCTSInDirError)
                return true;
            if(m_NCTSOutDirError)
                return true;
            if(m_NCTSTestInDirError)
                return true;
            if(m_NCTSTestOutDirError)
                return true;
            if(m_NCTSDeliveryDirError)
                return true;
            return false;
        }


        /// <summary>
        /// Resets every directory error flag. MakeSureAllPathExists calls it first, so flags from
        /// an earlier check do not linger into the new result.
        /// </summary>
        private  void ClearErrors()
        {
            m_InDirError = false;
            m_OutDirError =false;
            m_DeliveryDirError =false;
            m_BackupDirError =false;
            m_MessageDirError =false;
            m_LogDirError =false;
            m_NCTSInDirError =false;
            m_NCTSOutDirError =false;
            m_NCTSTestInDirError =false;
            m_NCTSTestOutDirError =false;
            m_NCTSDeliveryDirError =false;
        }

        /// <summary>
        /// Overwrites the settings file with one &lt;tag&gt;value&lt;/tag&gt; line per setting.
        /// File.CreateText truncates any existing file, so a failure midway leaves only the lines
        /// written so far. Any exception makes it return false, and the finally block closes the
        /// writer and clears m_file in every case.
        /// </summary>
        private  bool Save()
        {
	        m_file = null;

	        try
	        {
		        m_file = File.CreateText(m_IniFilePathAndName);
		        WriteTag("channel",m_Channel);
		        WriteTag("usencts",m_UseNCTS);
		        WriteTag("out_dir",m_OutDir);
		        WriteTag("in_dir",m_InDir);
		        WriteTag("delivery_dir",m_DeliveryDir);
		        WriteTag("backup_dir",m_BackupDir);
		        WriteTag("message_dir",m_MessageDir);
		        WriteTag("log_dir",m_LogDir);
		        WriteTag("backup_start",m_BackupStart);
		        WriteTag("separatelog",m_SeparateLog);
		        WriteTag("send_empty",m_SendEmpty);
		        WriteTag("ras_prefix",m_RASPrefix);
		        WriteTag("ras_name",m_RASName);
		        WriteTag("ras_trycount",m_RASTryCount);
		        WriteTag("ras_tryinterval",m_RASTryInterval);
		        WriteTag("use_emergency",m_UseEmergency);
		        WriteTag("use_ras",m_UseRAS);
		        WriteTag("use_manual",m_UseManual);
		        WriteTag("auto_time",m_AutoTime);
		        WriteTag("bi_time",m_BiTime);

		        WriteTag("run_time_start",m_RunTimeStart);
		        WriteTag("run_time_end",m_RunTimeEnd);
		        WriteTag("weekend_stop",m_WeekendStop);
		        WriteTag("mail_start",m_MailStart);
		        WriteTag("mail_profile",m_SMTP_ProfileName);
		        WriteTag("mail_password",m_SMTP_ProfilePassword);


		        // Each mail entry becomes one mail_send line: the address, then four flags for
		        // send, receive, error and message, each written ",X" when set and ",-" otherwise.
		        // For example, an entry set only for send and error is written as addr,X,-,X,-,
		        // which is the five-part form ProcessSendMail reads back.
		        string	mailaddr;
		        int		i;
		        int		count;

		        count	= m_MailList.Count;
		        for(i=0;i<count;i++)
		        {
			        mailaddr	= m_MailList[i].m_Address;

			        if(true == m_MailList[i].m_OnSend)
				        mailaddr	+= ",X";
			        else
				        mailaddr	+= ",-";

			        if(true == m_MailList[i].m_OnRcv)
				        mailaddr	+= ",X";
			        else
				        mailaddr	+= ",-";

			        if(true == m_MailList[i].m_OnError)
				        mailaddr	+= ",X";
			        else
				        mailaddr	+= ",-";

			        if(true == m_MailList[i].m_OnMessage)
				        mailaddr	+= ",X";
			        else
				        mailaddr	+= ",-";

			        WriteTag("mail_send",mailaddr);
		        }

		        // Each selected extension gets its own extension line; on load every such line is
		        // appended in turn, so the list order is kept.
		        count	= m_SelectedExt.Count;
		        for(i=0;i<count;i++)
		        {
			        WriteTag("extension",(string)m_SelectedExt[i]);
		        }
		        WriteTag("extension_start",m_ExtEnabled);
		        WriteTag("useproxy",m_UseProxy);
		        WriteTag("proxy_addr",m_ProxyAddress);
		        WriteTag("proxy_port",m_ProxyPort);
		        WriteTag("proxy_user",m_ProxyName);
		        WriteTag("proxy_password",m_ProxyPassword);
		        WriteTag("ncts_out_dir",m_NCTSOutDir);
		        WriteTag("ncts_in_dir",m_NCTSInDir);
		        WriteTag("ncts_testout_dir",m_NCTSTestOutDir);
		        WriteTag("ncts_testin_dir",m_NCTSTestInDir);
		        WriteTag("ncts_delivery_dir",m_NCTSDeliveryDir);
		        WriteTag("sendafterstart",m_SendAfterStart);
		        WriteTag("pre_run_prg",m_PreConnectPath);
		        WriteTag("post_run_prg",m_PostConnectPath);
	        }
	        catch(Exception)
	        {
		        return false;
	        }
	        finally
	        {
		        if(null!=m_file)
		        {
			        m_file.Close();
			        m_file = null;
		        }
	        }

	        return true;
        }

        /// <summary>
        /// Uses string.CompareTo, which compares under the current culture, and treats a result of
        /// 0 as a match; a null aTag would throw.
        /// </summary>
        private bool TESTTAG(string aTag,string x)
        {
	        if(0 == aTag.CompareTo(x))
		        return true;
	        return false;
        }

        /// <summary>
        /// Maps one tag name to its field and converts the text by the field's type. It returns
        /// true when the tag is recognised and false for any unknown tag, which ParseFile treats as
        /// an error on that line. Numeric and time conversions can throw on bad text, and that
        /// exception reaches Load1.
        /// </summary>
        private bool ProcessTag_Ini1(string aTag,string aData)
        {

	        if(TESTTAG(aTag,"out_dir"))
	        {
		        m_OutDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"in_dir"))
	        {
		        m_InDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"delivery_dir"))
	        {
		        m_DeliveryDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"backup_dir"))
	        {
		        m_BackupDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"message_dir"))
	        {
		        m_MessageDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"log_dir"))
	        {
		        m_LogDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"ras_prefix"))
	        {
		        m_RASPrefix = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"ras_name"))
	        {
		        m_RASName = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"mail_profile"))
	        {
		        m_SMTP_ProfileName = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"mail_password"))
	        {
		        m_SMTP_ProfilePassword = aData;
		        return true;
	        }


	        //Int values follows

	        if(TESTTAG(aTag,"channel"))
	        {
		        // StringToInt uses Convert.ToInt32, so non-numeric text throws FormatException
		        // instead of returning false.
		        m_Channel = StringToInt(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"usencts"))
	        {
		        m_UseNCTS = StringToBOOL(aData);
		        return true;
	        }

	        if(TESTTAG(aTag,"ras_trycount"))
	        {
		        m_RASTryCount = StringToInt(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"ras_tryinterval"))
	        {
		        m_RASTryInterval = StringToInt(aData);
		        return true;
	        }


	        //Bool values follows

	        if(TESTTAG(aTag,"backup_start"))
	        {
		        m_BackupStart = StringToBOOL(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"separatelog"))
	        {
		        m_SeparateLog = StringToBOOL(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"send_empty"))
	        {
		        m_SendEmpty = StringToBOOL(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"use_ras"))
	        {
		        m_UseRAS = StringToBOOL(aData);
		        return true;
	        }

	        if(TESTTAG(aTag,"use_emergency"))
	        {
		        m_UseEmergency = StringToBOOL(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"use_manual"))
	        {
		        m_UseManual = StringToBOOL(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"weekend_stop"))
	        {
		        m_WeekendStop = StringToBOOL(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"mail_start"))
	        {
		        m_MailStart = StringToBOOL(aData);
		        return true;
	        }
	        if(TESTTAG(aTag,"extension_start"))
	        {
		        m_ExtEnabled = StringToBOOL(aData);
		        return true;
	        }

	        // The MailItem is added to m_MailList whatever ProcessSendMail found, and its out flag
	        // becomes the result. That flag is true only for a well-formed entry, so a malformed
	        // entry still adds an item and also stops the parse.
	        if(TESTTAG(aTag,"mail_send"))
	        {
		        bool z;

		        m_MailList.Add(ProcessSendMail(aData, out z));
		        return z;
	        }

	        // Each extension line appends, so repeated tags give several entries, and nothing here
	        // clears the list first.
	        if(TESTTAG(aTag,"extension"))
	        {
		        m_SelectedExt.Add(aData);
		        return true;
	        }

	        //Time data follows

	        if(TESTTAG(aTag,"auto_time"))
	        {
		        // StringToCTime keeps only the time of day; text not in HH:MM:SS form gives
		        // midnight.
		        m_AutoTime = StringToCTime(aData);
		        return true;
	        }

	        if(TESTTAG(aTag,"bi_time"))
	        {
		        m_BiTime = StringToCTime(aData);
		        return true;
	        }

	        if(TESTTAG(aTag,"run_time_start"))
	        {
		        m_RunTimeStart = StringToCTime(aData);
		        return true;
	        }

	        if(TESTTAG(aTag,"run_time_end"))
	        {
		        m_RunTimeEnd = StringToCTime(aData);
		        return true;
	        }

	        //NEW INI

	        if(TESTTAG(aTag,"useproxy"))
	        {
		        m_UseProxy = StringToBOOL(aData);
		        return true;
	        }

	        if(TESTTAG(aTag,"proxy_addr"))
	        {
		        m_ProxyAddress = aData;
		        return true;
	        }

	        if(TESTTAG(aTag,"proxy_port"))
	        {
		        m_ProxyPort = aData;
		        return true;
	        }

	        if(TESTTAG(aTag,"proxy_user"))
	        {
		        m_ProxyName = aData;
		        return true;
	        }

	        if(TESTTAG(aTag,"proxy_password"))
	        {
		        m_ProxyPassword = aData;
		        return true;
	        }

	        if(TESTTAG(aTag,"ncts_out_dir"))
	        {
		        m_NCTSOutDir = aData;
		        return true;
	        }

	        if(TESTTAG(aTag,"ncts_in_dir"))
	        {
		        m_NCTSInDir = aData;
		        return true;
	        }

	        if(TESTTAG(aTag,"ncts_testout_dir"))
	        {
		        m_NCTSTestOutDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"ncts_testin_dir"))
	        {
		        m_NCTSTestInDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"ncts_delivery_dir"))
	        {
		        m_NCTSDeliveryDir = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"pre_run_prg"))
	        {
		        m_PreConnectPath = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"post_run_prg"))
	        {
		        m_PostConnectPath = aData;
		        return true;
	        }
	        if(TESTTAG(aTag,"sendafterstart"))
	        {
		        m_SendAfterStart = StringToBOOL(aData);
		        return true;
	        }

            return false;
        }

       
        /// <summary>
        /// Sets the settings held in the tag file to built-in values; Load1 calls it when the file
        /// cannot be opened or parsing throws. Directory defaults are built from the drive letter
        /// of the settings file path, and the extension and mail lists are emptied.
        /// </summary>
        private void InitToDefault()
        {
	        m_InDir = createPathFromDrive("!:\\prenos\\in");
	        m_OutDir = createPathFromDrive("!:\\prenos\\out");
	        m_LogDir = createPathFromDrive("!:\\prenos\\log");
	        m_BackupDir = createPathFromDrive("!:\\prenos\\backup");
	        m_DeliveryDir = createPathFromDrive("!:\\prenos\\delivery");
	        m_MessageDir = createPathFromDrive("!:\\prenos\\message");
	        m_NCTSInDir = createPathFromDrive("!:\\ncts\\In");
	        m_NCTSOutDir = createPathFromDrive("!:\\ncts\\Out");
	        m_NCTSTestInDir = createPathFromDrive("!:\\ncts\\TestIn");
	        m_NCTSTestOutDir = createPathFromDrive("!:\\ncts\\TestOut");
	        m_NCTSDeliveryDir = createPathFromDrive("!:\\ncts\\Delivery");
	        m_NCTSCRLDir = createPathFromDrive("!:\\ncts\\CRL");
	        m_CRLPath = createPathFromDrive("!:\\crl");

	        m_BackupStart = false;
	        m_SeparateLog = false;
	        m_PosibleExt.Clear();
	        m_SelectedExt.Clear();
	        m_ExtEnabled = false;
	        m_MailList.Clear();
	        m_MailStart = false;
	        m_SMTP_ProfileName = "";					
	        m_SMTP_ProfilePassword = "";				
	        m_UseNCTS = false;
  
	        // A fixed date is used because only the time of day is saved. The defaults are 00:30
	        // for m_AutoTime, 00:20 for m_BiTime, and a run window from 07:00 to 15:30.
	        m_AutoTime = new DateTime(1999,1,1,0,30,0);
	        m_BiTime = new DateTime(1999,1,1,0,20,0);
	        m_RunTimeStart = new DateTime(1999,1,1,7,0,0);
	        m_RunTimeEnd = new DateTime(1999,1,1,15,30,0);

	        m_WeekendStop = false;
	        m_UseRAS = false;
	        m_SendEmpty = false;
	        m_RASPrefix = "";
	        m_RASName = "";
	        m_RASTryInterval = 2;
	        m_RASTryCount = 2;
	        m_UseManual = true;
	        m_UseEmergency = false;

	        m_UseProxy = false;		//NEW INI
	        m_ProxyAddress = "";		//NEW INI
	        m_ProxyPort = "";			//NEW INI
	        m_ProxyName = "";			//NEW INI
	        m_ProxyPassword = "";		//NEW INI
	        m_SendAfterStart = true;	//NEW INI
	        m_PreConnectPath = "";		//NEW INI
	        m_PostConnectPath = "";		//NEW INI
        }

        /// <summary>
        /// Writes one line as &lt;tag&gt;data&lt;/tag&gt;, the exact shape ParseFile expects back.
        /// The other overloads differ only in how they turn the value into text.
        /// </summary>
        private void WriteTag(string aTag,string aData)
        {
	        m_file.Write("<");
	        m_file.Write(aTag);
	        m_file.Write(">");
	        m_file.Write(aData);
	        m_file.Write("</");
	        m_file.Write(aTag);
	        m_file.WriteLine(">");
        }

        /// <summary>
        /// Booleans are written as 1 or 0, which StringToBOOL reads back as true and false.
        /// </summary>
        private void WriteTag(string aTag,bool aData)
        {
	        m_file.Write("<");
	        m_file.Write(aTag);
	        m_file.Write(">");
	        if(true == aData)
		        m_file.Write("1");
	        else
		        m_file.Write("0");
	        m_file.Write("</");
	        m_file.Write(aTag);
	        m_file.WriteLine(">");
        }

        /// <summary>
        /// Writes only the time of day, each part padded to two digits, so 7:05:00 becomes
        /// 07:05:00. That is the exact eight-character form StringToCTime accepts.
        /// </summary>
        private void WriteTag(string aTag,System.DateTime aData)
        {
	        string	time;
	        time = string.Format("{0:00}:{1:00}:{2:00}",
						        aData.Hour,aData.Minute,aData.Second);
	        m_file.Write("<");
	        m_file.Write(aTag);
	        m_file.Write(">");
	        m_file.Write(time);
	        m_file.Write("</");
	        m_file.Write(aTag);
	        m_file.WriteLine(">");
        }

        /// <summary>
        /// Writes the number in decimal for StringToInt to read back.
        /// </summary>
        private void WriteTag(string aTag,int aData)
        {
	        string	data;
	        data = string.Format("{0}",aData);
	        m_file.Write("<");
	        m_file.Write(aTag);
	        m_file.Write(">");
	        m_file.Write(data);
	        m_file.Write("</");
	        m_file.Write(aTag);
	        m_file.WriteLine(">");
        }

        /// <summary>
        /// Only a string of exactly one character can be true. "0" gives false and any other single
        /// character, such as "1" or "X", gives true. Empty or longer text such as "10" gives
        /// false, and null throws.
        /// </summary>
        private bool StringToBOOL(string aStr)
        {

	        if(1 != aStr.Length)
		        return false;
	        if("0"==aStr.Substring(0,1))
		        return false;
	        return true;

        }

        /// <summary>
        /// Parses HH:MM:SS into a DateTime on 1 January 1999; for example, "07:05:30" gives
        /// 07:05:30. Text of another length, or without colons at positions 2 and 5, returns
        /// midnight. Non-numeric parts throw FormatException, and an hour above 23 or a minute or
        /// second above 59 makes the DateTime constructor throw.
        /// </summary>
        private System.DateTime StringToCTime(string aStr)
        {
	        int		hour;
	        int		minute;
	        int		second;

	        if(8 != aStr.Length)
		        return new System.DateTime(1999,1,1,0,0,0);
	        if((':'!=aStr[2])||(':'!=aStr[5]))
		        return new System.DateTime(1999,1,1,0,0,0);

	        hour = Convert.ToInt32(aStr.Substring(0,2));
	        minute = Convert.ToInt32(aStr.Substring(3,2));
	        second = Convert.ToInt32(aStr.Substring(6,2));

	        return new System.DateTime(1999,1,1,hour,minute,second);
        }

        /// <summary>
        /// Convert.ToInt32 throws FormatException for non-numeric text and OverflowException
        /// outside the int range, and returns 0 for a null string.
        /// </summary>
        private int StringToInt(string aStr)
        {
	        return(Convert.ToInt32(aStr));
        }

        /// <summary>
        /// True only when the active m_HTTPS has a non-empty receive, send and confirm script. The
        /// answer depends on which server settings were last copied into m_HTTPS.
        /// </summary>
        public bool IsCloXXXConfigured()
        {
	        if(0 == m_HTTPS.ReceiveScript.Length)
		        return false;
	        if(0 == m_HTTPS.SendScript.Length)
		        return false;
	        if(0 == m_HTTPS.ConfirmScript.Length)
		        return false;

	        return true;
        }

        /// <summary>
        /// Parses a mail_send value of the form address,flag,flag,flag,flag. It needs exactly five
        /// comma-separated parts and a non-empty address, so an address containing a comma is
        /// rejected. A flag counts as set only if it is X after trimming, so "a@b, X,-,-,X" sets
        /// send and message. aError ends true only when the whole entry parsed; otherwise a fresh
        /// MailItem comes back with aError false.
        /// </summary>
        private MailItem ProcessSendMail(string aData,out bool aError)
        {

	        aError = false;
	        MailItem em = new MailItem();
	        string[] parts = aData.Split(',');
	        if (parts.Length != 5) return em;
	        if (parts[0].Length == 0) return em;
	        em.m_Address = parts[0];
	        if (parts[1].Trim() == "X")
		        em.m_OnSend = true;
	        else
		        em.m_OnSend = false;
	        if (parts[2].Trim() == "X")
		        em.m_OnRcv = true;
	        else
		        em.m_OnRcv = false;
	        if (parts[3].Trim() == "X")
		        em.m_OnError = true;
	        else
		        em.m_OnError = false;
	        if (parts[4].Trim() == "X")
		        em.m_OnMessage = true;
	        else
		        em.m_OnMessage = false;
	        aError = true;

	        return em;
	
        }

        /// <summary>
        /// m_HTTPS keeps the same object, and its contents are set from server A through Set.
        /// </summary>
        public void SetHTTPSServerA()
        {
	        m_HTTPS.Set(m_A_HTTPS);
        }

        public void SetHTTPSServerB()
        {
	        m_HTTPS.Set(m_B_HTTPS);
        }

        /// <summary>
        /// Like SetHTTPSServerA, but takes the Cloport A settings.
        /// </summary>
        private void SetCloportHTTPSServerA()
        {
	        m_HTTPS.Set(m_Cloport_A_HTTPS);
        }

        private void SetCloportHTTPSServerB()
        {
	        m_HTTPS.Set(m_Cloport_B_HTTPS);
        }


        /// <summary>
        /// Copies values read by ConfigFile into this object, converting string flags through
        /// StringToBOOL. It fills the four server slots from the file and makes server A active.
        /// The extension list and both directory maps are cleared and refilled, so earlier entries
        /// do not remain.
        /// </summary>
        private void SetFromConfigFile(ConfigFile aCfgFile)
        {
	        m_RASUser		= aCfgFile.m_RASUser;
	        m_RASPassword	= aCfgFile.m_RASPassword;
	        m_RASPhone		= aCfgFile.m_RASPhone;
	        m_RASEmergencyPhone = aCfgFile.m_RASEmergencyPhone;
	        m_RASEnableEmergency= StringToBOOL(aCfgFile.m_RASEmergencyEnable);
	        m_RASOverwrite	    = StringToBOOL(aCfgFile.m_RASOverwrite);
	        m_InetUser		= aCfgFile.m_InetUser;
	        m_InetPassword	= aCfgFile.m_InetPassword;
	        m_InetPhone		= aCfgFile.m_InetPhone;
	        m_EnableNCTS	= StringToBOOL(aCfgFile.m_EnableNCTS);
	        // The file's plain m_HTTPS entry fills slot A, and its m_Cloport_HTTPS entry fills the
	        // Cloport A slot.
	        m_A_HTTPS.Set(aCfgFile.m_HTTPS);
	        m_B_HTTPS.Set(aCfgFile.m_B_HTTPS);
	        m_Cloport_A_HTTPS.Set(aCfgFile.m_Cloport_HTTPS);
	        m_Cloport_B_HTTPS.Set(aCfgFile.m_Cloport_B_HTTPS);

	        // Server A becomes the active server each time these settings are taken in, replacing
	        // any earlier choice of B.
	        SetHTTPSServerA();

	        m_EnableIWeb    = StringToBOOL(aCfgFile.m_IWebEnabled);
	        m_RunProgram    = aCfgFile.m_RunProgram;
	        // This replaces the CRL path that InitToDefault built from the drive letter.
	        m_CRLPath       = aCfgFile.m_CRLPath;
            
	        int		i;
	        int		count;

	        m_PosibleExt.Clear();
	        count = aCfgFile.m_Extensions.Count;
	        for(i=0 ; i<count ; i++)
	        {
		        m_PosibleExt.Add(aCfgFile.m_Extensions[i]);
	        }

	        m_CuDirMap.Clear();
	        count = aCfgFile.m_CuDirMap.Count;
	        for(i=0 ; i<count ; i++)
	        {
		        m_CuDirMap.Add(aCfgFile.m_CuDirMap[i]);
	        }

	        m_BiDirMap.Clear();
	        count = aCfgFile.m_BiDirMap.Count;
	        for(i=0 ; i<count ; i++)
	        {
		        m_BiDirMap.Add(aCfgFile.m_BiDirMap[i]);
	        }
        }

        /// <summary>
        /// Copies settings from another ConfigData. Plain and string fields are assigned, and
        /// server settings go through Set into this object's own instances. The containers use
        /// Copy, and the extension lists are cleared and refilled with AddRange, so each object
        /// keeps its own ArrayList instances.
        /// </summary>
        private void SetFrom(ConfigData aIn)
        {
	        m_RASTryInterval	= aIn.m_RASTryInterval;
	        m_RASTryCount		= aIn.m_RASTryCount;
	        m_UseEmergency	= aIn.m_UseEmergency;
	        m_RASName		= aIn.m_RASName;
	        m_Channel		= aIn.m_Channel;
	        m_UseNCTS		= aIn.m_UseNCTS;
	        m_InDir			= aIn.m_InDir;
	        m_OutDir		= aIn.m_OutDir;
	        m_DeliveryDir	= aIn.m_DeliveryDir;
	        m_BackupDir		= aIn.m_BackupDir;
	        m_MessageDir	= aIn.m_MessageDir;
	        m_LogDir		= aIn.m_LogDir;
	        m_NCTSInDir		= aIn.m_NCTSInDir;
	        m_NCTSOutDir	= aIn.m_NCTSOutDir;
	        m_NCTSTestInDir	= aIn.m_NCTSTestInDir;
	        m_NCTSTestOutDir= aIn.m_NCTSTestOutDir;
	        m_NCTSDeliveryDir = aIn.m_NCTSDeliveryDir;
	        m_NCTSCRLDir	= aIn.m_NCTSCRLDir;
	        m_AutoTime		= aIn.m_AutoTime;
	        m_BiTime		= aIn.m_BiTime;

	        m_RunTimeStart	= aIn.m_RunTimeStart;
	        m_RunTimeEnd	= aIn.m_RunTimeEnd;
	        m_RepeateTime	= aIn.m_RepeateTime;
	        m_BackupStart	= aIn.m_BackupStart;
	        m_SeparateLog	= aIn.m_SeparateLog;
	        m_UseManual		= aIn.m_UseManual;
            m_UseRAS		= aIn.m_UseRAS;
	        m_SendEmpty		= aIn.m_SendEmpty;
	        m_WeekendStop	= aIn.m_WeekendStop;
	        m_MailStart		= aIn.m_MailStart;
	        m_SMTP_ProfilePassword = aIn.m_SMTP_ProfilePassword;
	        m_SMTP_ProfileName = aIn.m_SMTP_ProfileName;


	        m_ExtEnabled	= aIn.m_ExtEnabled;
	        m_DialRetry		= aIn.m_DialRetry;
	        m_DialTimeout	= aIn.m_DialTimeout;
	        m_FTPRetry		= aIn.m_FTPRetry;
	        m_FTPTimeout	= aIn.m_FTPTimeout;
	        m_RASPrefix		= aIn.m_RASPrefix;
	        m_RASUser		= aIn.m_RASUser;
	        m_RASPassword	= aIn.m_RASPassword;
	        m_RASPhone		= aIn.m_RASPhone;
	        m_RASEmergencyPhone	= aIn.m_RASEmergencyPhone;
	        m_RASEnableEmergency = aIn.m_RASEnableEmergency;
	        m_RASOverwrite	= aIn.m_RASOverwrite;
	        m_InetUser		= aIn.m_InetUser;
	        m_InetPassword	= aIn.m_InetPassword;
	        m_InetPhone		= aIn.m_InetPhone;
	        m_EnableNCTS	= aIn.m_EnableNCTS;
	        m_HTTPS.Set(aIn.m_HTTPS);
	        m_A_HTTPS.Set(aIn.m_A_HTTPS);
	        m_B_HTTPS.Set(aIn.m_B_HTTPS);
	        m_Cloport_A_HTTPS.Set(aIn.m_Cloport_A_HTTPS);
	        m_Cloport_B_HTTPS.Set(aIn.m_Cloport_B_HTTPS);
	        m_EnableIWeb	= aIn.m_EnableIWeb;
	        m_RunProgram	= aIn.m_RunProgram;
	        m_CRLPath		= aIn.m_CRLPath;
	        m_IniFilePathAndName = aIn.m_IniFilePathAndName;
	        m_DefaultPath	= aIn.m_DefaultPath;
	        m_UseProxy		= aIn.m_UseProxy;
	        m_ProxyAddress	= aIn.m_ProxyAddress;
	        m_ProxyPort		= aIn.m_ProxyPort;
	        m_ProxyName		= aIn.m_ProxyName;
	        m_ProxyPassword	= aIn.m_ProxyPassword;
	        m_SendAfterStart	= aIn.m_SendAfterStart;
	        m_PreConnectPath	= aIn.m_PreConnectPath;
	        m_PostConnectPath	= aIn.m_PostConnectPath;

	        m_CuDirMap.Copy(aIn.m_CuDirMap);
	        m_BiDirMap.Copy(aIn.m_BiDirMap);
	        m_MailList.Copy(aIn.m_MailList);

	        m_PosibleExt.Clear();
	        m_PosibleExt.AddRange(aIn.m_PosibleExt);
	        m_SelectedExt.Clear();
	        m_SelectedExt.AddRange(aIn.m_SelectedExt);

        }

        /// <summary>
        /// Reads the file line by line, accepts only lines of the form
        /// &lt;tag&gt;value&lt;/tag&gt;, and passes each tag and value to ProcessTag_Ini1. It stops
        /// at the first bad line and returns false, with errline set to that line's 1-based number,
        /// or -1 if a Substring call throws. Values from earlier lines have already been applied at
        /// that point. At end of file it returns true.
        /// </summary>
        private bool ParseFile(StreamReader aFile, out int errline, int aProcFuncType)
        {
	        String line;
	        String tag;
	        String data;
	        int st,stt,et,ett;
	        int i;
	        int linecount = 0;
	        errline = -1;

	        while(null != (line = aFile.ReadLine()))
	        {
		        // st is where the tag name starts, stt where it ends, et where the closing tag
		        // name starts and ett where it ends; -1 means not found yet.
		        st  = -1;
		        stt = -1;
		        et  = -1;
		        ett = -1;

		        linecount++;
		        int length = line.Length;

		        // An empty line makes line[0] throw IndexOutOfRangeException, which Load1 catches.
		        if('<' != line[0])
		        {
			        errline = linecount;
			        return false;
		        }
		        if('>' != line[line.Length-1])
		        {
			        errline = linecount;
			        return false;
		        }
		        st = 1;
		        // Scans from the character after the opening '<'. The first '>' ends the opening
		        // tag, a later '<' marks the closing tag, a '/' right after it is stepped over,
		        // and the last '>' ends the closing tag name.
		        for(i=1 ; i<length ; i++)
		        {
			        switch(line[i])
			        {
			        // A '<' before the opening tag has closed is an error. Otherwise et moves just
			        // past it, so a '<' inside the value is replaced by any later one.
			        case '<':
				        if(-1 == stt)
				        {
					        errline = linecount;
					        return false;
				        }
				        et = i+1;
				        break;
			        // The first '>' ends the tag name unless it is the line's last character,
			        // which would leave no closing tag. A later '>' needs a '<' before it, so a
			        // '>' in the value ahead of any '<' fails the line.
			        case '>':
				        if(-1 == stt)
				        {
					        if((length-1)==i)
					        {
						        errline = linecount;
						        return false;
					        };
					        stt = i-1;
				        }
				        else
				        {
					        if(-1 == et)
					        {
						        errline = linecount;
						        return false;
					        }
					        ett = i-1;
				        }
				        break;
			        // A '/' may appear in the value. Once a '<' has been seen, the '/' must come
			        // right after it, and et then steps past it so the closing name starts after
			        // '</'.
			        case '/':
				        if(-1 == stt)
				        {
					        errline = linecount;
					        return false;
				        }
				        if(-1 != et)
				        {
					        if(et != i)
					        {
						        errline = linecount;
						        return false;
					        }
					        et++;
				        }
				        break;
			        default:
				        break;
			        }
		        }
		        // All four positions must have been found before the tag and the closing name are
		        // cut out.
		        if((-1==st)||(-1==stt)||(-1==et)||(-1==ett))
		        {
			        errline = linecount;
			        return false;
		        }

		        // Worked example: for <in_dir>C:\x</in_dir>, stt is 6, et is 14 and ett is 19. So
		        // tag is in_dir, from positions 1 to 6, and the closing name is in_dir, from 14 to
		        // 19. If the positions cross, the negative length makes Substring throw, which is
		        // reported with errline -1.
		        try
		        {
			        tag = line.Substring(st,stt-st+1);
			        data = line.Substring(et,ett-et+1);
		        }
		        catch(Exception)
		        {
			        errline = -1;
			        return false;
		        }

		        // The closing name must match the opening one under CompareTo, so <a>1</b> is
		        // rejected.
		        if(0 != tag.CompareTo(data))
		        {
			        errline = linecount;
			        return false;
		        }

		        // The value lies between the '>' at stt+1 and the '<' at et-2, giving length
		        // et-stt-4. In the example, Substring(8, 4) yields C:\x, and an empty value such
		        // as <a></a> gives length 0.
		        data = line.Substring(stt+2,et-stt-4);
		        if(false == ProcessTag_Ini1(tag,data))
		        {
			        errline = linecount;
			        return false;
		        }
	        }
	        return true;
        }

        /// <summary>
        /// Loads the tag settings file into the fields. If the file cannot be opened, it loads
        /// InitToDefault values, sets aCfgNotFound and still returns true. An exception while
        /// parsing also loads defaults and returns true, but leaves aCfgNotFound false. A line
        /// rejected by ParseFile returns false, values from earlier lines stay set, and the failing
        /// line number is not passed on.
        /// </summary>
        public bool Load1(out bool aCfgNotFound)
        {
	        StreamReader myFile = null;
            aCfgNotFound = false;

	        try
	        {
		        myFile = File.OpenText(m_IniFilePathAndName);
	        }
    	    catch(Exception)
            {
    	        //Pokusa se ocitati defaultne vrednosti
	            InitToDefault();
                aCfgNotFound = true;
		        return true;
	        }

            int errline;
            bool retcode;
	        try
	        {
		        retcode = ParseFile(myFile,out errline,1);
	        }
	        catch(Exception)
	        {
		        //Pokusa se ocitati defaultne vrednosti
		        InitToDefault();
		        return true;
	        }
	        finally
	        {
		        // Closes the reader whether parsing finished, failed or threw.
		        myFile.Close();
		        myFile = null;
	        }

	        // m_EnableNCTS is only set by SetFromConfigFile or SetFrom. Unless one of them ran
	        // first, it is still false here and NCTS use is switched off whatever the usencts tag
	        // said.
	        if(false == m_EnableNCTS)
		        m_UseNCTS = false;

	        return retcode;
        }

        /// <summary>
        /// Reads the ConfigFile settings from cp_cli.in3 in the default folder and falls back to
        /// cp_cli.in2 on any exception. If both fail it returns false and leaves this object's
        /// fields as they were. Otherwise it copies the values in through SetFromConfigFile.
        /// </summary>
        public bool Load23()
        {
	        string filestr;
	        ConfigFile CFile = new ConfigFile();

	        try
	        {
		        filestr = m_DefaultPath + "cp_cli.in3";
		        CFile.Load(filestr);
	        }
	        catch(Exception)
	        {
		        try
		        {
			        filestr = m_DefaultPath + "cp_cli.in2";
			        CFile.Load(filestr);
		        }
		        catch(Exception)
		        {
			        return false;
		        }
	        }

	        SetFromConfigFile(CFile);
	        return true;
        }

        /// <summary>
        /// Creates each configured directory through Helper.EnsureDirectoryExists and returns false
        /// if any creation failed. A failed base directory sets its error flag and skips its
        /// subdirectories. A failed subdirectory only makes the result false and sets no flag.
        /// Backup and out use m_CuDirMap, while delivery and in use m_BiDirMap.
        /// </summary>
        public bool MakeSureAllPathExists()
        {
            int i;
	        bool retcode = true;

	        ClearErrors();

	        if(false == Helper.EnsureDirectoryExists(m_BackupDir))
	        {
		        m_BackupDirError = true;
	        }
	        else
	        {
		        for(i=0 ; i<m_CuDirMap.Count ; i++)
		        {
			        // Base directory and m_LocalDir are joined as plain strings with no separator
			        // added. For example, C:\prenos\backup and \cu1 give C:\prenos\backup\cu1, so
			        // one of the two must carry the separator.
			        if(false == Helper.EnsureDirectoryExists(m_BackupDir+m_CuDirMap[i].m_LocalDir))
			        {
				        retcode = false;
			        }
		        }
	        }

	        if(false == Helper.EnsureDirectoryExists(m_DeliveryDir))
	        {
		        m_DeliveryDirError = true;
	        }
	        else
	        {
		        for(i=0 ; i<m_BiDirMap.Count ; i++)
		        {
			        if(false == Helper.EnsureDirectoryExists(m_DeliveryDir+m_BiDirMap[i].m_LocalDir))
			        {
				        retcode = false;
			        }
		        }
	        }

	        if(false == Helper.EnsureDirectoryExists(m_InDir))
	        {
		        m_InDirError = true;
	        }
	        else
	        {
		        for(i=0 ; i<m_BiDirMap.Count ; i++)
		        {
			        if(false == Helper.EnsureDirectoryExists(m_InDir+m_BiDirMap[i].m_LocalDir))
			        {
				        retcode = false;
			        }
		        }
	        }

	        if(false == Helper.EnsureDirectoryExists(m_OutDir))
	        {
		        m_OutDirError = true;
	        }
	        else
	        {
		        for(i=0 ; i<m_CuDirMap.Count ; i++)
		        {
			        if(false == Helper.EnsureDirectoryExists(m_OutDir+m_CuDirMap[i].m_LocalDir))
			        {
				        retcode = false;
			        }
		        }
	        }

	        if(false == Helper.EnsureDirectoryExists(m_LogDir))
	        {
		        m_LogDirError = true;
	        }
	        if(false == Helper.EnsureDirectoryExists(m_MessageDir))
	        {
		        m_MessageDirError = true;
	        }

	        // NCTS directories and the CRL path are created only when m_UseNCTS is set, so their
	        // flags stay clear otherwise. A CRL path failure sets no flag and only affects the
	        // result.
	        if(true == m_UseNCTS)
	        {
		        if(false == Helper.EnsureDirectoryExists(m_NCTSInDir))
		        {
			        m_NCTSInDirError = true;
		        }
		        if(false == Helper.EnsureDirectoryExists(m_NCTSOutDir))
		        {
			        m_NCTSOutDirError = true;
		        }
		        if(false == Helper.EnsureDirectoryExists(m_NCTSTestInDir))
		        {
			        m_NCTSTestInDirError = true;
		        }
		        if(false == Helper.EnsureDirectoryExists(m_NCTSTestOutDir))
		        {
			        m_NCTSTestOutDirError = true;
		        }
		        if(false == Helper.EnsureDirectoryExists(m_NCTSDeliveryDir))
		        {
			        m_NCTSDeliveryDirError = true;
		        }
		        if(false == Helper.EnsureDirectoryExists(m_CRLPath))
		        {
			        retcode = false;
		        }
	        }

	        // Folds the flags into the result, so a false return can come from a flag or from a
	        // subdirectory failure; HavePathError and GetPageForError show whether a base
	        // directory was the cause.
	        if(true == HavePathError())
	        {
		        retcode = false;
	        }

	        return retcode;
        }
    }
}

/*
 * Process-wide log writer built on static state. FileName must be set before Open or before
 * MakeLog is set to true; both append to that file. The makelog flag records whether the writer w
 * is open, and every logging call returns at once while it is false. Each entry is one line of
 * local time, date and message, flushed immediately.
 */
using System;
using System.IO;

namespace ZallaDor.ClonetLib
{
	public class Logger
	{
		private static bool makelog = false;
		private static string filename = null;
		private static StreamWriter w = null;
		
		static Logger()
		{
		}
		
		public static String FileName
		{
			set { filename = value; }
		}
		
		/// <summary>
		/// Any failure to open, including a null file name, leaves logging off instead of throwing.
		/// </summary>
		public static void Open()
		{
			try
			{
				w = File.AppendText(filename);
				makelog = true;
			}
			catch
			{
				makelog = false;
			}
		}
		
		/// <summary>
		/// An open writer holds the file, so it is closed before deletion and reopened afterwards
		/// to start a new empty log; all errors are ignored.
		/// </summary>
		public static void Delete()
		{
			try
			{
				if (makelog) {
					Close();
					File.Delete(filename);
					Open();
				}
				else
				{
					File.Delete(filename);
				}
			}
			catch
			{}
		}
		
		public static void Close()
		{
			if (makelog)
				w.Close();
			makelog = false;
		}
		
		public static bool MakeLog
		{
			get { return makelog; }
			set
			{
				// Closing first means that setting true while already logging closes the file and
				// reopens it.
				if (makelog == true)
					Close();
					
				makelog = value;
				
				if(makelog == true)
					Open();
			}
		}
		
		public static void Log(String message)
		{
			if (!makelog) return;
			
			w.WriteLine("{0} {1} : {2}", DateTime.Now.ToShortTimeString(), DateTime.Now.ToShortDateString(), message);
			w.Flush();
		}

		/// <summary>
		/// Writes the body as-is on the lines after the header line.
		/// </summary>
		public static void LogLongData(String message, String body)
		{
			if (!makelog) return;
			
			w.WriteLine("{0} {1} : {2}", DateTime.Now.ToShortTimeString(), DateTime.Now.ToShortDateString(), message);
			w.WriteLine(body);
			w.Flush();
		}

		/// <summary>
		/// Formats only when logging is on, then passes the result to the single-argument Log.
		/// </summary>
		public static void Log(String message, params Object[] args)
		{
			if (!makelog) return;
			
			Log(String.Format(message, args));
		}
		
		public static void Debug(String message)
		{
			Log("DEBUG: " + message);
		}
		
		public static void Debug(String message, params Object[] args)
		{
			Log("DEBUG: " + message, args);
		}
	}
}

/*
 * Shared static utilities: wrappers over the C runtime srand and rand, the executing assembly's
 * location, little-endian integers and length-prefixed UTF-8 strings read from a stream, and
 * directory creation. ConfigFile, ServerSettings and DirMap read their binary settings only
 * through LoadInt and LoadString.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ZallaDor.ClonetLib
{
	public class Helper
	{
		/// <summary>
		/// Calls the C runtime generator directly, so the sequence for a given seed is the one that
		/// library produces, not System.Random's.
		/// </summary>
		[DllImport("MSVCRT.DLL", EntryPoint = "srand")]
		private static extern void __srand(uint seed);
		
		[DllImport("MSVCRT.DLL", EntryPoint = "rand")]
		private static extern int __rand();
		
		public static void srand(uint seed)
		{
			__srand(seed);
		}
		
		public static int rand()
		{
			return __rand();
		}
		
		private static String m_appname;
		public static String AppName
		{
			get { return m_appname; }
		}
		private static String m_appdir;
		public static String AppDir
		{
			get { return m_appdir; }
		}
		
		/// <summary>
		/// CodeBase is a file URI; Uri.LocalPath converts it to a filesystem path before its
		/// directory is taken.
		/// </summary>
		static Helper()
		{
			m_appname = Assembly.GetExecutingAssembly().GetName().CodeBase;
			m_appdir = Backslash.EnsureRight(Path.GetDirectoryName(new Uri(m_appname).LocalPath));
			m_appdir = m_appdir.Replace(@"file:\", "");
		}
		
		/// <summary>
		/// Reads a 4-byte length, then that many bytes, and decodes them as UTF-8; a length of 0
		/// gives an empty string.
		/// </summary>
		public static void LoadString(Stream aFile, out String aStr)
		{
			int len;
			LoadInt(aFile, out len);
			
			byte [] buf = new byte[len];
			
			aFile.Read(buf, 0, len); 
			aStr = Encoding.UTF8.GetString(buf);
		}
		
		/// <summary>
		/// Little-endian: bytes 10 02 00 00 give 0x10 + (0x02 &lt;&lt; 8) = 528.
		/// </summary>
		public static void LoadInt(Stream aFile, out int aOutVal)
		{
			uint outval = 0;
			
			uint tmp = (uint)aFile.ReadByte();
			outval += tmp;
			
			tmp = (uint)aFile.ReadByte();
			outval += (tmp << 8);
			
			tmp = (uint)aFile.ReadByte();
			outval += (tmp << 16);
			
			tmp = (uint)aFile.ReadByte();
			outval += (tmp << 24);
			
			aOutVal = (int)outval;
		}

		/// <summary>
		/// Returns false instead of throwing when either the existence check or the creation fails.
		/// </summary>
		public static bool EnsureDirectoryExists(String dir)
		{
			try
			{
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
			}
			catch
			{
				return false;
			}
			return true;
		}
	}
}

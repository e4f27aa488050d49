/*
 * Holds one directory mapping, read from the config stream as three length-prefixed strings: FTP
 * dir, local dir, then mask.
 */
using System.IO;

namespace ZallaDor.ClonetLib
{
	public class DirMap
	{
		public string m_FTPDir;
		public string m_LocalDir;
		public string m_Mask;
		
		public DirMap(Stream file)
		{
			Helper.LoadString(file, out m_FTPDir);
			Helper.LoadString(file, out m_LocalDir);
			Helper.LoadString(file, out m_Mask);
		}
	}
}

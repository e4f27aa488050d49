/*
 * Keeps the text of cloport.ini in m_Text. SetConfigData must run first to build the path; then
 * Load reads the whole file and Save overwrites it, each returning false instead of throwing.
 * IsWarning reports a warning unless the text begins with '* NONE *'.
 */
using System;
using System.IO;

namespace ZallaDor.ClonetLib
{
	public class WarningFile
	{
		public String m_Text;
		public String m_filename;
		
		public WarningFile()
		{
		}
		
		public void SetConfigData(ConfigData configdata)
		{
			m_filename = configdata.m_DefaultPath + "cloport.ini";
		}
		
		public bool Load()
		{
			StreamReader s = null;
			try
			{
				s = File.OpenText(m_filename);
				m_Text = s.ReadToEnd();
			}
			catch
			{
				return false;
			}
			finally
			{
				if (s != null)
				{
					s.Close();
					s = null;
				}
			}
			return true;
		}
		
		public bool Save()
		{
			StreamWriter s = null;
			try
			{
				s = File.CreateText(m_filename);
				s.Write(m_Text);
			}
			catch
			{
				return false;
			}
			finally
			{
				if (s != null)
				{
					s.Close();
					s = null;
				}
			}
			return true;
		}
		
		bool IsWarning()
		{
			// A text shorter than eight characters counts as a warning; m_Text must already be
			// set, for example by a successful Load.
			if (m_Text.Length < 8)
				return true;
			
			if (m_Text.Substring(0, 8).CompareTo("* NONE *") == 0)
				return false;
			
			return true;
		}
	}
}

/*
 * Loads the application's settings from a binary file. ReadConfigFile reads the whole file into
 * memory and XORs each byte with the low byte of successive values from the C runtime generator,
 * seeded with SEED. Load then reads fields from the resulting stream strictly in sequence: each
 * string is length-prefixed and read through Helper.LoadString, the four server blocks go through
 * ServerSettings.LoadFromConfig, and each of the three lists is preceded by a 32-bit count.
 * Nothing in the stream marks where a field ends, so the read order in Load is the file format.
 */
using System;
using System.Collections;
using System.IO;


namespace ZallaDor.ClonetLib
{
	public class ConfigFile
	{
		public String m_RASUser;
		public String m_RASPassword;
		public String m_RASPhone;
		public String m_RASEmergencyPhone;
		public String m_RASEmergencyEnable;
		public String m_RASTimeout;
		public String m_RASOverwrite;
		
		public String m_InetUser;
		public String m_InetPassword;
		public String m_InetPhone;
		public String m_InetTimeout;
		
		public String m_EnableCloport;
		public String m_EnableClonet;
		public String m_EnableNCTS;
		
		public ServerSettings m_HTTPS;
		public ServerSettings m_B_HTTPS;
		public ServerSettings m_Cloport_HTTPS;
		public ServerSettings m_Cloport_B_HTTPS;
		
		public String m_IWebEnabled;
		
		public String m_RunProgram;
		public String m_CRLPath;
		
		public ArrayList m_Extensions;
		public DirMapContainer m_CuDirMap;
		public DirMapContainer m_BiDirMap;
		
		/// <summary>
		/// Creates every list and server block up front, so Load can clear and refill them and
		/// callers never see null containers or settings.
		/// </summary>
		public ConfigFile()
		{
			m_Extensions = new ArrayList();
			m_CuDirMap = new DirMapContainer();
			m_BiDirMap = new DirMapContainer();
			m_HTTPS = new ServerSettings();
			m_B_HTTPS = new ServerSettings();
			m_Cloport_HTTPS = new ServerSettings();
			m_Cloport_B_HTTPS = new ServerSettings();
		}
		
		private bool ParseFile(String filename, out int errline)
		{
			errline = 1;
			return true;
		}
		
		/// <summary>
		/// Throws ApplicationException when the file is missing. Otherwise it reads fields in a
		/// fixed order, so inserting, removing or reordering a single read shifts every field after
		/// it.
		/// </summary>
		public void Load(String filename)
		{
			MemoryStream data = ReadConfigFile(filename);
			Helper.LoadString(data, out m_RASUser);
			Helper.LoadString(data, out m_RASPassword);
			Helper.LoadString(data, out m_RASPhone);
			Helper.LoadString(data, out m_RASEmergencyPhone);
			Helper.LoadString(data, out m_RASEmergencyEnable);
			Helper.LoadString(data, out m_RASTimeout);
			Helper.LoadString(data, out m_RASOverwrite);
			
			Helper.LoadString(data, out m_InetUser);
			Helper.LoadString(data, out m_InetPassword);
			Helper.LoadString(data, out m_InetPhone);
			Helper.LoadString(data, out m_InetTimeout);
			
			Helper.LoadString(data, out m_EnableCloport);
			Helper.LoadString(data, out m_EnableClonet);
			Helper.LoadString(data, out m_EnableNCTS);
			
			m_HTTPS.LoadFromConfig(data);
			m_B_HTTPS.LoadFromConfig(data);
			m_Cloport_HTTPS.LoadFromConfig(data);
			m_Cloport_B_HTTPS.LoadFromConfig(data);
			
			Helper.LoadString(data, out m_IWebEnabled);
			
			Helper.LoadString(data, out m_RunProgram);
			Helper.LoadString(data, out m_CRLPath);
			
			String tmpstr;
			int count;
			int i = 0;
			
			// Clearing first makes a repeated Load replace the previous extensions rather than
			// append to them; both directory maps below do the same.
			m_Extensions.Clear();
			
			// Example: count bytes 02 00 00 00 give 2, so two length-prefixed strings follow.
			Helper.LoadInt(data, out count);
			for (i = 0; i < count; i++)
			{
				Helper.LoadString(data, out tmpstr);
				m_Extensions.Add(tmpstr);
			}
			
			m_CuDirMap.Clear();
			Helper.LoadInt(data, out count);
			for (i = 0; i < count; i++)
			{
				// DirMap's constructor takes three strings from the same stream, which leaves the
				// stream positioned at the next entry.
				DirMap map = new DirMap(data);
				m_CuDirMap.Add(map);
			}
			
			m_BiDirMap.Clear();
			Helper.LoadInt(data, out count);
			for (i = 0; i < count; i++)
			{
				DirMap map = new DirMap(data);
				m_BiDirMap.Add(map);
			}
		}
		
		public bool Save(String file)
		{
			return true;
		}
		
		private const uint SEED = 34128;
		
		
		/// <summary>
		/// Returns the decoded bytes as a MemoryStream; the finally block closes the file handle
		/// even when reading throws.
		/// </summary>
		private MemoryStream ReadConfigFile(String filename)
		{
			if (!File.Exists(filename))
			{
				throw new ApplicationException("Soubor " + filename + " nebyl nalezen");
			}
			
			FileStream file = File.OpenRead(filename);
			
			Byte[] inbuf, outbuf;
			try
			{
				inbuf = new Byte[file.Length];
				outbuf = new Byte[file.Length];
				file.Read(inbuf, 0, (int)file.Length);
			}
			catch
			{
				throw;
			}
			finally
			{
				file.Close();
			}
			// Reseeding restarts the generator, so the XOR value for each byte depends only on its
			// position; reproducing the data needs the same seed and the same order of calls.
			Helper.srand(SEED);
			for (int i = 0; i < inbuf.Length; i++)
			{
				// Only the low 8 bits of each rand value are used.
				Byte num = (Byte)(Helper.rand() & 0xFF);
				outbuf[i] = (Byte)(inbuf[i] ^ num);
			}
			
			return new MemoryStream(outbuf);
		}
	}
}

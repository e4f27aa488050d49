using System;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZallaDor.ClonetLib;
using ZallaDor.ClonetService.WebApi;
using ZallaDor.ClonetService.WebApi.models;

namespace ZallaDor.ClonetService.Service {
	public static class DataHelper {
		//Initialization vector and key for AES encryption
		public const string initVector = "CHANGE_ME_IV_16B";
		public const int keysize = 256;
		public const string encryptionKey = "CHANGE_ME_ENCRYPTION_KEY"; //decrypting encrypted passwords will not be possible if you delete or change this key.

		public static TimeSpan GetTimeIntervalTicks(string timeInterval) {
			DateTime t1 = DateTime.Now;
			DateTime t2 = DateTime.Now;
			t2 = t2.AddHours(int.Parse(timeInterval.Substring(0, 2)));
			t2 = t2.AddMinutes(int.Parse(timeInterval.Substring(3, 2)));
			return (t2 - t1);
		}

		public static string TicksToTimeInterval(TimeSpan ticks) {
			return String.Format("{0:00}:{1:00}:{2:00}", ticks.Hours,ticks.Minutes,ticks.Seconds);
		}

		public static long GetJSDateTime(DateTime? dateTime) {
			if (!dateTime.HasValue) {
				return 0;
			}

			DateTime jan1St1970 = new DateTime(1970, 1, 1);
			DateTime utcDateTime = dateTime.Value.ToUniversalTime();
			TimeSpan t = new TimeSpan(utcDateTime.Ticks - jan1St1970.Ticks);
			return (long)(Math.Round(t.TotalMilliseconds,0)); 
		}	
	
		//Encrypt
		public static string Encrypt(string plainText) {
			if(string.IsNullOrEmpty(plainText)) return plainText;

			string passPhrase = encryptionKey;        // can be any string

			// Convert strings into byte arrays.
			// Let us assume that strings only contain ASCII codes.
			// If strings include Unicode characters, use Unicode, UTF7, or UTF8 
			// encoding.

			byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

			// First, we must create a password, from which the key will be derived.
			// This password will be generated from the specified passphrase.
			byte[] keyBytes = new PasswordDeriveBytes(passPhrase, null).GetBytes(keysize / 8);

			// Create a new instance of the RijndaelManaged class.
			RijndaelManaged aesManaged = new RijndaelManaged();
			aesManaged.Mode = CipherMode.CBC;

			// Create an encryptor using our encryption method, key, 
			// and initialization vector. 

			ICryptoTransform encryptor = aesManaged.CreateEncryptor(keyBytes, initVectorBytes);

			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
			cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

			// Indicate the end of the whole encryption process.
			cryptoStream.FlushFinalBlock();

			// Get the encrypted bytes.
			byte[] encryptedText = memoryStream.ToArray();

			// Clean-up
			memoryStream.Close();
			cryptoStream.Close();

			// Convert bytes into Base64 encoded string.
			return Convert.ToBase64String(encryptedText);
		}

		//Decrypt
		public static string Decrypt(string cipherText) {
			try {
				if(string.IsNullOrEmpty(cipherText)) return cipherText;

				string passPhrase = encryptionKey;        // can be any string

				// Convert strings defining encryption key characteristics into byte arrays.
				// Let us assume that strings only contain ASCII codes.
				// If strings include Unicode characters, use Unicode, UTF7, or UTF8 
				// encoding.
				byte[] iv = Encoding.ASCII.GetBytes(initVector);

				// Convert our ciphertext into a byte array.
				byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

				byte[] keyBytes = new PasswordDeriveBytes(passPhrase, null).GetBytes(keysize / 8);

				// Create uninitialized Rijndael encryption object.
				RijndaelManaged symmetricKey = new RijndaelManaged();

				// It is reasonable to set encryption mode to Cipher Block Chaining
				// (CBC). Use default options for other symmetric key parameters.
				symmetricKey.Mode = CipherMode.CBC;

				// Generate decryptor from the existing key bytes and initialization 
				// vector. Key size will be defined based on the number of the key 
				// bytes.
				ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, iv);

				MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
				CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

				byte[] plainTextBytes = new byte[cipherTextBytes.Length];
				// Decrypting data and get the count of plain text bytes. 
				int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
				memoryStream.Close();
				cryptoStream.Close();

				string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
				return plainText;
			} catch(Exception) {
			}
			return cipherText;
		}
	} //DataHelper class ends here.

	public static class MailProvider {
		public static void SendMessage(SmtpClient smtpClient, string subject, string content, List<string> recipients,
			 string sender, bool isBodyHtml = true, MailPriority priority = MailPriority.Normal) {

			MailMessage message = new MailMessage();
			message.From = new MailAddress(sender);
			message.Subject = subject;
			message.Body = content;
			message.BodyEncoding = Encoding.UTF8;
			message.IsBodyHtml = isBodyHtml;
			message.Priority = priority;
			foreach (var item in recipients) {
				if (!string.IsNullOrEmpty(item.Trim())) {
					message.To.Add(item);
				}
			}
			smtpClient.Send(message);
		}

		public static SmtpClient GetEmailClient(string smtpServer, string smtpUser, string smtpPass) {
			try {
				SmtpClient smtpClient = new SmtpClient();
				NetworkCredential info = new NetworkCredential(smtpUser, smtpPass);
				string[] serverInfo = smtpServer.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries); //separator is a :
				smtpClient.Host = serverInfo[0];
				if (serverInfo.Length > 1) {
					int smtpPort = 0;
					if (int.TryParse(serverInfo[1], out smtpPort)) {
						smtpClient.Port = smtpPort;
						smtpClient.EnableSsl = (smtpPort == 465 || smtpPort == 587);
					}
				}
				smtpClient.UseDefaultCredentials = false;
				smtpClient.Credentials = info;
				return smtpClient;
			}
			catch (Exception) {

			}
			return null;
		}
	}
}

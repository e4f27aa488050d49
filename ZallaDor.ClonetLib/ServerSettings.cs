/*
 * Connection and script settings for one server, all held as strings, Port and Secure included.
 * LoadFromConfig reads each of the twenty fields as a length-prefixed string from the decoded
 * config stream, in declaration order. ConfigFile calls it for its four server blocks in a fixed
 * sequence, and Set copies every field from another instance.
 */
using System;
using System.IO;

namespace ZallaDor.ClonetLib
{
	public class ServerSettings
	{
		public String Host;
		public String Port;
		public String Secure;
		public String User;
		public String Password;
		public String Base64;
		public String ReceiveScript;
		public String SendScript;
		public String ConfirmScript;
		public String NCTSReceiveScript;
		public String NCTSSendScript;
		public String NCTSConfirmScript;
		public String NCTSDeliverySendScript;
		public String NCTSDeliveryConfirmScript;
		public String NCTSTestReceiveScript;
		public String NCTSTestSendScript;
		public String NCTSTestConfirmScript;
		public String NCTSCrlURL;
		public String NCTSCrlAddr;
		public String IWebURL;
		
		/// <summary>
		/// Copies string references field by field. Strings are immutable, so later assignments on
		/// either instance leave the other unchanged.
		/// </summary>
		public void Set(ServerSettings data)
		{
			Host = data.Host;
			Port = data.Port;
			Secure = data.Secure;
			User = data.User;
			Password = data.Password;
			Base64 = data.Base64;
			ReceiveScript = data.ReceiveScript;
			SendScript = data.SendScript;
			ConfirmScript = data.ConfirmScript;
			NCTSReceiveScript = data.NCTSReceiveScript;
			NCTSSendScript = data.NCTSSendScript;
			NCTSConfirmScript = data.NCTSConfirmScript;
			NCTSDeliverySendScript = data.NCTSDeliverySendScript;
			NCTSDeliveryConfirmScript = data.NCTSDeliveryConfirmScript;
			NCTSTestReceiveScript = data.NCTSTestReceiveScript;
			NCTSTestSendScript = data.NCTSTestSendScript;
			NCTSTestConfirmScript = data.NCTSTestConfirmScript;
			NCTSCrlURL = data.NCTSCrlURL;
			NCTSCrlAddr = data.NCTSCrlAddr;
			IWebURL = data.IWebURL;
		}
		
		/// <summary>
		/// The read order is the stored layout: moving one line misassigns every later field here
		/// and in every block read after this one.
		/// </summary>
		public void LoadFromConfig(Stream file)
		{
			Helper.LoadString(file, out Host);
			Helper.LoadString(file, out Port);
			Helper.LoadString(file, out Secure);
			Helper.LoadString(file, out User);
			Helper.LoadString(file, out Password);
			Helper.LoadString(file, out Base64);
			Helper.LoadString(file, out ReceiveScript);
			Helper.LoadString(file, out SendScript);
			Helper.LoadString(file, out ConfirmScript);
			Helper.LoadString(file, out NCTSReceiveScript);
			Helper.LoadString(file, out NCTSSendScript);
			Helper.LoadString(file, out NCTSConfirmScript);
			Helper.LoadString(file, out NCTSDeliverySendScript);
			Helper.LoadString(file, out NCTSDeliveryConfirmScript);
			Helper.LoadString(file, out NCTSTestReceiveScript);
			Helper.LoadString(file, out NCTSTestSendScript);
			Helper.LoadString(file, out NCTSTestConfirmScript);
			Helper.LoadString(file, out NCTSCrlURL);
			Helper.LoadString(file, out NCTSCrlAddr);
			Helper.LoadString(file, out IWebURL);
		}
	}
}

/*
 * Holds plain data classes for the service's settings, web API requests and replies, drive tree
 * listings and transfer status. Most are bare auto-properties; constructors only set defaults,
 * chiefly empty lists so collection properties start non-null. Times is the exception, as its
 * interval setter rewrites some inputs. Objects nest: Notifications holds Contacts, DriveTreeNode
 * holds child nodes, and CommunicationModule holds a TransmissionInfo with four per-file lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Net.Mail;
using ZallaDor.ClonetLib;
using ZallaDor.ClonetService.WebApi;

namespace ZallaDor.ClonetService.WebApi.models {
	public class FolderPair {
		public string Name { get; set; }
		public string SendFolderPath { get; set; }
		public string ReceiveFolderPath { get; set; }
		public bool IsForTesting { get; set; }
	}

	public class Declarant {
		public string Name { get; set; }
		public string DeclarantID { get; set; }
	}

	public class Times {
		/// <summary>
		/// Backing field so the setter below can replace empty or zero intervals before storing.
		/// </summary>
		string _CommunicationInterval;

		public string CommunicationType { get; set; }
		
		public string CommunicationInterval {
			get { return _CommunicationInterval; }
			// Null, empty, "00:00" and "00:01" all store "00:01", which
			// DataHelper.GetTimeIntervalTicks would read as one minute (hours from characters 0-1,
			// minutes from 3-4); any other text, e.g. "01:30", is kept unchecked.
			set {
				if (string.IsNullOrEmpty(value) || value == "00:01" || value == "00:00") {
					_CommunicationInterval = "00:01";
				} else {
					_CommunicationInterval = value;
				}
			}
		}

		public string WorkingFrom { get; set; }
		public string WorkingTo { get; set; }
		public bool WorkingWeekend { get; set; }
		public bool WorkingNonstop { get; set; }

		public Times() {
			CommunicationType = "automatic";
			// Goes through the setter; "00:05" is kept as given.
			CommunicationInterval = "00:05";
			WorkingFrom = "08:01";
			WorkingTo = "16:30";
			WorkingWeekend = false;
			WorkingNonstop = false;
		}
	}

	public class Contact {
		public string Name { get; set; }
		public string Address { get; set; }
		public List<string> Events { get; set; }

		/// <summary>
		/// Creates Events empty so callers can add event names without a null check.
		/// </summary>
		public Contact() {
			Events = new List<string>();
		}
	} //Contact class ends here.

	public class Notifications {
		public List<Contact> Contacts { get; set; }

		public string SmtpServer { get; set; }

		public string Sender { get; set; }
		public string Login { get; set; }
		public string SmtpServerPassword { get; set; }

		/// <summary>
		/// Contacts starts empty; the SMTP fields stay null until set.
		/// </summary>
		public Notifications() {
			Contacts = new List<Contact>();
		}
	} //Notifications class ends here.

	public class Proxy {
		public string ConnectionType { get; set; }
		public string ServerUrl { get; set; }
		public int Port { get; set; }
		public string Login	{ get; set; }
		public string Password { get;set; }

		public Proxy() {
			// Only ConnectionType gets a default; Port stays 0 and the address and credentials
			// null.
			ConnectionType = "direct";
		}
	}

	public class Other {
		public bool RunExternalApps { get; set; }
		public string RunBeforePath { get; set; }
		public string RunAfterPath { get; set; }
	}

	public class JsonResponseData {
		public bool Success { get; set; }
		public string ResponseMessage { get; set; }
		/// <summary>
		/// Typed Object so one envelope can carry any payload.
		/// </summary>
		public Object ResponseData { get; set; }
	}

	public class RequestData {
		public string FilePath { get; set; }
		public string DirectoryPath { get; set; }
		public string EmailAddress { get; set; }
		/// <summary>
		/// Nullable so an omitted flag can be told apart from false.
		/// </summary>
		public bool? FoldersOnly { get; set; }
		public bool? WholeTree { get; set; }
	}

	public class DriveTreeNode {
		public string Type { get; set; }
		public string Label { get; set; }
		public string Path { get; set; }
		public List<DriveTreeNode> Children { get; set; }
		public bool? Selected { get; set; }

		/// <summary>
		/// Children starts empty, so a leaf is a node with no children rather than null.
		/// </summary>
		public DriveTreeNode() {
			Children = new List<DriveTreeNode>();
		}
	}

	public class CommunicationModule {
		public string ModuleState { get; set; }
		public long TimeToNextTransfer { get; set; }
		public bool IsOutOfWorkingTime { get; set; }
		public bool CanRun { get; set; }
		public bool CanStop { get; set; }
		public bool CanTransfer { get; set; }
		public long StartDate { get; set; }
		public long StopDate { get; set; }
		public long LastConnection { get; set; }
		public TransmissionInfo LastTransmission { get; set; }

		/// <summary>
		/// A new module reports "stopped" with an empty, valid LastTransmission; its timestamps
		/// start at 0.
		/// </summary>
		public CommunicationModule() {
			LastTransmission = new TransmissionInfo();
			ModuleState = "stopped";
		}
	}

	public class TransmissionInfo {
		public bool IsValid { get; set; }
		public long StartTime { get; set; }
		public long EndTime { get; set; }
		public int ReceivedFilesCount { get; set; }
		public int SentFilesCount { get; set; }
		public int ReceivedFilesErrorsCount { get; set; }
		public int SentFilesErrorsCount { get; set; }

		public List<ZallaDor.Clonet.DomainClasses.SentFile> SentFiles { get; set; }
		public List<ZallaDor.Clonet.DomainClasses.SentFileError> SentFilesErrors { get; set; }
		public List<ZallaDor.Clonet.DomainClasses.ReceivedFile> ReceivedFiles { get; set; }
		public List<ZallaDor.Clonet.DomainClasses.ReceivedFileError> ReceivedFilesErrors { get; set; }

		/// <summary>
		/// Lists start empty and IsValid true; the count properties are set separately and are not
		/// tied to the list lengths.
		/// </summary>
		public TransmissionInfo() {
			SentFiles = new List<ZallaDor.Clonet.DomainClasses.SentFile>();
			SentFilesErrors = new List<ZallaDor.Clonet.DomainClasses.SentFileError>();
			ReceivedFiles = new List<ZallaDor.Clonet.DomainClasses.ReceivedFile>();
			ReceivedFilesErrors = new List<ZallaDor.Clonet.DomainClasses.ReceivedFileError>();
			IsValid = true;
		}
	}

	public class TransmissionRequestData {
		/// <summary>
		/// Both default to 0; nothing here checks they are positive.
		/// </summary>
		public int PageIndex { get; set; }
		public int ItemsPerPage { get; set; }
	}
}

using System;
using System.Collections.Generic;
using System.Net;
using ApiClients.SCClientServiceApi.SCClientServiceProxy;
using SCClientServiceProxy = ApiClients.SCClientServiceApi.SCClientServiceProxy;
using DALRITRO.WseBase;
using SC.Common;

namespace DALRITRO.Client.SCComm
{
	#region SCClientCommunicator
	/// <summary>
	/// Singleton class for client communication/interaction with SCManagementServer
	/// </summary>
	internal sealed class ClientCommunicator : AppBase
	{
		#region Private Variables...
		private static volatile ClientCommunicator _instance;
		private static System.Object _syncRoot = new Object();

		private SCClientServiceProxy.SCClientService _clientServiceProxy;
		private Guid? _clientID;
		private SCClientServiceProxy.StatusEnum _clientStatusOnServer;
		private string _signaturePath;

		#endregion Private Variables...
		
		#region Constructor...
		/// <summary>
		/// Private so the only way to get an instance is through Instance; the proxy is built once
		/// and reused for every call this object makes.
		/// </summary>
		private ClientCommunicator()
		{
			_clientServiceProxy = new SCClientServiceProxy.SCClientService();
			ConfigureProxy(_clientServiceProxy, null);
		}
		#endregion Constructor...

		#region Singleton Implementation...
		/// <summary>
		/// Returns the singleton instance.
		/// </summary>
		public static ClientCommunicator Instance
		{
			get
			{
				// If there is no instance available create a new one in a thread safe manner.
				if (_instance == null)
				{
					// Double-checked locking: the outer null test skips the lock once the instance
					// exists, and the inner test stops two threads that both saw null from each
					// building one. _instance is volatile so a thread never sees a half-built
					// object.
					lock (_syncRoot)
					{
						if (_instance == null)
						{
							_instance = new ClientCommunicator();
						}
					}
				}
				return _instance;
			}
		}

		#endregion Singleton Implementation...

		#region Public Properties and Methods...

		public Guid? ClientID
		{
			get { return _clientID; }
			set { _clientID = value; }
		}

		public SCClientServiceProxy.StatusEnum ClientStatusOnServer
		{
			get { return this._clientStatusOnServer; }
		}


		/// <summary>
		/// Sets the proxy choice before the call so registration goes out on the same route that
		/// later status calls use. Throws rather than returning an empty Guid when the server gives
		/// no ID, and _clientID stays null in that case.
		/// </summary>
		public Guid RegisterClient(SCClientServiceProxy.ClientInfo clientInfo, Guid? recommendedPolicyID, string ouFullPath, bool useIEProxy)
		{
			// determine whether to use ie proxy for communicating with the server
			if (!useIEProxy)
			{
				// A new WebProxy with no address connects directly and bypasses the system proxy
				// settings.
				_clientServiceProxy.Proxy = new WebProxy();
			}
			else
			{
				// IE proxy settings will be used for communicating with the rest of the world
				_clientServiceProxy.Proxy = WebRequest.GetSystemWebProxy();
			}

			_clientID = _clientServiceProxy.RegisterClientEx(clientInfo, recommendedPolicyID, ouFullPath);

			if (_clientID == null)
			{
				throw new Exception(GlobalStrings.FailedRegisterClient_Message);
			}
			else
			{
				return (Guid)_clientID;
			}
		}


		/// <summary>
		/// Raises RegistrationRequired and logs the result. It never throws, because a handler
		/// failure is caught and logged, so callers must check _clientID themselves afterwards.
		/// </summary>
		private void OnRegistrationRequired()
		{
			Logger.Instance.Info("The client needs to register with the management server.");
			if (RegistrationRequired != null)
			{
				try
				{
					RegistrationRequired();

					if (_clientID != null)
					{
						Logger.Instance.Info("The client is now registered with the management server with ID: {0}", _clientID);
					}
					else
					{
						Logger.Instance.Warn("Still not registered with the management server.");
					}
				}
				catch (Exception exp)
				{
					Logger.Instance.Error("The RegistrationRequired event handler failed: {0}", exp);
				}
			}
			else
			{
				Logger.Instance.Error("There is no RegistrationRequired event handler");
			}
		}


		/// <summary>
		/// Every server call that needs an ID goes through this first. It tries registration once
		/// and throws if there is still no ID, so code after it may use _clientID.Value without a
		/// null check.
		/// </summary>
		private void EnsureHaveClientId()
		{
			if (_clientID == null)
			{
				Logger.Instance.Debug("I do not have an ID, let's register");
                OnRegistrationRequired();
                Logger.Instance.Debug("OnRegistrationRequired call complete");
				if (_clientID == null)
				{
                    Logger.Instance.Debug("I still do not have an ID, something went wrong");
					throw new Exception(GlobalStrings.ClientNotRegisteredToServer_Message);
				}
				else
				{
                    Logger.Instance.Debug(string.Format("An end point has an ID and that ID is {0}", _clientID));
				}
			}
			else
			{
                Logger.Instance.Debug(string.Format("I have an ID and it is {0}", _clientID));
			}
		}


		/// <summary>
		/// Makes one status round trip and then acts on the reply. Handlers for server address,
		/// policy, group, command and signature changes run in that order on the calling thread.
		/// Apart from EnsureHaveClientId and the proxy call itself, every failure here is logged
		/// and swallowed.
		/// </summary>
		public void SendClientStatus(bool isOnlyForSendStatus, 
			SCClientServiceProxy.StatusEnum status, 
			string _lastManagedClientVersion,
			string managedClientVersion, 
			string logonUser, 
			string policySummary, 
			string sccommSignatureVersion,
			string sccommClientVersion,
			string mbmSignatureVersion,
			string mbmSignatureUpdateDate, 
			string mbmClientVersion, 
			ClientEnviromentInfo lastClientEnviromentInfo,
			ClientEnviromentInfo currentClientEnviromentInfo,
			bool? pmEnabled,
			bool? isMbaeActive,
			Guid? clientGroupID,
			bool? useIEProxy,
			string ouFullPath,
			string sccommMBAEVersion,
			string mbaeVersion,
			string callingMethod)
		{
            Logger.Instance.Debug(string.Format("Entering SendClientStatus called from {0}",callingMethod));
			EnsureHaveClientId();

            Logger.Instance.Debug(string.Format("Construct the request object - IsOnlyForSendStatus: {0}, ClientStatus: {1}",isOnlyForSendStatus,status));
			MessageRequest messageReq = new MessageRequest();
			messageReq.IsOnlyForSendStatus = isOnlyForSendStatus;
			messageReq.ClientStatus = status;
			if (!string.IsNullOrEmpty(logonUser))
			{
				messageReq.LogonUser = logonUser;
			}

			// Add my signature version to the request
            Logger.Instance.Debug("Add my signature version to the request");
			// Version and date are only sent as a pair; if either is missing, neither goes.
			if (!string.IsNullOrEmpty(mbmSignatureVersion) && !string.IsNullOrEmpty(mbmSignatureUpdateDate))
			{
				messageReq.SignatureVersion = mbmSignatureVersion;
				messageReq.SignatureUpdateDate = mbmSignatureUpdateDate;
			}

			// Check if I have MBAM installed and add version to the request if I do
            Logger.Instance.Debug("Check if I have MBAM installed and add version to the request if I do");
			if (string.IsNullOrEmpty(mbmClientVersion))
			{
				// we don't communicate with a MBAM management server any more. ignore it.
				messageReq.ClientVersion = string.Empty;
			}
			else
			{
				// this will not be used in server, only for backward compatiable issues
				if (Utility.CompareVersionAutoPadding(sccommClientVersion, mbmClientVersion) >= 0)
				{
					messageReq.ClientVersion = mbmClientVersion;
				}
			}

			// Check if I have MBAE installed and add version to the request if I do
            Logger.Instance.Debug("Check if I have MBAE installed and add version to the request if I do");
			if (string.IsNullOrEmpty(mbaeVersion))
			{
				messageReq.MBAEVersion = string.Empty;
			}
			else
			{
				// this will not be used in server, only for backward compatiable issues
				if (Utility.CompareVersionAutoPadding(sccommMBAEVersion, mbaeVersion) >= 0)
				{
					messageReq.MBAEVersion = mbaeVersion;
				}
			}
            Logger.Instance.Debug("Update my managed client version");
			// ManagedClientVersion is only sent when it changed since the last report, so an
			// unchanged version stays unset.
			if (managedClientVersion != _lastManagedClientVersion)
			{
				messageReq.ManagedClientVersion = managedClientVersion;
			}

			// update the server with any environmental changes
            Logger.Instance.Debug("Update the server with any environmental changes");
			// With both snapshots present, the fields are sent only when their serialized forms
			// differ. With no previous snapshot, everything is sent. With no current snapshot,
			// nothing is sent.
			if (lastClientEnviromentInfo != null && currentClientEnviromentInfo != null)
			{
				if (!string.Equals(lastClientEnviromentInfo.SerializeString(), currentClientEnviromentInfo.SerializeString(), StringComparison.InvariantCulture))
				{
					messageReq.HostName = currentClientEnviromentInfo.HostName;
					messageReq.Domain = currentClientEnviromentInfo.Domain;
					messageReq.DomainId = currentClientEnviromentInfo.DomainId;
					messageReq.IsDomainOrWorkgroup = currentClientEnviromentInfo.IsDomainOrWorkgroup;
					messageReq.MacAddress = currentClientEnviromentInfo.MacAddress;
					messageReq.IPAddress = currentClientEnviromentInfo.IPAddress;
					messageReq.SubnetMask = currentClientEnviromentInfo.SubnetMask;
					messageReq.DefaultGateway = currentClientEnviromentInfo.DefaultGateway;
					messageReq.PreferredDNS = currentClientEnviromentInfo.PreferredDNS;
					messageReq.AlternateDNS = currentClientEnviromentInfo.AlternateDNS;
					messageReq.OS = currentClientEnviromentInfo.OS;
					messageReq.ServicePack = currentClientEnviromentInfo.ServicePack;
				}
			}
			else if (currentClientEnviromentInfo != null)
			{
				messageReq.HostName = currentClientEnviromentInfo.HostName;
				messageReq.MacAddress = currentClientEnviromentInfo.MacAddress;
				messageReq.IPAddress = currentClientEnviromentInfo.IPAddress;
				messageReq.SubnetMask = currentClientEnviromentInfo.SubnetMask;
				messageReq.DefaultGateway = currentClientEnviromentInfo.DefaultGateway;
				messageReq.PreferredDNS = currentClientEnviromentInfo.PreferredDNS;
				messageReq.AlternateDNS = currentClientEnviromentInfo.AlternateDNS;
				messageReq.Domain = currentClientEnviromentInfo.Domain;
				messageReq.DomainId = currentClientEnviromentInfo.DomainId;
				messageReq.IsDomainOrWorkgroup = currentClientEnviromentInfo.IsDomainOrWorkgroup;
				messageReq.OS = currentClientEnviromentInfo.OS;
				messageReq.ServicePack = currentClientEnviromentInfo.ServicePack;
			}
			messageReq.PMEnabled = pmEnabled;
			messageReq.IsMbaeActive = isMbaeActive;
			messageReq.GroupID = clientGroupID;
			messageReq.OUFullPath = ouFullPath;

            Logger.Instance.Debug("Communicate through a proxy, if applicable");
			// A null value keeps whatever proxy was last chosen, and SendOfflineStatus relies on
			// this.
			if (useIEProxy != null)
			{
				// determine whether to use ie proxy for communicating with the server
				if (!(bool)useIEProxy)
				{
					_clientServiceProxy.Proxy = new WebProxy();
				}
				else
				{
					// IE proxy settings will be used for communicating with the rest of the world
					_clientServiceProxy.Proxy = WebRequest.GetSystemWebProxy();
				}
			}
			// send request
            Logger.Instance.Debug("Send the request, get a response");
            MessageResponse messageResp = _clientServiceProxy.SendClientStatus(_clientID.Value, messageReq);

            // Kept for ClientStatusOnServer and SignaturePath, and written before any handler runs
            // so handlers see the new values.
            this._clientStatusOnServer = messageResp.ClientStatus;
            this._signaturePath = messageResp.SignaturePath;

			// parse addree
			string saIpAddress = (new UriBuilder(ClientConfigTool.RemoteHost)).Host;

            Logger.Instance.Debug("Process response");
			#region process response
			// Update server address if it is different from the current one, or we are forced to update
			// We should do this frequently since the server uses round robin policy.
			if (!string.IsNullOrEmpty(messageResp.ServerAddress) && !messageResp.ServerAddress.Equals(saIpAddress, StringComparison.OrdinalIgnoreCase))
			{
				// Save new server address
				try
				{
					ClientSystemLogInfo clientSystemLogInfo = new ClientSystemLogInfo();
					clientSystemLogInfo.Description = string.Format("About to{0} set Server Address to {1}",
						messageResp.ForceClientsToUseUpdatedServerAddress ? " force" : string.Empty, messageResp.ServerAddress);
					clientSystemLogInfo.Time = System.DateTime.Now;
					clientSystemLogInfo.HostName = System.Environment.MachineName;
					clientSystemLogInfo.LogonUser = System.Environment.UserName;
					clientSystemLogInfo.MacAddress = string.Empty;
					clientSystemLogInfo.Domain = System.Environment.UserDomainName;
					clientSystemLogInfo.IPAddress = string.Empty;
					clientSystemLogInfo.Source = string.Empty;
					clientSystemLogInfo.Event = string.Empty;
					clientSystemLogInfo.Results = string.Empty;
					// This goes back through EnsureHaveClientId and the proxy while the old
					// address is still configured, so the log reaches the current server before
					// the switch. A failure here skips the address update, because both are inside
					// the same try.
					SendSystemLog(clientSystemLogInfo);

					if (ClientConfigTool.SetServerAddress(messageResp.ServerAddress, messageResp.ForceClientsToUseUpdatedServerAddress))
					{
						// The proxy is only pointed at the new host when SetServerAddress reports
						// that it applied the change.
						ConfigureProxy(_clientServiceProxy, ClientConfigTool.RemoteHost);
					}
				}
				catch (Exception ex)
				{
					Logger.Instance.Error(ex, "Failed to save server address: {0}", ex);
				}
			}

			if (!string.IsNullOrEmpty(policySummary))
			{
				Logger.Instance.Debug(string.Format("My current policy summary: {0}",policySummary));
			}
			else
			{
				Logger.Instance.Debug("I have no policy summary");
			}
			if (!string.IsNullOrEmpty(messageResp.PolicySummary))
			{
				Logger.Instance.Debug(string.Format( "The policy summary I have recieved from the server: {0}", messageResp.PolicySummary));
			}
			else
			{
				Logger.Instance.Debug("No policy summary from the server");
			}
			// Check for new policy on server if I have a different policy summary from the server
			if (!String.Equals(messageResp.PolicySummary, policySummary, StringComparison.InvariantCulture))
			{
				if (NewPolicyAvailable != null)
				{
					NewPolicyAvailableEventArgs e = new NewPolicyAvailableEventArgs(messageResp.PolicySummary);
					try
					{
						NewPolicyAvailable(this, e);
					}
					catch (Exception exp)
					{
						Logger.Instance.Error("The OnNewPolicy event handler failed: {0}", exp);
					}
				}
			}

			// Any non-null GroupID raises the event, even when it matches the current group, so
			// handlers must tolerate repeats.
			if (messageResp.GroupID != null)
			{
				if (ClientGroupChanged != null)
				{
					ClientGroupChangedEventArgs e = new ClientGroupChangedEventArgs((Guid)messageResp.GroupID);
					try
					{
						ClientGroupChanged(this, e);
					}
					catch (Exception ex)
					{
						Logger.Instance.Error("The OnNewClientGroup event handler failed: {0}", ex);
					}
				}
			}

			bool checkSignatureUpdate = false;
			if (messageResp.CommandList != null && messageResp.CommandList.Length > 0)
			{
				if (CommandReceived != null)
				{
					// For each command in the message response
					foreach (SCClientServiceProxy.ClientCommandInfo cci in messageResp.CommandList)
					{
                        Logger.Instance.Debug("Processing Client Command [{0}]", cci.CommandType);
						if (CommandReceived != null)
						{
							CommandReceivedEventArgs e = new CommandReceivedEventArgs(cci.ClientCommandID, cci.CommandType, cci.CommandData);
							try
							{
								// Each command gets its own try block, so one failing handler does
								// not stop the rest of the list.
								CommandReceived(this, e);

								// If we have been told to upgrade the client, don't let the signature update tasks execute afterwards
								// a) to save time now as the client is about to restart
								// b) to let it update in the new environment
								if (cci.CommandType == CommandTypeEnum.ExecuteUpgradeClient)
								{
									// Despite its name, setting this flag suppresses the signature
									// check below. It is only set when the upgrade handler
									// returned without throwing.
									checkSignatureUpdate = true;
								}
							}
							catch (Exception exp)
							{
								Logger.Instance.Error("OnReceveCommand (type [{0}]) event handler failed: {1}", cci.CommandType, exp);
							}
						}
					}
				}
			}

			// The event fires only when the server version is strictly newer than
			// sccommSignatureVersion.
			if (NewSignaturesAvailable != null
				&& !checkSignatureUpdate
				&& !string.IsNullOrEmpty(messageResp.SignatureVersion)
				&& Utility.CompareSignatureVersion(messageResp.SignatureVersion, sccommSignatureVersion) > 0)
			{
				NewSignaturesAvailableEventArgs e = new NewSignaturesAvailableEventArgs(messageResp.SignatureVersion, true);
				try
				{
					NewSignaturesAvailable(this, e);
				}
				catch (Exception exp)
				{
					Logger.Instance.Error("Failed to update SCComm Signatures. Server version [{0}] SCComm version [{1}] Exception [{2}]", messageResp.SignatureVersion, sccommSignatureVersion, exp);
				}
			}
			#endregion
            Logger.Instance.Debug("SendClientStatus complete");
		}


		/// <summary>
		/// Sends an "offline" status to the server. This is to let the server know 
		/// we are now quitting, so the server can update its view of the client 
		/// status immediately, instead of waiting for the active / lost timeout.
		/// </summary>
		public void SendOfflineStatus()
		{
			Logger.Instance.Info("About to send offline status to server.");
			// Returns early instead of calling SendClientStatus, which would otherwise try to
			// register during shutdown.
			if (!_clientID.HasValue)
			{
				// this should never happen
				Logger.Instance.Warn("No client ID. Cannot send offline status to server.");
				return;
			}
			try
			{
				// This will actually work even if we haven't registered yet with the 
				// server, because all we need is the client ID. If we don't have an 
				// ID (e.g. can't register because there is some connection problem), 
				// trying to send a shutdown status should fail at SendClientStatus, 
				// so no harm done.
				this.SendClientStatus(
					true, // isOnlyForSendStatus
					SCClientServiceProxy.StatusEnum.Offline,
					string.Empty, // _lastManagedClientVersion
					string.Empty, // managedClientVersion
					string.Empty, // logonUser
					string.Empty, // policySummary
					string.Empty, // sccommSignatureVersion
					string.Empty, // sccommClientVersion
					string.Empty, // mbmSignatureVersion
					string.Empty, // mbmSignatureUpdateDate
					string.Empty, // mbmClientVersion
					null, // lastClientEnviromentInfo
					null, // currentClientEnviromentInfo
					false, // pmEnabled
					false, // isMbaeActive
					null, // clientGroupID
					null, // useIEProxy
					null, // ouFullPath
					string.Empty, // sccommMBAEVersion
					string.Empty, // mbaeVersion
					"SendOfflineStatus"); // callingMethod
				Logger.Instance.Info("Sent offline status successfully.");
			}
			catch (Exception ex)
			{
				// Log the error, but don't propagate (client will remain associated 
				// with the client group this time, but may fall to the default group 
				// next time if this was the trigger for a group change - the server 
				// will do this logic).
				Logger.Instance.Error("Failed to send offline status (continuing anyway): {0}", ex);
			}
		}


		public SCClientServiceProxy.PolicyContentInfo GetPolicy()
		{
			EnsureHaveClientId();
			// The returned object is edited in place before the caller sees it.
			SCClientServiceProxy.PolicyContentInfo policyContentInfo = _clientServiceProxy.GetPolicyByClientID(_clientID.Value);

			// SCComm 1.6.x couldn't handle client-side client techniques (e.g. NoLockOutput, LegacyRecovery)
			// so the server set the Technique value to zero, and put the original technique in AdvancedTechnique.
			// Restore the legacy client-side technique now if there is one.
			if (policyContentInfo != null
				&& policyContentInfo.MBAESetting != null
				&& policyContentInfo.MBAESetting.Techniques != null
				&& policyContentInfo.MBAESetting.Techniques.Techniques != null)
			{
				foreach (MBAETechnique technique in policyContentInfo.MBAESetting.Techniques.Techniques)
				{
					if (technique.Technique == MbaeTechnique.None // original value
						&& technique.AdvancedTechnique > 0) // value goes both ways, so must be > zero
					{
						technique.Technique = (MbaeTechnique)technique.AdvancedTechnique; // copy from AdvancedTechnique
					}
				}
			}

			return policyContentInfo;
		}


		public string SignaturePath
		{
			// Holds the value from the last SendClientStatus reply and stays null until one
			// succeeds.
			get { return this._signaturePath; }
		}

		public SCClientServiceProxy.SignatureDatabaseInfo DownloadSignatureDatabase()
		{
			EnsureHaveClientId();
			return _clientServiceProxy.DownloadSignatureDatabase(_clientID.Value);
		}


		public void StartCommand(SCClientServiceProxy.CommandTypeEnum commandType, long commandID, DateTime startTime)
		{
			EnsureHaveClientId();
			_clientServiceProxy.StartCommand(_clientID.Value, commandType, commandID, startTime);
		}


		public void FinishCommand(SCClientServiceProxy.CommandTypeEnum commandType, long commandID, DateTime startTime, DateTime finishTime, int errorCode, string errorMessage)
		{
			EnsureHaveClientId();
			_clientServiceProxy.FinishCommand(_clientID.Value, commandType, commandID, startTime, finishTime, errorCode, errorMessage);
		}


		public void ReportScanResult(DateTime scanTime, string scanResult)
		{
			EnsureHaveClientId();
			_clientServiceProxy.ReportScanResult(_clientID.Value, scanTime, scanResult);
		}


		public void SendSystemLog(SCClientServiceProxy.ClientSystemLogInfo clientSystemLogInfo)
		{
			EnsureHaveClientId();
			// ClientID is not ready when the client object is created, so set here
			clientSystemLogInfo.ClientID = (Guid)_clientID;
			// Overwrites any ClientID the caller set.
			_clientServiceProxy.AddSystemLog(clientSystemLogInfo.ClientID, clientSystemLogInfo);
		}


		public void SendSystemLog(List<SCClientServiceProxy.ClientSystemLogInfo> clientSystemLogList)
		{
			EnsureHaveClientId();
			// A null list still triggers registration through EnsureHaveClientId, but sends
			// nothing. An empty list is still sent as an empty batch.
			if (null != clientSystemLogList)
			{
				// Make sure all ClientSystemLogInfo objects contained within the list have the required clientID.
				int len = clientSystemLogList.Count;
				for (int i = 0; i < len; ++i)
				{
					// Every entry is stamped with this client's ID, which replaces any earlier
					// value.
					clientSystemLogList[i].ClientID = (Guid)_clientID;
				}
				_clientServiceProxy.BatchAddSystemLog(_clientID.Value, clientSystemLogList.ToArray());
			}
		}


		public void SendSecurityLog(SCClientServiceProxy.ClientSecurityLogInfo clientSecurityLogInfo)
		{
			EnsureHaveClientId();
			// ClientID is not ready when the client object is created, so set here
			clientSecurityLogInfo.ClientID = (Guid)this._clientID;
			_clientServiceProxy.AddSecurityLog(clientSecurityLogInfo.ClientID, clientSecurityLogInfo);
		}


		public void SendSecurityLog(List<SCClientServiceProxy.ClientSecurityLogInfo> clientSecurityLogList)
		{
			EnsureHaveClientId();
			// Follows the same rules as the system log batch: null sends nothing, and every entry
			// is restamped.
			if (null != clientSecurityLogList)
			{
				// Make sure all ClientSecurityLogInfo objects contained within the list have the required clientID.
				int len = clientSecurityLogList.Count;
				for (int i = 0; i < len; ++i)
				{
					clientSecurityLogList[i].ClientID = (Guid)_clientID;
				}
				_clientServiceProxy.BatchAddSecurityLog(_clientID.Value, clientSecurityLogList.ToArray());
			}
		}

		#endregion Public Properties and Methods...

		#region Events Declarations...
		public event EventHandler<NewPolicyAvailableEventArgs> NewPolicyAvailable;
		public event EventHandler<CommandReceivedEventArgs> CommandReceived;
		public event EventHandler<NewSignaturesAvailableEventArgs> NewSignaturesAvailable;
		public event EventHandler<ClientGroupChangedEventArgs> ClientGroupChanged;
		public event Action RegistrationRequired;

		#endregion Events Declarations...
	}
	#endregion SCClientCommunicator

	#region Event Args...
	internal class NewPolicyAvailableEventArgs : EventArgs
	{
		private string _policySummary;

		public NewPolicyAvailableEventArgs(string policySummary)
		{
			this._policySummary = policySummary;
		}

		public string PolicySummary
		{
			get { return this._policySummary; }
		}
	}


	internal class CommandReceivedEventArgs : EventArgs
	{
		private long _commandID;
		private SCClientServiceProxy.CommandTypeEnum _commandType;
		private string _commandData;

		public CommandReceivedEventArgs(long commandID, ApiClients.SCClientServiceApi.SCClientServiceProxy.CommandTypeEnum commandType, string commandData)
		{
			this._commandID = commandID;
			this._commandType = commandType;
			this._commandData = commandData;
		}

		public long CommandID
		{
			get { return this._commandID; }
		}

		public ApiClients.SCClientServiceApi.SCClientServiceProxy.CommandTypeEnum CommandType
		{
			get { return this._commandType; }
		}

		public string CommandData
		{
			get { return this._commandData; }
		}
	}


	internal class NewSignaturesAvailableEventArgs : EventArgs
	{
		private string _version;
		private bool _executeUpgrade;

		public NewSignaturesAvailableEventArgs(string version, bool executeUpgrade)
		{
			this._version = version;
			this._executeUpgrade = executeUpgrade;
		}

		public string Version
		{
			get { return this._version; }
		}

		public bool ExecuteUpgrade
		{
			get { return this._executeUpgrade; }
		}
	}

	internal class NewClientVersionEventArgs : EventArgs
	{
		private string _version;

		public NewClientVersionEventArgs(string version)
		{
			this._version = version;
		}

		public string Version
		{
			get { return this._version; }
		}
	}

	internal class NewMBAEVersionEventArgs : EventArgs
	{
		private string _version;

		public NewMBAEVersionEventArgs(string version)
		{
			this._version = version;
		}

		public string Version
		{
			get { return this._version; }
		}
	}

	internal class ClientGroupChangedEventArgs : EventArgs
	{
		private Guid _groupID;

		public ClientGroupChangedEventArgs(Guid groupID)
		{
			this._groupID = groupID;
		}

		public Guid GroupID
		{
			get { return this._groupID; }
		}
	}
	#endregion Event Args...
}

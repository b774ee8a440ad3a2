using System;
using System.ComponentModel;

namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		internal partial class IntegrityCheckEventArgs : AsyncCompletedEventArgs
		{
			internal IntegrityCheckEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState)
			{
			}

			static IntegrityCheckEventArgs()
			{
				// Compares a salted hash of the public key token of the assembly that holds the
				// resolved type against a fixed value. On a mismatch it loops on FailIntegrity, so
				// this type's initialization never completes normally. The same check opens every
				// static constructor in this file.
				if (ProtectionRuntime.CryptoHelpers.HashWithSalt(Convert.ToBase64String(Type.GetTypeFromHandle(global::App.Metadata.MetadataResolver.GetTypeHandle(33554450)).Assembly.GetName().GetPublicKeyToken()), "iUTdb882l") != "ZYdmX1KaLsQg+vU8nz1/v82LnqSWus0+YLKC2yzyusA=")
				{
					while (true)
					{
						ProtectionRuntime.CryptoHelpers.FailIntegrity();
					}
				}
			}
		}

		private class RefreshTimerHost
		{
			internal static global::System.Threading.Timer RefreshTimer;

			private static bool initialized;

			private static object syncLock;

			internal static void OnTimerTick(object state)
			{
				bool lockTaken = false;
				object lockObject = default(object);
				try
				{
					// lockTaken ensures Exit is called only when Enter actually acquired the lock.
					global::System.Threading.Monitor.Enter(lockObject = syncLock, ref lockTaken);
					// The initialized flag makes the refresh run at most once, even if the timer
					// fires again before StopTimer. While isCacheEnabled is false, a tick does
					// nothing and the timer keeps running.
					if (!initialized && isCacheEnabled)
					{
						initialized = true;
						RefreshLicenseState(true);
						StopTimer();
					}
				}
				finally
				{
					if (lockTaken)
					{
						global::System.Threading.Monitor.Exit(lockObject);
					}
				}
			}

			public static void StopTimer()
			{
				if (RefreshTimer != null)
				{
					RefreshTimer.Dispose();
				}
				RefreshTimer = null;
			}

			public RefreshTimerHost()
			{
			}

			static RefreshTimerHost()
			{
				if (ProtectionRuntime.CryptoHelpers.HashWithSalt(Convert.ToBase64String(Type.GetTypeFromHandle(global::App.Metadata.MetadataResolver.GetTypeHandle(33554451)).Assembly.GetName().GetPublicKeyToken()), "wLAUoNinn") != "+BDr5iOmPgGjtpP5T8frTArE+nX3s2q/IW70MfVixXc=")
				{
					while (true)
					{
						ProtectionRuntime.CryptoHelpers.FailIntegrity();
					}
				}
				initialized = false;
				syncLock = new object();
			}
		}

		internal class HeartbeatSession
		{
			internal static global::Licensing.LicenseKeyProvider.HeartbeatSession ActiveSession;

			internal global::System.Threading.Timer HeartbeatTimer;

			private ulong clientId;

			private byte[] payload;

			private int timeoutSeconds;

			private string serverAddress;

			private DateTime lastContact;

			private Guid sessionId;

			private int retryCount;

			private LicenseSource settings;

			internal static void HandleResponse(LicenseSource source)
			{
				// FeatureFlag54 controls whether a message is shown. FeatureFlag44 controls
				// whether the window is disabled and the process is ended with exit code 1.
				if (source.FeatureFlag54)
				{
					string message = source.MessageText10;
					if (source.FeatureFlag44)
					{
						if (IsEnabled)
						{
							// The restart timer is armed before ShowMessage. If the message never
							// returns, the process is still terminated after SelectedIndex
							// milliseconds, with retries every 30000 ms.
							BeaconTimerHandler.RestartTimer = new global::System.Threading.Timer(new global::System.Threading.TimerCallback(new BeaconTimerHandler().Restart), null, SelectedIndex, 30000);
						}
						try
						{
							// Disables input to the main window while the message is up. Any
							// failure is ignored.
							EnableWindow(global::System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
						}
						catch
						{
						}
					}
					ShowMessage(message);
				}
				if (source.FeatureFlag44)
				{
					try
					{
						TerminateProcess(GetCurrentProcess(), 1);
					}
					catch
					{
					}
				}
			}

			public HeartbeatSession(ulong clientId, byte[] payload, Guid sessionId, int timeoutSeconds, string serverAddress, int retryCount, LicenseSource settings)
			{
				this.clientId = clientId;
				this.payload = payload;
				this.sessionId = sessionId;
				this.timeoutSeconds = timeoutSeconds;
				this.serverAddress = serverAddress;
				this.retryCount = retryCount;
				this.settings = settings;
				lastContact = DateTime.Now;
			}

			public void StopHeartbeat()
			{
				if (HeartbeatTimer != null)
				{
					try
					{
						// Change(-1, -1) stops further callbacks before Dispose. ActiveSession is
						// cleared even when there was no timer.
						HeartbeatTimer.Change(-1, -1);
						HeartbeatTimer.Dispose();
						HeartbeatTimer = null;
					}
					catch
					{
					}
				}
				ActiveSession = null;
			}

			internal void SendHeartbeat(object state)
			{
				// The timeout is measured from the last verified reply, or from construction if
				// none has arrived yet. Once more than timeoutSeconds have passed, the failed
				// state goes to the coordinator's cache when IsStateCached is set, otherwise to
				// the configured storage.
				if ((DateTime.Now - lastContact).TotalSeconds > timeoutSeconds)
				{
					if (AppDomainHooks.LicenseCoordinator.Current().IsStateCached)
					{
						AppDomainHooks.LicenseCoordinator.Current().CachedState = LicenseResults.LicenseState.HeartbeatTimeout;
					}
					else
					{
						if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.HDD)
						{
							AppDomainHooks.LicenseCoordinator.Current().SaveStateToDisk(LicenseResults.LicenseState.HeartbeatTimeout);
						}
						if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly)
						{
							AppDomainHooks.LicenseCoordinator.Current().SaveStateToAssembly(LicenseResults.LicenseState.HeartbeatTimeout);
						}
					}
					// The timer is stopped before notifying and reacting, so later ticks cannot
					// record the timeout again while the message or shutdown is in progress.
					StopHeartbeat();
					AppDomainHooks.LicenseCoordinator.NotifyStateChanged();
					HandleResponse(settings);
				}
				else
				{
					try
					{
						byte[] idBytes = BitConverter.GetBytes(clientId);
						global::System.Security.Cryptography.RandomNumberGenerator random = global::System.Security.Cryptography.RandomNumberGenerator.Create();
						byte[] nonce = new byte[8];
						random.GetBytes(nonce);
						// Request layout: byte 0 is the request type, bytes 1-8 the clientId in
						// BitConverter byte order, 9-16 a random nonce, 17-32 the session GUID,
						// and payload from byte 33. A 10-byte payload gives a 43-byte request.
						byte[] request = new byte[33 + payload.Length];
						request[0] = 1;
						global::System.Array.Copy(idBytes, 0, request, 1, 8);
						global::System.Array.Copy(nonce, 0, request, 9, 8);
						global::System.Array.Copy(sessionId.ToByteArray(), 0, request, 17, 16);
						global::System.Array.Copy(payload, 0, request, 33, payload.Length);
						MessageSigner signer = new MessageSigner(serverAddress);
						byte[] response = signer.Exchange(request);
						// Contact is refreshed only when the reply decrypts (CBC, LicenseKeyBlob
						// as key, SecondaryKeyBlob as IV) to exactly the 8 nonce bytes sent. Any
						// exception, including bad padding from FlushFinalBlock, is swallowed and
						// leaves lastContact unchanged, so repeated failures end in a timeout.
						if (response != null && response.Length >= 8)
						{
							byte[] decrypted = new byte[0];
							global::System.Security.Cryptography.SymmetricAlgorithm algorithm = ProtectionRuntime.CryptoHelpers.CreateSymmetricAlgorithm();
							algorithm.Mode = global::System.Security.Cryptography.CipherMode.CBC;
							global::System.Security.Cryptography.ICryptoTransform decryptor = algorithm.CreateDecryptor(LicenseKeyBlob, SecondaryKeyBlob);
							global::System.IO.MemoryStream buffer = new global::System.IO.MemoryStream();
							global::System.Security.Cryptography.CryptoStream cryptoStream = new global::System.Security.Cryptography.CryptoStream(buffer, decryptor, global::System.Security.Cryptography.CryptoStreamMode.Write);
							cryptoStream.Write(response, 0, response.Length);
							cryptoStream.FlushFinalBlock();
							decrypted = buffer.ToArray();
							buffer.Close();
							cryptoStream.Close();
							if (decrypted != null && decrypted.Length == 8 && BytesMatchAt(decrypted, nonce, 0, 0, 8))
							{
								lastContact = DateTime.Now;
							}
						}
					}
					catch
					{
					}
				}
			}

			static HeartbeatSession()
			{
				if (ProtectionRuntime.CryptoHelpers.HashWithSalt(Convert.ToBase64String(Type.GetTypeFromHandle(global::App.Metadata.MetadataResolver.GetTypeHandle(33554452)).Assembly.GetName().GetPublicKeyToken()), "YZus9jMgI") != "08w+If4sEMyfCxpwdtSSRVSKqOCrjwrupe/SMp4UW70=")
				{
					while (true)
					{
						ProtectionRuntime.CryptoHelpers.FailIntegrity();
					}
				}
			}
		}

		/// <summary>
		/// Keeps a licence session alive over a WCF IByteTransform channel. Instances are tracked
		/// in a static registry keyed by SessionKey, and the registry dictionary itself is the lock
		/// object.
		/// </summary>
		internal class OnlineSession
		{
			private static global::System.Collections.Generic.Dictionary<string, OnlineSession> registry;

			internal global::System.Threading.Timer KeepAliveTimer;

			private ulong clientId;

			private byte[] payload;

			private int timeoutSeconds;

			private string serverAddress;

			private DateTime lastContact;

			private Guid sessionId;

			private int retryCount;

			private IByteTransform channel;

			private LicenseSource settings;

			private global::System.ServiceModel.ChannelFactory<IByteTransform> channelFactory;

			internal global::System.ServiceModel.NetTcpBinding TcpBinding;

			internal global::System.Net.NetworkCredential Credential;

			internal string EndpointUrl;

			private bool connecting;

			private static void ProcessResponse(LicenseSource source)
			{
				HeartbeatSession.HandleResponse(source);
			}

			/// <summary>
			/// Stops the keep-alive timers but leaves the entries registered. CloseAll also closes
			/// the channels and empties the registry.
			/// </summary>
			internal static void StopAll()
			{
				bool lockTaken = false;
				global::System.Collections.Generic.Dictionary<string, OnlineSession> lockObject = default(global::System.Collections.Generic.Dictionary<string, OnlineSession>);
				try
				{
					global::System.Threading.Monitor.Enter(lockObject = registry, ref lockTaken);
					foreach (global::System.Collections.Generic.KeyValuePair<string, OnlineSession> entry in registry)
					{
						entry.Value.StopKeepAlive();
					}
				}
				finally
				{
					if (lockTaken)
					{
						global::System.Threading.Monitor.Exit(lockObject);
					}
				}
			}

			internal static void StopSession(string key)
			{
				bool lockTaken = false;
				global::System.Collections.Generic.Dictionary<string, OnlineSession> lockObject = default(global::System.Collections.Generic.Dictionary<string, OnlineSession>);
				try
				{
					global::System.Threading.Monitor.Enter(lockObject = registry, ref lockTaken);
					if (registry.ContainsKey(key))
					{
						registry[key].StopKeepAlive();
					}
				}
				finally
				{
					if (lockTaken)
					{
						global::System.Threading.Monitor.Exit(lockObject);
					}
				}
			}

			internal static int SessionCount()
			{
				return registry.Count;
			}

			internal static void CloseAll()
			{
				bool lockTaken = false;
				global::System.Collections.Generic.Dictionary<string, OnlineSession> lockObject = default(global::System.Collections.Generic.Dictionary<string, OnlineSession>);
				try
				{
					global::System.Threading.Monitor.Enter(lockObject = registry, ref lockTaken);
					foreach (global::System.Collections.Generic.KeyValuePair<string, OnlineSession> entry in registry)
					{
						entry.Value.CloseChannel();
					}
					registry.Clear();
				}
				finally
				{
					if (lockTaken)
					{
						global::System.Threading.Monitor.Exit(lockObject);
					}
				}
			}

			internal static void CloseSession(string key)
			{
				bool lockTaken = false;
				global::System.Collections.Generic.Dictionary<string, OnlineSession> lockObject = default(global::System.Collections.Generic.Dictionary<string, OnlineSession>);
				try
				{
					global::System.Threading.Monitor.Enter(lockObject = registry, ref lockTaken);
					if (registry.ContainsKey(key))
					{
						registry[key].CloseChannel();
						registry.Remove(key);
					}
				}
				finally
				{
					if (lockTaken)
					{
						global::System.Threading.Monitor.Exit(lockObject);
					}
				}
			}

			internal static void ClearRegistry()
			{
				bool lockTaken = false;
				global::System.Collections.Generic.Dictionary<string, OnlineSession> lockObject = default(global::System.Collections.Generic.Dictionary<string, OnlineSession>);
				try
				{
					global::System.Threading.Monitor.Enter(lockObject = registry, ref lockTaken);
					registry.Clear();
				}
				finally
				{
					if (lockTaken)
					{
						global::System.Threading.Monitor.Exit(lockObject);
					}
				}
			}

			internal static void Register(string key, OnlineSession session)
			{
				registry.Add(key, session);
			}

			/// <summary>
			/// A fresh GUID per instance, used as the registry key and passed to RemoveSession on
			/// timeout.
			/// </summary>
			internal string SessionKey = Guid.NewGuid().ToString();

			public OnlineSession(ulong clientId, byte[] payload, Guid sessionId, int timeoutSeconds, string serverAddress, int retryCount, LicenseSource settings, IByteTransform channel, global::System.ServiceModel.ChannelFactory<IByteTransform> channelFactory)
			{
				this.clientId = clientId;
				this.payload = payload;
				this.sessionId = sessionId;
				this.timeoutSeconds = timeoutSeconds;
				this.serverAddress = serverAddress;
				this.retryCount = retryCount;
				this.settings = settings;
				this.channel = channel;
				lastContact = DateTime.Now;
				this.channelFactory = channelFactory;
			}

			public void StopKeepAlive()
			{
				if (KeepAliveTimer != null)
				{
					try
					{
						KeepAliveTimer.Change(-1, -1);
						KeepAliveTimer.Dispose();
						KeepAliveTimer = null;
					}
					catch
					{
					}
				}
			}

			/// <summary>
			/// A faulted channel is aborted rather than closed, and a Close that throws falls back
			/// to Abort. channel is null afterwards in every case.
			/// </summary>
			internal void CloseChannel()
			{
				global::System.ServiceModel.Channels.IChannel communication = null;
				try
				{
					try
					{
						try
						{
							if (channel != null)
							{
								communication = (global::System.ServiceModel.Channels.IChannel)channel;
								if (communication.State != global::System.ServiceModel.CommunicationState.Faulted)
								{
									communication.Close();
								}
								else
								{
									communication.Abort();
								}
							}
						}
						catch
						{
							if (communication != null)
							{
								communication.Abort();
							}
						}
					}
					finally
					{
						channel = null;
					}
				}
				catch
				{
				}
				channel = null;
			}

			/// <summary>
			/// While connecting is set, SendKeepAlive returns at once. The existing factory is
			/// tried first. If that fails, a new factory is built from TcpBinding, EndpointUrl and,
			/// when set, the Windows Credential. If both attempts fail, channel stays null and the
			/// next keep-alive tries again.
			/// </summary>
			internal void Reconnect()
			{
				connecting = true;
				try
				{
					channel = channelFactory.CreateChannel();
				}
				catch
				{
					try
					{
						global::System.ServiceModel.ChannelFactory<IByteTransform> factory = new global::System.ServiceModel.ChannelFactory<IByteTransform>(TcpBinding, new global::System.ServiceModel.EndpointAddress(new Uri(EndpointUrl), new global::System.ServiceModel.Channels.AddressHeader[0]));
						if (Credential != null)
						{
							factory.Credentials.Windows.ClientCredential = Credential;
						}
						channelFactory = factory;
						channel = channelFactory.CreateChannel();
					}
					catch
					{
					}
				}
				connecting = false;
			}

			internal static void BroadcastMessage(object state)
			{
				bool lockTaken = false;
				global::System.Collections.Generic.Dictionary<string, OnlineSession> lockObject = default(global::System.Collections.Generic.Dictionary<string, OnlineSession>);
				try
				{
					global::System.Threading.Monitor.Enter(lockObject = registry, ref lockTaken);
					// A copy, since a session that times out removes itself from the registry.
					foreach (global::System.Collections.Generic.KeyValuePair<string, OnlineSession> entry in new global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, OnlineSession>>(registry))
					{
						entry.Value.SendKeepAlive(state);
					}
				}
				finally
				{
					if (lockTaken)
					{
						global::System.Threading.Monitor.Exit(lockObject);
					}
				}
			}

			internal static void SendTo(object state, string key)
			{
				bool lockTaken = false;
				global::System.Collections.Generic.Dictionary<string, OnlineSession> lockObject = default(global::System.Collections.Generic.Dictionary<string, OnlineSession>);
				try
				{
					global::System.Threading.Monitor.Enter(lockObject = registry, ref lockTaken);
					if (registry.ContainsKey(key))
					{
						registry[key].SendKeepAlive(state);
					}
				}
				finally
				{
					if (lockTaken)
					{
						global::System.Threading.Monitor.Exit(lockObject);
					}
				}
			}

			internal void SendKeepAlive(object state)
			{
				if (connecting)
				{
					return;
				}
				if (channel == null)
				{
					Reconnect();
				}
				if (channel != null)
				{
					try
					{
						byte[] idBytes = BitConverter.GetBytes(clientId);
						global::System.Security.Cryptography.RandomNumberGenerator random = global::System.Security.Cryptography.RandomNumberGenerator.Create();
						byte[] nonce = new byte[8];
						random.GetBytes(nonce);
						byte[] request = new byte[33 + payload.Length];
						// A state of boolean true sends request type 2; anything else, including
						// null, sends type 1.
						if (state is bool && (bool)state)
						{
							request[0] = 2;
						}
						else
						{
							request[0] = 1;
						}
						global::System.Array.Copy(idBytes, 0, request, 1, 8);
						global::System.Array.Copy(nonce, 0, request, 9, 8);
						global::System.Array.Copy(sessionId.ToByteArray(), 0, request, 17, 16);
						global::System.Array.Copy(payload, 0, request, 33, payload.Length);
						byte[] response = channel.Transform(request);
						if (response != null && response.Length >= 8)
						{
							byte[] reply = response;
							// After ValidateLicense accepts the reply, it is read as an Int32
							// length, a signature of that length, and the remaining bytes as the
							// echo. With a 156-byte reply and a 128-byte signature, the echo is
							// 156 - 4 - 128 = 24 bytes, which must hold the nonce followed by the
							// session GUID.
							if (LicenseSource.ValidateLicense(reply))
							{
								global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream(reply);
								global::System.IO.BinaryReader reader = new global::System.IO.BinaryReader(stream);
								stream.Position = 0L;
								byte[] signature = reader.ReadBytes(reader.ReadInt32());
								byte[] echo = reader.ReadBytes((int)(stream.Length - 4L - signature.Length));
								reader.Close();
								if (BytesMatchAt(nonce, echo, 0, 0, 8) && BytesMatchAt(sessionId.ToByteArray(), echo, 0, 8, 16))
								{
									lastContact = DateTime.Now;
								}
							}
						}
					}
					catch
					{
						// On any send failure the channel is dropped and a reconnect is tried
						// within the same tick.
						try
						{
							CloseChannel();
						}
						catch
						{
						}
						try
						{
							Reconnect();
						}
						catch
						{
						}
					}
				}
				// This check runs even when no channel could be opened, so an unreachable server
				// still leads to HeartbeatTimeout once timeoutSeconds have passed.
				if ((DateTime.Now - lastContact).TotalSeconds > timeoutSeconds)
				{
					if (AppDomainHooks.LicenseCoordinator.Current().IsStateCached)
					{
						AppDomainHooks.LicenseCoordinator.Current().CachedState = LicenseResults.LicenseState.HeartbeatTimeout;
					}
					else
					{
						if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.HDD)
						{
							AppDomainHooks.LicenseCoordinator.Current().SaveStateToDisk(LicenseResults.LicenseState.HeartbeatTimeout);
						}
						if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly)
						{
							AppDomainHooks.LicenseCoordinator.Current().SaveStateToAssembly(LicenseResults.LicenseState.HeartbeatTimeout);
						}
					}
					// The timer is stopped and the session removed before notifying and reacting,
					// so this session cannot report the timeout twice.
					StopKeepAlive();
					AppDomainHooks.LicenseCoordinator.RemoveSession(SessionKey);
					AppDomainHooks.LicenseCoordinator.NotifyStateChanged();
					ProcessResponse(settings);
				}
			}

			static OnlineSession()
			{
				if (ProtectionRuntime.CryptoHelpers.HashWithSalt(Convert.ToBase64String(Type.GetTypeFromHandle(global::App.Metadata.MetadataResolver.GetTypeHandle(33554453)).Assembly.GetName().GetPublicKeyToken()), "ERuQMxbJP") != "sQWqvfFYOjsnnNr8Em8azAP2uzSp5hV2ypgR7jLrRiY=")
				{
					while (true)
					{
						ProtectionRuntime.CryptoHelpers.FailIntegrity();
					}
				}
				registry = new global::System.Collections.Generic.Dictionary<string, OnlineSession>();
			}
		}

		/// <summary>
		/// Holds the run limit (MaxCount) and the number of counted runs (CurrentCount).
		/// </summary>
		private class UsageCounter
		{
			internal int MaxCount;

			internal int CurrentCount;

			public UsageCounter()
			{
			}

			static UsageCounter()
			{
				if (ProtectionRuntime.CryptoHelpers.HashWithSalt(Convert.ToBase64String(Type.GetTypeFromHandle(global::App.Metadata.MetadataResolver.GetTypeHandle(33554454)).Assembly.GetName().GetPublicKeyToken()), "FQrf9Ijyu") != "Bi1nBbwXUS64c/RhXoJ7Ou1cic2AK6D8m/utQkDSzMU=")
				{
					while (true)
					{
						ProtectionRuntime.CryptoHelpers.FailIntegrity();
					}
				}
			}
		}

		private class AssemblyCheckTask
		{
			internal static global::Licensing.LicenseKeyProvider.AssemblyCheckTask Instance;

			internal global::System.Threading.Timer ValidationTimer;

			internal UsageCounter Counters;

			private bool counted;

			private LicenseSource settings;

			private global::System.Reflection.Assembly assembly;

			public AssemblyCheckTask(LicenseSource settings, global::System.Reflection.Assembly assembly)
			{
				this.assembly = assembly;
				this.settings = settings;
			}

			public void StopValidation()
			{
				if (ValidationTimer != null)
				{
					ValidationTimer.Dispose();
				}
				Instance = null;
			}

			internal void Validate(object state)
			{
				try
				{
					// The timer is disposed first, so validation is one-shot per timer. If
					// ValidationTimer is null, the exception is swallowed.
					ValidationTimer.Dispose();
				}
				catch
				{
				}
				// The counted flag limits each task instance to one increment, even if Validate
				// runs more than once.
				if (!counted)
				{
					Counters.CurrentCount++;
					counted = true;
				}
				try
				{
					// The limit check depends on FeatureFlag41. When it is set, the limit is
					// reached once CurrentCount >= MaxCount; with MaxCount 5, the run that brings
					// the count to 5 fails. When it is not set, any count above zero fails.
					// Because the increment above runs first, that holds for any starting count of
					// zero or more.
					if (settings.FeatureFlag41 && Counters.MaxCount <= Counters.CurrentCount || !settings.FeatureFlag41 && Counters.CurrentCount > 0)
					{
						// FeatureFlag10 decides whether the recorded failure is RunLimitExceeded
						// or Expired.
						if (settings != null && settings.FeatureFlag10)
						{
							AppDomainHooks.LicenseCoordinator.Current().SetState(LicenseResults.LicenseState.RunLimitExceeded);
						}
						else
						{
							AppDomainHooks.LicenseCoordinator.Current().SetState(LicenseResults.LicenseState.Expired);
						}
						// State is persisted by reading it back with GetState, so the stored value
						// is the one just set. The HDD and ExternalAssembly locations are tested
						// separately, and any other location persists nothing.
						if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.HDD)
						{
							AppDomainHooks.LicenseCoordinator.Current().SaveStateToDisk(AppDomainHooks.LicenseCoordinator.Current().GetState());
						}
						if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly)
						{
							AppDomainHooks.LicenseCoordinator.Current().SaveStateToAssembly(AppDomainHooks.LicenseCoordinator.Current().GetState());
						}
						if (settings.FeatureFlag49)
						{
							if (settings.FeatureFlag44)
							{
								if (IsEnabled)
								{
									BeaconTimerHandler.RestartTimer = new global::System.Threading.Timer(new global::System.Threading.TimerCallback(new BeaconTimerHandler().Restart), null, SelectedIndex, 30000);
								}
								try
								{
									EnableWindow(global::System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
								}
								catch
								{
								}
							}
							string message = settings.MessageText07;
							ShowMessage(message);
						}
						if (settings.FeatureFlag44)
						{
							try
							{
								TerminateProcess(GetCurrentProcess(), 1);
							}
							catch
							{
							}
						}
					}
				}
				catch
				{
				}
			}

			static AssemblyCheckTask()
			{
				if (ProtectionRuntime.CryptoHelpers.HashWithSalt(Convert.ToBase64String(Type.GetTypeFromHandle(global::App.Metadata.MetadataResolver.GetTypeHandle(33554455)).Assembly.GetName().GetPublicKeyToken()), "RHePNlvSj") != "XJTv+OOd8HCtGitQh/m49jY2epEb17XWTk+DvGzSnjI=")
				{
					while (true)
					{
						ProtectionRuntime.CryptoHelpers.FailIntegrity();
					}
				}
			}
		}

		private partial class BeaconTimerHandler
		{
			internal static global::System.Threading.Timer RestartTimer;

			public BeaconTimerHandler()
			{
			}

			/// <summary>
			/// Disposing RestartTimer first prevents further ticks, then the process ends with exit
			/// code 1.
			/// </summary>
			internal void Restart(object state)
			{
				RestartTimer.Dispose();
				try
				{
					TerminateProcess(GetCurrentProcess(), 1);
				}
				catch
				{
				}
			}
		}
	}
}

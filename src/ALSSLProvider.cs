using System;
using System.IO;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SMNativeUtils;
using SMUtilities;

namespace AutoLoader
{
	/// <summary>
	/// Wraps a stream in TLS 1.2, with a generated session certificate presented on both sides.
	/// Peers are accepted only through ALSSLProviderShouldAcceptPeerCertificatesEvent. As server it
	/// may pull the AuthRoot certificates out of the stores for the length of the handshake.
	/// </summary>
	public class ALSSLProvider : ISecurityProvider
	{
		// Delegate and events

			public delegate bool ALSSLProviderShouldAcceptPeerCertificatesHandler(ALSSLProvider sslProvider, X509Certificate[] localCertificates, X509Certificate[] peerCertificates);
			public event ALSSLProviderShouldAcceptPeerCertificatesHandler ALSSLProviderShouldAcceptPeerCertificatesEvent;
		
		// Ivar's

			private SslStream currentStream;

			// Workaround for CR in HTTPS

			private static X509Certificate2 sSessionCert = null;
			/// <summary>
			/// Named, auto-reset and initially signalled. The WaitOne in the enable step lets one
			/// caller through and blocks the next until the revert step sets it again. Being named,
			/// it is shared by name outside this process too.
			/// </summary>
			private static EventWaitHandle sCertPurgatoryLock = new EventWaitHandle(true, EventResetMode.AutoReset, "CROverflowWorkaroundLock");
			
			// Machine and user auth roots = everything in the cert store before the workaround
			
			private static X509Certificate2[] sMachineCerts = null;
			private static X509Certificate2[] sJustUserCerts = null;
		
			// Locks

			EventWaitHandle
				authorizationLock = new EventWaitHandle (false, EventResetMode.AutoReset),
				certPurgatoryLock = new EventWaitHandle (false, EventResetMode.AutoReset, "CROverflowWorkaroundLockInstance");

			// Flags

			private static bool
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = false,
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;
		
		// Delegate methods
		
		bool ValidateRemoteCertificate (object	sender,
										   X509Certificate		remoteCertificate,
										   X509Chain				chain,
										   SslPolicyErrors		sslPolicyErrors
										   )
		{
			try
			{
				// With no observer, or no remote certificate, the peer is refused. Observers alone
				// decide acceptance.
				if (ALSSLProviderShouldAcceptPeerCertificatesEvent == null)
					throw new Exception("no validation observers");
				
				if (remoteCertificate == null)
					throw new Exception("remote certificate not specified");
				
				// Accessing SessionCertificate will initiate cert gen if needed (instead of bailing out of the authexchange)
				
				SessionCertificate();
			}
			catch (Exception e)
			{
				SMLogging.Log("Exception in ValidateRemoteCertificate: {0}", e);
				
				return false;
			}
			
			// The local list is only the session certificate, the same one this side presented.
			return ALSSLProviderShouldAcceptPeerCertificatesEvent(this, 
				new X509Certificate[] {SessionCertificate()}, 
				new X509Certificate[] {remoteCertificate});
		}
		
		void ClientAuthorized(IAsyncResult result)
		{
			try
			{
				// AsyncState is the SslStream passed to BeginAuthenticateAsServer.
				currentStream = (SslStream)result.AsyncState;
				currentStream.EndAuthenticateAsServer(result);
				
				// Set only after EndAuthenticateAsServer returns. If it throws, the flag keeps the
				// false set in InitializeSecurityOnStream.
				authorizationOK = true;
			}
			catch (Exception e)
			{
				SMLogging.Log("*** Exception in ClientAuthorized:\n\n{0}\n\nLast Win32 Error: {1}", 
								 e, SMNativeUtilities.GetLastError());
			}

			// Signalled on success and failure alike, so the waiting InitializeSecurityOnStream
			// wakes once this callback runs.
			authorizationLock.Set ();
		}
		private bool authorizationOK;
		
		// Read and write methods

		public override bool ReadData (ref byte[] bytes, int length)
		{
			int bytesRead = 0;
			
			try
			{
				// Read may return fewer bytes than asked, so keep reading until length bytes
				// arrive. A return of 0 means end of stream and fails.
				while (bytesRead < length)
				{
					int lastRead = currentStream.Read (bytes, bytesRead, length-bytesRead);

					if (lastRead <= 0)
					{
						SMLogging.Log ("ReadData failed prematurely ({0}/{1})", bytesRead, length);
						return false;
					}
					
					bytesRead += lastRead;
				}
			}
			catch (Exception e)
			{
				SMLogging.Log ("ReadData exception: {0}: {1}", length, e);
				return false;
			}
			
			return bytesRead == length;
		}
		
		public override bool WriteData (ref byte[] bytes)
		{
			return WriteData (ref bytes, bytes.Length);
		}
		
		public override bool WriteData (ref byte[] bytes, int length)
		{
			try
			{
				currentStream.Write (bytes, 0, length);
			}
			catch (Exception e)
			{
				SMLogging.Log ("WriteData exception: {0}: {1}", bytes.Length, e);
				return false;
			}
			return true;
		}
				
		// Security provider

		public override bool InitializeSecurityOnStream (Stream stream, ALSecurityRole role)
		{
			// leaveInnerStreamOpen is true, so disposing the SslStream leaves the caller's stream
			// open.
			SslStream sslStream = new SslStream(stream, true, ValidateRemoteCertificate);
			
			// The client shows the session certificate too. It waits on its own handshake, and holds
			// no roots out: the certificate request that the workaround shrinks is the server's.
			
			if (role == ALSecurityRole.ALSecurityRoleClient)
				return _InitializeSecurityAsClient(sslStream);
			
			// Checks whether the CR workaround is needed
			
			_CheckWorkaroundRequired();
			
			// Installs CR workaround.
			
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable();

			// Reset before starting so a failed handshake reads as failure.
			authorizationOK = false;
			try
			{
				// Requiring a client certificate makes the server send a certificate request. That
				// is the message the workaround shrinks by emptying AuthRoot.
				sslStream.BeginAuthenticateAsServer (SessionCertificate(), true, SslProtocols.Tls12, false, ClientAuthorized, sslStream);
			}
			catch (Exception e)
			{
				// The handshake failed to start: fall through to the revert, as after a failure
				SMLogging.Log("*** Exception starting the handshake:\n\n{0}", e);
				authorizationLock.Set ();
			}
			
	    	SMLogging.Log("Handshaking");

			// Blocks until ClientAuthorized runs. The revert right after means the roots are out
			// of the stores only for the handshake, whatever its outcome.
			authorizationLock.WaitOne ();
			
			// Revert workaround immediately when auth has occurred
			
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert(false);
			
			if (!authorizationOK) 
            { 
                SMLogging.Log("Handshaking failed"); 
                return false; 
            } 
			else 
            {
                SMLogging.Log("Handshaking complete");

                // Both roles send the marker and then read the peer's, so each side confirms the
                // channel carries data after the handshake.
                if (!_SendAcknowledgement())
                    return (false);

                if (!_ReceiveAcknowledgement())
                    return (false);
                
                return (true);
            }
		}
		
		private bool _InitializeSecurityAsClient (SslStream sslStream)
		{
			try
			{
				// The target host is empty, so the peer certificate decision rests with
				// ValidateRemoteCertificate.
				sslStream.AuthenticateAsClient ("", new X509CertificateCollection (new X509Certificate[] {SessionCertificate()}), SslProtocols.Tls12, false);
				// Stored only after a successful handshake.
				currentStream = sslStream;
			}
			catch (Exception e)
			{
				SMLogging.Log("*** Exception in client handshake:\n\n{0}", e);
				return false;
			}
			
			SMLogging.Log("Handshaking complete");
			return _SendAcknowledgement() && _ReceiveAcknowledgement();
		}
		
        private bool _SendAcknowledgement()
        {
            uint acknowledgement = 0xBEEFFEED;
            // BitConverter uses host byte order, so both sides must share it for the comparison in
            // _ReceiveAcknowledgement to match.
            byte[] acknowledgeBuffer = BitConverter.GetBytes(acknowledgement);

            if (!WriteData(ref acknowledgeBuffer))
                return (false);
        
            return (true);
        }
		
        private bool _ReceiveAcknowledgement()
        {
            byte[] acknowledgeBuffer;
            uint recvAcknowledgement;

            acknowledgeBuffer = new byte[4];

            if (!ReadData(ref acknowledgeBuffer, acknowledgeBuffer.Length))
                return (false);

            recvAcknowledgement = BitConverter.ToUInt32(acknowledgeBuffer, 0);

            if (recvAcknowledgement != 0xBEEFFEED)
                return (false);

            return (true);
        }
        
        public override Stream _Stream ()
		{
			return currentStream;
		}
		
		/// <summary>
		/// Generated on the first call and cached in a static, so every connection in the process
		/// presents the same certificate and key.
		/// </summary>
		public static X509Certificate SessionCertificate ()
		{
			if (sSessionCert == null)
			{
                SMCertificateData cert = SMNativeUtilities.GeneratedCertificate();

				sSessionCert = new X509Certificate2(cert.X509Bytes);
				
				CspParameters rsaParams = new CspParameters(12, "Microsoft RSA SChannel Cryptographic Provider", "SystemMigrationWin");
				RSACryptoServiceProvider rsaParamsKey = new RSACryptoServiceProvider(rsaParams);
				// The key goes into a named SChannel key container for the TLS stack to use.
				// CopyWithPrivateKey returns a new certificate bound to that key.
				rsaParamsKey.ImportParameters(cert.KeyParams);
				
				sSessionCert = sSessionCert.CopyWithPrivateKey(rsaParamsKey);
			}
			
			return sSessionCert;
		}
		
		private static string ComputePasscode(byte[] localBytes, byte[] remoteBytes)
		{	
			uint hashIterations = 300000;
			uint passcodeRange = 999999;

			// Input is the local bytes followed by the remote bytes, so swapping the arguments
			// gives a different passcode.
			byte[] hashBytes = new byte[localBytes.Length + remoteBytes.Length];

			Buffer.BlockCopy(localBytes, 0, hashBytes, 0, localBytes.Length);
			Buffer.BlockCopy(remoteBytes, 0, hashBytes, localBytes.Length, remoteBytes.Length);

			SHA1CryptoServiceProvider hasher = new SHA1CryptoServiceProvider();
			byte[] computedHash = hasher.ComputeHash(hashBytes);

			// Round 1 is SHA-1 of the input. Each later round hashes the input followed by the
			// previous digest, for 300000 rounds in all.
			for (uint i = 1; i < hashIterations; i++)
			{
				hasher = new SHA1CryptoServiceProvider();
				hasher.TransformBlock(hashBytes, 0, hashBytes.Length, hashBytes, 0);
				hasher.TransformFinalBlock(computedHash, 0, computedHash.Length);
				computedHash = hasher.Hash; 
			}

			// The first four digest bytes as a uint, modulo 999999, give 0..999998. The result is
			// left-padded to six digits, so 4321 becomes "004321".
			uint shrunk = BitConverter.ToUInt32(computedHash, 0) % passcodeRange;
			string shrunkAsString = Convert.ToString(shrunk);
			
			while (shrunkAsString.Length < 6)
				shrunkAsString = shrunkAsString.Insert(0, "0");
			
			return shrunkAsString;
		}

		private void _CheckWorkaroundRequired()
		{
			// Runs once per process. The flag is set before any work, so a later throw does not
			// cause a retry.
			if (__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked)
				return;
				
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = true;
				
			try
			{
				// A missing key gives null and a missing or non-int value fails the cast. Both
				// land in the catch and fall through.
				Microsoft.Win32.RegistryKey installerKey = Microsoft.Win32.Registry.
								LocalMachine.OpenSubKey("Software\\Apple Inc.\\Migration Assistant");
				// If this returns, it's set to 1
				object regResult = installerKey.GetValue("SSLOverflowWorkaroundEnabled");
				installerKey.Close();
				int flagValue = (int)regResult;
				if (flagValue == 1)
				{
					__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
				}
				// Either way we fall through: the stores are copied for the workaround to hold out,
				// and the cert size computation may enable it too
			}
			catch
			{
				// If the flag is not set in the registry
				// we should fall through to the cert size computation
			}
			
			// copy stores
			X509Store machineRoots = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
			// The snapshots taken here are what the enable step removes and the revert step adds
			// back.
			machineRoots.Open(OpenFlags.ReadOnly);
			if (machineRoots.Certificates != null)
			{
				sMachineCerts = new X509Certificate2[machineRoots.Certificates.Count];
				machineRoots.Certificates.CopyTo(sMachineCerts, 0);
			}
	 
			X509Store userRoots = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
			userRoots.Open(OpenFlags.ReadOnly);
			if (userRoots.Certificates != null)
			{
				sJustUserCerts = new X509Certificate2[userRoots.Certificates.Count];
				userRoots.Certificates.CopyTo(sJustUserCerts, 0);
			}
	
			if (sMachineCerts != null && sJustUserCerts != null)
			{
				// filter machineCerts from justUserCerts (we aren't considering 
				// Machine+User overlaps)
				X509Certificate2Collection machineCertsCollection
					= new X509Certificate2Collection(sMachineCerts);
				X509Certificate2Collection justUserCertsCollection
					= new X509Certificate2Collection(sJustUserCerts);
				// Certificates present in both stores stay only in the machine list, so they are
				// not counted, removed or re-added twice.
				justUserCertsCollection.RemoveRange(machineCertsCollection);
			
				X509Certificate2[] newJustUserCerts
					= new X509Certificate2[justUserCertsCollection.Count];
				justUserCertsCollection.CopyTo(newJustUserCerts, 0);
				sJustUserCerts = newJustUserCerts;
			}
				
			int
				machineCertsLength = 0,
				justUserCertsLength = 0,
				machineCertsIssuerLength = 0,
				justUserCertsIssuerLength = 0,
				allCertsIssuerLength = 0;
			
			if (sMachineCerts != null)
			{
				machineCertsLength = sMachineCerts.Length;
				foreach (X509Certificate2 cert in sMachineCerts)
				{
					// Issuer name DER lengths approximate the CA names a certificate request would
					// list.
					machineCertsIssuerLength += cert.IssuerName.RawData.Length;
				}
			}
		
			if (sJustUserCerts != null)
			{
				justUserCertsLength = sJustUserCerts.Length;
				foreach (X509Certificate2 cert in sJustUserCerts)
				{
					justUserCertsIssuerLength += cert.IssuerName.RawData.Length;
				}
			}
			
			allCertsIssuerLength = machineCertsIssuerLength + justUserCertsIssuerLength;
			
			SMLogging.Log(
				"Estimated certificate request to {0} ({1}/{2}) for {3} ({4}/{5}) certs",
				allCertsIssuerLength, machineCertsIssuerLength, justUserCertsIssuerLength,
				machineCertsLength+justUserCertsLength, machineCertsLength, justUserCertsLength
			);

			// Past 14384 bytes of issuer names, the workaround turns on even without the registry
			// flag.
			if (allCertsIssuerLength > 14384)
			{
				SMLogging.Log("SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER workaround enabled");
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
			}

			// Clean up
			
			machineRoots.Close();
			userRoots.Close();
		}
		
		// This will need a lock if we support renegotiation within one logging session
		
		private void 
		__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable ()
		{
			// Removes the snapshot certificates from both AuthRoot stores until the revert step. A
			// store that fails is logged and skipped. certPurgatoryLock is set regardless, so the
			// revert still adds everything back.
			if (!__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled)
				return;
						
			// Wait for any outstanding operation, but don't take the lock itself
			
			sCertPurgatoryLock.WaitOne ();
			
			if (sMachineCerts != null)
			{
				try
				{
					// move machine certs to holding
					
					X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
					store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed); // Mono opens a store read-only without ReadWrite
					
					// this is kind of a hack, but we are assuming that AuthRoot contains
					// only what was enumerated before
					
					foreach (X509Certificate2 cert in sMachineCerts)
					{
						store.Remove(cert); // Introduced in .NET 2.0, would not work in .NET 1.1
					}
					
					SMLogging.Log("{0} Machine\\AuthRoot certs now in holding", sMachineCerts.Length);
					store.Close();
				}
				catch (Exception e)
				{
					SMLogging.Log (" Failed to apply machine cert workaround: {0}", e);
				}
			}
	 
			{
				if (sJustUserCerts != null)
				{
					try
					{
						// move user certs to holding
						
						X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
						store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);
						
						// this is kind of a hack, but we are assuming that AuthRoot contains
						// only what was enumerated before
						
						foreach (X509Certificate2 cert in sJustUserCerts)
						{
							store.Remove(cert); // Introduced in .Net 2.0, .Net 1.1 wont work with this
						}
						
						SMLogging.Log("{0} User\\AuthRoot certs now in holding", sJustUserCerts.Length);
						store.Close();
					}
					catch (Exception e)
					{
						SMLogging.Log ("Failed to apply user cert workaround: {0}", e);
					}
				}
				
				// self signed cert takes place from this point forward (revert needed at the end)
				
				certPurgatoryLock.Set ();
			}
		}

		// This allows a reversion to occur outside the TCP loop: when we are "done" 
		// but want to preserve proper error handling if something subsequently
		// happens (e.g. we exchange posterior information over a usability channel) 
		
		public void 
		_JoinOnBigSSLV3BufferReversion ()
		{
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert (true);
		}
		
		// This restores the original (i.e. user chosen) auth roots, then releases other threads
		
		private void 
		__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert (bool andDisable)
		{
			// No-op while disabled. andDisable clears the static flag, so later server handshakes
			// in the process skip the workaround.
			if (!__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled)
				return;
			
			if (andDisable)
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;
			
			// No-op if someone else has already done this
			
			if (certPurgatoryLock.WaitOne (0, false))
			{
				// WaitOne(0) consumed the signal set by the enable step, so only the first revert
				// after an enable restores the stores.
				if (sMachineCerts != null)
				{
					try
					{
						// restore machine certs from holding
						
						X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
						store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);
						
						foreach (X509Certificate2 cert in sMachineCerts)
						{
							store.Add(cert);
						}

						store.Close();
						SMLogging.Log ("{0} Machine\\AuthRoot certs replaced", sMachineCerts.Length);
					}
					catch (Exception e)
					{
						SMLogging.Log("Failed to revert machine cert workaround: {0}", e);
					}
				}
		 
				{
					if (sJustUserCerts != null)
					{
						try
						{
							// restore user certs from holding
							
							X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
							store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);
							
							foreach (X509Certificate2 cert in sJustUserCerts)
							{
								store.Add(cert);
							}
	
							store.Close();
							SMLogging.Log ("{0} User\\AuthRoot certs replaced", sJustUserCerts.Length);
						}
						catch (Exception e)
						{
							SMLogging.Log("Failed to revert user cert workaround: {0}", e);
						}
					}
					
					// Released only after both stores are restored, which lets a waiting enable
					// step proceed.
					sCertPurgatoryLock.Set ();
				}
			}

		}
	}
}

/*
 * Installs a CA certificate into the current user's trusted root store, then installs a ClickOnce
 * application from a deployment manifest URL and launches it through its Start-menu shortcut. Main
 * runs these steps in order, so the certificate is in place before the download begins and the
 * shortcut exists before it is started. The installer class drives the asynchronous manifest and
 * download steps through event handlers. It reports back through a shared error string and a
 * manual-reset event that the main thread waits on.
 */
using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace install
{
		class Program
		{
				static void Main(string[] args)
				{
					Trace.WriteLine("begin");
					InstallCert();
					InstallApp();
					StartApp();
					Trace.WriteLine("end");
				}
				static void StartApp()
				{
					Trace.WriteLine("BEGIN start application");
					// The Programs folder is the per-user Start menu programs directory, where
					// ClickOnce places the .appref-ms shortcut; starting that file through the
					// shell launches the installed application.
					String shortcut = Environment.GetFolderPath(System.Environment.SpecialFolder.Programs);
					shortcut += "\\FinTrade\\FinTrade Trader.appref-ms";
					Process.Start(shortcut);
					Trace.WriteLine("END start application");
				}
				static void InstallApp()
				{
					Trace.WriteLine("BEGIN install application");
					ClickOnceInstaller my = new ClickOnceInstaller();
					my.InstallApplication("https://secure.fintrade.example/download/FinTrader/FinTrader.application");
					// Blocks the main thread until a handler sets the event; if the manifest or
					// download fails, the handler sets Error first.
					my.InstalledSignal.WaitOne();
					if (my.Error != null)
					{
						MessageBox.Show(my.Error, "Грешка", MessageBoxButtons.OK, MessageBoxIcon.Error);
						Environment.Exit(1);
					}
					Trace.WriteLine("END install application");
				}
				static void InstallCert()
				{
					Trace.WriteLine("BEGIN install certificate");
					// The certificate file is read from the executable's own directory, not from
					// the current working directory.
					X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CA.cer"));
					X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);

					store.Open(OpenFlags.ReadWrite);

					// The add repeats only when the user picks Retry; Ignore falls through to the
					// break and leaves the certificate uninstalled, and Abort exits with code 1.
					while(true)
					{
						try
						{
							store.Add(certificate);
						}
						catch (System.Security.Cryptography.CryptographicException ex)
						{
							switch (MessageBox.Show("Възникна грешка при инсталирането на 'FinTrade WebTrader CA':\r\n" + ex.Message, "Грешка", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error))
							{
								case DialogResult.Abort: Environment.Exit(1); break;
								case DialogResult.Retry: continue;
							}
						}
						break;
					}
					
					store.Close();
					Trace.WriteLine("END install certificate");
				}
		}

		class ClickOnceInstaller
		{
			private InPlaceHostingManager iphm;
			public void InstallApplication(string deployManifestUriStr)
			{
				Uri deploymentUri = new Uri(deployManifestUriStr);
				// The false argument selects a ClickOnce application rather than a browser-hosted
				// one.
				this.iphm = new InPlaceHostingManager(deploymentUri, false);
				iphm.GetManifestCompleted += new EventHandler<GetManifestCompletedEventArgs>(iphm_GetManifestCompleted);
				iphm.GetManifestAsync();
			}

			private void iphm_GetManifestCompleted(object sender, GetManifestCompletedEventArgs e)
			{
				if (e.Error != null)
				{
					Error = "Could not download manifest. Error: " + e.Error.Message;
					InstalledSignal.Set();
					return;
				}
				
				// Passing true grants the application the trust its manifest requests before the
				// download starts.
				iphm.AssertApplicationRequirements(true);

				iphm.DownloadApplicationCompleted += new EventHandler<DownloadApplicationCompletedEventArgs>(iphm_DownloadApplicationCompleted);
				iphm.DownloadApplicationAsync();
			}

			private void iphm_DownloadApplicationCompleted(object sender, DownloadApplicationCompletedEventArgs e)
			{
				if (e.Error != null)
				{
					Error = "Could not download and install application. Error: " + e.Error.Message;
				}
				// Signal that the application has been downloaded, or that it failed
				InstalledSignal.Set();
			}

			/// <summary>
			/// Stays null on success; InstallApp treats any non-null value as failure.
			/// </summary>
			public string Error;
			/// <summary>
			/// Starts unset and is never reset, so once a handler sets it the wait returns.
			/// </summary>
			public readonly System.Threading.ManualResetEvent InstalledSignal = new System.Threading.ManualResetEvent(false);
		}
}

// Stand-in for the ClickOnce engine (System.Deployment.Application), which Mono lacks.
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;

namespace System.Deployment.Application
{
	public class GetManifestCompletedEventArgs : EventArgs
	{
		public Exception Error;
	}

	public class DownloadApplicationCompletedEventArgs : EventArgs
	{
		public Exception Error;
	}

	public class InPlaceHostingManager
	{
		const string asmv2 = "urn:schemas-microsoft-com:asm.v2";
		private Uri deploymentUri;
		private XmlDocument manifest;
		public event EventHandler<GetManifestCompletedEventArgs> GetManifestCompleted;
		public event EventHandler<DownloadApplicationCompletedEventArgs> DownloadApplicationCompleted;

		public InPlaceHostingManager(Uri deploymentManifest, bool launchInHostProcess)
		{
			deploymentUri = deploymentManifest;
			// As on Windows, a server is trusted when its chain ends in the current user's Root store.
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, unused, errors) =>
			{
				X509Chain chain = new X509Chain();
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				return chain.Build(new X509Certificate2(certificate));
			};
		}

		private static XmlDocument Download(Uri uri)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(new WebClient().DownloadString(uri));
			return document;
		}

		public void GetManifestAsync()
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				GetManifestCompletedEventArgs e = new GetManifestCompletedEventArgs();
				try
				{
					manifest = Download(deploymentUri);
				}
				catch (Exception ex)
				{
					e.Error = ex;
				}
				GetManifestCompleted(this, e);
			});
		}

		/// <summary>
		/// This stub only checks that a manifest was loaded and ignores grantApplicationTrust,
		/// whereas the real method also checks the application's permissions and platform
		/// dependencies.
		/// </summary>
		public void AssertApplicationRequirements(bool grantApplicationTrust)
		{
			if (manifest == null)
				throw new InvalidOperationException("No deployment manifest.");
		}

		public void DownloadApplicationAsync()
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				DownloadApplicationCompletedEventArgs e = new DownloadApplicationCompletedEventArgs();
				try
				{
					XmlElement dependentAssembly = (XmlElement)manifest.GetElementsByTagName("dependentAssembly")[0];
					// Only the application manifest is fetched, and its result is discarded,
					// whereas the real method downloads and installs the whole application.
					Download(new Uri(deploymentUri, dependentAssembly.GetAttribute("codebase").Replace('\\', '/')));
					// The Start-menu shortcut, which here is a script that stands in for the application.
					XmlElement description = (XmlElement)manifest.GetElementsByTagName("description")[0];
					string folder = Environment.GetFolderPath(Environment.SpecialFolder.Programs) + "\\" + description.GetAttribute("publisher", asmv2);
					string shortcut = folder + "\\" + description.GetAttribute("product", asmv2) + ".appref-ms";
					Directory.CreateDirectory(folder);
					File.WriteAllText(shortcut, "#!/bin/sh\necho Started " + deploymentUri + "\n");
					Process.Start("chmod", "+x \"" + shortcut.Replace('\\', '/') + "\"").WaitForExit();
				}
				catch (Exception ex)
				{
					e.Error = ex;
				}
				DownloadApplicationCompleted(this, e);
			});
		}
	}
}

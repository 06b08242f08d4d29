/*
 * Runs migration against an in-process KtmServer over HTTP, reached both through
 * TcgMigrationProvider and directly through the ETSKTMService client. The constructor picks a free
 * loopback port, starts the server, writes its Url into the settings file and trusts the server's
 * certificate; Dispose undoes these in reverse order. Remote Migrate and Import show a credentials
 * dialog, so each such call runs inside AnswerDialogs, which fills in and closes every CredDlg
 * from a timer. Uploaded packages are listed by Query, and each description is the key name
 * followed by the key number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Wave.TCG.ClientServices.ktm_2;
using Xunit;

namespace Wave.TCG.ClientServices.Tests
{
	public class RemoteMigrationTests : TcgTest
	{
		private readonly KtmServer.KtmServer server;

		public RemoteMigrationTests()
		{
			// Port 0 lets the OS pick a free port; the listener is stopped at once so the server
			// can bind that same port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			server = new KtmServer.KtmServer(port);
			// The settings file must name the server before any TcgMigrationProvider is created in
			// a test.
			WriteConfig(server.Url);
			// Trust comes after the server is started because it fetches the certificate from the
			// server through Client.
			Trust(true);
		}

		public override void Dispose()
		{
			// The certificate is removed before Stop because Trust again asks the running server
			// for it.
			Trust(false);
			server.Stop();
			base.Dispose();
		}

		/// <summary>
		/// Runs call, answering each credentials dialog it shows through the dialog's own controls,
		/// and answers the user name and domain each dialog showed.
		/// </summary>
		private static List<string> AnswerDialogs(bool ok, Action call)
		{
			List<string> shown = new List<string>();
			List<CredDlg> answered = new List<CredDlg>();
			// A System.Windows.Forms timer raises Tick through this thread's message loop, so the
			// handler runs while a dialog shown from call is pumping messages.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				// Only visible dialogs not yet answered are handled, so none is answered twice;
				// ToArray copies the matches because clicking can close a form and change
				// OpenForms.
				foreach (CredDlg dlg in Application.OpenForms.OfType<CredDlg>().Where(d => d.Visible && !answered.Contains(d)).ToArray())
				{
					answered.Add(dlg);
					// Records what the dialog showed, as user@domain, before overwriting the
					// fields; this lets a test see values saved from an earlier call.
					shown.Add(dlg.Controls["userBox"].Text + "@" + dlg.Controls["domainBox"].Text);
					dlg.Controls["userBox"].Text = "alice";
					dlg.Controls["passwordBox"].Text = "secret";
					dlg.Controls["domainBox"].Text = "LAB";
					((Button)dlg.Controls[ok ? "okButton" : "cancelButton"]).PerformClick();
				}
			};
			timer.Start();
			try
			{
				call();
			}
			finally
			{
				// The timer stops even if call throws, so it cannot answer dialogs meant for a
				// later call.
				timer.Stop();
			}
			// One entry per dialog answered, in the order they were found.
			return shown;
		}

		/// <summary>
		/// Adds the server's certificate to the user's trusted roots, or takes it away.
		/// </summary>
		private void Trust(bool trusted)
		{
			X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			// The certificate comes from the server itself, so the server must be running here.
			X509Certificate2 cert = new X509Certificate2(Client().GetServerCertificate());
			if (trusted)
				store.Add(cert);
			else
				store.Remove(cert);
			store.Close();
		}

		private ETSKTMService Client()
		{
			ETSKTMService ktm = new ETSKTMService();
			ktm.Url = server.Url;
			// PreAuthenticate sends the fixed credentials with the first request; packages
			// uploaded directly through this client are listed under that user name.
			ktm.PreAuthenticate = true;
			ktm.Credentials = new NetworkCredential("bob", "pw");
			return ktm;
		}

		private static TcgCryptoServiceProvider NewKey(string name)
		{
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			// 0x200 is the bind usage; keys are migratory in the user store, as in the local
			// migration tests.
			csp.GenerateKey(name, 1024, 0x200, TcgCryptoServiceProvider.KEY_STORE_USER, true, false);
			return csp;
		}

		[Fact]
		public void RemoteMigrateUploadsThePackageAfterTheDialog()
		{
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = NewKey(name);
			TcgMigrationProvider migration = new TcgMigrationProvider();

			Exception cancelled = null;
			// Cancelling the dialog makes Migrate throw "User cancelled"; Assert.Throws runs
			// inside the call given to AnswerDialogs so the timer is live while it blocks.
			AnswerDialogs(false, () => cancelled = Assert.Throws<Exception>(() => migration.Migrate(name, 1)));
			Assert.Equal("User cancelled", cancelled.Message);

			// A server whose certificate is not trusted gets no key.
			Trust(false);
			Exception untrusted = null;
			AnswerDialogs(true, () => untrusted = Assert.Throws<Exception>(() => migration.Migrate(name, 1)));
			Assert.Equal("The migration authority's certificate is not trusted", untrusted.Message);
			// Trust is restored before the upload that is meant to succeed.
			Trust(true);

			AnswerDialogs(true, () => migration.Migrate(name, 1));
			MpListItem[] list;
			Client().Query(100, out list);
			MpListItem item = Assert.Single(list);
			// The description is the key name followed by key number 1, and keyUUID is the key's
			// UUID in upper case.
			Assert.Equal(name + "1", item.description);
			Assert.Equal(csp.UUID.ToString().ToUpper(), item.keyUUID);
			// The user name stored with the package comes from the dialog's answer, not from the
			// client's fixed credentials.
			Assert.Contains("alice", item.userName);

			// The next dialog shows what the last successful call saved.
			List<string> shown = AnswerDialogs(true, () => migration.Migrate(NewKey(NewKeyName())));
			// Exactly one dialog appeared, and it showed the user and domain typed into the
			// previous one.
			Assert.Equal(new[] { "alice@LAB" }, shown);
			Client().Query(100, out list);
			Assert.Equal(2, list.Length);

			// An https URL names a remote authority too.
			WriteConfig("https" + server.Url.Substring(4));
			// Dropping the leading "http" from the server Url and prefixing "https" keeps host and
			// port; a new provider reads that URL and still shows the dialog.
			AnswerDialogs(false, () => cancelled = Assert.Throws<Exception>(() => new TcgMigrationProvider().Migrate(NewKey(NewKeyName()))));
			Assert.Equal("User cancelled", cancelled.Message);
		}

		[Fact]
		public void RemoteImportRestoresTheKey()
		{
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = NewKey(name);
			byte[] bound = csp.Bind(Encoding.UTF8.GetBytes("remote backup"));
			TcgMigrationProvider migration = new TcgMigrationProvider();
			AnswerDialogs(true, () => migration.Migrate(csp));

			// Taking the key off the platform gives Import something to restore.
			MigrationManager.ITrustedKeyCollection keys = new MigrationManager.CManagerClass().GetTrustedKeyCollection();
			keys.Remove(keys.Find(csp.UUID.ToString()));
			// Import by name asks once for each key number; the container holds key number 1 only.
			Assert.Equal(2, AnswerDialogs(true, () => migration.Import(name)).Count);
			TcgCryptoServiceProvider restored = new TcgCryptoServiceProvider();
			// Loading key number 1 must return the original UUID and unbind data bound before the
			// upload.
			restored.LoadKey(name, 1);
			Assert.Equal(csp.UUID, restored.UUID);
			Assert.Equal("remote backup", Encoding.UTF8.GetString(restored.UnBind(bound)));

			// A key whose UUID is present is replaced.
			AnswerDialogs(true, () => migration.Import(name, 1));
			Exception missing = null;
			// No package exists for key number 2, so this import fails with the missing-package
			// message.
			AnswerDialogs(true, () => missing = Assert.Throws<Exception>(() => migration.Import(name, 2)));
			Assert.Equal("Key not found in the package", missing.Message);

			// A package that can't be imported, here one wrapped for a key this platform does not
			// hold, is reported as it failed.
			string other = NewKeyName();
			// A hand-built package with random UUID and ParentUUID and no key data; its
			// description is the name plus key number 1, so Import by name finds it.
			Client().Upload("<MigrationPackage><Description>" + other + "1</Description><UUID>" + Guid.NewGuid()
				+ "</UUID><ParentUUID>" + Guid.NewGuid() + "</ParentUUID></MigrationPackage>");
			Exception failed = null;
			AnswerDialogs(true, () => failed = Assert.Throws<Exception>(() => migration.Import(other)));
			// Only that the message differs from the not-found case is checked, since the failure
			// reason is left open.
			Assert.NotEqual("Key not found in the package", failed.Message);
		}

		[Fact]
		public void ServiceAnswersEachOperation()
		{
			ETSKTMService ktm = Client();
			// A minimal package; the listing below expects dataSize to equal its string length and
			// parentUUID to echo P.
			string package = "<MigrationPackage><Description>k1</Description><UUID>U</UUID><ParentUUID>P</ParentUUID></MigrationPackage>";
			Assert.Equal(0, ktm.Upload(package));
			// Each operation is also checked through its Begin/End asynchronous pair.
			Assert.Equal(0, ktm.EndUpload(ktm.BeginUpload(package.Replace("k1", "k2"), null, null)));

			MpListItem[] list;
			// Query's return value is the number of items listed, held to the first argument: 1
			// with a limit of 1, then 2 with a limit of 100.
			Assert.Equal(1, ktm.Query(1, out list));
			Assert.Equal(2, ktm.EndQuery(ktm.BeginQuery(100, null, null), out list));
			Assert.Equal(new[] { "k1", "k2" }, list.Select(i => i.description));
			Assert.Equal("bob", list[0].userName);
			Assert.Equal("P", list[0].parentUUID);
			Assert.Equal(package.Length, list[0].dataSize);

			string mpXml;
			// Download returns 0 and the exact stored XML, whether the extra arguments are null or
			// filled.
			Assert.Equal(0, ktm.Download(list[0].pkgID, null, null, null, new byte[] { 1 }, null, out mpXml));
			Assert.Equal(package, mpXml);
			Assert.Equal(0, ktm.EndDownload(ktm.BeginDownload(list[1].pkgID, null, null, null, null, null, null, null), out mpXml));
			Assert.Contains("k2", mpXml);

			// Delete returns how many IDs it removed: of one known and one unknown, 1.
			Assert.Equal(1, ktm.Delete(new[] { list[0].pkgID, "unknown" }));
			Assert.Equal(1, ktm.EndDelete(ktm.BeginDelete(new[] { list[1].pkgID }, null, null)));
			// A deleted package's ID now downloads with -1.
			Assert.Equal(-1, ktm.Download(list[0].pkgID, null, null, null, null, null, out mpXml));
			// ServerInformation reports the package count, now 0 after both deletes.
			Assert.Contains("0 migration packages", ktm.ServerInformation());
			Assert.Equal(ktm.ServerInformation(), ktm.EndServerInformation(ktm.BeginServerInformation(null, null)));

			X509Certificate2 cert = new X509Certificate2(ktm.GetServerCertificate());
			// The server certificate carries a 2048-bit public key, and the asynchronous call
			// returns the same raw bytes.
			Assert.Equal(2048, cert.PublicKey.Key.KeySize);
			Assert.Equal(cert.RawData, ktm.EndGetServerCertificate(ktm.BeginGetServerCertificate(null, null)));
		}
	}
}

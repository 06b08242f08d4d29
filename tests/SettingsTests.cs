/*
 * Checks that TcgConfiguration, TcgPolicyStore, WaveXmlFile, the credential classes and
 * TcgEventLog read and write the settings file, policy file and log folder set up by TcgTest.
 * Tests that change settings first copy the WaveTcgConfiguration.xml template from the working
 * directory into place, because with no settings file each URL reads as null.
 */
using System;
using System.Diagnostics;
using System.IO;
using Wave.Util;
using Xunit;

namespace Wave.TCG.ClientServices.Tests
{
	public class SettingsTests : TcgTest
	{
		[Fact]
		public void ConfigurationSettingsPersistInTheFile()
		{
			// No settings file exists yet, so both URLs read as null.
			Assert.Null(new TcgConfiguration().KtmUrl);
			Assert.Null(new TcgConfiguration().AcmUrl);

			File.Copy("WaveTcgConfiguration.xml", ConfigFile, true);
			TcgConfiguration cfg = new TcgConfiguration();
			cfg.KtmUrl = "http://127.0.0.1:1/ktm";
			cfg.AcmUrl = "http://127.0.0.1:1/acm";
			cfg.KtmClientCertificateHash = "0A1B";

			// A fresh instance rereads the file, so each value set on the first instance must
			// already have been written.
			TcgConfiguration reread = new TcgConfiguration();
			Assert.Equal("http://127.0.0.1:1/ktm", reread.KtmUrl);
			Assert.Equal("http://127.0.0.1:1/acm", reread.AcmUrl);
			Assert.Equal("0A1B", reread.KtmClientCertificateHash);
			Assert.Contains("<AcmUrl>http://127.0.0.1:1/acm</AcmUrl>", File.ReadAllText(ConfigFile));
		}

		[Fact]
		public void PolicyTableReadsThePolicyFile()
		{
			// With no policy file the table holds a single default, Override Configuration set to
			// False.
			Assert.Equal("False", TcgPolicyStore.PolicyTable["Override Configuration"]);
			Assert.Single(TcgPolicyStore.PolicyTable);

			File.WriteAllText(PolicyFile, "<PolicyStore><Policy><Name>Override Configuration</Name><Setting>True</Setting></Policy>"
				+ "<Policy><Name>Audit</Name><Setting>On</Setting></Policy></PolicyStore>");
			// PolicyTable is read again on access, so it reflects the file just written.
			Assert.Equal("True", TcgPolicyStore.PolicyTable["Override Configuration"]);
			Assert.Equal("On", TcgPolicyStore.PolicyTable["Audit"]);

			// A policy without a setting drops the whole table.
			File.WriteAllText(PolicyFile, "<PolicyStore><Policy><Name>Audit</Name></Policy></PolicyStore>");
			Assert.Empty(TcgPolicyStore.PolicyTable);
		}

		[Fact]
		public void WaveXmlFileReadsAndWritesPaths()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<Root><A><B>one</B></A></Root>");
			WaveXmlFile file = new WaveXmlFile(path);
			Assert.Equal("one", file.ReadXPath("A/B"));
			// A path that matches no element reads as null.
			Assert.Null(file.ReadXPath("A/C"));

			file.WriteXPath("A/B", "two");
			// WriteXPath saves to the file, since a new instance over the same path sees the
			// change.
			Assert.Equal("two", new WaveXmlFile(path).ReadXPath("A/B"));
			File.Delete(path);

			// A WaveXmlFile over a StringWriter keeps the XML in memory and still reads back what
			// was written.
			WaveXmlFile inMemory = new WaveXmlFile(new StringWriter(new System.Text.StringBuilder("<Root><B>one</B></Root>")));
			inMemory.WriteXPath("B", "three");
			Assert.Equal("three", inMemory.ReadXPath("B"));
		}

		[Fact]
		public void CredentialsUseTheConfiguredAuthority()
		{
			Assert.Null(new TcgIdentityCredential().CertificationAuthorityUrl);
			File.Copy("WaveTcgConfiguration.xml", ConfigFile, true);
			// Setting AcmUrl writes it to the settings file, which both credential types then
			// report.
			new TcgConfiguration().AcmUrl = "http://127.0.0.1:1/acm";

			Assert.Equal("http://127.0.0.1:1/acm", new TcgIdentityCredential().CertificationAuthorityUrl);
			Assert.Equal("http://127.0.0.1:1/acm", new TcgCertifiedCredential().CertificationAuthorityUrl);
		}

		[Fact]
		public void EventLogEntriesReachTheLog()
		{
			string id = Guid.NewGuid().ToString();
			TcgEventLog log = new TcgEventLog();
			log.SetError("error " + id);
			log.SetSuccess("success " + id);
			log.SetInformation("information " + id);

			// Each Set method logs an entry of its own EntryType: error, success audit and
			// information.
			Assert.True(EventLogged(EventLogEntryType.Error, "error " + id));
			Assert.True(EventLogged(EventLogEntryType.SuccessAudit, "success " + id));
			Assert.True(EventLogged(EventLogEntryType.Information, "information " + id));
		}
	}
}

/*
 * Base class for these tests: it points the Mono event log at a private temp folder, makes unique
 * key names, writes the settings and policy files in the system directory, and deletes those two
 * files after every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wave.TCG.ClientServices.Tests
{
	/// <summary>
	/// Tests share the settings and policy files and the event log folder, so they run one at a
	/// time; each test leaves no settings or policy file behind.
	/// </summary>
	public abstract class TcgTest : IDisposable
	{
		protected static readonly string ConfigFile = Environment.SystemDirectory + "\\WaveTcgConfiguration.xml";
		protected static readonly string PolicyFile = Environment.SystemDirectory + "\\WaveTcgPolicyStore.xml";
		/// <summary>
		/// A new folder per test run, so EventLogged only sees entries written by this process.
		/// </summary>
		protected static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "tcg-eventlog-" + Guid.NewGuid());

		static TcgTest()
		{
			// Set in the static constructor so it is in place before any test touches the event
			// log; Mono's local log type keeps entries as files under this folder.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
		}

		protected static string NewKeyName()
		{
			// The "N" format gives 32 hex digits without dashes.
			return "test-" + Guid.NewGuid().ToString("N");
		}

		protected static void WriteConfig(string ktmUrl)
		{
			// Starts from the template copy in the working directory, then sets KtmUrl through
			// TcgConfiguration.
			File.Copy("WaveTcgConfiguration.xml", ConfigFile, true);
			new TcgConfiguration().KtmUrl = ktmUrl;
		}

		protected static void WritePolicy(string overrideConfiguration)
		{
			File.WriteAllText(PolicyFile, "<PolicyStore><Policy><Name>Override Configuration</Name><Setting>"
				+ overrideConfiguration + "</Setting></Policy></PolicyStore>");
		}

		protected static bool EventLogged(EventLogEntryType type, string text)
		{
			string folder = Path.Combine(EventLogFolder, "Application");
			// Scans each entry file in the Application log for the numeric entry type on its own
			// line plus the text; a missing folder means nothing was logged.
			return Directory.Exists(folder) && Directory.GetFiles(folder).Select(File.ReadAllText)
				.Any(entry => entry.Contains("EntryType: " + (int)type + "\n") && entry.Contains(text));
		}

		public virtual void Dispose()
		{
			File.Delete(ConfigFile);
			File.Delete(PolicyFile);
		}
	}
}

using System;
using System.IO;
using System.Runtime.InteropServices;

using Wave.Util;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// The settings file WaveTcgConfiguration.xml, found where TcgPolicyStore finds its file. With
	/// no such file each getter answers null, so the providers keep their defaults.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("93CBF6B1-EFBF-4FBF-858D-367BDCF12337")]
	public class TcgConfiguration : ITcgConfiguration
	{
		private string filePath = Environment.SystemDirectory+"\\WaveTcgConfiguration.xml";

		public string KtmUrl
		{
			get { return ReadSetting("KtmUrl"); }
			set { WriteSetting("KtmUrl", value); }
		}

		public string AcmUrl
		{
			get { return ReadSetting("AcmUrl"); }
			set { WriteSetting("AcmUrl", value); }
		}

		public string KtmClientCertificateHash
		{
			get { return ReadSetting("KtmClientCertificateHash"); }
			set { WriteSetting("KtmClientCertificateHash", value); }
		}

		private string ReadSetting(string name)
		{
			if (!File.Exists(filePath))
				return null;
			return new WaveXmlFile(filePath).ReadXPath(name);
		}

		private void WriteSetting(string name, string data)
		{
			new WaveXmlFile(filePath).WriteXPath(name, data);
		}
	}
}

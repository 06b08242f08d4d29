// STAND-IN for the key transfer manager server that ktm_2.ETSKTMService calls: its six SOAP 1.1
// operations, document/literal and wrapped, over System.Net.HttpListener on 127.0.0.1. It keeps
// the uploaded migration packages in memory, each under a new pkgID, and has a self-signed
// certificate with an RSA 2048 key. Credentials travel (HTTP Basic) but are not checked: a
// sign-in service is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Mono.Security.X509;

namespace KtmServer
{
	public class KtmServer
	{
		private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
		private const string KtmNs = "http://ktm2.ets.galnotix.com";

		private class Package
		{
			public string PkgID, Xml, UserName;
			public DateTime UploadTime;
			public XmlElement Content;
		}

		private readonly HttpListener listener = new HttpListener();
		private readonly List<Package> packages = new List<Package>();
		private readonly byte[] certificate;

		/// <summary>
		/// Starts the server: mono KtmServer.exe [port], 8731 if none is given. Its certificate is
		/// written to KtmServer.cer, for the client to trust.
		/// </summary>
		public static void Main(string[] args)
		{
			KtmServer server = new KtmServer(args.Length > 0 ? int.Parse(args[0]) : 8731);
			File.WriteAllBytes("KtmServer.cer", server.certificate);
			Console.WriteLine("Key transfer manager stand-in listening at " + server.Url);
			Thread.Sleep(Timeout.Infinite);
		}

		public KtmServer(int port)
		{
			Url = "http://127.0.0.1:" + port + "/ktm/ETSKTMService.asmx";
			certificate = MakeCertificate();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			listener.Start();
			listener.BeginGetContext(OnRequest, null);
		}

		public string Url { get; private set; }

		public void Stop()
		{
			listener.Close();
		}

		private void OnRequest(IAsyncResult result)
		{
			HttpListenerContext context;
			try
			{
				context = listener.EndGetContext(result);
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (HttpListenerException)
			{
				return;
			}
			listener.BeginGetContext(OnRequest, null);

			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			XmlElement call = (XmlElement)request.DocumentElement["Body", SoapNs].FirstChild;
			string action = (context.Request.Headers["SOAPAction"] ?? "").Trim('"');
			StringWriter response = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(response);
			xw.WriteStartElement("soap", "Envelope", SoapNs);
			xw.WriteStartElement("soap", "Body", SoapNs);
			xw.WriteStartElement(call.LocalName + "Response", KtmNs);
			lock (packages)
			{
				if (action != KtmNs + "/" + call.LocalName || !Answer(call, context.User.Identity.Name, xw))
				{
					context.Response.StatusCode = 404;
					context.Response.Close();
					return;
				}
			}
			xw.WriteEndElement();
			xw.WriteEndElement();
			xw.WriteEndElement();
			xw.Close();
			byte[] body = System.Text.Encoding.UTF8.GetBytes(response.ToString());
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		/// <summary>
		/// Writes the operation's results; false for an operation it does not know.
		/// </summary>
		private bool Answer(XmlElement call, string userName, XmlWriter xw)
		{
			switch (call.LocalName)
			{
				case "Upload":
					Package package = new Package();
					package.PkgID = Guid.NewGuid().ToString();
					package.Xml = Parameter(call, "mpXml");
					package.UserName = userName;
					package.UploadTime = DateTime.UtcNow;
					XmlDocument content = new XmlDocument();
					content.LoadXml(package.Xml);
					package.Content = content.DocumentElement;
					packages.Add(package);
					xw.WriteElementString("UploadResult", "0");
					return true;
				case "Download":
					Package found = packages.Find(p => p.PkgID == Parameter(call, "mpID"));
					xw.WriteElementString("DownloadResult", found == null ? "-1" : "0");
					if (found != null)
						xw.WriteElementString("mpXml", found.Xml);
					return true;
				case "Query":
					int count = Math.Min(packages.Count, int.Parse(Parameter(call, "recCount")));
					xw.WriteElementString("QueryResult", count.ToString());
					xw.WriteStartElement("mpList");
					foreach (Package listed in packages.GetRange(0, count))
					{
						xw.WriteStartElement("MpListItem");
						xw.WriteElementString("pkgID", listed.PkgID);
						xw.WriteElementString("description", listed.Content["Description"].InnerText);
						xw.WriteElementString("uploadTime", XmlConvert.ToString(listed.UploadTime, XmlDateTimeSerializationMode.Utc));
						xw.WriteElementString("dataSize", listed.Xml.Length.ToString());
						xw.WriteElementString("keyUUID", listed.Content["UUID"].InnerText);
						xw.WriteElementString("userName", listed.UserName);
						xw.WriteElementString("parentUUID", listed.Content["ParentUUID"].InnerText);
						xw.WriteEndElement();
					}
					xw.WriteEndElement();
					return true;
				case "Delete":
					List<string> ids = new List<string>();
					foreach (XmlNode id in call["mpUuidList", KtmNs].ChildNodes)
						ids.Add(id.InnerText);
					xw.WriteElementString("DeleteResult", packages.RemoveAll(p => ids.Contains(p.PkgID)).ToString());
					return true;
				case "ServerInformation":
					xw.WriteElementString("ServerInformationResult", "Key transfer manager stand-in holding " + packages.Count + " migration packages");
					return true;
				case "GetServerCertificate":
					xw.WriteElementString("GetServerCertificateResult", Convert.ToBase64String(certificate));
					return true;
			}
			return false;
		}

		private static string Parameter(XmlElement call, string name)
		{
			XmlElement parameter = call[name, KtmNs];
			return parameter == null ? null : parameter.InnerText;
		}

		private static byte[] MakeCertificate()
		{
			RSA key = new RSACryptoServiceProvider(2048);
			X509CertificateBuilder builder = new X509CertificateBuilder(3);
			builder.SerialNumber = Guid.NewGuid().ToByteArray();
			builder.IssuerName = "CN=Key Transfer Manager";
			builder.SubjectName = "CN=Key Transfer Manager";
			builder.NotBefore = DateTime.UtcNow.AddDays(-1);
			builder.NotAfter = DateTime.UtcNow.AddYears(1);
			builder.SubjectPublicKey = key;
			return builder.Sign(key);
		}
	}
}

using System;
using System.Text;
using Wave.TCG.ClientServices;

namespace Wave.TCG.ClientServices.Example
{
	/// <summary>
	/// Plays the COM client that loads the library: generates a bind key, binds a few bytes and
	/// unbinds them.
	/// </summary>
	public class Example
	{
		public static void Main()
		{
			ITcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			csp.GenerateKey("example-" + Guid.NewGuid().ToString("N"), 1024, 0x200, TcgCryptoServiceProvider.KEY_STORE_USER, false, false);

			byte[] data = Encoding.UTF8.GetBytes("Wave TCG");
			byte[] bound = csp.Bind(data);
			byte[] unbound = csp.UnBind(bound);

			Console.WriteLine("key:     " + csp.Name + " " + csp.UUID);
			Console.WriteLine("data:    " + BitConverter.ToString(data));
			Console.WriteLine("bound:   " + BitConverter.ToString(bound));
			Console.WriteLine("unbound: " + BitConverter.ToString(unbound));
		}
	}
}

using System;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// The RSA_KEY_PARAMS of one key, as handed to and read back from the provider.
	/// </summary>
	internal class TcgKeyParameters
	{
		public TcgKeyParameters()
		{
			// Each array has the size its MarshalAs attribute gives.
			ProvParams.keyParams.rgbParentKeyUuid				= new byte[16];
			ProvParams.keyParams.rgbKeyUuid						= new byte[16];
			ProvParams.keyParams.rgbDigestAtCreation			= new byte[20];
			ProvParams.keyParams.rgbDigestAtRelease				= new byte[20];
			ProvParams.keyParams.keyUsageAuth.rgbSecret			= new byte[20];
			ProvParams.keyParams.keyMigrationAuth.rgbSecret		= new byte[20];
			ProvParams.keyParams.parentKeyUsageAuth.rgbSecret	= new byte[20];
		}

		/// <summary>
		/// A field, so that its members can be assigned in place.
		/// </summary>
		internal RSA_KEY_PARAMS ProvParams;

		public Guid UUID
		{
			get	{return new Guid(ProvParams.keyParams.rgbKeyUuid);}
		}
	}
}

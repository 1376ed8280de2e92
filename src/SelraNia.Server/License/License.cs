using System;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using System.Xml;
using SelraNia.Common.Helpers;
using System.Security.Cryptography;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Common.Utilities;

namespace SelraNia.Server.License
{
	/// <summary>
	/// Holds a license parsed from XML and checks its RSA signature against the embedded public
	/// key.
	/// </summary>
	public class License
	{
		#region Private fields
  		
        /// <summary>
        /// Public key only. It can verify license signatures but cannot create them.
        /// </summary>
        private const string PUBLIC_KEY_XML = "<RSAKeyValue><Modulus>" +
            "wf5FBBvRYKqv/DmSBwJlpoBemCVpXHdmofK1+YRsDWda4tjs2edSwYomjdsKJ3krHswVfmlOH70s7QdvxB18f/HxksZJlPfmOj/OsBiqJ8rrMPsf" + 
            "iDj23D/FL6+E1+WJVrFe53EOIFvxBzUHxySgjDzNuiEgShNOX0CcvsA4LVM=" +
            "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        
        private string originalXml;

		private SettingsCollection license;

        #endregion
		
		#region Public properties

		/// <summary>
		/// Gets license object loaded
		/// </summary>
		public SettingsCollection LicenseCollection
		{
            get { return license; }
            set { license = value; }
		}

		#endregion
	
		#region Constructors

		/// <summary>
		/// Instantiates object based on a string in xml markup
		/// </summary>
		/// <param name="xmlLicense"></param>
		public License(string xmlLicense)
		{
			originalXml = xmlLicense;
            try
            {
                // Any parse failure is rethrown as a wrong-format LogicException, and the original
                // exception is not kept.
                license = new SettingsCollection(originalXml);
            }
            catch
            {
                throw new LogicException(Errors.ErrorLicenseWrongFormat, ServerErrorCodes.ErrorLicenseWrongFormat);
            }
        }
		
		#endregion

		#region Public methods
		
		/// <summary>
        /// Check if License is verified.
        /// </summary>
		/// <returns>true if Verified.</returns>
		public bool IsVerified()
		{
            // A null license string is never reported as verified.
            if (originalXml == null)
			{
                return false;
			}

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(originalXml);
			
			// Read the signature string from the XML.
			string signature = LicenseXmlHelper.ReadSignature(xmlDoc);
			// Convert hex signature to array of bytes.
			byte[] Signature = UtilitiesFormat.HexToBytes(signature);
			// Clear the signature string in the XML.
			LicenseXmlHelper.ClearSignature(xmlDoc);
			// Inner Xml of all elements of input XML document contains license data.
			string licData = xmlDoc.InnerXml;

			// Restore signature string back to the XML content
			LicenseXmlHelper.WriteSignature(xmlDoc, signature);

			// Create a new RSA signing object to verify signature with specific key.
			CspParameters cspParameters = new CspParameters();
			// Uses the machine key store so that verification does not depend on a loaded user
			// profile, such as a service account's.
			cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
			RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider(cspParameters);
		
			// Import key parameters into RSA.
			RSAalg.FromXmlString(PUBLIC_KEY_XML);
		
			// Create a new RSAPKCS1SignatureDeformatter object to verify signature.
			RSAPKCS1SignatureDeformatter rsaDeformatter = 
				new RSAPKCS1SignatureDeformatter(RSAalg);
			// This must name the same algorithm that LicenseXmlHelper.CreateHash uses; if they
			// differ, every signature fails.
			rsaDeformatter.SetHashAlgorithm("SHA1");

			// Create a hash value for currently read license data.
			byte[] Hash = LicenseXmlHelper.CreateHash(licData);

			// Verify signature and return result.
			return rsaDeformatter.VerifySignature(Hash, Signature);
		}

		#endregion
	}
}

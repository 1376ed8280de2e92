/*
 * Accepts a license upload. The first non-empty posted file is read as UTF-8 text and passed to
 * the license logic. The response holds that call's result string, the license ID it outputs and
 * the current license. Access is limited to administrators through the variant that skips the
 * license check.
 */
using System.IO;
using System.Text;
using System.Web;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.HttpHandlers.Dashboard;
using LicenseResult = SelraNia.Server.DataResult<string, long, SelraNia.Shared.Web.Common.Entities.Admin.LicenseItem>;
using StringResult = SelraNia.Server.DataResult<string>;
using SelraNia.Server.AdminConsole.Security;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class UploadLicenseHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			SecurityHelper.RestrictAccessToAllAdministratorsNoLicenseCheck();

			string result = "";
			long licenseID = -1;
			// Files after the first non-empty one are ignored. With no such file, the result stays
			// an empty string and the ID stays -1.
			for (int i = 0; i < context.Request.Files.Count; i++)
			{
				HttpPostedFile file = context.Request.Files[i];
				if (file != null && file.ContentLength > 0)
				{
					string err = GetText(file);
					result = LicenseLogic.LoadAndSave(err, out licenseID);
					break;
				}
			}
			LicenseResult rslt = new LicenseResult(result,licenseID, LicenseLogic.License);
			var jData = JSONHelper.ToJSONReadOnly(rslt);
			context.Write(jData);
		}

		public string GetText(HttpPostedFile httpPostedFile)
		{
			byte[] binaryContents = GetBinaryData(httpPostedFile);
			string encodedString = Encoding.UTF8.GetString(binaryContents);
			return encodedString;
		}

		public byte[] GetBinaryData(HttpPostedFile httpPostedFile)
		{
			return GetBinaryData(httpPostedFile.InputStream, httpPostedFile.ContentLength);
		}
		/// <summary>
		/// Reads up to size bytes. Disposing the BinaryReader also closes the underlying
		/// posted-file stream.
		/// </summary>
		public byte[] GetBinaryData(Stream stream, int size)
		{
			byte[] buffer = null;
			using (BinaryReader rdr = new BinaryReader(stream))
			{
				buffer = rdr.ReadBytes(size);
			}
			return buffer;
		}

	}
}

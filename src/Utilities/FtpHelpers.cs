using System;
using System.Net;

namespace Velvavex.Utilities
{
	/// <summary>
	/// FTP operations on a signal controller.
	/// </summary>
	public static class FtpHelpers
	{
		/// <summary>
		/// Deletes a file from the FTP server of the controller at the given address, with the
		/// default anonymous login.
		/// </summary>
		/// <param name="ip">Address of the controller.</param>
		/// <param name="fileName">Name of the file on the controller.</param>
		/// <exception cref="WebException">The server refused the delete or could not be reached.</exception>
		public static void DeleteFile(string ip, string fileName)
		{
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + ip + "/" + fileName);
			request.Method = WebRequestMethods.Ftp.DeleteFile;

			using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
			{
			}
		}
	}
}

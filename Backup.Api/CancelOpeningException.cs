/*
 * Exception carrying the filename whose opening was canceled, with a localized message.
 */
using Backup.Api.Localization;
using System;

namespace Backup.Api
{
	public class CancelOpeningException : Exception
	{
		public CancelOpeningException(string filename)
			: base(Strings.Exception_Canceled_FileIO)
		{
			this.Filename = filename;
		}
		public string Filename { get; private set; }


	}
}

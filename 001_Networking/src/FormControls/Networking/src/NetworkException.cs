/*
 * Defines an exception that carries a numbered error code from grouped ranges (physical 1100s,
 * transport 1200s, API 1300s, USB 1400) and builds its message from the code's enum name.
 */
using System;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// Summary description for NetworkException.
	/// </summary>
	public class NetworkException:Exception
	{
		/// <summary>
		/// Each member after a base counts up by one, so PHY_GENERAL_ERROR is 1101 and
		/// TRANSPORT_QUEUE_ERROR is 1204.
		/// </summary>
		public enum CODES{
			PHY_ERROR_BASE=1100,
			PHY_GENERAL_ERROR,
			PHY_UNINITIALIZED,
			PHY_HANDLE_ERROR,
			PHY_IO_ERROR,
			PHY_TIMEOUT,
			PHY_UNSUPPORTED,
			PHY_ALREADY_IN_USE,

			TRANSPORT_ERROR_BASE=1200,
			TRANSPORT_GENERAL_ERROR,
			TRANSPORT_HANDLE_ERROR,
			TRANSPORT_INSUFFICIENT_MEMORY,
			TRANSPORT_QUEUE_ERROR,

			NETWORK_API_INSUFFICIENT_MEMORY=1300,
			NETWORK_API_INVALID_SOURCE,

			NETWORK_USB_DEVICENOTFOUND=1400
		}

		CODES _Code;
		internal NetworkException(CODES code)
		{
			_Code=code;
		}

		public CODES Code
		{
			get{
				return _Code;
			}

		}

		public override string Message
		{
			get
			{
				// For example PHY_IO_ERROR gives "PHY_IO_ERROR Was thrown".
				String sMessage=Code.ToString()+" Was thrown";

				return(sMessage);
			}

		}
	}

}

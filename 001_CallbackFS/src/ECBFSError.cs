/*
 * Defines an exception carrying a Win32-style error code, which the constructors store in
 * mErrorCode and which ErrorCode and DecodeException return, plus a lookup from codes to message
 * text.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CallbackFS
{
	[Serializable]
	public class ECBFSError : Win32Exception , IDisposable
	{
		internal static String errInvalidKey = "Not valid license key";
		internal static String errExpired = "Your license key is expired";
		internal static String errProductID = "License key is used with not proper product";
		internal static String errInvalidData = "License key missing some information";
		internal static String errNotInitialized = "Inititalization error. Invoke CallbackFileSystem::Initialize() method first";
        internal static String errStorageNotActive = "Storage is Not Active";
        internal static String errStorageIsActive = "Storage is Active";
        internal static String errInvalidMountingPointIndex = "Invalid Index Value for Mounting Point";
        internal static String errInvalidSectorSize = "Invalid sector size";
		internal static String errUnknown = "Unknown error";

		/// <summary>
		/// Used unchanged by the message-only constructor, which passes the same value to the base.
		/// </summary>
		internal int mErrorCode = 1359;

		/// <summary>
		/// A zero code is stored as -1, while the base class still receives 0.
		/// </summary>
		public ECBFSError(String Message, uint ErrorCode) : base((int)ErrorCode, Message)
		{
			mErrorCode = (int)ErrorCode;
			if (ErrorCode == 0)
			{
				mErrorCode = -1;
			}

		}

		public ECBFSError(String Message) : base(1359, Message) { }

		private void DisposeManagedResources()
		{

        }

		/// <summary>
		/// Returns only the message, dropping the type name and stack trace that the base ToString
		/// adds.
		/// </summary>
		public override String ToString()
		{
			return Message;
		}

		public int DecodeException()
		{
			return mErrorCode;
		}

		public override int ErrorCode
		{
			get
			{
				return mErrorCode;
			}
		}

		/// <summary>
		/// Five codes map to fixed messages; any other code gets the system text that
		/// Win32Exception produces for it.
		/// </summary>
		internal static String GetMessageFromErrorCode(uint ErrorCode)
		{
			switch (ErrorCode)
			{
				case 21:
					return errNotInitialized;
				case 7002:
					return errInvalidData;
				case 7049:
					return errProductID;
				case 7055:
					return errInvalidKey;
				case 7056:
					return errExpired;
				default:
                    Win32Exception ex = new Win32Exception((int)ErrorCode);
					return ex.Message;
			}
		}

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				DisposeManagedResources();
			}
		}

        /// <summary>
        /// Calls the disposing overload with true, so subclasses extend cleanup by overriding
        /// Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
	}
}

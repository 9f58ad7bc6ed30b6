/*
 * Exposes the native engine's exports as static methods, each of which first ensures the library
 * is loaded and then forwards its arguments to a private P/Invoke declaration. Run methods hand
 * the engine two callback delegates plus an opaque userData value for reporting progress and
 * messages. String results come back as native UTF-16 pointers copied into managed strings, and
 * error text comes back through StringBuilder buffers sized by the wrapper. A zero return is
 * turned into an exception by some wrappers and passed through as a raw code by others.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalladex
{
	/// <summary>
	/// Static wrappers over the native engine entry points. Every public method calls
	/// LoadDalladexEngine.Load first so the engine library is loaded from its install folder before
	/// the DllImport is resolved.
	/// </summary>
	public class RalsaTro
	{
		/// <summary>
		/// Progress callback the engine may invoke while a module runs; userData carries back the
		/// value the caller gave the run method.
		/// </summary>
		public delegate int CallbackToolProgress ( long userData, int nToolId, double dPercentProgress );

		/// <summary>
		/// Values are exchanged with the engine as integers and are not consecutive (Complete is 4
		/// while FieldConversionError is 5), so entries must not be renumbered or reordered by
		/// value.
		/// </summary>
		public enum E_CallbackStatus {
			STATUS_Info = 1,
			STATUS_Warning = 2,
			STATUS_Error = 3,
			STATUS_FieldConversionError = 5,
			STATUS_Complete = 4,
			STATUS_UpdateOutputMetaInfoXml = 10,
			STATUS_UpdateOutputConfigXml = 11,
			STATUS_RequestAutoConfigRefresh = 12,
			STATUS_DocumentTempFile = 13,
			STATUS_LowDiskWarning = 20,
			STATUS_ChooseFromMultiple = 30,
			STATUS_OutputFieldNames = 40,
			STATUS_OutputRecord = 41
		};

		/// <summary>
		/// The message text arrives as a UTF-16 pointer that the marshaler copies into pMessage for
		/// the duration of the callback.
		/// </summary>
		public delegate int CallbackMessage (long userData, int nToolId, E_CallbackStatus nStatus, [MarshalAs(UnmanagedType.LPWStr)] String pMessage );

		/// <summary>
		/// ExactSpelling with CharSet.Unicode binds to the export named exactly as EntryPoint, with
		/// no appended W, and strings go out as UTF-16. The delegate arguments become function
		/// pointers that stay valid only while the caller keeps the delegates reachable.
		/// </summary>
		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexRunModule2", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexRunModule2_Raw ( String strXmlModule, String strPathContext, CallbackToolProgress pCallbackToolProgress, CallbackMessage pCallbackMessage, long userData );

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexRunModule_Pipe2", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexRunModule_Pipe2_Raw ( String strXmlModule, String strPathContext, CallbackToolProgress pCallbackToolProgress, CallbackMessage pCallbackMessage, long userData );
		
		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexRunWizard", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexRunWizard_Raw ( String strXmlModule, String strXmlWizardValues, String strPathContext, CallbackToolProgress pCallbackToolProgress, CallbackMessage pCallbackMessage, long userData );

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexRunWizard_Pipe", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexRunWizard_Pipe_Raw ( String strXmlModule, String strXmlWizardValues, String strPathContext, CallbackToolProgress pCallbackToolProgress, CallbackMessage pCallbackMessage, long userData );

		/// <summary>
		/// Returns a pointer to a UTF-16 string held by the engine, which the wrapper only copies
		/// and never frees.
		/// </summary>
		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexGetVersion", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern IntPtr DalladexGetVersion_Raw ();

		/// <summary>
		/// pError is an output buffer the engine fills with error text, and its capacity comes from
		/// the StringBuilder the wrapper allocates.
		/// </summary>
		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexWriteLicense", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexWriteLicense_Raw ( String pPath, String pUser, String pPassword, String pLicenseText, String pSerialNum, int nNumSeats, StringBuilder pError );

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexIsLicensed", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexIsLicensed_Raw ( String pDll, String pEntryPoint );

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexAllowDesktopInteraction", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern void DalladexAllowDesktopInteraction_Raw ( int bAllow );

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexInstallLicense", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexInstallLicense_Raw (String strLicense, StringBuilder pError);

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexDeleteLicense", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexDeleteLicense_Raw ( String strLicense );

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexGetLicenseInfo", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern IntPtr DalladexGetLicenseInfo_Raw ();

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexLicenseStatus", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexLicenseStatus_Raw ();

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexGetUserSettingsPath", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern IntPtr DalladexGetUserSettingsPath_Raw ();

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexSetGlobalOption", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexSetGlobalOption_Raw ( String pOption, String pValue );

		/// <summary>
		/// As the wrapper treats it, this returns 0 on failure and a positive value on success. A
		/// negative value means nOutputSize was too small, and its magnitude is the size needed.
		/// </summary>
		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexEncryptPassword", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexEncryptPassword_Raw (int nMode, String pInput, StringBuilder pOutput, int nOutputSize);

		[DllImport("DalladexEngine.Dll", EntryPoint="DalladexGetNumSimultaneous", ExactSpelling=true, CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall ) ]
		static extern int DalladexGetNumSimultaneous_Raw ();

		/// <summary>
		/// Returns the engine's result code unchanged, without interpreting it.
		/// </summary>
		public static int DalladexRunModule2 ( String strXmlModule, String strPathContext, CallbackToolProgress pCallbackToolProgress, CallbackMessage pCallbackMessage, long userData )
		{
			LoadDalladexEngine.Load();
			return DalladexRunModule2_Raw ( strXmlModule, strPathContext, pCallbackToolProgress, pCallbackMessage, userData );
		}
		public static int DalladexRunModule_Pipe2 ( String strXmlModule, String strPathContext, CallbackToolProgress pCallbackToolProgress, CallbackMessage pCallbackMessage, long userData )
		{
			LoadDalladexEngine.Load();
			return DalladexRunModule_Pipe2_Raw ( strXmlModule, strPathContext, pCallbackToolProgress, pCallbackMessage, userData );
		}
		
		public static int DalladexRunWizard ( String strXmlModule, String strXmlWizardValues, String strPathContext, CallbackToolProgress pCallbackToolProgress, CallbackMessage pCallbackMessage, long userData )
		{
			LoadDalladexEngine.Load();
			return DalladexRunWizard_Raw ( strXmlModule, strXmlWizardValues, strPathContext, pCallbackToolProgress, pCallbackMessage, userData );
		}

		public static int DalladexRunWizard_Pipe ( String strXmlModule, String strXmlWizardValues, String strPathContext, CallbackToolProgress pCallbackToolProgress, CallbackMessage pCallbackMessage, long userData )
		{
			LoadDalladexEngine.Load();
			return DalladexRunWizard_Pipe_Raw ( strXmlModule, strXmlWizardValues, strPathContext, pCallbackToolProgress, pCallbackMessage, userData );
		}

		/// <summary>
		/// Copies the engine's UTF-16 string up to its terminator; a null pointer yields null.
		/// </summary>
		public static String DalladexGetVersion()
		{
			LoadDalladexEngine.Load();
			IntPtr retPtr = DalladexGetVersion_Raw ();
			return Marshal.PtrToStringUni(retPtr);
		}
		public static void DalladexWriteLicense ( String pPath, String pUser, String pPassword, String pLicenseText, String pSerialNum, int nNumSeats )
		{
			LoadDalladexEngine.Load();
			StringBuilder builder = new StringBuilder(256);
			// A zero result counts as failure and throws with whatever text the engine wrote into
			// the 256-character buffer.
			if ( DalladexWriteLicense_Raw ( pPath, pUser, pPassword, pLicenseText, pSerialNum, nNumSeats, builder ) == 0 )
				throw new Exception (builder.ToString ());
		}

		public static bool DalladexIsLicensed ( String pDll, String pEntryPoint )
		{
			LoadDalladexEngine.Load();
			// Any nonzero result maps to true.
			return DalladexIsLicensed_Raw ( pDll, pEntryPoint ) != 0;
		}
		
		public static void DalladexAllowDesktopInteraction ( int bAllow )
		{
			LoadDalladexEngine.Load();
			DalladexAllowDesktopInteraction_Raw ( bAllow );
		}

		public static bool DalladexInstallLicense(String strLicense)
		{
			LoadDalladexEngine.Load();
			StringBuilder builder = new StringBuilder ( 256 );
			int nReturn = DalladexInstallLicense_Raw ( strLicense, builder );
			// Only a zero result that comes with error text throws, while zero with an empty
			// buffer returns false, so callers must handle both outcomes.
			if ( ( ( nReturn == 0 ) && ( builder.ToString ().Length > 0 ) ) )
			{
				throw new Exception ( builder.ToString () );
			}
			return ( nReturn != 0 );
		}

		/// <summary>
		/// Passes the engine's result code through without checking it.
		/// </summary>
		public static int DalladexDeleteLicense(String strLicense)
		{
			LoadDalladexEngine.Load();
			return DalladexDeleteLicense_Raw ( strLicense );
		}

		public static String DalladexGetLicenseInfo()
		{
			LoadDalladexEngine.Load();
			IntPtr retPtr = DalladexGetLicenseInfo_Raw ();
			return Marshal.PtrToStringUni(retPtr);
		}

		public static int DalladexLicenseStatus()
		{
			LoadDalladexEngine.Load();
			return DalladexLicenseStatus_Raw ();
		}

		public static String DalladexGetUserSettingsPath()
		{
			LoadDalladexEngine.Load();
			IntPtr retPtr = DalladexGetUserSettingsPath_Raw ();
			return Marshal.PtrToStringUni(retPtr);
		}

		public static int DalladexSetGlobalOption ( String pOption, String pValue )
		{
			LoadDalladexEngine.Load();
			return DalladexSetGlobalOption_Raw ( pOption, pValue );
		}


		public static String DalladexEncryptPassword(int nMode, String pInput)
		{
			LoadDalladexEngine.Load();
			StringBuilder builder = new StringBuilder (1024);
			int retVal = DalladexEncryptPassword_Raw(nMode, pInput, builder, 1024);
			// Zero is failure, and the buffer may hold the engine's reason.
			if (retVal == 0)
			{
				throw new Exception("Error in DalladexEncryptPassword: "+builder.ToString());
			}
			else if (retVal < 0)
			{
				// A negative result gives the required size: for -2048 the buffer grows to 2048
				// and the call repeats with that size, and this second call must return a positive
				// value.
				builder.EnsureCapacity(-retVal);
				retVal = DalladexEncryptPassword_Raw(nMode, pInput, builder, -retVal);
				if (retVal <= 0)
				{
					throw new Exception("Error in DalladexEncryptPassword");
				}
			}
			// Reached after a positive first call or a successful retry, when the buffer holds the
			// engine's output.
			return builder.ToString ();
		}

		public static int DalladexGetNumSimultaneous()
		{
			LoadDalladexEngine.Load();
			return DalladexGetNumSimultaneous_Raw();
		}
	}

}

/*
 * Finds the newest installed engine through the machine registry and loads its native library once
 * per process, so later P/Invoke calls by module name bind to that copy. Load reads the version
 * subkeys and sorts them with VersionComparer. It keeps the install folder of the last usable
 * subkey and passes it to the private constructor, whose instance stays in the static singleton.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace Dalladex
{
	class LoadDalladexEngine
	{
		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibrary(string dllToLoad);

		[DllImport("kernel32.dll")]
		private static extern bool FreeLibrary(IntPtr hModule);

		private IntPtr hDalladexEngine;

		/// <summary>
		/// Orders subkey names by numeric value, and a name that does not parse counts as 0, so
		/// "10.2" sorts after "9.5" where a string compare would put it first.
		/// </summary>
		public class VersionComparer : IComparer<string>
		{
			public int Compare(string a, string b)
			{
				double aVal = 0.0;
				Double.TryParse(a, out aVal);
				double bVal = 0.0;
				Double.TryParse(b, out bVal);
				if (aVal == bVal)
					return 0;
				if (aVal < bVal)
					return -1;
				return 1;
			}
		}

		/// <summary>
		/// The working directory points at the install folder only while LoadLibrary runs, and the
		/// finally block restores the caller's directory even when loading throws.
		/// </summary>
		private LoadDalladexEngine ( String strInstallDir )
		{
			String strOldCurrentWorkingDir = System.IO.Directory.GetCurrentDirectory ();
			try
			{
				System.IO.Directory.SetCurrentDirectory ( strInstallDir );
				hDalladexEngine = LoadLibrary ( Path.Combine (strInstallDir, "DalladexEngine.dll" ) );
				if ( hDalladexEngine == IntPtr.Zero )
					throw new RalsaTroException ( "Failed Loading DalladexEngine.dll" );
			}

			finally
			{
				System.IO.Directory.SetCurrentDirectory ( strOldCurrentWorkingDir );
			}
		}

		~LoadDalladexEngine()
		{
			if (hDalladexEngine != IntPtr.Zero)
			{
				FreeLibrary(hDalladexEngine);
			}
		}

		private static bool Is64Bit()
		{
			return ( IntPtr.Size == 8 );
		}

		static LoadDalladexEngine m_Singleton;

		public static void Load ()
		{
			// A failed Load leaves the singleton null, so the next call searches the registry
			// again.
			if ( m_Singleton != null )
				return;

			String strRegKey;
			if ( Is64Bit () )
				strRegKey = "SOFTWARE\\Wow6432Node\\SRC\\Dalladex";
			else
				strRegKey = "SOFTWARE\\SRC\\Dalladex";

			Microsoft.Win32.RegistryKey objKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strRegKey);
			if ( objKey == null )
				throw new RalsaTroException ( "Dalladex is not installed:  Missing Dalladex in Registry" );

			var subKeys = new List<String>(objKey.GetSubKeyNames());
			subKeys.Sort(new VersionComparer());

			String strInstallDir = null;
			// Subkeys arrive in ascending version order and each usable value overwrites the
			// previous one, so the highest version that has a value wins.
			foreach (String subKeyName in subKeys)
			{
				if (subKeyName.Length < 1)
					continue;
				if (!Char.IsDigit(subKeyName[0]))
					continue;

				Microsoft.Win32.RegistryKey objSubKey = objKey.OpenSubKey(subKeyName);
				if (objSubKey != null)
				{
					String strKeyName;
					if (Is64Bit())
						strKeyName = "InstallDir64";
					else
						strKeyName = "InstallDir";
					try
					{
						// GetValue yields null for a missing value, so ToString throws and the
						// empty catch skips that subkey.
						String strTemp = objSubKey.GetValue(strKeyName).ToString();
						if (!String.IsNullOrEmpty(strTemp))
							strInstallDir = strTemp;
					}
					catch { }
					objSubKey.Close();
				}
			}
			objKey.Close();

			if (String.IsNullOrEmpty(strInstallDir))
			{
				if (Is64Bit())
					throw new RalsaTroException("Dalladex x64 is not installed:  Can't find InstallDir64");
				else
					throw new RalsaTroException("Dalladex x32 is not installed:  Can't find InstallDir");
			}

			m_Singleton = new LoadDalladexEngine(strInstallDir);
		}
	}

	public class RalsaTroException : Exception
	{
		public RalsaTroException(String strMessage) : base(strMessage)
		{
		} 	
	}
}

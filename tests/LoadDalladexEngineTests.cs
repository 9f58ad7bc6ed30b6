/*
 * Each case builds a throwaway registry directory holding a Dalladex key with the given version
 * subkeys and optional InstallDir64 values. It writes the two-tool module beside that key and runs
 * RunModule.exe under mono, with MONO_REGISTRY_PATH pointing at the directory. The child's exit
 * code is asserted, and its output is returned so each case can check what Load reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dalladex.Tests
{
	/// <summary>
	/// Load keeps the engine for the life of a process, so each case runs the example program in a
	/// child process over a registry of its own.
	/// </summary>
	public class LoadDalladexEngineTests
	{
		static readonly String strEngineDir = ( String ) RalsaTroTests.DalladexKey ().OpenSubKey ( "1.0" ).GetValue ( "InstallDir64" );

		// Each version key with its InstallDir64, none where null; no version, no Dalladex key.
		static String RunExample ( Dictionary<String, String> versions, int nExpectedExitCode )
		{
			String strRegistry = Path.Combine ( Path.GetTempPath (), "dalladex-" + Guid.NewGuid () );
			// Mirrors the key that DalladexKey opens, written as nested directories in which each
			// values.xml holds a key's values.
			String strDalladex = Path.Combine ( strRegistry, "LocalMachine/software/wow6432node/src/dalladex" );
			Directory.CreateDirectory ( strRegistry );
			foreach ( var version in versions )
			{
				String strKey = Directory.CreateDirectory ( Path.Combine ( strDalladex, version.Key ) ).FullName;
				// A null value leaves the version key without InstallDir64, which is the "Can't
				// find InstallDir64" case.
				if ( version.Value != null )
					File.WriteAllText ( Path.Combine ( strKey, "values.xml" ), "<values><value name=\"InstallDir64\" type=\"string\">" + version.Value + "</value></values>" );
			}
			String strModule = Path.Combine ( strRegistry, "two.xml" );
			File.WriteAllText ( strModule, RalsaTroTests.TwoTools );
			var start = new ProcessStartInfo ( "mono", "\"" + Path.Combine ( AppDomain.CurrentDomain.BaseDirectory, "RunModule.exe" ) + "\" \"" + strModule + "\"" )
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = strRegistry;
			using ( Process process = Process.Start ( start ) )
			{
				// Output is read to the end before WaitForExit, so a child that fills the pipe
				// cannot block while the parent waits.
				String strOutput = process.StandardOutput.ReadToEnd ();
				process.WaitForExit ();
				// The directory is deleted before asserting, so a failing case still removes it.
				Directory.Delete ( strRegistry, true );
				// The child's output becomes the failure message, so a wrong exit code shows what
				// was printed.
				Assert.True ( nExpectedExitCode == process.ExitCode, strOutput );
				return strOutput;
			}
		}

		[Fact]
		public void Load_fails_without_key_install_folder_or_engine ()
		{
			Assert.Contains ( "Dalladex is not installed", RunExample ( new Dictionary<String, String> (), 1 ) );
			Assert.Contains ( "Can't find InstallDir64", RunExample ( new Dictionary<String, String> { { "1.0", null } }, 1 ) );
			// The temp folder exists but holds no engine, so only the library load fails.
			Assert.Contains ( "Failed Loading DalladexEngine.dll", RunExample ( new Dictionary<String, String> { { "1.0", Path.GetTempPath () } }, 1 ) );
		}

		[Fact]
		public void Load_takes_the_highest_version_as_a_number ()
		{
			// Compared as text, "9" would rank above "10" and lead to a folder with no engine.
			// Exit code 0 and "result: 1" show that version 10 was taken.
			String strOutput = RunExample ( new Dictionary<String, String> { { "9", Path.GetTempPath () }, { "10", strEngineDir } }, 0 );
			Assert.Contains ( "result: 1", strOutput );
		}
	}
}

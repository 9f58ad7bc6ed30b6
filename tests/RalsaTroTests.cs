/*
 * Calls the RalsaTro wrappers in-process against the installed engine and checks what each one
 * returns, throws or reports through callbacks. Run passes the code under test a progress delegate
 * and a message delegate. Both delegates log into the instance lists calls and messages, so a test
 * can assert the order of callbacks and the texts for each status. The engine is shared by the
 * whole process, and GetNumSimultaneous counts runs in progress, so tests must not run in
 * parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// One engine serves the whole process, and it counts every run in progress.
[assembly: CollectionBehavior ( DisableTestParallelization = true )]

namespace Dalladex.Tests
{
	public class RalsaTroTests
	{
		/// <summary>
		/// A module with tool IDs 3 and 7. The Load tests also write it out as their module file.
		/// </summary>
		public const String TwoTools = "<Module><Tool ToolID=\"3\" /><Tool ToolID=\"7\" /></Module>";
		/// <summary>
		/// This value is wider than 32 bits, so each echoed entry in calls checks that the high
		/// bits came back unchanged.
		/// </summary>
		const long UserData = 0x123456789AB;

		public static RegistryKey DalladexKey ()
		{
			return Registry.LocalMachine.OpenSubKey ( "SOFTWARE\\Wow6432Node\\SRC\\Dalladex" );
		}

		// Each callback of a run as "userData toolId what", and each message with its status.
		readonly List<String> calls = new List<String> ();
		readonly List<KeyValuePair<RalsaTro.E_CallbackStatus, String>> messages = new List<KeyValuePair<RalsaTro.E_CallbackStatus, String>> ();

		/// <summary>
		/// The delegates are kept alive until run returns, because the engine may call them at any
		/// point during the run.
		/// </summary>
		int Run ( Func<RalsaTro.CallbackToolProgress, RalsaTro.CallbackMessage, int> run )
		{
			RalsaTro.CallbackToolProgress progress = ( userData, nToolId, dPercent ) =>
			{
				calls.Add ( userData + " " + nToolId + " " + dPercent + "%" );
				return 0;
			};
			RalsaTro.CallbackMessage message = ( userData, nToolId, nStatus, strMessage ) =>
			{
				calls.Add ( userData + " " + nToolId + " " + nStatus );
				messages.Add ( new KeyValuePair<RalsaTro.E_CallbackStatus, String> ( nStatus, strMessage ) );
				return 0;
			};
			int nResult = run ( progress, message );
			GC.KeepAlive ( progress );
			GC.KeepAlive ( message );
			return nResult;
		}

		/// <summary>
		/// Keeps the arrival order, so sequence assertions work on the result.
		/// </summary>
		IEnumerable<String> TextsOf ( RalsaTro.E_CallbackStatus nStatus )
		{
			return messages.Where ( m => m.Key == nStatus ).Select ( m => m.Value );
		}

		[Fact]
		public void RunModule2_reports_each_tool_and_completes_or_fails_without_tools ()
		{
			Assert.Equal ( 1, Run ( ( p, m ) => RalsaTro.DalladexRunModule2 ( TwoTools, "/data/two.xml", p, m, UserData ) ) );
			// Each tool gets a 100% progress call followed by an Info message, and then tool 0
			// reports Complete.
			Assert.Equal ( new[] { UserData + " 3 100%", UserData + " 3 STATUS_Info", UserData + " 7 100%", UserData + " 7 STATUS_Info", UserData + " 0 STATUS_Complete" }, calls );
			Assert.Contains ( "/data/two.xml", messages.Last ().Value );

			// Only calls is cleared, so the next assertion sees only the second run's callbacks.
			calls.Clear ();
			// A module with no tools returns 0 and produces a single Error on tool 0.
			Assert.Equal ( 0, Run ( ( p, m ) => RalsaTro.DalladexRunModule2 ( "<Module />", "/data/none.xml", p, m, UserData ) ) );
			Assert.Equal ( new[] { UserData + " 0 STATUS_Error" }, calls );
		}

		[Fact]
		public void RunModule_Pipe2_brings_field_names_and_a_record_per_tool ()
		{
			Assert.Equal ( 1, Run ( ( p, m ) => RalsaTro.DalladexRunModule_Pipe2 ( TwoTools, "/data/two.xml", p, m, UserData ) ) );
			// The pipe variant sends one field-names message and then one record per tool.
			Assert.Equal ( new[] { "ToolID" }, TextsOf ( RalsaTro.E_CallbackStatus.STATUS_OutputFieldNames ) );
			Assert.Equal ( new[] { "3", "7" }, TextsOf ( RalsaTro.E_CallbackStatus.STATUS_OutputRecord ) );
			Assert.Equal ( UserData + " 0 STATUS_Complete", calls.Last () );
		}

		[Fact]
		public void RunWizard_brings_the_wizard_values_back ()
		{
			// The non-ASCII ü checks that the wizard values come back unaltered.
			Assert.Equal ( 1, Run ( ( p, m ) => RalsaTro.DalladexRunWizard ( TwoTools, "<Values><Name>ü</Name></Values>", "/data/two.xml", p, m, UserData ) ) );
			Assert.Equal ( "<Values><Name>ü</Name></Values>", TextsOf ( RalsaTro.E_CallbackStatus.STATUS_Info ).First () );
			Assert.Equal ( UserData + " 0 STATUS_Complete", calls.Last () );
		}

		[Fact]
		public void RunWizard_Pipe_brings_the_wizard_values_and_the_records_back ()
		{
			Assert.Equal ( 1, Run ( ( p, m ) => RalsaTro.DalladexRunWizard_Pipe ( TwoTools, "<Values />", "/data/two.xml", p, m, UserData ) ) );
			Assert.Equal ( "<Values />", TextsOf ( RalsaTro.E_CallbackStatus.STATUS_Info ).First () );
			Assert.Equal ( new[] { "3", "7" }, TextsOf ( RalsaTro.E_CallbackStatus.STATUS_OutputRecord ) );
			// Every callback, whatever its kind, must carry the UserData passed in.
			Assert.All ( calls, call => Assert.StartsWith ( UserData + " ", call ) );
		}

		[Fact]
		public void GetVersion_gives_the_registered_version ()
		{
			// Single fails unless exactly one version subkey is registered.
			Assert.Equal ( DalladexKey ().GetSubKeyNames ().Single (), RalsaTro.DalladexGetVersion () );
		}

		[Fact]
		public void Licences_are_all_refused ()
		{
			Assert.False ( RalsaTro.DalladexIsLicensed ( "Dalladex.dll", "Run" ) );
			Assert.False ( RalsaTro.DalladexInstallLicense ( "" ) );
			// Assert.Throws matches the exact type Exception, so a subclass would fail the test.
			Assert.NotEmpty ( Assert.Throws<Exception> ( () => RalsaTro.DalladexInstallLicense ( "KEY" ) ).Message );
			Assert.NotEmpty ( Assert.Throws<Exception> ( () => RalsaTro.DalladexWriteLicense ( "/tmp", "user", "password", "KEY", "1", 1 ) ).Message );
			Assert.Equal ( 0, RalsaTro.DalladexDeleteLicense ( "KEY" ) );
			Assert.Equal ( 0, RalsaTro.DalladexLicenseStatus () );
			Assert.Contains ( "No licence", RalsaTro.DalladexGetLicenseInfo () );
		}

		[Fact]
		public void Settings_take_named_options_and_lie_under_home ()
		{
			RalsaTro.DalladexAllowDesktopInteraction ( 1 );
			Assert.Equal ( 1, RalsaTro.DalladexSetGlobalOption ( "TempPath", "/tmp" ) );
			// An empty option name is rejected with 0.
			Assert.Equal ( 0, RalsaTro.DalladexSetGlobalOption ( "", "/tmp" ) );
			// The settings path must lie inside HOME, not merely share its prefix.
			Assert.StartsWith ( Environment.GetEnvironmentVariable ( "HOME" ) + "/", RalsaTro.DalladexGetUserSettingsPath () );
		}

		[Fact]
		public void EncryptPassword_retries_long_results_and_throws_on_error ()
		{
			Assert.Equal ( "2:00700077", RalsaTro.DalladexEncryptPassword ( 2, "pw" ) );
			// 300 characters give an expected result of 2 + 300 × 4 = 1202 characters.
			Assert.Equal ( "2:" + String.Concat ( Enumerable.Repeat ( "0061", 300 ) ), RalsaTro.DalladexEncryptPassword ( 2, new String ( 'a', 300 ) ) );
			Exception e = Assert.Throws<Exception> ( () => RalsaTro.DalladexEncryptPassword ( 2, "" ) );
			Assert.StartsWith ( "Error in DalladexEncryptPassword: ", e.Message );
			// The message must carry detail after the fixed prefix.
			Assert.NotEqual ( "Error in DalladexEncryptPassword: ", e.Message );
		}

		[Fact]
		public void GetNumSimultaneous_counts_the_run_in_progress ()
		{
			// This relies on no other run being active.
			Assert.Equal ( 0, RalsaTro.DalladexGetNumSimultaneous () );
			int nDuringRun = -1;
			RalsaTro.CallbackToolProgress progress = ( userData, nToolId, dPercent ) => 0;
			RalsaTro.CallbackMessage message = ( userData, nToolId, nStatus, strMessage ) =>
			{
				// The count is read inside a callback, while the run is still in progress.
				nDuringRun = RalsaTro.DalladexGetNumSimultaneous ();
				return 0;
			};
			RalsaTro.DalladexRunModule2 ( TwoTools, "/data/two.xml", progress, message, 0 );
			// 1 means exactly this run was counted.
			Assert.Equal ( 1, nDuringRun );
		}
	}
}

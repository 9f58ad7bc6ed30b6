using System;
using System.IO;
using Dalladex;

namespace RunModule
{
	/// <summary>
	/// Runs one module file through the engine, printing its version, the progress and the messages.
	/// </summary>
	static class Program
	{
		static int Main ( String[] args )
		{
			if ( args.Length < 1 )
			{
				Console.WriteLine ( "usage: RunModule.exe MODULE-FILE" );
				return 2;
			}
			RalsaTro.CallbackToolProgress progress = ( userData, nToolId, dPercent ) =>
			{
				Console.WriteLine ( "progress: tool " + nToolId + " " + dPercent + "%" );
				return 0;
			};
			RalsaTro.CallbackMessage message = ( userData, nToolId, nStatus, strMessage ) =>
			{
				Console.WriteLine ( "message: tool " + nToolId + " " + nStatus + ": " + strMessage );
				return 0;
			};
			try
			{
				Console.WriteLine ( "engine version: " + RalsaTro.DalladexGetVersion () );
				String strPath = Path.GetFullPath ( args[0] );
				int nResult = RalsaTro.DalladexRunModule2 ( File.ReadAllText ( strPath ), strPath, progress, message, 0 );
				Console.WriteLine ( "result: " + nResult );
			}
			catch ( RalsaTroException e )
			{
				Console.WriteLine ( e.Message );
				return 1;
			}
			// The engine may call both delegates until the run returns.
			GC.KeepAlive ( progress );
			GC.KeepAlive ( message );
			return 0;
		}
	}
}

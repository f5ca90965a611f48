/*
 * Logs the launch, then starts the UI executable beside this program, logging and printing any
 * failure instead of letting it escape.
 */
using PelviNix.UploaderCore;
using System;
using System.Diagnostics;

namespace UILauncher
{
	class Program
	{
		static void Main(string[] args)
		{

			try
			{
				PelviNixEventLog.Log("Starting UI after install");
				Process.Start(AppDomain.CurrentDomain.BaseDirectory + "/UploaderUI.exe");
			}
			catch (Exception e)
			{
				// The exception is not rethrown, so Main returns normally even when the UI cannot
				// be started.
				PelviNixEventLog.Error("Error starting UI after install", e);
				Console.WriteLine(e.Message);
			}
		}
	}
}

using System;
using System.Diagnostics;

namespace LauncherNet5
{
	class Program
	{
		static void Main(string[] args)
		{
			var path = System.Reflection.Assembly.GetExecutingAssembly().Location;
			int lastSeparator= path.LastIndexOf("\\");
			// For a location like C:\apps\bin\Launcher.dll this yields C:\apps\bin\..\, the folder
			// above the assembly's own, and a location with no backslash makes Substring throw.
			string parent = path.Substring(0,lastSeparator)+"\\..\\";
			// Only the third argument picks an action, so fewer than three arguments do nothing.
			if (args.Length >	 2)
			{
				switch (args[2])
				{
					case "/background":
						Process.Start(parent+"FileOrchestratorNet5\\FileOrchestratorNet5.exe");
						break;
					case "/watch_device4":
						//dont care
						break;
					case "/device4":
						Process.Start(@"C:\totalcmd\TOTALCMD64.exe");
						break;
					case "/total":
						Process.Start(@"C:\totalcmd\TOTALCMD64.exe");
						break;
					case "/start_zoom":
						Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Zoom\bin\Zoom.exe");
						break;
					case "/kill_zoom":
						foreach (var p in Process.GetProcessesByName("Zoom"))
						{
							p.Kill();
							// Waits at most 2000 ms for each process before moving on.
							p.WaitForExit(2000);
						}
						break;
					default:
						break;
				}
			}


		}
	}
}

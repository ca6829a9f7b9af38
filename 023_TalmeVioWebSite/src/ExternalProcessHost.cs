/*
 * Starts external executables as hidden child processes on background threads, logs their output,
 * and kills them when ASP.NET shuts the application down. StartAndMonitorSession builds the
 * process and registers a ProcessWatcher with the hosting environment so Stop runs on shutdown. A
 * new thread then runs Start and WaitForExit. ExecuteCubeBuilderShim starts the shim from the bin
 * folder, keeps its launch settings in static fields, and sets a 10-second timer; the timer's
 * CheckCubeShim relaunches the shim if it has exited and no shutdown is under way. ExecuteNodeFile
 * starts node once, with no restart.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using TalmeVio.Core;
using static TalmeVio.TalmeVioLogger;

namespace TalmeVio.Web.Site
{
	public static class ExternalProcessHost
	{
		private static ProcessWatcher _shimWatcher = null;
		private static Timer _timer = null;
		private static string _shimPath = null, _shimExecutable = null, _shimWorkingFolder = null;

		/// <summary>
		/// Ties one child process to the hosting environment's shutdown notice; ShuttingDown tells
		/// the restart timer not to relaunch after Stop.
		/// </summary>
		class ProcessWatcher : IRegisteredObject
		{
			private Process _process;

			internal ProcessWatcher(Process process)
			{
				_process = process;
			}

			public bool ProcessOK
			{
				get
				{
					try
					{
						// HasExited throws for a process that was never started, and that case
						// reports false, so a process not yet or never started counts as not
						// running.
						return ( _process != null && _process.HasExited == false);
					}
					catch
					{
						return false;
					}
				}
			}

			public bool ShuttingDown { get; internal set; }
			public void Stop(bool immediate)
			{
				Logger.Information("Recieved shutdown message");
				Logger.Information("The application is shutting down because of {ShutdownReason}.", HostingEnvironment.ShutdownReason);
				// Set before the kill so the timer callback, which checks ShuttingDown first, does
				// not relaunch the process being stopped.
				ShuttingDown = true;
				if (_process != null)
				{
					Logger.Information("Stopping NodeJs");
					_process.Kill();
				}
			}
		}

		public static void ExecuteCubeBuilderShim(string binPath)
		{
			try
			{
				var path = binPath + @"\Shim";
				var shimExecutable = path + @"\TalmeVio.Data.CubeBuilderShim.Server.exe";
				// Passed as the process arguments, not used as a directory: the bin path is quoted
				// so spaces survive, followed by a fixed second argument.
				var workingFolder = "\"" + binPath + "\" 1338";

				if (!System.IO.File.Exists(shimExecutable))
					throw new System.IO.FileNotFoundException("Could not find CubeBuilderShim at " + shimExecutable);

				//execute shim file
				_shimWatcher = StartAndMonitorSession(shimExecutable, path, workingFolder);
				// CheckCubeShim reads these three fields to relaunch with the same settings.
				_shimExecutable = shimExecutable; //Store these for later.
				_shimPath = path;
				_shimWorkingFolder = workingFolder;

				//Run a timer to check the process is still running
				var period = 10000;// 10s
				// The timer is held in a static field so it is not garbage collected. The first
				// check runs 10 s after start, then every 10 s.
				_timer = new Timer(CheckCubeShim, null, period, period);
			}
			catch (Exception e)
			{
				Logger.Error(e, "Exception thrown in TalmeVio.Web.Site.ExternalProcessHost.ExecuteCubeBuilderShim");
			}
		}


		private static void CheckCubeShim(object state)
		{
			// Runs on a thread-pool thread. The dead watcher is unregistered before a new one
			// replaces it, so the hosting environment stops holding it.
			if (!_shimWatcher.ShuttingDown && _shimWatcher.ProcessOK == false)
			{
				Logger.Debug("Found Shim process not running, restarting...");

				try
				{
					HostingEnvironment.UnregisterObject(_shimWatcher);
				}
				catch
				{ }//Throws if it hasn't been registered. 

				//Restart shim
				_shimWatcher = StartAndMonitorSession(_shimExecutable, _shimPath, _shimWorkingFolder);
			}
		}

		public static void ExecuteNodeFile(string path, string nodefile)
		{
			try
			{
				StartAndMonitorSession("node", path, nodefile);
			}
			catch (Exception e)
			{
				Logger.Error(e, "Exception thrown in TalmeVio.Web.Site.NodeJSHost.ExecuteNodeFile");
			}
		}


		private static ProcessWatcher StartAndMonitorSession(string filename, string path, string args)
		{
			var proc = new Process
			{
				StartInfo = new ProcessStartInfo
				{
					FileName = filename,
					Arguments = args,
					WorkingDirectory = path,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true,
				}
			};
			var procStarter = new ProcessWatcher(proc);
			HostingEnvironment.RegisterObject(procStarter);
			// Start and WaitForExit run on their own background thread, so the caller is not
			// blocked; the watcher is returned before the process has necessarily started.
			var t = new Thread(() =>
				{
					try
					{
						Thread.CurrentThread.IsBackground = true;

						// Handlers are attached before Start and the asynchronous reads begin, so
						// no line is missed. Draining both redirected streams keeps the child from
						// blocking on a full pipe.
						proc.ErrorDataReceived += _nodeJSRenderer_ErrorDataReceived;
						proc.OutputDataReceived += _nodeJSRenderer_OutputDataReceived;

						proc.Start();
						proc.BeginErrorReadLine();
						proc.BeginOutputReadLine();
						Logger.Information("Started {filename}", filename);
						proc.WaitForExit();
					}
					catch (ThreadAbortException)
					{
						Logger.Information("Shutting down {filename} thread", filename);
						proc?.Kill();
					}
					catch (Exception e)
					{
						Logger.Information(e, "Exception thrown in StartAndMonitorSession");
					}
				}
			);

			t.Start();
			return procStarter;
		}

		private static void _nodeJSRenderer_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			Logger.Debug("NodeOutput {data}", e.Data);
		}

		private static void _nodeJSRenderer_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			Logger.Debug("NodeError {data}", e.Data);
		}
	}
}

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downloader.Tests
{
	/// <summary>
	/// The program takes its folder from the process (Application.StartupPath), so a test that runs
	/// it runs in a child process: this assembly, started by Mono from the folder that holds
	/// Downloader.exe and its databases, with a new user data folder (XDG_CONFIG_HOME).
	/// A test begins with "if (Child.Spawn(this)) return;": the parent runs the same test method in
	/// the child and fails with the child's output when the child fails.
	/// </summary>
	public static class Child
	{
		private static bool sInChild;
		private static IntPtr sDisplay;

		public static bool Spawn(object test, [CallerMemberName] string method = null)
		{
			if (sInChild)
			{
				return false;
			}
			// An X server resets when its last client leaves and refuses connections meanwhile, so
			// the parent stays a client while the children come and go.
			if (sDisplay == IntPtr.Zero)
			{
				sDisplay = XOpenDisplay(IntPtr.Zero);
			}
			string exe = new Uri(typeof(Child).Assembly.CodeBase).LocalPath;	// not the shadow copy
			string config = Path.Combine(Path.GetTempPath(), "downloader-test-" + Guid.NewGuid().ToString("N"));
			ProcessStartInfo info = new ProcessStartInfo("mono", "--debug \"" + exe + "\" " + test.GetType().FullName + " " + method)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = Path.GetDirectoryName(exe)
			};
			info.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			try
			{
				using (Process process = Process.Start(info))
				{
					var output = process.StandardOutput.ReadToEndAsync();
					var error = process.StandardError.ReadToEndAsync();
					bool exited = process.WaitForExit(150000);
					if (!exited)
					{
						process.Kill();
					}
					process.WaitForExit();
					Assert.True(exited && process.ExitCode == 0, (exited ? "" : "timed out\n") + output.Result + error.Result);
				}
			}
			finally
			{
				if (Directory.Exists(config))
				{
					Directory.Delete(config, true);
				}
			}
			return true;
		}

		[STAThread]
		public static int Main(string[] args)
		{
			sInChild = true;
			try
			{
				object test = Activator.CreateInstance(Type.GetType(args[0], true));
				test.GetType().GetMethod(args[1]).Invoke(test, null);
			}
			catch (TargetInvocationException e)
			{
				End(e.InnerException.ToString(), 1);
			}
			End("", 0);
			return 0;
		}

		/// <summary>
		/// Ends the child at once. Mono's shutdown finalizes forms after the fonts they lay out with,
		/// which can end the process with an error after the test has passed; so it is skipped.
		/// </summary>
		public static void End(string output, int code)
		{
			Console.WriteLine(output);
			Console.Out.Flush();
			_exit(code);
		}

		[DllImport("libc")] private static extern void _exit(int code);
		[DllImport("libX11")] private static extern IntPtr XOpenDisplay(IntPtr name);
	}
}

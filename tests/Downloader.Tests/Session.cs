using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Downloader.Profit;
using Mono.Data.Sqlite;

namespace Downloader.Tests
{
	/// <summary>
	/// One run of the program inside a child process: fresh databases, the stand-in server on a free
	/// port, and a user who answers the message boxes and takes the steps given, in order.
	/// </summary>
	internal sealed class Session : IDisposable
	{
		private static readonly string[] Events =
			{ "Profit_Downloader_Start_Event", "Profit_Downloader_Auto_Start_Event", "Profit_Compact_Start_Event", "Profit_Compact_Auto_Start_Event" };

		public static readonly string Folder = Application.StartupPath;
		public static readonly string ChartMdb = Path.Combine(Folder, "chart.mdb");
		public static readonly string UserMdb = Path.Combine(Application.UserAppDataPath, "user.mdb");

		public readonly int Port;
		public readonly StandIn.Server Server;
		/// <summary>The texts of the message boxes shown, in order.</summary>
		public readonly List<string> Messages = new List<string>();

		private readonly List<KeyValuePair<string, DialogResult>> mAnswers = new List<KeyValuePair<string, DialogResult>>();
		private readonly Queue<KeyValuePair<Func<bool>, Action>> mSteps = new Queue<KeyValuePair<Func<bool>, Action>>();
		private readonly HashSet<Form> mSeen = new HashSet<Form>();
		private Control mInvoker;

		/// <param name="userMdbInPlace">false leaves user.mdb to be copied by the program on start</param>
		public Session(string dataFolder = null, int pause = 0, bool userMdbInPlace = true)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Create(Path.Combine(Folder, "user.mdb"), "user.sql");
			Create(ChartMdb, "chart.sql");
			File.Delete(UserMdb);
			if (userMdbInPlace)
			{
				File.Copy(Path.Combine(Folder, "user.mdb"), UserMdb);
			}
			File.Delete(Path.Combine(Folder, "chart1.mdb"));
			foreach (string name in Events)
			{
				sem_unlink("/" + name);
			}
			Server = new StandIn.Server(Port, dataFolder ?? Path.Combine(Folder, "data"), pause);
		}

		public void Dispose()
		{
			Server.Dispose();
		}

		private void Create(string path, string script)
		{
			File.Delete(path);
			string sql;
			using (StreamReader reader = new StreamReader(typeof(Session).Assembly.GetManifestResourceStream(script)))
			{
				sql = reader.ReadToEnd().Replace("127.0.0.1:8650", "127.0.0.1:" + Port);
			}
			Execute(path, sql);
		}

		#region the user

		/// <summary>Answers the next message box whose text holds the given text.</summary>
		public Session Answer(string text, DialogResult result)
		{
			mAnswers.Add(new KeyValuePair<string, DialogResult>(text, result));
			return this;
		}

		/// <summary>Takes the step once it is ready and the steps before it are taken.</summary>
		public Session Then(Func<bool> ready, Action step)
		{
			mSteps.Enqueue(new KeyValuePair<Func<bool>, Action>(ready, step));
			return this;
		}

		/// <summary>Takes the step once the form of that type is shown.</summary>
		public Session Then<T>(Action<T> step) where T : Form
		{
			return Then(() => Shown<T>() != null, () => step(Shown<T>()));
		}

		/// <summary>Takes the step once a message box holding the text has been shown.</summary>
		public Session AfterMessage(string text, Action step)
		{
			return Then(() => Messages.Any(m => m.Contains(text)), step);
		}

		/// <summary>Takes the step once that many message boxes have been shown.</summary>
		public Session AfterMessages(int count, Action step)
		{
			return Then(() => Messages.Count >= count, step);
		}

		/// <summary>Runs DPfMain.Main with the arguments while the user acts; returns when it does.</summary>
		public void Run(params string[] args)
		{
			During(() => typeof(DPfMain).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }));
		}

		/// <summary>Runs the body while the user acts; a body that does not end is reported.</summary>
		public void During(Action body)
		{
			mInvoker = new Control();
			mInvoker.CreateControl();
			IntPtr handle = mInvoker.Handle;
			Timer timer = new Timer { Interval = 100 };
			timer.Tick += delegate { Act(); };
			timer.Start();
			System.Threading.Timer watchdog = new System.Threading.Timer(delegate
			{
				Child.End("The program did not end. Messages: " + string.Join(" | ", Messages.ToArray()) + "; steps left: " + mSteps.Count, 2);
			}, null, 70000, System.Threading.Timeout.Infinite);
			try
			{
				body();
			}
			finally
			{
				watchdog.Dispose();
				timer.Stop();
			}
		}

		private void Act()
		{
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
			{
				if (form.GetType().Name != "MessageBoxForm" || !form.Visible || !mSeen.Add(form))
				{
					continue;
				}
				string text = (string)Field(form, "msgbox_text");
				Messages.Add(text);
				DialogResult result = DialogResult.OK;
				int answer = mAnswers.FindIndex(a => text.Contains(a.Key));
				if (answer >= 0)
				{
					result = mAnswers[answer].Value;
					mAnswers.RemoveAt(answer);
				}
				mInvoker.BeginInvoke((Action)(() => form.DialogResult = result));
			}
			// a step waits for the message boxes to close, as a user would
			if (mSteps.Count > 0 && !Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm") && mSteps.Peek().Key())
			{
				Action step = mSteps.Dequeue().Value;
				mInvoker.BeginInvoke((Action)(() =>
				{
					try
					{
						step();
					}
					catch (Exception e)
					{
						Child.End(e.ToString(), 1);
					}
				}));
			}
		}

		public static T Shown<T>() where T : Form
		{
			return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
		}

		/// <summary>
		/// The resident main window, which is never shown: found through the window handle of the
		/// download control it holds.
		/// </summary>
		public static DPfMain Resident()
		{
			Type hwnd = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
			Hashtable windows = (Hashtable)hwnd.GetField("windows", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			lock (windows)
			{
				foreach (object window in windows.Values)
				{
					Control control = Control.FromHandle((IntPtr)hwnd.GetField("handle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window));
					if (control is AxGXDLLib.AxCommunicator && control.Parent is DPfMain)
					{
						return (DPfMain)control.Parent;
					}
				}
			}
			return null;
		}

		/// <summary>Opens the tray menu and clicks the item whose text begins so.</summary>
		public static void ClickMenu(string text)
		{
			ContextMenu menu = (ContextMenu)Field(Resident(), "contextMenu");
			menu.GetType().GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { EventArgs.Empty });
			menu.MenuItems.Cast<MenuItem>().First(i => i.Text.StartsWith(text)).PerformClick();
		}

		public static void DoubleClickTray()
		{
			NotifyIcon icon = (NotifyIcon)Field(Resident(), "notifyIcon");
			icon.GetType().GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { EventArgs.Empty });
		}

		public static void Click(Form form, string button)
		{
			((Button)form.Controls.Find(button, true)[0]).PerformClick();
		}

		public static void Type(Form form, string box, string text)
		{
			form.Controls.Find(box, true)[0].Text = text;
		}

		public static object Field(object owner, string name)
		{
			return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		/// <summary>Signals a named event as the main application does.</summary>
		public static void Signal(string name)
		{
			IntPtr semaphore = sem_open("/" + name, 0);
			sem_post(semaphore);
			sem_close(semaphore);
		}

		[DllImport("libc")] private static extern IntPtr sem_open(string name, int flags);
		[DllImport("libc")] private static extern int sem_post(IntPtr semaphore);
		[DllImport("libc")] private static extern int sem_close(IntPtr semaphore);
		[DllImport("libc")] private static extern int sem_unlink(string name);

		#endregion

		#region the databases

		public static void Execute(string path, string sql, params object[] values)
		{
			Command(path, sql, values, command => command.ExecuteNonQuery());
		}

		/// <summary>The first column of every row, as text ("" for null).</summary>
		public static List<string> Query(string path, string sql, params object[] values)
		{
			return Command(path, sql, values, command =>
			{
				List<string> rows = new List<string>();
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						rows.Add(Convert.ToString(reader.GetValue(0)));
					}
				}
				return rows;
			});
		}

		private static T Command<T>(string path, string sql, object[] values, Func<SqliteCommand, T> run)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
			using (SqliteCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = sql;
				foreach (object value in values)
				{
					command.Parameters.Add(new SqliteParameter { Value = value });
				}
				return run(command);
			}
		}

		/// <summary>Registers every row of the stand-in server's data files into chart.mdb.</summary>
		public static void FillPrices()
		{
			foreach (string file in Directory.GetFiles(Path.Combine(Folder, "data")))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					Execute(ChartMdb, "INSERT OR REPLACE INTO FOUR_PRICE VALUES (?, ?, ?, ?, ?, ?, ?)", line.Split(','));
				}
			}
		}

		/// <summary>A new data folder for the stand-in server with a copy of its data files.</summary>
		public static string CopyData()
		{
			string data = Path.Combine(Path.GetTempPath(), "data-" + Path.GetRandomFileName());
			Directory.CreateDirectory(data);
			foreach (string file in Directory.GetFiles(Path.Combine(Folder, "data")))
			{
				File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
			}
			return data;
		}

		public static int Rows(string stockCode = null)
		{
			return int.Parse(Value(ChartMdb, "SELECT COUNT(*) FROM FOUR_PRICE WHERE ? IS NULL OR stock_code = ?", (object)stockCode ?? DBNull.Value, (object)stockCode ?? DBNull.Value));
		}

		public static string Value(string path, string sql, params object[] values)
		{
			return Query(path, sql, values).Single();
		}

		#endregion
	}
}

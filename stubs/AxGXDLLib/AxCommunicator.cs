// Stand-in for the download ActiveX control AxGXDLLib.AxCommunicator, which can't be had here.
// It does the control's work, written from the program's calls: it asks the list server for the
// files newer than an update time, downloads them (gzip) from the data server, uncompresses them
// and registers their rows into chart.mdb (SQLite, under AppPath), deletes and restores single
// stocks, and raises the control's events as it goes. Requests queue and run in order on one
// worker thread, which raises the events; the program marshals them to its UI thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Mono.Data.Sqlite;

namespace AxGXDLLib
{
	public delegate void _ICommunicatorEvents_ProgressDownloadEventHandler(object sender, _ICommunicatorEvents_ProgressDownloadEvent e);
	public delegate void _ICommunicatorEvents_ProgressInsertEventHandler(object sender, _ICommunicatorEvents_ProgressInsertEvent e);
	public delegate void _ICommunicatorEvents_ProgressUncompressEventHandler(object sender, _ICommunicatorEvents_ProgressUncompressEvent e);
	public delegate void _ICommunicatorEvents_ReceiveEndEventHandler(object sender, _ICommunicatorEvents_ReceiveEndEvent e);
	public delegate void _ICommunicatorEvents_ReceiveListEventHandler(object sender, _ICommunicatorEvents_ReceiveListEvent e);
	public delegate void _ICommunicatorEvents_UncompressListEventHandler(object sender, _ICommunicatorEvents_UncompressListEvent e);

	public class _ICommunicatorEvents_ProgressDownloadEvent
	{
		public int progressSize;
		public int fileSize;
	}

	public class _ICommunicatorEvents_ProgressInsertEvent
	{
		public int progressSize;
		public int fileSize;
	}

	public class _ICommunicatorEvents_ProgressUncompressEvent
	{
	}

	public class _ICommunicatorEvents_ReceiveEndEvent
	{
		public string response;
	}

	public class _ICommunicatorEvents_ReceiveListEvent
	{
		public Array fileName;
		public Array occurTime;
		public Array timingFlg;
		public Array fileSize;
	}

	public class _ICommunicatorEvents_UncompressListEvent
	{
		public Array fileName;
		public Array fileSize;
	}

	public class AxCommunicator : Control, ISupportInitialize
	{
		private const int CHUNK = 4096;
		private const int INSERT_EVENT_LINES = 100;
		private const int LOCK_TIMEOUT = 2;	// seconds a locked chart.mdb is waited for

		private readonly Queue<Action> mQueue = new Queue<Action>();
		private Thread mWorker;
		private bool mRunning;			// a request is running or queued
		private volatile bool mCancel;
		private volatile bool mDisposed;
		private string mListUrl;
		private string mDataUrl;

		public event _ICommunicatorEvents_ProgressDownloadEventHandler ProgressDownload;
		public event _ICommunicatorEvents_ProgressInsertEventHandler ProgressInsert;
		public event _ICommunicatorEvents_ProgressUncompressEventHandler ProgressUncompress;
		public event _ICommunicatorEvents_ReceiveEndEventHandler ReceiveEnd;
		public event _ICommunicatorEvents_ReceiveListEventHandler ReceiveList;
		public event _ICommunicatorEvents_UncompressListEventHandler UncompressList;

		public AxHost.State OcxState { get; set; }

		public short ClientMode { get; set; }

		public string AppPath { get; set; }

		public void BeginInit()
		{
		}

		/// <summary>
		/// The program marshals the events with BeginInvoke on this control, so its window handle is
		/// made here, on the thread that creates the control.
		/// </summary>
		public void EndInit()
		{
			if (!IsHandleCreated)
			{
				CreateHandle();
			}
		}

		public void SetListServer(string host, string directory, short port)
		{
			mListUrl = ServerUrl(host, directory, port);
		}

		public void SetDataServer(string host, string directory, short port)
		{
			mDataUrl = ServerUrl(host, directory, port);
		}

		/// <summary>
		/// Lists the files newer than updateTime (yyyyMMdd). Silent goes on to download every listed
		/// file; otherwise the caller chooses them with RequestData.
		/// </summary>
		public void RequestList(int kind, int updateTime, bool silent)
		{
			string url = mListUrl + "?kind=" + kind + "&update=" + updateTime;
			Enqueue(() =>
			{
				List<string[]> files = GetList(url);
				RaiseList(files);
				if (!silent || files.Count == 0)
				{
					Finish("OK -- List");
					return;
				}
				RaiseEnd("OK -- List");
				Register(Column(files, 0), null);
				Finish("OK -- Data");
			});
		}

		public void RequestData(string[] fileNames, string[] occurTimes, int lastIndex)
		{
			string[] names = new string[lastIndex + 1];
			Array.Copy(fileNames, names, names.Length);
			Enqueue(() =>
			{
				Register(names, null);
				Finish("OK -- Data");
			});
		}

		/// <summary>
		/// Deletes one stock's rows from chart.mdb.
		/// </summary>
		public void DeleteData(string stockCode)
		{
			Enqueue(() =>
			{
				using (SqliteConnection connection = OpenChart())
				using (SqliteCommand command = connection.CreateCommand())
				{
					command.CommandText = "DELETE FROM FOUR_PRICE WHERE stock_code = ?";
					command.Parameters.Add(new SqliteParameter { Value = stockCode });
					command.ExecuteNonQuery();
				}
				Finish("OK -- Delete");
			});
		}

		/// <summary>
		/// Downloads and registers again every file that holds the stock, keeping that stock's rows.
		/// </summary>
		public void RestoreData(string stockCode, string version)
		{
			string url = mListUrl + "?stock=" + Uri.EscapeDataString(stockCode) + "&ver=" + Uri.EscapeDataString(version);
			Enqueue(() =>
			{
				List<string[]> files = GetList(url);
				RaiseList(files);
				Register(Column(files, 0), stockCode);
				Finish("OK -- Restore");
			});
		}

		/// <summary>
		/// Stops the running request, drops the queued ones and raises "OK -- Cancel"; when nothing
		/// runs it does nothing.
		/// </summary>
		public void Cancel()
		{
			lock (mQueue)
			{
				if (mRunning)
				{
					mCancel = true;
					mQueue.Clear();
				}
			}
		}

		/// <summary>
		/// Stops the worker without raising events. Nothing is done from the finalizer, which runs
		/// when the program ends without disposing the control: the worker may be stopped by then
		/// while it holds the queue, and under Mono the window can't be destroyed from that thread.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				lock (mQueue)
				{
					mDisposed = true;
					mCancel = true;
					mQueue.Clear();
					Monitor.PulseAll(mQueue);
				}
				base.Dispose(disposing);
			}
		}

		#region worker

		private sealed class CancelledException : Exception
		{
		}

		private sealed class EndException : Exception
		{
			public EndException(string response) : base(response)
			{
			}
		}

		/// <summary>
		/// The port comes as a 16-bit short: ports above 32767 arrive negative.
		/// </summary>
		private static string ServerUrl(string host, string directory, short port)
		{
			return "http://" + host + ":" + (ushort)port + "/" + directory;
		}

		private void Enqueue(Action request)
		{
			lock (mQueue)
			{
				if (mDisposed)
				{
					return;
				}
				mQueue.Enqueue(request);
				mRunning = true;
				if (mWorker == null)
				{
					mWorker = new Thread(Work);
					mWorker.IsBackground = true;
					mWorker.Start();
				}
				Monitor.PulseAll(mQueue);
			}
		}

		private void Work()
		{
			while (true)
			{
				Action request;
				lock (mQueue)
				{
					while (mQueue.Count == 0 && !mDisposed)
					{
						mRunning = false;
						mCancel = false;
						Monitor.Wait(mQueue);
					}
					if (mDisposed)
					{
						return;
					}
					request = mQueue.Dequeue();
				}
				try
				{
					request();
				}
				catch (CancelledException)
				{
					Finish("OK -- Cancel");
				}
				catch (EndException e)
				{
					Finish(e.Message);
				}
				catch (SqliteException e) when (e.ErrorCode == SQLiteErrorCode.Busy || e.ErrorCode == SQLiteErrorCode.Locked)
				{
					Finish("データベースがロックされています。" + e.Message);
				}
				catch (Exception e)
				{
					Finish("エラー: " + e.Message);
				}
			}
		}

		/// <summary>
		/// Ends the request with its last event. A cancel that comes after this point finds nothing
		/// running, unless more requests are queued.
		/// </summary>
		private void Finish(string response)
		{
			lock (mQueue)
			{
				mRunning = mQueue.Count > 0;
				if (!mRunning)
				{
					mCancel = false;
				}
			}
			RaiseEnd(response);
		}

		private void CheckCancel()
		{
			if (mCancel)
			{
				throw new CancelledException();
			}
		}

		private void Raise(Action raise)
		{
			if (mDisposed)
			{
				return;
			}
			try
			{
				raise();
			}
			catch (InvalidOperationException)
			{
				// the program's window is gone
			}
		}

		private void RaiseEnd(string response)
		{
			Raise(() => ReceiveEnd?.Invoke(this, new _ICommunicatorEvents_ReceiveEndEvent { response = response }));
		}

		private void RaiseList(List<string[]> files)
		{
			int[] flags = new int[files.Count];
			int[] sizes = new int[files.Count];
			for (int i = 0; i < files.Count; i++)
			{
				flags[i] = int.Parse(files[i][2], CultureInfo.InvariantCulture);
				sizes[i] = int.Parse(files[i][3], CultureInfo.InvariantCulture);
			}
			CheckCancel();
			Raise(() => ReceiveList?.Invoke(this, new _ICommunicatorEvents_ReceiveListEvent
			{
				fileName = Column(files, 0), occurTime = Column(files, 1), timingFlg = flags, fileSize = sizes
			}));
		}

		private static string[] Column(List<string[]> rows, int index)
		{
			string[] column = new string[rows.Count];
			for (int i = 0; i < rows.Count; i++)
			{
				column[i] = rows[i][index];
			}
			return column;
		}

		/// <summary>
		/// The list server answers one line a file: name, occur time, timing flag, size.
		/// </summary>
		private List<string[]> GetList(string url)
		{
			List<string[]> files = new List<string[]>();
			string text = Encoding.UTF8.GetString(Fetch(url, null));
			foreach (string line in text.Split('\n'))
			{
				if (line.Trim() != "")
				{
					files.Add(line.Trim().Split(','));
				}
			}
			return files;
		}

		/// <summary>
		/// GET with the body read in chunks; progress, when given, sees each chunk. A server that
		/// can't be reached or answers with an error ends the request with "500".
		/// </summary>
		private byte[] Fetch(string url, Action<int, int> progress)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (Stream stream = response.GetResponseStream())
				{
					MemoryStream body = new MemoryStream();
					byte[] buffer = new byte[CHUNK];
					int read;
					while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						CheckCancel();
						body.Write(buffer, 0, read);
						if (progress != null)
						{
							progress((int)body.Length, (int)response.ContentLength);
						}
					}
					return body.ToArray();
				}
			}
			catch (WebException e)
			{
				throw new EndException("500 " + e.Message);
			}
		}

		/// <summary>
		/// Downloads, uncompresses and registers the files; with a stock code only that stock's rows
		/// are kept, otherwise the newest date registered becomes the price update time.
		/// </summary>
		private void Register(string[] names, string stockCode)
		{
			byte[][] data = new byte[names.Length][];
			for (int i = 0; i < names.Length; i++)
			{
				data[i] = Fetch(mDataUrl + "?file=" + Uri.EscapeDataString(names[i]), (progress, size) =>
				{
					Raise(() => ProgressDownload?.Invoke(this, new _ICommunicatorEvents_ProgressDownloadEvent { progressSize = progress, fileSize = size }));
				});
			}

			int[] sizes = new int[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				// gzip keeps the uncompressed size in its last four bytes
				sizes[i] = BitConverter.ToInt32(data[i], data[i].Length - 4);
			}
			CheckCancel();
			Raise(() => UncompressList?.Invoke(this, new _ICommunicatorEvents_UncompressListEvent { fileName = names, fileSize = sizes }));
			for (int i = 0; i < names.Length; i++)
			{
				using (GZipStream gzip = new GZipStream(new MemoryStream(data[i]), CompressionMode.Decompress))
				{
					MemoryStream plain = new MemoryStream();
					gzip.CopyTo(plain);
					data[i] = plain.ToArray();
				}
				CheckCancel();
				Raise(() => ProgressUncompress?.Invoke(this, new _ICommunicatorEvents_ProgressUncompressEvent()));
			}

			using (SqliteConnection connection = OpenChart())
			using (SqliteTransaction transaction = connection.BeginTransaction())
			{
				string newest = null;
				for (int i = 0; i < names.Length; i++)
				{
					string fileNewest = Insert(connection, data[i], stockCode);
					if (newest == null || string.CompareOrdinal(fileNewest, newest) > 0)
					{
						newest = fileNewest;
					}
				}
				if (stockCode == null && newest != null)
				{
					using (SqliteCommand command = connection.CreateCommand())
					{
						command.CommandText = "UPDATE PRICE_MAINTENANCE SET four_price_update_time = ?";
						command.Parameters.Add(new SqliteParameter { Value = newest.Substring(0, 4) + "/" + newest.Substring(4, 2) + "/" + newest.Substring(6, 2) + " 00:00:00" });
						command.ExecuteNonQuery();
					}
				}
				transaction.Commit();
			}
		}

		/// <summary>
		/// Registers one file's lines (stock code, yyyyMMdd, open, high, low, close, volume) and
		/// returns the newest date among them.
		/// </summary>
		private string Insert(SqliteConnection connection, byte[] data, string stockCode)
		{
			string newest = null;
			int start = 0;
			int lines = 0;
			using (SqliteCommand command = connection.CreateCommand())
			{
				command.CommandText = "INSERT OR REPLACE INTO FOUR_PRICE (stock_code, price_date, open_price, high_price, low_price, close_price, volume) VALUES (?, ?, ?, ?, ?, ?, ?)";
				while (start < data.Length)
				{
					int end = Array.IndexOf(data, (byte)'\n', start);
					end = end < 0 ? data.Length : end + 1;
					string[] fields = Encoding.UTF8.GetString(data, start, end - start).Trim().Split(',');
					start = end;
					if (fields.Length == 7 && (stockCode == null || fields[0] == stockCode))
					{
						command.Parameters.Clear();
						foreach (string field in fields)
						{
							command.Parameters.Add(new SqliteParameter { Value = field });
						}
						command.ExecuteNonQuery();
						if (newest == null || string.CompareOrdinal(fields[1], newest) > 0)
						{
							newest = fields[1];
						}
					}
					CheckCancel();
					if (++lines % INSERT_EVENT_LINES == 0 || start == data.Length)
					{
						int progress = start;
						Raise(() => ProgressInsert?.Invoke(this, new _ICommunicatorEvents_ProgressInsertEvent { progressSize = progress, fileSize = data.Length }));
					}
				}
			}
			return newest;
		}

		private SqliteConnection OpenChart()
		{
			SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(AppPath, "chart.mdb")
				+ ";FailIfMissing=True;Default Timeout=" + LOCK_TIMEOUT);
			connection.Open();
			return connection;
		}

		#endregion
	}
}

// Stand-in for the servers the downloader talks to, which can't be had here: the sign-in server
// and the download list and data servers. One HttpListener on 127.0.0.1 answers by query:
//   ?id=&pw=&ver=    sign-in: for an id and password listed in users.txt, the lines that
//                    DPfLoginView.CheckUser reads ("OK" or "OK2" first); "NG" for anything else
//   ?kind=&update=   download list: a line for each data file that holds a date after update
//                    (yyyyMMdd): name, newest date, timing flag (2 for a monthly file, named M...),
//                    compressed size
//   ?stock=          restore list: the same lines for the data files that hold that stock
//   ?file=           the data file, gzip-compressed
// A data file has a line a price: stock code, yyyyMMdd, open, high, low, close, volume.
// Usage: mono StandInServer.exe [port] [data folder] [pause in ms after each 4 KB of a data answer]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIn
{
	public sealed class Server : IDisposable
	{
		public const int DefaultPort = 8650;

		private readonly HttpListener mListener = new HttpListener();
		private readonly string mDataFolder;
		private readonly string mUsersFile;
		private readonly int mPause;

		public Server(int port, string dataFolder, int pause)
		{
			mDataFolder = dataFolder;
			mUsersFile = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "users.txt");
			mPause = pause;
			mListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			mListener.Start();
			new Thread(Listen) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			mListener.Close();
		}

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
			string data = args.Length > 1 ? args[1] : Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "data");
			using (new Server(port, data, args.Length > 2 ? int.Parse(args[2]) : 0))
			{
				Console.WriteLine("stand-in server on 127.0.0.1:" + port + ", data in " + data);
				Thread.Sleep(Timeout.Infinite);
			}
		}

		private void Listen()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = mListener.GetContext();
				}
				catch (Exception)
				{
					return;		// closed
				}
				ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
			}
		}

		private void Answer(HttpListenerContext context)
		{
			var query = context.Request.QueryString;
			HttpListenerResponse response = context.Response;
			try
			{
				if (query["id"] != null)
				{
					Send(response, Encoding.UTF8.GetBytes(SignIn(query["id"], query["pw"])), 0);
				}
				else if (query["update"] != null)
				{
					Send(response, Encoding.UTF8.GetBytes(List(query["update"], null)), 0);
				}
				else if (query["stock"] != null)
				{
					Send(response, Encoding.UTF8.GetBytes(List("0", query["stock"])), 0);
				}
				else if (query["file"] != null && File.Exists(DataPath(query["file"])))
				{
					Send(response, Compress(File.ReadAllBytes(DataPath(query["file"]))), mPause);
				}
				else
				{
					response.StatusCode = 404;
					response.Close();
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				try
				{
					response.StatusCode = 500;
					response.Close();
				}
				catch (Exception)
				{
					response.Abort();		// the client has gone in the middle of the answer
				}
			}
		}

		private static void Send(HttpListenerResponse response, byte[] body, int pause)
		{
			response.ContentLength64 = body.Length;
			for (int offset = 0; offset < body.Length; offset += 4096)
			{
				response.OutputStream.Write(body, offset, Math.Min(4096, body.Length - offset));
				response.OutputStream.Flush();
				Thread.Sleep(pause);
			}
			response.Close();
		}

		/// <summary>
		/// users.txt: a line a user, "id,password,OK or OK2,group (OK2 only),level 1,level 2,
		/// company code,admission date,last login date" (dates as yyyyMMddHHmmss).
		/// </summary>
		private string SignIn(string id, string password)
		{
			foreach (string line in File.ReadAllLines(mUsersFile))
			{
				string[] f = line.Split(',');
				if (f.Length == 9 && !line.StartsWith("#") && f[0] == id && f[1] == password)
				{
					return f[2] + "\n" + (f[2] == "OK2" ? f[3] + "\n" : "") + string.Join("\n", f, 4, 5) + "\n";
				}
			}
			return "NG\n";
		}

		/// <summary>
		/// The data files that hold a date after "after" (yyyyMMdd), or that hold the stock, oldest first.
		/// </summary>
		private string List(string after, string stock)
		{
			var lines = new SortedDictionary<string, string>(StringComparer.Ordinal);
			foreach (string path in Directory.GetFiles(mDataFolder))
			{
				string newest = "";
				bool holdsStock = false;
				foreach (string line in File.ReadAllLines(path))
				{
					string[] f = line.Split(',');
					if (f.Length == 7)
					{
						newest = string.CompareOrdinal(f[1], newest) > 0 ? f[1] : newest;
						holdsStock |= f[0] == stock;
					}
				}
				string name = Path.GetFileName(path);
				if (stock == null ? string.CompareOrdinal(newest, after) > 0 : holdsStock)
				{
					lines[newest + name] = name + "," + newest + "," + (name.StartsWith("M") ? 2 : 1) + ","
						+ Compress(File.ReadAllBytes(path)).Length + "\n";
				}
			}
			return string.Concat(lines.Values);
		}

		private string DataPath(string name)
		{
			return Path.Combine(mDataFolder, Path.GetFileName(name));
		}

		private static byte[] Compress(byte[] data)
		{
			MemoryStream compressed = new MemoryStream();
			using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress))
			{
				gzip.Write(data, 0, data.Length);
			}
			return compressed.ToArray();
		}
	}
}

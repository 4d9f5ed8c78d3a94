using System;
using System.Collections;
using System.Net;
using System.Windows.Forms;
using System.Data.OleDb;
using System.IO;
using System.Security;

namespace Downloader.Core
{
	public abstract class DSystemStatus
	{
		#region  Fields  /////////////////////////////////////////////////////////////

		private static DSystemStatus mSystemStatus = null;


		private bool mUserMDB ;				// ユーザ用 MDB ファイルを使用するかどうか
		private bool mChartMDB ;			// チャート用 MDB ファイルを使用するかどうか

		private string mUserMDBFullPath;	// ユーザ用 MDB ファイルのフルパス
		private string mChartMDBFullPath;	// チャート用 MDB ファイルのフルパス

		private string mUserID;				// ユーザ ID
		private string mPassword;			// ユーザパスワード
		private string mGroupID;			// グループ ID

		private bool mLogined;				// ログインしているかどうか

		private ArrayList[] mDGIPArray;		// データ取得用 IP アドレスの一覧
		private int[] mCurrent;				// 現在使用しているインデックス（データ取得元ごと）

		private ArrayList mLoginUrlArray;	// ログイン用 URL の一覧
		private int mLoginUrlCurrent;		// 現在使用しているインデックス

		private DateTime mDGToday;

		#endregion

		#region  Abstract Function  ///////////////////////////////////////////////

		/// <summary>
		/// ユーザ用 MDB ファイルの初期化時の格納フォルダ
		/// 【注意】格納フォルダを変更させる or ファイル名が変わる 場合には、
		///         必ずバージョンを上げて上位互換を保つような処理を記述すること。
		/// </summary>
		public abstract string UserMDBSetupPath{get;}

		/// <summary>
		/// チャート用 MDB ファイルの初期化時の格納フォルダ
		/// 【注意】格納フォルダを変更させる or ファイル名が変わる 場合には、
		///         必ずバージョンを上げて上位互換を保つような処理を記述すること。
		/// </summary>
		public abstract string ChartMDBSetupPath{get;}
		
		protected abstract void SetUserMDBFullPath();
		protected abstract void SetChartMDBFullPath();
		protected abstract bool SetDGIPAddress();
		protected abstract bool SetLoginUrl();

		public abstract int MaxOpenCountTotal{get;}				// すべて

		public abstract int GetMaxOpenCount(DConstFormStatus.CATEGORY category);	// カテゴリ

		public abstract string GetCategoryName(DConstFormStatus.CATEGORY category);

		#endregion

		#region  Property  /////////////////////////////////////////////////////////



		/// <summary>
		/// コンストラクタで生成されたシステム情報を参照できるsingleton
		/// </summary>
		public static DSystemStatus Instance
		{
			get{return mSystemStatus;}
		}

		#region  Property  /////////////////////////////

		/// <summary>
		/// ユーザ mdb を使用していれば true (read only)
		/// </summary>
		public bool IsUserMDB
		{
			get{return mUserMDB;}
		}

		/// <summary>
		/// チャート mdb を使用していれば true (read only)
		/// </summary>
		public bool IsChartMDB
		{
			get{return mChartMDB;}
		}

		/// <summary>
		/// ユーザ MDB ファイルのフルパス
		/// </summary>
		public string UserMDBFullPath
		{
			get{return mUserMDBFullPath;}
			set{mUserMDBFullPath = value;}
		}

		/// <summary>
		/// チャート MDB ファイルのフルパス
		/// </summary>
		public string ChartMDBFullPath
		{
			get{return mChartMDBFullPath;}
			set{mChartMDBFullPath = value;}
		}

		/// <summary>
		/// ユーザ ID
		/// </summary>
		public string UserID
		{
			get{return mUserID;}
			set{mUserID = value;}
		}

		/// <summary>
		/// ユーザパスワード
		/// </summary>
		public string Password
		{
			get{return mPassword;}
			set{mPassword = value;}
		}

		/// <summary>
		/// グループ ID
		/// </summary>
		public string GroupID
		{
			get{return mGroupID;}
			set{mGroupID = value;}
		}

		/// <summary>
		/// ログイン済みかどうか
		/// </summary>
		public bool Logined
		{
			get{return mLogined;}
			set{mLogined = value;}
		}

		/// <summary>
		/// 保持している日付（初期値は起動時の日付）。
		/// </summary>
		public DateTime DGToday
		{
			get{return mDGToday;}
			set{mDGToday = value;}
		}

		#endregion

		#endregion

		#region  Constructor  //////////////////////////////////////////////////////

		/// <summary>
		/// The base constructor runs InitializeSystem, so the abstract Set* overrides are called
		/// before the derived constructor body runs; they must not rely on fields the derived
		/// constructor sets.
		/// </summary>
		public DSystemStatus(bool userMDB, bool chartMDB)
		{
			mUserID = "";
			mPassword = "";
			mGroupID = "";
			mLogined = false;

			mDGIPArray = new ArrayList[4];
			for(int i=0 ;i<mDGIPArray.Length ;i++)
			{
				mDGIPArray[i] = new ArrayList();
			}
			mCurrent = new int[mDGIPArray.Length];

			mLoginUrlArray = new ArrayList();
			mLoginUrlCurrent = 0;

			mDGToday = DateTime.Today;

			mUserMDB = userMDB;
			mChartMDB = chartMDB;

			foreach(ArrayList list in mDGIPArray)
			{
				list.Clear();
			}

			// Instance is published only when every startup step succeeds; after a failed start it
			// keeps its previous value, which is null if no instance ever started.
			if(InitializeSystem())mSystemStatus = this;
		}

		#endregion

		#region  Public Function  /////////////////////////////////////////////////

		/// <summary>
		/// ユーザ用 MDB ファイルへの接続を開いて返す。
		/// </summary>
		/// <returns></returns>
		public OleDbConnection ADOConnectUserMDB()
		{
			try
			{
				OleDbConnection adoc;

				if(!IsUserMDB)return null;

				adoc = new OleDbConnection(
				    "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + UserMDBFullPath
				    +";Jet OLEDB:Database Password='USER_MDB_PASSWORD'"); // 形成したADOConnection

				adoc.Open();
				return adoc;
			}
			catch(Exception e)
			{
				ErrorExitSystem(e);
				return null;
			}
		}

		/// <summary>
		/// チャート用 MDB ファイルへの接続を開いて返す。
		/// </summary>
		/// <returns></returns>
		public OleDbConnection ADOConnectChartMDB()
		{
			try
			{
				OleDbConnection adoc;

				if(!IsChartMDB)return null;

				adoc = new OleDbConnection(
				    "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + ChartMDBFullPath
				    +";Jet OLEDB:Database Password='CHART_MDB_PASSWORD'"); // 形成したADOConnection

				adoc.Open();
				return adoc;
			}
			catch(Exception e)
			{
				ErrorExitSystem(e);
				return null;
			}
		}

		#endregion

		#region  Overridable Function  /////////////////////////////////////////////

		/// <summary>
		/// Initializes the System.
		/// This function is called at DSystemStatus constructor.
		/// </summary>
		protected virtual bool InitializeSystem()
		{
			// The user MDB path is resolved and the file is copied into place first; if either
			// fails, no addresses or URLs are loaded.
			if(IsUserMDB)
			{
				// making the db file user's PC
				SetUserMDBFullPath();
				if(!File.Exists(UserMDBFullPath))
				{
					if(!CopyUserMdb())
					{
						ShowMessage(
							"データベースエラー:\nデータベースファイルが見つかりません。[ユーザ用]\n"
							+"正しくセットアップされているか確認して下さい。\n"
							+"起動を中止します。"
							,Application.ProductName ,MessageBoxButtons.OK ,MessageBoxIcon.Error);
						return false;
					}
				}
			}

			// The address and login URL lists must be filled before startup continues, so an empty
			// configuration stops the launch here.
			if(!SetDGIPAddress())
			{
				ShowMessage(
					"IPアドレス取得エラー:\n"
					+"IPアドレスを取得できませんでした。\n"
					+"起動を中止します。"
					,Application.ProductName ,MessageBoxButtons.OK ,MessageBoxIcon.Error);
				return false;
			}

			if(!SetLoginUrl())
			{
				ShowMessage(
					"ログインURL取得エラー:\n"
					+"ログインURLを取得できませんでした。\n"
					+"起動を中止します。"
					,Application.ProductName ,MessageBoxButtons.OK ,MessageBoxIcon.Error);
				return false;
			}


			// The chart MDB is never copied; it must already exist at the path the override sets.
			if(IsChartMDB)
			{
				SetChartMDBFullPath();
				if(!File.Exists(ChartMDBFullPath))
				{
					ShowMessage(
						"データベースエラー:\nデータベースファイルが見つかりません。[チャート用]\n"
						+"正しくセットアップされているか確認して下さい。\n"
						+"起動を中止します。"
						,Application.ProductName ,MessageBoxButtons.OK ,MessageBoxIcon.Error);
					return false;
				}
			}

			return true;

		}

		#region  Private  ///////////////////////////////

		/// <summary>
		/// セットアップ時のユーザ用 MDB ファイルを、ユーザのアプリケーションデータフォルダへコピーする。
		/// </summary>
		/// <returns></returns>
		protected virtual bool CopyUserMdb()
		{
			try
			{
				if(File.Exists(UserMDBSetupPath))
				{
					// バージョン番号の下位 2 桁を .0.0 としたフォルダを使用する
					string newver = Application.UserAppDataPath.Substring(0, Application.UserAppDataPath.Length - 4) + ".0.0";
					if(!Directory.Exists(newver))Directory.CreateDirectory(newver);

					// Reading Application.UserAppDataPath creates that folder, so when it differs
					// from the fixed folder it is removed again to leave only the ".0.0" folder.
					if(newver != Application.UserAppDataPath)
						// ｻﾌﾞﾌｫﾙﾀﾞ削除
						Directory.Delete(Application.UserAppDataPath);

					// ﾌｧｲﾙｺﾋﾟｰ
					File.Copy(UserMDBSetupPath,UserMDBFullPath);
					
				}
				else
				{
					return false;
				}


			}
			catch(DirectoryNotFoundException)
				{return false;}
			catch(FileNotFoundException)
				{return false;}
			catch(IOException ioe)
			{
				ErrorExitSystem(ioe);
				return false;
			}
			catch(SecurityException se)
			{
				ErrorExitSystem(se);
				return false;
			}

			return true;
		}

		#endregion

		/// <summary>
		/// System Exit process.
		/// Delete the temporary file, write down the cash database, etc. at this function if necessary.
		/// </summary>
		public virtual void ExitSystem()
		{}

		/// <summary>
		/// Shows the message.
		/// if necessary, a method to show the message is improved in overriding this function.
		/// </summary>
		public virtual DialogResult ShowMessage(string text ,string title ,MessageBoxButtons buttons ,MessageBoxIcon icon)
		{
			return MessageBox.Show(text ,title ,buttons ,icon);
		}
		public virtual DialogResult ShowMessage(string text ,string title ,MessageBoxButtons buttons)
		{
			return ShowMessage(text ,title ,buttons ,MessageBoxIcon.None);
		}
		public virtual void ShowMessage(string text ,string title)
		{
			ShowMessage(text ,title ,MessageBoxButtons.OK);
		}
		public virtual DialogResult ShowMessage(Form owner ,string text ,string title ,MessageBoxButtons buttons ,MessageBoxIcon icon)
		{
			return MessageBox.Show(owner ,text ,title ,buttons ,icon);
		}

		#endregion

		#region  Public Function  /////////////////////////////////////////////////

		/// <summary>
		/// Gets the ip address of of the specified tag.
		/// </summary>
		public DIPAddress GetDGIPAddress(DConstFormStatus.DATA_BENDER bender)
		{
			try
			{
				// Each bender list keeps its own index, so advancing one list never moves another
				// past its end. An empty list throws here, and the application exits.
				return (DIPAddress)mDGIPArray[(int)bender][mCurrent[(int)bender]];
			}
			catch(Exception e)
			{
				ErrorExitSystem(e);
				return null;
			}
		}

		protected void AddDGIPAddress(DIPAddress ip, DConstFormStatus.DATA_BENDER bender)
		{
			mDGIPArray[(int)bender].Add(ip);
			// Adding an address restarts that list's rotation from the first entry.
			mCurrent[(int)bender] = 0;
		}

		public void ShuffleDGIPAddress(DConstFormStatus.DATA_BENDER bender)
		{
			ShuffleArrayList(mDGIPArray[(int)bender]);
		}

		/// <summary>
		/// Returns true when the index wraps back to 0, which means every address has been tried
		/// once. Only the index of the bender passed in advances.
		/// </summary>
		public bool MoveNextIPAddress(DConstFormStatus.DATA_BENDER bender)
		{
			mCurrent[(int)bender]++;
			if(mDGIPArray[(int)bender].Count <= mCurrent[(int)bender])
			{
				mCurrent[(int)bender] = 0;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Gets the current login url.
		/// </summary>
		public string GetLoginUrl()
		{
			try
			{
				// An empty list gives "" while an error gives null, so callers can tell "nothing
				// configured" apart from a failure.
				if(mLoginUrlArray.Count == 0)return "";
				return (string)mLoginUrlArray[mLoginUrlCurrent];
			}
			catch(Exception e)
			{
				ErrorExitSystem(e);
				return null;
			}
		}

		protected void AddLoginUrl(string url)
		{
			mLoginUrlArray.Add(url);
			mLoginUrlCurrent = 0;
		}

		public void ShuffleLoginUrl()
		{
			ShuffleArrayList(mLoginUrlArray);
		}

		/// <summary>
		/// Returns true on wrap-around, when all URLs have been tried. A single-entry list wraps on
		/// every call.
		/// </summary>
		public bool MoveNextLoginUrl()
		{
			mLoginUrlCurrent++;
			if(mLoginUrlArray.Count <= mLoginUrlCurrent)
			{
				mLoginUrlCurrent = 0;
				return true;
			}
			return false;
		}

		public void ShuffleArrayList(ArrayList array)
		{
			// Entries are drawn at random from a copy and appended, so the list keeps the same
			// items and count. An empty list stays empty.
			ArrayList stack = (ArrayList)array.Clone();

			array.Clear();
			int max = stack.Count;
			Random random = new Random(unchecked((int)DateTime.Now.Ticks));
			for(int i=0 ;i<max ;i++)
			{
				int index = random.Next(0, stack.Count);
				array.Add(stack[index]);
				stack.RemoveAt(index);
			}
			stack.Clear();
		}

		public void ErrorExitSystem(Exception e)
		{
			// ExitSystem runs before the message so that cleanup happens even if the dialog is
			// left open. Application.Exit does not stop the calling method, so callers still
			// return null afterwards.
			ExitSystem();

			ShowMessage("Error:\n" + e.Message + "\n\n" + e.StackTrace
				,Application.ProductName ,MessageBoxButtons.OK ,MessageBoxIcon.Error);

			Application.Exit();
		}

		#endregion

		#region  Data Class  ///////////////////////////////////////////////////////
		//
		//	IP アドレス情報のクラス
		//
		public class DIPAddress : ICloneable
		{
			private readonly string mIPAddress = "0.0.0.0";
			private readonly int    mPort = 80;

			/// <summary>
			/// Gets the ip.
			/// </summary>
			public IPAddress Address
			{
				// Parsed on every read, so a malformed address string throws FormatException here,
				// not in the constructor.
				get
				{
					return IPAddress.Parse(mIPAddress);
				}
			}
			
			/// <summary>
			/// Gets the port.
			/// </summary>
			public int Port
			{
				get{return mPort;}
			}


			/// <summary>
			/// Constructor
			/// </summary>
			public DIPAddress(string ip ,int port)
			{
				mIPAddress = ip;
				mPort      = port;
			}


			/// <summary>
			/// ＩＰアドレス情報のインスタンスのコピーを作成する
			/// </summary>
			/// <returns></returns>
			public object Clone()
			{
				// Both fields are readonly and immutable, so a shallow copy is fully independent.
				return MemberwiseClone();
			}
		}

		#endregion
	}
}

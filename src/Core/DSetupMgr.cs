/*
 * Abstract, application-wide setup object: subclasses supply database paths and load the download
 * server lists. Its constructor checks that the user database exists (copying the bundled one if
 * it is missing), that the chart database exists and that LoadDBData succeeds. Only then does it
 * register itself as the object returned by Instance. After that it hands out download server
 * addresses in turn from two lists and opens password-protected Jet connections to the two
 * databases. It also provides the message-box and show-error-then-exit routines used by
 * DDataBaseExecutor. A failed startup check shows a message and calls Application.Exit without
 * setting Instance.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Data.OleDb;
using Microsoft.Win32;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Downloader.Core
{
	/// <summary>
	/// The abstract properties and LoadDBData are called from this base constructor, so the
	/// subclass overrides run before the subclass constructor body; they must not rely on anything
	/// that body sets.
	/// </summary>
	public abstract class DSetupMgr
	{
		#region ハンドル取得系

		/// <summary>
		/// アプリケーション名の取得
		/// サブクラスのコンストラクタが呼ばれる前に自動で呼び出されます
		/// </summary>
		public abstract string AppName
		{
			get;
		}

        /// <summary>
        /// データベースファイルのパス + ファイル名
        /// </summary>
        /// <remarks>
        /// surport3 user.mdb
        /// </remarks>
        public abstract string UserMDBFullPath
        {
            get;
        }

        /// <summary>
        /// 同梱したデータベースのパス + ファイル名
        /// </summary>
        /// <remarks>
        /// surport3 user.mdb
        /// </remarks>
        public abstract string UserMDBSetupPath
        {
            get;
        }

		/// <summary>
		/// データベースファイルのパス + ファイル名
		/// </summary>
		/// <remarks>
		/// surport3 charts.mdb
		/// </remarks>
		public abstract string ChartMDBFullPath
		{
			get;
		}

		/// <summary>
		/// 同梱したデータベースのパス + ファイル名
		/// </summary>
		/// <remarks>
		/// surport3 charts.mdb
		/// </remarks>
		public abstract string ChartMDBSetupPath
		{
			get;
		}

		/// <summary>
		/// テンポラリーフォルダChart.mdbのパス格納
		/// </summary>
		/// <remarks>
		/// Charts.mdb
		/// </remarks>
		public abstract string ChartMDBTmpPath
		{
			get;
		}

		//データベースへの接続文字列
		public abstract string ConnectStr
		{
			get;
		}

		/// <summary>
		/// [サポートⅢ]　通常モードか、モニタモードかを判別する
		/// </summary>
		public abstract int ClientMode
		{
			get;
		}

        /// <summary>
        /// シングルトンの生成用Instanceプロパティ
        /// </summary>
        public static DSetupMgr Instance
        {
            // Instance is null until a constructor passes all of its startup checks.
            get { return mSetupMgr; }
        }

		#endregion

        private static DSetupMgr mSetupMgr = null;

        /// <summary>
        /// サブクラスのコンストラクト
        /// </summary>
        public DSetupMgr()
        {
            //データベースファイルの存否判定
            if (!File.Exists(this.UserMDBFullPath) && !this.CopyUserMdb() )
            {
                // Because of the short-circuit, CopyUserMdb runs only when the user database file
                // is missing. Application.Exit returns, so construction then completes without
                // registering this object.
                this.ShowMessage("データベースファイルが見つかりません。[ユーザ用]\n正しくセットアップされているか確認して下さい。", "データベースエラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
            else if (!File.Exists(this.ChartMDBFullPath))
            {
                this.ShowMessage("データベースファイルが見つかりません。[チャート用]\n正しくセットアップされているか確認して下さい。", "データベースエラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
            else if (!LoadDBData())
            {
                this.ShowMessage("IPアドレスを取得出来ませんでした。", "データベースエラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
            else
            {
                //リッチクライアントのスタートアップ時のIPアドレスを分散させる
                mListIPIndex = new Random().Next(0, mDownloadListIP.Count);
                // Random.Next(0, n) returns 0 to n−1, so each list starts at a random entry and
                // clients spread their first requests across servers; an empty list gives 0.
                mDataIPIndex = new Random().Next(0, mDownloadDataIP.Count);

                // Registration comes last, so Instance only exposes a manager whose checks have
                // all passed.
                mSetupMgr = this;
            }
        }

        protected virtual bool CopyUserMdb()
        {
            try
            {
                if (File.Exists(this.UserMDBSetupPath))
                {
                    // Dropping the last four characters of UserAppDataPath and appending ".0.0"
                    // turns a folder ending in a version like x.y.3.4 into x.y.0.0, when the last
                    // two version parts are one digit each. That folder is created if needed, and
                    // the current version folder is then removed.
                    string beforVer = Application.UserAppDataPath.Substring(0, Application.UserAppDataPath.Length - 4);
                    string befor = beforVer + ".0.0";
                    if (!Directory.Exists(befor))
                    {
                        Directory.CreateDirectory(befor);
                    }
                    if (befor != Application.UserAppDataPath)
                    {
                        // Directory.Delete without recursion throws IOException if the folder is
                        // not empty, which leads to the error-exit branch below.
                        Directory.Delete(Application.UserAppDataPath);
                    }

                    // File.Copy without overwrite throws IOException if the target already exists;
                    // here it is reached only when the constructor found the file missing.
                    File.Copy(this.UserMDBSetupPath, this.UserMDBFullPath);
                }
                else
                {
                    return false;
                }
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (System.IO.IOException ex)
            {
                // Input and output or permission failures show the error and request exit, while
                // missing folders or files just return false, so the constructor shows its own
                // message instead.
                ErrorExitSystem(ex);
                return false;
            }
            catch (System.Security.SecurityException ex)
            {
                ErrorExitSystem(ex);
                return false;
            }

            return true;
        }

		#region OleDb Methods

		/// <summary>
		/// データベースと接続する
		/// </summary>
        /// <returns>成功:接続 失敗:null</returns>
        public OleDbConnection ADOConnectUserMDB()
		{
			try
			{
                // Builds a Jet 4.0 connection string from the user database path and its password
                // and opens the connection. The caller owns the opened connection, for example by
                // passing it to DDataBaseExecutor.
                StringBuilder sqlStr = new StringBuilder("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=");
                sqlStr.Append(this.UserMDBFullPath);
                sqlStr.Append(";Jet OLEDB:Database Password='");
                sqlStr.Append("<USER_MDB_PASSWORD>");
                sqlStr.Append("'");

                OleDbConnection conn = new OleDbConnection(sqlStr.ToString());
                conn.Open();

				return conn;
			}
            catch (OleDbException ex)
			{
                // After the error dialog and exit request, the method falls through and returns
                // null, so callers must handle a null connection.
                ErrorExitSystem(ex);
			}

			return null;
		}

		/// <summary>
		/// チャートデータベースと接続する
		/// </summary>
        /// <returns>成功:接続 失敗:null</returns>
        public OleDbConnection ADOConnectChartMDB()
		{
			try
			{
                // Same as ADOConnectUserMDB, but for the chart database path and its own password.
                StringBuilder sqlStr = new StringBuilder("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=");
                sqlStr.Append(this.ChartMDBFullPath);
                sqlStr.Append(";Jet OLEDB:Database Password='");
                sqlStr.Append("<CHART_MDB_PASSWORD>");
                sqlStr.Append("'");

                OleDbConnection conn = new OleDbConnection(sqlStr.ToString());
                conn.Open();

				return conn;
			}

            catch (OleDbException ex)
			{
                ErrorExitSystem(ex);
			}

			return null;
		}
		#endregion

		#region DB取得系

		/// <summary>
		/// gdata.mdbからサーバリストを取得する
		/// </summary>
		/// <returns>
		///		成功時:true
		/// 	失敗時:false
		/// </returns>
		public abstract bool LoadDBData();

		#endregion

		#region ダウンロードサーバーのIP取得系

        /// <summary>
        /// The two server lists are read through the index fields below; the protected array
        /// properties let subclasses read or replace them.
        /// </summary>
        private ArrayList mDownloadListIP = new ArrayList();
        private ArrayList mDownloadDataIP = new ArrayList();
        private int mListIPIndex = 0;
        private int mDataIPIndex = 0;

        public virtual DSetupMgr.DIPAddress DownloadListIP
        {
            get
            {
                DIPAddress ip = null;
                // The index wraps to 0 once it passes the end, then the current entry is returned
                // and the index advanced. With 3 entries and index 2, this call returns entry 2
                // and the next returns entry 0. On an empty list, the indexer throws
                // ArgumentOutOfRangeException.
                if (mDownloadListIP.Count <= mListIPIndex)
                {
                    mListIPIndex = 0;
                }

                ip = (DSetupMgr.DIPAddress)mDownloadListIP[mListIPIndex];
                mListIPIndex++;

                return ip;
            }
        }

        public virtual DSetupMgr.DIPAddress DownloadDataIP
        {
            get
            {
                DIPAddress ip = null;
                if (mDownloadDataIP.Count <= mDataIPIndex)
                {
                    mDataIPIndex = 0;
                }

                ip = (DSetupMgr.DIPAddress)mDownloadDataIP[mDataIPIndex];
                mDataIPIndex++;

                return ip;
            }
        }

        protected ArrayList DownloadListIPArray
        {
            // Replacing the list leaves the index unchanged; the next DownloadListIP read wraps it
            // if it is now past the end.
            set { mDownloadListIP = value; }
            get  { return mDownloadListIP; }
        }

        protected ArrayList DownloadDataIPArray
        {
            get { return mDownloadDataIP; }
            set { mDownloadDataIP = value; }
        }

        public bool StartUpFlag
        {
            get { return mStartUpFlag; }
            set { mStartUpFlag = value; }
        }

        private bool mStartUpFlag = false;

        /// <summary>
        /// Immutable server entry holding the address text, port and path. Clone is a shallow copy,
        /// and because every field is a readonly string or int, the copy shares nothing mutable.
        /// </summary>
        public class DIPAddress : ICloneable
        {
            private readonly string mIP = "0.0.0.0";
            private readonly string mSPath = "";
            private readonly int mPort = 80;

            public DIPAddress(string ip, int port, string path)
            {
                mIP = ip;
                mPort = port;
                mSPath = path;
            }

            public IPAddress Address
            {
                get {
                    // The text is parsed on every read, so a host name instead of a numeric
                    // address makes IPAddress.Parse throw FormatException; Domain returns the raw
                    // text instead.
                    return IPAddress.Parse(mIP);
                }
            }

            public string Domain
            {
                get { return mIP ; }
            }

            public string SPath
            {
                get { return mSPath; }
            }

            public int Port
            {
                get { return mPort; }
            }

            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }

		#endregion

		#region エラー処理

		/// <summary>
		/// エラーメッセージを表示するだけ
		/// </summary>
		/// <param name="e"></param>
		public void ErrorMessage(Exception e)
		{
            // Shows the message and stack trace only; unlike ErrorExitSystem, it does not request
            // exit.
            ShowMessage(e.Message + "\n\n" + e.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// エラーメッセージを表示して、アプリケーションを強制終了させる
		/// </summary>
		/// <param name="e"></param>
		public void ErrorExitSystem(Exception e)
		{
            ShowMessage(e.Message + "\n\n" + e.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Application.Exit asks the message loops to close and returns, so callers still have
            // to return or stop their own work, as Execute does.
            Application.Exit();
		}

		#endregion



        #region メッセージ処理

        /// <summary>
        /// Every overload is virtual, so a subclass can redirect all dialogs. The shorter overloads
        /// chain down to this one: the two-argument form uses OK, the three-argument form uses no
        /// icon.
        /// </summary>
        public virtual DialogResult ShowMessage(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, title, buttons, icon);
        }

        public virtual DialogResult ShowMessage(string text, string title, MessageBoxButtons buttons)
        {
            return ShowMessage(text, title, buttons, MessageBoxIcon.None);
        }

        public virtual void ShowMessage(string text, string title)
        {
            // The DialogResult is discarded here, because this overload only shows a notice with
            // an OK button.
            ShowMessage(text, title, MessageBoxButtons.OK);
        }

        public virtual DialogResult ShowMessage(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon,
                                                MessageBoxDefaultButton defaultButton, MessageBoxOptions options)
        {
            return MessageBox.Show(text, title, buttons, icon, defaultButton, options); 
        }

        public virtual DialogResult ShowMessage(Form owner, string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, title, buttons, icon);
        }

        #endregion



    }



}

/*
 * Drives and displays a stock data job run through an AxCommunicator control: stocks whose STOCK_M
 * data_flag is "0" are deleted first, then those flagged "1" are restored, and each request is
 * answered by communicator events. Every communicator event reaches a Communicator_ handler that
 * marshals it with BeginInvoke and EndInvoke onto the control's thread and waits for the matching
 * UI handler. ReceiveEnd reads the response text, counts finished deletes and restores against the
 * stock List, clears each finished stock's flag in the database, and then moves on to the restore
 * phase or ends the application. ReceiveList, ProgressDownload, ProgressUncompress and
 * ProgressInsert share per-stock counters and parallel file lists that feed the two progress bars,
 * while an outside caller of OnTimer drives the icon animation, the remaining-time labels and the
 * automatic exit. DownLoadStart begins the run once the form has been built with its main window
 * and communicator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Data.OleDb;
using AxGXDLLib;
using Downloader.Core;

namespace Downloader.Profit
{
    /// <summary>
    /// 株価データダウンロードウィンドウクラス
    /// </summary>
    public class DPfStockDownload : Form
    {
        // <summary>
        ///  銘柄リスト構造体　
        /// </summary>
        public class mdbBuf
        {
            /// <summary>
            /// Stays empty rather than null when the column is DB null, because GetDLCStockList
            /// only overwrites it for non-null values.
            /// </summary>
            public string stockCode = "";
            public string data_flag = "";

            public mdbBuf()
            {
            }
            /// <summary>
            /// Returns the code alone, so List[n].ToString() in ReceiveEnd yields the stock code
            /// that is handed to DLStockUpdate.
            /// </summary>
            public override string ToString()
            {
                return stockCode;
            }
        }

        #region メンバ
        /// <summary>
        /// Sum of the file sizes from every UncompressList event. It is not reset anywhere here, so
        /// it grows across all stocks restored in one run; it is the maximum of progressBar2 during
        /// registration.
        /// </summary>
        private int mDataTotalFileSize = 0;
        /// <summary>
        /// Bytes of fully registered files, added when an insert event reports progressSize equal
        /// to fileSize. Like the total, it runs on across stocks.
        /// </summary>
        private int mDataProgressSize;
        /// <summary>
        /// Completed bytes plus the current file's partial progress. This is the value shown on
        /// progressBar2 and read by PrintDataRest.
        /// </summary>
        private int mDataProgDetailSize;
        private int mDataStartSize;     // bytes registered before this stock's registration began
        /// <summary>
        /// Files finished in the current stock. ProgressUncompress counts up through it, and
        /// ProgressInsert zeroes it when registration starts and counts again.
        /// </summary>
        private int mProgFileCount;
        /// <summary>
        /// Sum of the sizes in the latest ReceiveList. It is reset on each list, so it covers one
        /// stock's downloads only.
        /// </summary>
        private int mListTotalFileSize = 0;
        /// <summary>
        /// Bytes of downloaded files that have completely arrived for the current stock.
        /// </summary>
        private int mListProgressSize;
        private int mListProgDetailSize;
        /// <summary>
        /// Number of files in the latest list, shown as the denominator of the file count label.
        /// </summary>
        private int mFileCount =0;
        /// <summary>
        /// Delete answers counted so far in ReceiveEnd. They are compared with mDeleteFullCount,
        /// the size of the delete list.
        /// </summary>
        private int mDeleteCount = 0;
        private int mDeleteFullCount = 0;
        /// <summary>
        /// Advanced by each ReceiveList, so it numbers the stock whose files are now arriving;
        /// ReceiveEnd compares it with mRestoreFullCount.
        /// </summary>
        private int mRestoreCount;
        private int mRestoreFullCount = 0;
        /// <summary>
        /// TickCount taken at a stock's first download event, which is the base of elapsed time in
        /// PrintListRest; mDataStartTime plays the same role for PrintDataRest.
        /// </summary>
        private double mListStartTime;
        private double mDataStartTime;

        /// <summary>
        /// Parallel lists filled by ReceiveList with one entry per file at the same index.
        /// ProgressUncompress reads mArrFileSize by that index.
        /// </summary>
        private ArrayList mArrFileName = new ArrayList();
        private ArrayList mArrOccurTime = new ArrayList();
        private ArrayList mArrTimingFlg = new ArrayList();
        private ArrayList mArrFileSize = new ArrayList();

        /// <summary>
        /// Each checker gates one periodic job in OnTimer. Their Enabled flags are switched on and
        /// off by the event handlers below.
        /// </summary>
        private DTimerChecker mPictureChecker = null;
        private DTimerChecker mListRestChecker = null;
        private DTimerChecker mDataRestChecker = null;
        private DTimerChecker mAutoExitDL = null;

        /// <summary>
        /// Holds the stock list of the current phase: the delete list from DeleteStock, later
        /// replaced by the restore list in RestoreStock. ReceiveEnd indexes it by the running
        /// counts.
        /// </summary>
        private ArrayList List = null;
        private DPfMain mMain = null;
        private AxCommunicator mCommunicator = null;
        /// <summary>
        /// Set by ChartDBBeginTran and closed again by ChartDBCommit or ChartDBRollback. Each
        /// DLStockUpdate or DLStockClear call replaces both.
        /// </summary>
        private OleDbConnection mConn = null;
        private OleDbTransaction mTrans;
        /// <summary>
        /// Set by the first "OK -- Cancel" response, so that a later one exits the application.
        /// </summary>
        private bool Cancelflg = false;

        /// <summary>
        /// Bound in the constructor to the handlers that touch the controls. The Communicator_
        /// handlers pass them to BeginInvoke.
        /// </summary>
        private _ICommunicatorEvents_ReceiveEndEventHandler mReceiveEnd;
        private _ICommunicatorEvents_ReceiveListEventHandler mReceiveList;
        private _ICommunicatorEvents_UncompressListEventHandler mUncompressList;
        private _ICommunicatorEvents_ProgressDownloadEventHandler mProgressDownload;
        private _ICommunicatorEvents_ProgressInsertEventHandler mProgressInsert;
        private _ICommunicatorEvents_ProgressUncompressEventHandler mProgressUncompress;

        private System.Windows.Forms.Button cmdClose;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label lblMsg;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.ProgressBar progressBar2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdEnd;
        private System.Windows.Forms.Label lblProgFileCount;
        private System.Windows.Forms.Label lblMdbTitle;
        private System.Windows.Forms.Label lblMdbTimeTitle;
        private System.Windows.Forms.Label lblRestTime;
        private System.Windows.Forms.Label lblMdbRestTime;
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Intervals in milliseconds handed to the four DTimerChecker instances.
        /// </summary>
        double PICTURE_INTERVAL         = 200f; // msec
        double LIST_REST_INTERVAL       = 1000f; // msec
        double DATA_REST_INTERVAL       = 1000f; // msec		
        double AUTO_EXITDL_INTERVAL     = 5000f; // msec		

        //// set / get
        public int ListTotalFileSize
        {
            // Writes the same counter that ReceiveList resets, so a value set from outside lasts
            // only until the next list arrives.
            set { mListTotalFileSize = value; }
            get { return mListTotalFileSize; }
        }
        public int ListProgressSize
        {
            set { mListProgressSize = value; }
            get { return mListProgressSize; }
        }
        public int ListProgDetailSize
        {
            set { mListProgDetailSize = value; }
            get { return mListProgDetailSize; }
        }
        public int FileCount
        {
            set { mFileCount = value; }
            get { return mFileCount; }
        }

        /// <summary>
        /// Top-left corner that centres the form on the primary screen's working area. It is
        /// computed once, from the form's size at construction; for example, a 1920-pixel-wide area
        /// and a 460-pixel form give 960 - 230 = 730.
        /// </summary>
        private int mCenterX = 0;
        private int mCenterY = 0;
        #endregion
        
        //=========================================================================
        //　関数名 ： DPfStockDownload
        //　機　能 ： デザイナ変更不可
        //　戻り値 ： なし
        //　引　数 ： DPfMain m　　  DPfMainのポインタ
        //          ： AxCommunicator c　　通信コンポーネント
        //　備　考 ： なし
        //=========================================================================
        public DPfStockDownload(DPfMain m, AxCommunicator c)
		{		
			InitializeComponent();						
			
            // The form stays hidden until FormShow is called.
            this.Hide();
            mMain = m;
			mCommunicator = c;

			mRestoreCount = 0;

            // Communicator events go to the Communicator_ handlers, which only marshal. The m*
            // delegates wired below point those marshalled calls at the handlers that update the
            // controls.
            mCommunicator.ProgressDownload += new _ICommunicatorEvents_ProgressDownloadEventHandler(Communicator_ProgressDownload);
			mCommunicator.ProgressInsert += new _ICommunicatorEvents_ProgressInsertEventHandler(Communicator_ProgressInsert);
			mCommunicator.ProgressUncompress += new _ICommunicatorEvents_ProgressUncompressEventHandler(Communicator_ProgressUncompress);		

			mCommunicator.ReceiveEnd += new _ICommunicatorEvents_ReceiveEndEventHandler(Communicator_ReceiveEnd);
			mCommunicator.ReceiveList += new _ICommunicatorEvents_ReceiveListEventHandler(Communicator_ReceiveList);
			mCommunicator.UncompressList += new _ICommunicatorEvents_UncompressListEventHandler(Communicator_UncompressList);			

			mProgressDownload += new _ICommunicatorEvents_ProgressDownloadEventHandler(ProgressDownload);
			mProgressInsert += new _ICommunicatorEvents_ProgressInsertEventHandler(ProgressInsert);
			mProgressUncompress += new _ICommunicatorEvents_ProgressUncompressEventHandler(ProgressUncompress);

			mReceiveEnd += new _ICommunicatorEvents_ReceiveEndEventHandler(ReceiveEnd);
			mReceiveList += new _ICommunicatorEvents_ReceiveListEventHandler(ReceiveList);
			mUncompressList	+= new _ICommunicatorEvents_UncompressListEventHandler(UncompressList);
			
			// 経過時間観察者インスタンス
            mPictureChecker = new DTimerChecker(PICTURE_INTERVAL);
			// The picture checker runs at 200 ms for the icon animation, the two rest checkers at
			// one second for the time labels, and the auto-exit checker at five seconds.
			mListRestChecker = new DTimerChecker(LIST_REST_INTERVAL);
			mDataRestChecker = new DTimerChecker(DATA_REST_INTERVAL);
			mAutoExitDL = new DTimerChecker(AUTO_EXITDL_INTERVAL);		
			
			// Uses the form's size as it is after InitializeComponent; FormShow moves the form to
			// this point.
			mCenterX = Screen.PrimaryScreen.WorkingArea.Width / 2 - this.Width / 2;
			mCenterY = Screen.PrimaryScreen.WorkingArea.Height / 2 - this.Height / 2;
		
		}

		//=========================================================================
		//　関数名 ： GetDLCStockList
		//　機　能 ： ChartMDBのSTOCK_Mより
		//　　　　　  StockCode(証券コード)を得る
		//　戻り値 ： 銘柄リスト
		//　引　数 ： string data_flg　　データフラグ
		//　備　考 ： なし
		//=========================================================================
		public ArrayList GetDLCStockList(string data_flg)
		{
			try
			{
				using (OleDbConnection conn = DSystemStatus.Instance.ADOConnectChartMDB())
				{
					// Returns null when there is no connection or on any exception (the using blocks
					// close the reader and the connection then too), and an empty list when no stock
					// has the flag.
					if (conn == null)
					{
						return null;
					}
					OleDbCommand cmd = conn.CreateCommand();
					cmd.CommandText = "Select ST.stock_code,ST.data_flag From STOCK_M AS ST  Where ST.data_flag = ? ";
					// OleDb fills the '?' placeholder by position, so the parameter name is only a
					// label. A null flag is sent as an empty string.
					cmd.Parameters.AddWithValue("@data_flag", data_flg ?? "");
				
					using (OleDbDataReader reader = cmd.ExecuteReader())
					{

						// 銘柄コードを取得する

						ArrayList DLcom = new ArrayList();
						mdbBuf	buf;
										
						// Each row becomes an mdbBuf in reader order. GetString expects both
						// columns to hold text.
						while (reader.Read() == true)
						{
							buf =  new mdbBuf();
							if (reader.IsDBNull(0) == false) buf.stockCode = reader.GetString(0);                        // STOCK_M.STOCK_CODE
							if (reader.IsDBNull(1) == false) buf.data_flag = reader.GetString(1);                        // STOCK_M.DATA_FLAG
						    DLcom.Add(buf);
						}
						reader.Close();
						conn.Close();
						return DLcom;
					}
				}
			
			}
			catch
			{
				return null;
			}
		}

		#region DLProgressBar
		/*******************************************************************
		//　以下の処理はリストア処理の進行状態を表示します。
		'
		'　Page0　ダウンロードページ
		'
		'　【プログレスバー1】　リストア処理をすごく細分化した処理状態を表示します。
		'　（１）　Communicator_ProgressDownload
		'　】
		'　【プログレスバー2】　ProgressBar1の処理状態に同期した処理状態で、レコード数を元にした比例表示です。
		'　　　　　　　　　　　リストアファイルが複数ある場合はクリアして表示開始設定を行う必要があります。
		'　（３）　Communicator_ProgressInsert
		'　　　　　 プログレスバー2の現在値は Communicater.dllから返される各リストアファイルの収録レコード数から
		'　　　　　 算出され、返される値は、通算表示値 なので表示値算出を行ってます
		'　（４）　Communicator_ProgressUncompress
		'　】
		'
		///********************************************************************/

		/// <summary>
		/// ダウンロード処理を表示
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void Communicator_ProgressDownload(object sender, _ICommunicatorEvents_ProgressDownloadEvent e)
		{
			// BeginInvoke runs mProgressDownload on the thread that owns the communicator control,
			// and EndInvoke blocks until it finishes, so this handler returns only after the UI
			// update is done.
			IAsyncResult ar = mCommunicator.BeginInvoke( mProgressDownload, new object[]{sender, e});
			mCommunicator.EndInvoke(ar);
		}
		
		/// <summary>
		/// ダウンロード処理を表示
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void ProgressDownload(object sender, _ICommunicatorEvents_ProgressDownloadEvent e)
		{
			// タイマからファイルダウンロード中の残時間を表示するタイマーにチェンジ
			if (mListRestChecker.Enabled == false)
			{
				// The first download event of a stock switches on the remaining-time display and
				// stamps its start time. ProgressInsert or ReceiveEnd switches it off again.
				mListRestChecker.Enabled = true;
				mListStartTime = Environment.TickCount;
                lblMsg.Text = "リストア処理（ " + mRestoreCount + " / " + mRestoreFullCount + " 銘柄目）：ダウンロードしています。";
			}

			// Adds the finished files' bytes to the current file's progress. For example, files of
			// 100 and 200 bytes, with 50 bytes of the second received, give 100 + 50 = 150.
			mListProgDetailSize = mListProgressSize + e.progressSize;

			progressBar1.Minimum = 0;
			progressBar1.Maximum = mListTotalFileSize;
			// ProgressBar throws when Value exceeds Maximum, so the shown value is capped at the
			// list total.
			if (mListTotalFileSize >= mListProgDetailSize)
			{
				progressBar1.Value = mListProgDetailSize;
			}
			else
			{
				progressBar1.Value = mListTotalFileSize;
			}

			// A file counts as finished when its progress equals its size, and only then are its
			// bytes moved into mListProgressSize.
			if (e.fileSize == e.progressSize)
			{
				mListProgressSize = mListProgressSize + e.progressSize;
			}

			// Once every byte of the list is in, the remaining time is printed one last time and
			// the message moves on to the registration stage.
			if (mListTotalFileSize == mListProgressSize)
			{
				PrintListRest();
                lblMsg.Text = "リストア処理（ " + mRestoreCount + " / " + mRestoreFullCount + " 銘柄目）：データベースへ登録する準備をしています。";
				lblProgFileCount.Text = mProgFileCount + " / " + mFileCount + "　完了";
			}
		}

		/// <summary>
		/// データ登録でプログレスバーに表示
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void Communicator_ProgressInsert(object sender, _ICommunicatorEvents_ProgressInsertEvent e)
		{
			IAsyncResult ar = mCommunicator.BeginInvoke( mProgressInsert, new object[]{sender, e});
			mCommunicator.EndInvoke(ar);
		}
		
		/// <summary>
		/// データ登録でプログレスバーに表示
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void ProgressInsert(object sender, _ICommunicatorEvents_ProgressInsertEvent e)
		{
			// Registration has begun, so the download time display stops and the registration one
			// takes over.
			if (mListRestChecker.Enabled == true)
			{
				mListRestChecker.Enabled = false;
			}

			// タイマからデータベース登録中の残時間を表示するタイマーにチェンジ
			if (mDataRestChecker.Enabled == false)
			{
				mDataRestChecker.Enabled = true;
				// The start time and the bytes reached so far are stamped, so PrintDataRest
				// measures speed from this point. mProgFileCount, which still holds the count of
				// uncompressed files, restarts for registered files.
				mDataStartTime = Environment.TickCount;
				mDataStartSize = mDataProgressSize;
				lblMdbTitle.Text = "データベースへの登録：";
				lblMdbTimeTitle.Text = "推定残り時間：";
				mProgFileCount = 0;
			}
            lblMsg.Text = "リストア処理（ " + mRestoreCount + " / " + mRestoreFullCount + " 銘柄目）：データベースへ登録しています。";

			// Same sum as in ProgressDownload, but over the run-wide registration counters.
			mDataProgDetailSize = mDataProgressSize + e.progressSize;			

			progressBar2.Minimum = 0;
			progressBar2.Maximum = mDataTotalFileSize;
			// Capped at the maximum so that ProgressBar.Value stays in range.
			if (mDataTotalFileSize >= mDataProgDetailSize)
			{
				progressBar2.Value = mDataProgDetailSize;
			}
			else
			{
				progressBar2.Value = mDataTotalFileSize;
			}

			// A file is counted as registered only when its progress reaches its size.
			if (e.fileSize == e.progressSize)
			{
				mDataProgressSize	= mDataProgressSize + e.progressSize;				
				mProgFileCount = mProgFileCount + 1; 
			}
			lblProgFileCount.Text	= mProgFileCount + " / " + mFileCount + "　完了";
		}

		/// <summary>
		/// ファイル展開（解凍）処理を表示
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void Communicator_ProgressUncompress(object sender, _ICommunicatorEvents_ProgressUncompressEvent e)
		{
			IAsyncResult ar = mCommunicator.BeginInvoke( mProgressUncompress, new object[]{sender, e});
			mCommunicator.EndInvoke(ar);
		}
		
		/// <summary>
		/// ファイル展開（解凍）処理を表示
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void ProgressUncompress(object sender, _ICommunicatorEvents_ProgressUncompressEvent e)
		{
			int i, j;

			// The first uncompress event of a stock shows the preparation title and blanks the
			// time title.
			if (mProgFileCount == 0)
			{
				lblMdbTitle.Text = "データベース登録の準備：";
				lblMdbTimeTitle.Text = ""; // 残時間遅延対策
			}
			// Each event is taken as the start of the next file, so j sums the sizes of the files
			// before it. For sizes 100, 200 and 300, the third event gives mProgFileCount 3 and j
			// = 100 + 200 = 300.
			mProgFileCount = mProgFileCount + 1; 
			
			j = 0;
			for (i = 0; i < mProgFileCount - 1; i++)
			{
				j = j + (int)mArrFileSize[i];
			}

			progressBar2.Minimum = 0;
			// Here the bar runs over the downloaded list's total, not over mDataTotalFileSize.
			progressBar2.Maximum = mListTotalFileSize;
			if (mListTotalFileSize >= j)
			{
				progressBar2.Value = j;
			}
			else
			{
				progressBar2.Value = mListTotalFileSize;
			}
			lblProgFileCount.Text = mProgFileCount + " / " + mFileCount + "　完了";
		}
		#endregion

		#region ReciveFile
		/// <summary>
		/// リストを受信した時の処理
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void Communicator_ReceiveList(object sender, _ICommunicatorEvents_ReceiveListEvent e)
		{
			IAsyncResult ar = mCommunicator.BeginInvoke( mReceiveList, new object[]{sender, e});
			mCommunicator.EndInvoke(ar);
		}
		
		/// <summary>
		/// リストを受信した時の処理
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void ReceiveList(object sender, _ICommunicatorEvents_ReceiveListEvent e)
		{
			// Each list starts a new stock. The per-list counters and file lists are cleared and
			// mRestoreCount advances, for ReceiveEnd to compare with mRestoreFullCount.
			mListTotalFileSize = 0;
			mListProgressSize = 0;
			mFileCount = 0;
			mListProgDetailSize = 0;

			mArrFileName.Clear();
			mArrOccurTime.Clear();
			mArrTimingFlg.Clear();
			mArrFileSize.Clear();
			
			mRestoreCount++;
			mProgFileCount = 0;

			lblMdbTitle.Text = "データベース登録の準備：";
			lblMdbTimeTitle.Text = ""; // 残時間遅延対策
			lblProgFileCount.Text = "";
			lblMdbRestTime.Text = "";

			// An empty size array means there is nothing to fetch. The user is told, the download
			// ends, the main window closes and the application exits.
			if (e.fileSize.Length == 0)
			{
				DSetupMgr.Instance.ShowMessage("すでに全データを取得済みです。", DSetupMgr.Instance.AppName + " ダウンローダー",
				    MessageBoxButtons.OK, MessageBoxIcon.Information);
				cmdEnd.Enabled = true;
				mMain.EndDownload();
				mMain.Close();
				Application.Exit();
				return;
			}

			// All four arrays are read at the same index. The sizes are summed into the list
			// total; for example, 100, 200 and 300 give 600 over 3 files.
			for (int i = 0; i < e.fileName.Length; i++)
			{
				mArrFileName.Add(e.fileName.GetValue(i));
				mArrOccurTime.Add(e.occurTime.GetValue(i));
				mArrTimingFlg.Add(e.timingFlg.GetValue(i));
				mArrFileSize.Add(e.fileSize.GetValue(i));
				mListTotalFileSize = mListTotalFileSize + (int)e.fileSize.GetValue(i);
				mFileCount = mFileCount + 1;
			}
		}

		/// <summary>
		/// ファイル展開（解凍）の為の準備をする
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void Communicator_UncompressList(object sender, _ICommunicatorEvents_UncompressListEvent e)
		{
			IAsyncResult ar = mCommunicator.BeginInvoke( mUncompressList, new object[]{sender, e});
			mCommunicator.EndInvoke(ar);
		}
		
		/// <summary>
		/// ファイル展開（解凍）の為の準備をする
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">ファイル情報</param>
		private void UncompressList(object sender, _ICommunicatorEvents_UncompressListEvent e)
		{
			// Adds this list's sizes to the run-wide registration total. Nothing resets it here,
			// so a second stock's sizes stack on the first's.
			for (int i = 0; i < e.fileName.Length; i++)
			{
				mDataTotalFileSize = mDataTotalFileSize + (int)e.fileSize.GetValue(i);
			}
		}
		#endregion
		
		/// <summary>
		/// ダウンロード準備状態を表示
		/// </summary>
		public void ClearDLState()
		{
			// Resets the labels and bars and stops both remaining-time checkers. It runs on Load,
			// and the main window's icon stays in the picture box until OnTimer swaps in
			// mMain.ActiveImage.
			lblRestTime.Text = "";
			lblProgFileCount.Text = "";
			lblMdbRestTime.Text = "";
            pictureBox1.Image = Bitmap.FromHicon(mMain.Icon.Handle);
			cmdCancel.Enabled = true;
			cmdEnd.Enabled = true;
			progressBar1.Value = 0;
			progressBar2.Value = 0;
			mListRestChecker.Enabled = false;
			mDataRestChecker.Enabled = false;
		}
		
		/// <summary>
		/// ウインドウ表示処理
		/// </summary>
		public void FormShow()
		{
			// The designer places the form at -1000,-1000 with a manual start position, so it must
			// be moved to the centred point to be seen.
			this.Show();
			this.Location = new Point(mCenterX, mCenterY);
			this.Activate();
		}

        //=========================================================================
        //　関数名 ： DownLoadStart
        //　機　能 ： 削除からの一連の流れを操るstate管理
        //　戻り値 ： なし
        //　引　数 ： なし
        //　備　考 ： なし
        //=========================================================================
        public void DownLoadStart()
        {
            // 削除の開始
            if (!DeleteStock())
                DSetupMgr.Instance.ShowMessage("削除処理に失敗しました。", DSetupMgr.Instance.AppName + " ダウンローダー",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.ServiceNotification);
        }

        //=========================================================================
        //　関数名 ： DeleteStock
        //　機　能 ： 削除処理部および成功した場合リストア関数へ渡す
        //　戻り値 ： 成否結果
        //　引　数 ： なし
        //　備　考 ： なし
        //=========================================================================
        private bool DeleteStock()
        {
            try
            {
                // Stocks flagged "0" are the ones to delete. A null result from the query makes
                // List.Count throw, and the catch turns that into false.
                List = GetDLCStockList("0");
                // With nothing to delete, the bar is shown empty, the delete counts are zeroed and
                // the restore phase starts at once.
                if (List.Count == 0)
                {
                    if (cmdCancel.Enabled)
                    {
                        lblMsg.Text = "";
                    }
                    progressBar1.Minimum = 0;
                    progressBar1.Maximum = 1;
                    progressBar1.Value = 0;
                    mDeleteFullCount = List.Count;
                    mDeleteCount = 0;

                    if (!RestoreStock())
                        DSetupMgr.Instance.ShowMessage("リストア処理に失敗しました。", DSetupMgr.Instance.AppName + " ダウンローダー",
                            MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                            MessageBoxOptions.ServiceNotification);
                }
                else
                {
                    label1.Text = "削除：";
                    label2.Text = "削除状況：";
                    if (cmdCancel.Enabled)
                    {
                        lblMsg.Text = "削除処理中です。";
                    }
                    progressBar1.Minimum = 0;
                    // Bar 1 counts deletes. Each DeleteData answer comes back as an "OK -- Delete"
                    // response in ReceiveEnd, which advances the count and starts RestoreStock
                    // after the last one.
                    progressBar1.Maximum = List.Count;
                    mDeleteFullCount = List.Count;
                    mDeleteCount = 0;

                    // Mdbより削除　株データコード入れる
                    foreach (mdbBuf buf in List)
                    {
                        mCommunicator.DeleteData(buf.stockCode);
                    }
                }
            }
            catch
            {
                // Any exception, including one from a communicator call, ends the phase with
                // false, and DownLoadStart then shows the failure message.
                return false;
            }

            return true;
        }

        //=========================================================================
        //　関数名 ： RestoreStock
        //　機　能 ： ストア処理
        //　戻り値 ： 成否結果
        //　引　数 ： なし
        //　備　考 ： なし
        //=========================================================================
        private bool RestoreStock()
        {
            try
            {
                lblRestTime.Text = "";
                // Restore targets are the stocks flagged "1". List is replaced here, so
                // ReceiveEnd's restore branch indexes this new list.
                List = GetDLCStockList("1");
                // With no targets, the bar is shown full, the main window is disposed and the
                // application exits.
                if (List.Count == 0)
                {
                    if (cmdCancel.Enabled)
                    {
                        lblMsg.Text = "";
                    }
                    progressBar2.Minimum = 0;
                    progressBar2.Maximum = 1;
                    progressBar2.Value = 1;
                    mDeleteFullCount = List.Count;
                    mDeleteCount = 0;

                    lblMdbRestTime.Text = "復旧対象なし";
                    mMain.Dispose();
                    Application.Exit();
                }
                else
                {
                    label1.Text = "ファイルのダウンロード：";
                    label2.Text = "推定残り時間：";
                    if (cmdCancel.Enabled)
                    {
                        lblMsg.Text = "リストア処理の準備：";

                    }
                    // mRestoreCount restarts at 0 and is advanced by each ReceiveList, so it tells
                    // how many of these restores have sent their file list.
                    mRestoreFullCount = List.Count;
                    mRestoreCount = 0;
                    progressBar2.Minimum = 0;
                    progressBar2.Maximum = mRestoreFullCount;

                    // Mdbよりリストア　株データコード入れる

                    foreach (mdbBuf buf in List)
                    {
                        // One RestoreData call is made per stock; progress and results return
                        // through the communicator events.
                        mCommunicator.RestoreData(buf.stockCode, "2.0");
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        #region ReceiveEnd
		/// <summary>
		/// AxCommunicator.ReceiveEnd
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Communicator_ReceiveEnd(object sender, _ICommunicatorEvents_ReceiveEndEvent e)
		{
			IAsyncResult ar = mCommunicator.BeginInvoke( mReceiveEnd, new object[]{sender, e});
			mCommunicator.EndInvoke(ar);
		}

		/// <summary>
		/// ここで最終処理など
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ReceiveEnd(object sender, _ICommunicatorEvents_ReceiveEndEvent e)		
		{
			// Branches on substrings of the response, checked in this order. Only the "OK -- Data"
			// branch reaches the ExecStatus step at the end; every other branch returns first.
			if (e.response.IndexOf("OK -- Delete") != -1)
			{
				// The n-th delete answer updates List[n-1]; for example, the third answer clears
				// the flag of List[2]. When the count reaches the list size, the restore phase
				// begins.
				mDeleteCount = mDeleteCount + 1;
				if (mDeleteCount >= mDeleteFullCount)
				{
					DLStockUpdate(List[mDeleteCount - 1].ToString());
					progressBar1.Value = mDeleteFullCount;
					if (cmdCancel.Enabled)
					{
						lblMsg.Text = "削除処理が完了しました。";
					}
					lblRestTime.Text = mDeleteCount + " / " + mDeleteFullCount + "　完了";
					if (!RestoreStock())
						DSetupMgr.Instance.ShowMessage("リストア処理に失敗しました。", DSetupMgr.Instance.AppName + " ダウンローダー",
						    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
						    MessageBoxOptions.ServiceNotification);
				}
				else
				{
					DLStockUpdate(List[mDeleteCount - 1].ToString());
					progressBar1.Value = mDeleteCount;
					if (cmdCancel.Enabled)
					{
						lblMsg.Text = "削除処理中です。";
					}
					lblRestTime.Text = mDeleteCount + " / " + mDeleteFullCount + "　完了";
				}
				// Starts the icon animation driven by OnTimer.
				mPictureChecker.Enabled = true;
				return;
			}
			else if (e.response.IndexOf("OK -- Restore") != -1)
			{
				// mRestoreCount was advanced by ReceiveList for the stock that has just finished.
				// With 3 stocks, the answer arriving at count 3 ends the run.
				if (mRestoreCount >= mRestoreFullCount)
				{
					DLStockUpdate(List[mRestoreCount - 1].ToString());
					progressBar2.Value = mRestoreFullCount;
					lblProgFileCount.Text = mFileCount + " / " + mFileCount + "　完了";

					if (cmdCancel.Enabled)
					{
						lblMsg.Text = "リストア処理が完了しました。";
					}
					// Ends the download on the main window before closing it and exiting.
					mMain.EndDownload();
					// Closed as on every other way out, so that its tray icon goes with it (under Mono an
					// icon left to the finalizer holds up the end of the process).
					mMain.Close();
					Application.Exit();
				}
				else
				{
					DLStockUpdate(List[mRestoreCount - 1].ToString());
					progressBar2.Value = mRestoreCount;
					lblProgFileCount.Text = mFileCount + " / " + mFileCount + "　完了";
					if (cmdCancel.Enabled)
					{
					    lblMsg.Text = "リストア処理の準備（ " + mRestoreCount + " / " + mRestoreFullCount + " 銘柄目）：";
					}
				}
				// Both time displays stop between stocks; the next download and insert events
				// switch them on again.
				mPictureChecker.Enabled = true;
				mListRestChecker.Enabled = false;
				mDataRestChecker.Enabled = false;
                return;
			}
			else if (e.response.IndexOf("OK -- Data") != -1)
			{
				// Registration is complete: all checkers stop, cancel is turned off and the End
				// button is enabled.
				mPictureChecker.Enabled = false;
				mListRestChecker.Enabled = false;
				mDataRestChecker.Enabled = false;
				lblMsg.Text = "データベースへの登録が終わりました。";
				cmdCancel.Enabled = false;
				cmdEnd.Enabled = true;
				mMain.EndDownload();
				lblProgFileCount.Text = mFileCount + " / " + mFileCount + "　完了";
				// If SetLastDate fails, a message is shown and the method returns before the
				// ExecStatus step, so neither the auto exit nor the End button is set up.
				if (!mMain.SetLastDate())
				{
					DSetupMgr.Instance.ShowMessage("データの登録に失敗しました。", DSetupMgr.Instance.AppName + " ダウンローダー",
					    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
					    MessageBoxOptions.ServiceNotification);
					return;
				}
                // 当該画面のDBへの登録が終わったので再描画処理を行ってみる
                this.Refresh();
			}
			else if (e.response.IndexOf("OK -- Cancel") != -1)
			{
				// The first cancel answer stops the displays, reports the cancel and hides the
				// form. A later one exits the application.
				if (Cancelflg == false)
				{
					mListRestChecker.Enabled = false;
					mDataRestChecker.Enabled = false;
					cmdCancel.Enabled = false;
					mMain.NowDownloading = true;
					DSetupMgr.Instance.ShowMessage("中止しました。", DSetupMgr.Instance.AppName + " ダウンローダー",
					    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
					    MessageBoxOptions.ServiceNotification);
					cmdEnd.Enabled = true;
					mMain.EndDownload();
					this.Hide();
					Cancelflg = true;
					return;
				}
				Application.Exit();
				return;
			}
			else if (e.response.IndexOf("500") != -1 || e.response.IndexOf("501") != -1)
			{
				// A response containing 500 or 501 is treated as a communication error: the
				// communicator is cancelled and the End button is enabled.
				mListRestChecker.Enabled = false;
				mDataRestChecker.Enabled = false;
				lblMsg.Text = "通信エラーが発生しました。\n回線を確認してください。";
				cmdCancel.Enabled = false;
				DSetupMgr.Instance.ShowMessage("通信エラーが発生しました。", DSetupMgr.Instance.AppName + " ダウンローダー",
				    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
				    MessageBoxOptions.ServiceNotification);
				mCommunicator.Cancel();
				cmdEnd.Enabled = true;
				mMain.EndDownload();
				return;
			}
			else if (e.response.IndexOf("ロック") != -1 || e.response.IndexOf("ﾛｯｸ") != -1)
			{
				// A response that mentions a lock, in full-width or half-width katakana, means the
				// database is in use, so the run is cancelled and the form hidden.
				mListRestChecker.Enabled = false;
				mDataRestChecker.Enabled = false;
				lblMsg.Text =  Application.ProductName + "でデータベース使用中の為、データの登録ができません。\nダウンローダーを中止します。";
				cmdCancel.Enabled = false;
				DSetupMgr.Instance.ShowMessage(Application.ProductName + "でデータベース使用中の為、データの登録ができません。\nダウンローダーを中止します。", DSetupMgr.Instance.AppName + " ダウンローダー",
				    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
				    MessageBoxOptions.ServiceNotification);
				mCommunicator.Cancel();
				cmdEnd.Enabled = true;
				mMain.EndDownload();
				this.Hide();
				return;
			}
			else
			{
				// Any other response is shown in full and the run is cancelled.
				mListRestChecker.Enabled = false;
				mDataRestChecker.Enabled = false;
				lblMsg.Text = "エラーが発生しました。";
				cmdCancel.Enabled = false;
				DSetupMgr.Instance.ShowMessage("エラーが発生しました。\n\n" + e.response.ToString(), DSetupMgr.Instance.AppName + " ダウンローダー",
				    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
				    MessageBoxOptions.ServiceNotification);
				mCommunicator.Cancel();
				cmdEnd.Enabled = true;
				mMain.EndDownload();
				// Communicatorダウンロード End　メソッドに判断させます。
				return;
			}
			
			// Reached only after "OK -- Data" when SetLastDate succeeds. Auto mode arms the
			// checker that makes OnTimer call mMain.AppExit; manual mode swaps the Close button
			// for the End button.
			if (mMain.ExecStatus == DPfMain.AppStatus.ep_DL_Auto)
			{
				// ここに半自動復旧を記載
				mAutoExitDL.Enabled = true;
			}
			else if (mMain.ExecStatus == DPfMain.AppStatus.ep_DL_Manual)
			{
				// ここに手動
				cmdClose.Visible = false;
				cmdClose.Enabled = false;
				cmdEnd.Visible = true;
				cmdEnd.Enabled = true;
				cmdEnd.Focus();
			}
		}
		#endregion

		/// <summary>
		/// Profitアプリケーションでリストア時の残り時間を表示
		/// </summary>
		private void PrintListRest()
		{
			int i;
			double RestSize;
			double RestTime;
			int Second, Min, Hour;
			string buf = "";

			// Elapsed seconds since the stock's first download event.
			RestTime = (Environment.TickCount - mListStartTime) / 1000d;  // 経過時間（秒,マイクロ秒）

			// Returns when no time has passed, which avoids dividing by zero below.
			if (RestTime == 0)
			{
				return;
			}

			RestSize = mListTotalFileSize - mListProgDetailSize;       // 残りファイルサイズ
			// Speed is bytes so far divided by elapsed seconds. For example, 1,000,000 bytes in 10
			// s give 100,000 B/s, and 2,000,000 bytes left then give 20 s.
			RestTime = mListProgDetailSize / RestTime;          // 速度
			// Nothing received yet gives no speed to divide by; this update is skipped.
			if (RestTime == 0)
			{
				return;
			}

			// Seconds are split into hours, minutes and seconds: 3725 gives 1 時間 2 分 5 秒. Hours
			// and minutes are left out while they are zero.
			i = (int)(RestSize / RestTime);               // 残り秒数
			Hour = i / 3600;                              // 残り時間 --
			Min = (i / 60) % 60;                          // 残り分   --
			Second = i % 60;                              // 残り秒   --

			if (Hour > 0)
			{
				buf = Hour + " 時間";
			}
			if (Hour > 0 || Min > 0)
			{
				buf = buf + " " + Min + " 分";
			}
			buf = buf + " " + Second + " 秒（";
			// Sizes above 1,048,576 bytes show in MB with two decimals, those above 1024 in whole
			// KB, and the rest in bytes. For example, 3,000,000 shows as 2.86 MB and 1,000,000 as
			// 977 KB.
			if (mListTotalFileSize > 1048576)
			{
				RestSize = mListTotalFileSize / 1048576d;
				buf = buf + RestSize.ToString("#,##0.00") + " MB";
			}
			else
			{
				if (mListTotalFileSize > 1024)
				{
					RestSize = mListTotalFileSize / 1024d;
					buf = buf + RestSize.ToString("#,##0") + " KB";
				}
				else
				{
					buf = buf + mListTotalFileSize.ToString("#,##0") + " B";
				}
			}

			buf = buf + " 中の ";
			
			if (mListProgDetailSize > 1048576)
			{
				RestSize = mListProgDetailSize / 1048576d;
				buf = buf + RestSize.ToString("#,##0.00") + " MB";
			}
			else
			{
				if (mListProgDetailSize > 1024)
				{
					RestSize = mListProgDetailSize / 1024d;
					buf = buf + RestSize.ToString("#,##0") + " KB";
				}
				else
				{
					buf = buf + mListProgDetailSize.ToString("#,##0") + " B";
				}
			}
			buf = buf + " をコピーしました）";			
			lblRestTime.Text = buf;
			
            // Repaints at once, because this also runs from inside event handlers.
            this.Refresh();
		}

		/// <summary>
		/// Profit アプリケーションでデータベース登録の残り時間を表示
		/// </summary>
		private void PrintDataRest()
		{
			int i;
			double RestFileSize;
			double RestTime;
			int Second, Min, Hour;
			string buf = "";

			// Elapsed seconds since the stock's first insert event.
			RestTime = (Environment.TickCount - mDataStartTime) / 1000d;  // 経過時間（秒,マイクロ秒）

			if (RestTime == 0)
			{
				return;
			}

			RestFileSize = mDataTotalFileSize - mDataProgDetailSize;   // 残りファイルサイズ
			// The byte counts run on over all stocks while the time starts with this stock, so
			// the speed counts only this stock's bytes.
			RestTime = (mDataProgDetailSize - mDataStartSize) / RestTime;              // 速度

			// Speeds below 1 byte per second truncate to 0 and skip the update, which also keeps
			// the integer division below from dividing by zero.
			if ((int)RestTime == 0)
			{
				return;
			}

			// Both operands are truncated to int, so the result is whole seconds: 5,000 bytes left
			// at 1,500.7 B/s give 5000 / 1500 = 3.
			i = (int)RestFileSize / (int)RestTime;              // 残り秒数
			Hour = i / 3600;                                    // 残り時間 --
			Min = (i / 60) % 60;                                // 残り分   --
			Second = i % 60;                                    // 残り秒   --

			if (Hour > 0)
			{
				buf = Hour + " 時間";
			}
			if (Hour > 0 || Min > 0)
			{
				buf = buf + " " + Min + " 分";
			}
			buf = buf + " " + Second + " 秒（";
			if (mDataTotalFileSize > 1048576)
			{
				RestFileSize = mDataTotalFileSize / 1048576d;
				buf = buf + RestFileSize.ToString("#,##0.00") + " MB";
			}
			else
			{
				if (mDataTotalFileSize > 1024)
				{
					RestFileSize = mDataTotalFileSize / 1024d;
					buf = buf + RestFileSize.ToString("#,##0") + " KB";
				}
				else
				{
					buf = buf + mDataTotalFileSize.ToString("#,##0") + " B";
				}
			}

			buf = buf + " 中の ";
			
			if (mDataProgDetailSize > 1048576)
			{
				RestFileSize = mDataProgDetailSize / 1048576d;
				buf = buf + RestFileSize.ToString("#,##0.00") + " MB";
			}
			else
			{
				if (mDataProgDetailSize > 1024)
				{
					RestFileSize = mDataProgDetailSize / 1024d;
					buf = buf + RestFileSize.ToString("#,##0") + " KB";
				}
				else
				{
					buf = buf + mDataProgDetailSize.ToString("#,##0") + " B";
				}
			}
			buf = buf + " を登録しました）";

			lblMdbRestTime.Text = buf;			
			lblProgFileCount.Text = mProgFileCount + " / " + mFileCount + "　完了";

			// When every file of the stock is registered, cancel is turned off while the end
			// processing runs.
			if (mProgFileCount == mFileCount)
			{
                lblMsg.Text = "終了処理を行っています。しばらくお待ち下さい･･･　";
				cmdCancel.Enabled = false;
			}

            this.Refresh();
		}

		#region "フォーム イベント・プロシージャ"


		#region フォーム定義
		/************************************************************************/
		// Name　　　　　： DPfStockDownload
		// Function Name　： Dispose
		// Description　　： フォーム リソースのクリーンアップを行って、デザイナで作成したコード
		/************************************************************************/
		protected override void Dispose(bool disposing)
		{
			// Disposes the designer's component container only when called from Dispose rather
			// than from the finalizer.
			if (disposing)
			{
				if (components != null) components.Dispose();
			}
			base.Dispose(disposing);
		}

		/************************************************************************/
		// Name　　　　　： DPfStockDownload
		// Function Name　： InitializeComponent
		// Description　　： デザイナでこのメソッドの内容を変更しないでください。
		/************************************************************************/
		private void InitializeComponent()
		{
			this.cmdClose = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.lblMsg = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.progressBar2 = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.lblRestTime = new System.Windows.Forms.Label();
			this.lblMdbTitle = new System.Windows.Forms.Label();
			this.lblProgFileCount = new System.Windows.Forms.Label();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.cmdEnd = new System.Windows.Forms.Button();
			this.lblMdbTimeTitle = new System.Windows.Forms.Label();
			this.lblMdbRestTime = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// cmdClose
			// 
			this.cmdClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdClose.Location = new System.Drawing.Point(270, 203);
			this.cmdClose.Name = "cmdClose";
			this.cmdClose.TabIndex = 2;
			this.cmdClose.Text = "閉じる";
			this.cmdClose.Click += new System.EventHandler(this.cmdClose_Click);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Location = new System.Drawing.Point(32, 16);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(24, 21);
			this.pictureBox1.TabIndex = 1;
			this.pictureBox1.TabStop = false;
			// 
			// lblMsg
			// 
			this.lblMsg.AutoSize = true;
			this.lblMsg.Location = new System.Drawing.Point(64, 19);
			this.lblMsg.Name = "lblMsg";
			this.lblMsg.Size = new System.Drawing.Size(93, 12);
			this.lblMsg.TabIndex = 2;
			this.lblMsg.Text = "ダウンロード中です";
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(8, 72);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(432, 16);
			this.progressBar1.TabIndex = 3;
			// 
			// progressBar2
			// 
			this.progressBar2.Location = new System.Drawing.Point(8, 149);
			this.progressBar2.Name = "progressBar2";
			this.progressBar2.Size = new System.Drawing.Size(432, 16);
			this.progressBar2.TabIndex = 4;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(8, 53);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(35, 12);
			this.label1.TabIndex = 5;
			this.label1.Text = "削除：";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(16, 93);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(60, 12);
			this.label2.TabIndex = 6;
			this.label2.Text = "削除状況：";
			// 
			// lblRestTime
			// 
			this.lblRestTime.Location = new System.Drawing.Point(105, 92);
			this.lblRestTime.Name = "lblRestTime";
			this.lblRestTime.Size = new System.Drawing.Size(335, 16);
			this.lblRestTime.TabIndex = 6;
			// 
			// lblMdbTitle
			// 
			this.lblMdbTitle.AutoSize = true;
			this.lblMdbTitle.Location = new System.Drawing.Point(8, 133);
			this.lblMdbTitle.Name = "lblMdbTitle";
			this.lblMdbTitle.Size = new System.Drawing.Size(0, 12);
			this.lblMdbTitle.TabIndex = 7;
			// 
			// lblProgFileCount
			// 
			this.lblProgFileCount.Location = new System.Drawing.Point(144, 133);
			this.lblProgFileCount.Name = "lblProgFileCount";
			this.lblProgFileCount.Size = new System.Drawing.Size(296, 16);
			this.lblProgFileCount.TabIndex = 6;
			// 
			// cmdCancel
			// 
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(358, 203);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.TabIndex = 3;
			this.cmdCancel.Text = "中止";
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// cmdEnd
			// 
			this.cmdEnd.Enabled = false;
			this.cmdEnd.Location = new System.Drawing.Point(270, 203);
			this.cmdEnd.Name = "cmdEnd";
			this.cmdEnd.TabIndex = 1;
			this.cmdEnd.Text = "終了";
			this.cmdEnd.Visible = false;
			this.cmdEnd.Click += new System.EventHandler(this.cmdEnd_Click);
			// 
			// lblMdbTimeTitle
			// 
			this.lblMdbTimeTitle.Location = new System.Drawing.Point(16, 173);
			this.lblMdbTimeTitle.Name = "lblMdbTimeTitle";
			this.lblMdbTimeTitle.Size = new System.Drawing.Size(80, 16);
			this.lblMdbTimeTitle.TabIndex = 7;
			// 
			// lblMdbRestTime
			// 
			this.lblMdbRestTime.Location = new System.Drawing.Point(104, 173);
			this.lblMdbRestTime.Name = "lblMdbRestTime";
			this.lblMdbRestTime.Size = new System.Drawing.Size(336, 16);
			this.lblMdbRestTime.TabIndex = 6;
			// 
			// DPfStockDownload
			// 
			this.AcceptButton = this.cmdClose;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(450, 231);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lblMdbTitle,
            this.label2,
            this.label1,
            this.lblMsg,
            this.progressBar2,
            this.progressBar1,
            this.pictureBox1,
            this.cmdClose,
            this.lblRestTime,
            this.lblProgFileCount,
            this.cmdCancel,
            this.cmdEnd,
            this.lblMdbTimeTitle,
            this.lblMdbRestTime});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Location = new System.Drawing.Point(-1000, -1000);
			this.MaximizeBox = false;
			this.Name = "DPfStockDownload";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "ダウンロード中";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.DPfStockDownload_Closing);
			this.Load += new System.EventHandler(this.DPfStockDownload_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void cmdClose_Click(object sender, System.EventArgs e)
		{			
			// While downloading, the form only hides, so the controls remain for later events.
			// Otherwise Close runs, which DPfStockDownload_Closing still turns into hiding while
			// the form is visible.
			if (mMain.NowDownloading == true)
			{
				this.Hide();				
				return;
			}
			Close();
		}

		private void cmdCancel_Click(object sender, System.EventArgs e)
		{
			// ダウンロード中に中止すると
			// 返信を受けた後（マネージャ通信終了時）に
			// ReceiveEndが発生し、強制終了してしまうので、現在の回線を
			// 終了してからＤＬ状態を変更するための記入処理を行いました。
			mMain.Cancel();
			// Clears data_flag on every STOCK_M row, so no stock stays marked for delete or
			// restore after a cancel.
			DLStockClear();
			cmdCancel.Enabled = false;
			// Leaves through the main window's exit routine once the flags are cleared.
			mMain.AppExit();
		}

		private void cmdEnd_Click(object sender, System.EventArgs e)
		{
			// Only an OK answer ends the download and exits; Cancel leaves everything running.
			DialogResult result = DSetupMgr.Instance.ShowMessage("ダウンローダーを終了してよろしいですか？", DSetupMgr.Instance.AppName + " ダウンローダー",
			    MessageBoxButtons.OKCancel, MessageBoxIcon.Information);

			if (result == DialogResult.Cancel)
			{
				return;
			}

			mMain.EndDownload();
			mMain.Close();
			Application.Exit();
		}

		private void DPfStockDownload_Load(object sender, System.EventArgs e)
		{
			// Starts each showing of the form from a cleared state.
			ClearDLState();
		}

		/// <summary>
		/// checkerのイベント毎に処理（timer)
		/// </summary>
        /// <param name="interval"></param>
        public void OnTimer(double interval)
		{
			// Called from outside with the elapsed interval, and each checker decides whether its
			// job is due. The picture checker swaps in mMain.ActiveImage, the two rest checkers
			// reprint the time labels, and the auto-exit checker quits through mMain.AppExit.
			if (mPictureChecker.OnTimer(interval))
			{
				pictureBox1.Image = mMain.ActiveImage;
			}

			if (mListRestChecker.OnTimer(interval))
			{
				PrintListRest();
			}

			if (mDataRestChecker.OnTimer(interval))
			{
				PrintDataRest();
			}
			
			if (mAutoExitDL.OnTimer(interval))
			{
				mMain.AppExit();
			}
		}

		//=========================================================================
		//　関数名 ： DLStockUpdate
		//　機　能 ： ＤＢへ削除およびリストア状態を記入する
		//　戻り値 ： 成否結果
		//　引　数 ： string stcd　　証券コード
		//　備　考 ： なし
		//=========================================================================
		public bool DLStockUpdate(string stcd)
		{
			// ChartDBBeginTran runs before the try, so a failure to connect or to begin a
			// transaction throws to the caller instead of returning false.
			ChartDBBeginTran();
			using (OleDbCommand cmd = mConn.CreateCommand())
			{
				cmd.Connection = mConn;
				cmd.Transaction = mTrans;
				try
				{
					// Copies the pending flag into download_flag and clears data_flag for this
					// stock. The Is Not Null test leaves rows that are already cleared alone, so a
					// repeated call changes nothing.
					cmd.CommandText = "Update STOCK_M Set download_flag = data_flag ,data_flag = Null Where stock_code = ? and data_flag Is Not Null ";
					cmd.Parameters.AddWithValue("@stock_code", stcd ?? "");
					cmd.ExecuteNonQuery();
					ChartDBCommit();
					return true;
				}
				catch (Exception)
				{
					// Rolls back and closes the connection, so the stock keeps its data_flag.
					ChartDBRollback();
					return false;
				}
			}
		}

		//=========================================================================
		//　関数名 ： DLStockClear
		//　機　能 ： ＤＢのdata_flagを初期化
		//　戻り値 ： 成否結果
		//　引　数 ： なし
		//　備　考 ： なし
		//=========================================================================
		public bool DLStockClear()
		{
			ChartDBBeginTran();
            using (OleDbCommand cmd = mConn.CreateCommand())
            {
                cmd.Connection = mConn;
                cmd.Transaction = mTrans;
                try
                {
                    // Has no Where clause, so every row's data_flag is set to Null in one
                    // transaction.
                    cmd.CommandText = "Update STOCK_M Set data_flag = Null ";
                    cmd.ExecuteNonQuery();
                    ChartDBCommit();
                    return true;
                }
                catch (Exception)
                {
                    ChartDBRollback();
                    return false;
                }
            }
		}

		/// <summary>
		/// MDBトランザクション開始
		/// </summary>
		public void ChartDBBeginTran()
		{
			// Takes a new connection for each transaction, replacing mConn and mTrans.
			mConn = DSystemStatus.Instance.ADOConnectChartMDB();
			mTrans = mConn.BeginTransaction();
		}

		/// <summary>
		/// MDBトランザクションコミット
		/// </summary>
		public void ChartDBCommit()
		{
			// Commit and Rollback act only on an open connection, and close it afterwards.
			if (mConn != null && mConn.State == System.Data.ConnectionState.Open)
			{
				mTrans.Commit();
				mConn.Close();
			}
		}

		/// <summary>
		/// MDBトランザクションロールバック
		/// </summary>				
		public void ChartDBRollback()
		{
			if (mConn != null && mConn.State == System.Data.ConnectionState.Open)
			{
				mTrans.Rollback();
				mConn.Close();
			}
		}

        private void DPfStockDownload_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A visible window hides instead of closing, so the form and its controls remain for
            // communicator events that still arrive. Only a hidden form actually closes.
            // Mono's Application.Exit raises Closing as well and gives up when it is cancelled, which
            // .NET does not do; there the window closes with the application.
            if (this.Visible == true && !new System.Diagnostics.StackTrace().ToString().Contains("System.Windows.Forms.Application.Exit"))
            {
                // Cancelling the close keeps the form alive; hiding it lets a later close go
                // through.
                e.Cancel = true;
                this.Hide();
            }
        }
        #endregion

    }
}

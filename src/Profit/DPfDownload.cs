/*
 * Shows a progress window for a two-stage job driven by events from a communicator ActiveX
 * control: the files the server lists are downloaded, then uncompressed and inserted into a
 * database. Each control event is marshalled onto the control's thread and handed to a private
 * handler, which updates shared size counters, two progress bars and status labels. ReceiveList
 * resets all counters and decides whether to request the data, show the window or stop the
 * application. ProgressDownload fills the first bar, ProgressUncompress and ProgressInsert fill
 * the second, and ReceiveEnd acts on the final response text. A caller must call OnTimer
 * repeatedly so the icon blinks, the remaining-time labels refresh and an automatic run exits
 * after its wait.
 */
#pragma warning disable IDE1006 // 命名スタイル
#pragma warning disable IL2052
using System;
using System.Collections;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.OleDb;
using Downloader;
using Downloader.Core;

namespace Downloader.Profit {
    //======================================================================
    //= クラス名          ： DPfDownload
    //======================================================================
    public class DPfDownload : System.Windows.Forms.Form
    {
        #region ダウンロード用変数
        /// <summary>
        /// The List counters track the download phase shown on progressBar1, and the Data counters
        /// track the database phase shown on progressBar2. In each pair, TotalFileSize is the
        /// summed size of all files, ProgressSize is the size of files that have fully finished,
        /// and ProgDetailSize is that sum plus the partial progress of the file in flight.
        /// </summary>
        private int mListTotalFileSize;
        public int ListTotalFileSize
        {
            get {return mListTotalFileSize;}
            set{ mListTotalFileSize = value;}
        }
        private int mListProgressSize;
        public int ListProgressSize
        {
            get {return mListProgressSize;}
            set{ mListProgressSize = value;}
        }
        private int mListProgDetailSize;
        public int ListProgDetailSize
        {
            get {return mListProgDetailSize;}
            set{ mListProgDetailSize = value;}
        }
        /// <summary>
        /// Number of entries in the last received list; the handlers here set it only in
        /// ReceiveList, and the count labels show it as the denominator.
        /// </summary>
        private int mFileCount;
        public int FileCount
        {
            get {return mFileCount;}
            set{ mFileCount = value;}
        }

        private int mDataTotalFileSize;
        public int DataTotalFileSize
        {
            get {return mDataTotalFileSize;}
            set{ mDataTotalFileSize = value;}
        }
        private int mDataProgressSize;
        public int DataProgressSize
        {
            get {return mDataProgressSize;}
            set{ mDataProgressSize = value;}
        }
        private int mDataProgDetailSize;
        public int DataProgDetailSize
        {
            get {return mDataProgDetailSize;}
            set{ mDataProgDetailSize = value;}
        }

        /// <summary>
        /// First counts files reported by ProgressUncompress. It is reset to zero when the first
        /// insert event arrives and then counts fully inserted files; PrintDataRest compares it
        /// with mFileCount to detect the last file.
        /// </summary>
        private int mProgFileCount;
        public int ProgFileCount
        {
            get
            { 
                return mProgFileCount;
            }
            set
            { 
                mProgFileCount = value;
            }
        }
        #endregion

        #region タイマー用変数
        //画像が点滅するタイマー間隔
        private double PICTURE_INTERVAL = 200;
        //推定残り時間の表示を更新するタイマー間隔
        private double LIST_REST_INTERVAL = 1000;
        /// <summary>
        /// The picture interval and both rest intervals are passed to DTimerChecker in the
        /// constructor; OnTimer then asks each checker separately whether it is due.
        /// </summary>
        private double DATA_REST_INTERVAL = 1000;
        //自動ダウンロード完了時の終了待ち時間
        private double AUTO_EXITDL_INTERVAL = 5000;
        #endregion

        #region Communicator変数
        /// <summary>
        /// Parallel lists: index i in each holds the name, occurrence time, timing flag and size of
        /// the same listed file, copied in list order by ReceiveList. ProgressUncompress reads the
        /// sizes, ChkDLFile reads the flags and RequestData gets the names and times.
        /// </summary>
        private System.Collections.ArrayList mArrFileName = new System.Collections.ArrayList();
        private System.Collections.ArrayList mArrOccurTime = new System.Collections.ArrayList();
        private System.Collections.ArrayList mArrTimingFlg = new System.Collections.ArrayList();
        private System.Collections.ArrayList mArrFileSize = new System.Collections.ArrayList();
        #endregion

        #region コンストラクタ・プロパティ
        /// <summary>
        /// mMain is the owning form that receives end, close and exit calls and supplies the mode
        /// flags and blinking image; mCommunicator raises every event this form handles and owns
        /// the thread those events are handled on.
        /// </summary>
        private DPfMain mMain = null;
        private AxGXDLLib.AxCommunicator mCommunicator = null;

        //開始・推定残り時間表示用変数
        private double mListStartTime;
        /// <summary>
        /// Both hold Environment.TickCount in milliseconds, captured when the first progress event
        /// of each phase arrives, and serve as the base for the rates in PrintListRest and
        /// PrintDataRest.
        /// </summary>
        private double mDataStartTime;

        /// <summary>
        /// The event handlers switch these checkers on and off, and OnTimer polls them; mAutoExitDL
        /// is switched on only after a successful data response in automatic mode.
        /// </summary>
        private Downloader.Core.DTimerChecker mPictureChecker;
        private Downloader.Core.DTimerChecker mListRestChecker;
        private Downloader.Core.DTimerChecker mDataRestChecker;
        private Downloader.Core.DTimerChecker mAutoExitDL;

        /// <summary>
        /// Subscribes a Communicator_ method to each control event; that method re-dispatches
        /// through a private delegate field to the handler that does the work. It also creates the
        /// four checkers and computes the centred position that FormShow uses.
        /// </summary>
        public DPfDownload( DPfMain m, AxGXDLLib.AxCommunicator c)
        {
            //
            // Windows フォーム デザイナ サポートの起動とコンポーネントの初期化
            //
            this.InitializeComponent();
            // The designer places the form at (-1000, -1000) with a manual start position, so
            // nothing appears on screen until FormShow moves it.
            this.Hide();

            mMain = m;
            mCommunicator = c;

            //Communicaorイベントハンドラの追加
            this.mCommunicator.ProgressDownload += new AxGXDLLib._ICommunicatorEvents_ProgressDownloadEventHandler( this.Communicator_ProgressDownload );
            this.mCommunicator.ProgressInsert += new AxGXDLLib._ICommunicatorEvents_ProgressInsertEventHandler( this.Communicator_ProgressInsert );
            this.mCommunicator.ProgressUncompress += new AxGXDLLib._ICommunicatorEvents_ProgressUncompressEventHandler( this.Communicator_ProgressUncompress );
            this.mCommunicator.ReceiveEnd += new AxGXDLLib._ICommunicatorEvents_ReceiveEndEventHandler( this.Communicator_ReceiveEnd );
            this.mCommunicator.ReceiveList += new AxGXDLLib._ICommunicatorEvents_ReceiveListEventHandler( this.Communicator_ReceiveList );
            this.mCommunicator.UncompressList += new AxGXDLLib._ICommunicatorEvents_UncompressListEventHandler( this.Communicator_UncompressList );

            // The delegate fields are still null at this point, so += leaves each holding just its
            // handler. The Communicator_ methods pass these fields to BeginInvoke, so they must be
            // assigned before the first event arrives.
            this.mProgressDownload += new AxGXDLLib._ICommunicatorEvents_ProgressDownloadEventHandler( this.ProgressDownload );
            this.mProgressInsert += new AxGXDLLib._ICommunicatorEvents_ProgressInsertEventHandler( this.ProgressInsert );
            this.mProgressUncompress += new AxGXDLLib._ICommunicatorEvents_ProgressUncompressEventHandler( this.ProgressUncompress );
            this.mReceiveEnd += new AxGXDLLib._ICommunicatorEvents_ReceiveEndEventHandler( this.ReceiveEnd );
            this.mReceiveList += new AxGXDLLib._ICommunicatorEvents_ReceiveListEventHandler( this.ReceiveList );
            this.mUncompressList += new AxGXDLLib._ICommunicatorEvents_UncompressListEventHandler( this.UncompressList );

            mPictureChecker = new DTimerChecker(PICTURE_INTERVAL);
            mListRestChecker = new DTimerChecker(LIST_REST_INTERVAL);
            mDataRestChecker = new DTimerChecker(DATA_REST_INTERVAL);
            mAutoExitDL = new DTimerChecker(AUTO_EXITDL_INTERVAL);

            //表示位置算出
            mCenterX = Screen.PrimaryScreen.WorkingArea.Width/2 - this.Width/2;
            // The centre of the primary working area minus half the form size; for example, a
            // 1280-wide area and a 456-wide form give X = 640 - 228 = 412.
            mCenterY = Screen.PrimaryScreen.WorkingArea.Height/2 - this.Height/2;
        }
        #endregion

        #region Communicatorイベント
        private AxGXDLLib._ICommunicatorEvents_ProgressDownloadEventHandler mProgressDownload = null;
        private AxGXDLLib._ICommunicatorEvents_ProgressInsertEventHandler mProgressInsert = null;
        private AxGXDLLib._ICommunicatorEvents_ProgressUncompressEventHandler mProgressUncompress = null;
        private AxGXDLLib._ICommunicatorEvents_ReceiveEndEventHandler mReceiveEnd = null;
        private AxGXDLLib._ICommunicatorEvents_ReceiveListEventHandler mReceiveList = null;
        private AxGXDLLib._ICommunicatorEvents_UncompressListEventHandler mUncompressList = null;

        //ダウンロード
        private void Communicator_ProgressDownload( object sender, AxGXDLLib._ICommunicatorEvents_ProgressDownloadEvent e )
        {
            // BeginInvoke on the control queues the handler on the thread that owns the control's
            // window, and EndInvoke waits until it has run. Labels and bars are therefore touched
            // on that thread, and the event source waits for each update; the other Communicator_
            // methods follow the same pattern.
            IAsyncResult iar = this.mCommunicator.BeginInvoke( this.mProgressDownload, sender, e );
            this.mCommunicator.EndInvoke( iar );
        }
        private void ProgressDownload( object sender, AxGXDLLib._ICommunicatorEvents_ProgressDownloadEvent e )
        {
            // The first download event after the checker was off starts the download clock and
            // turns on the periodic remaining-time updates.
            if( mListRestChecker.Enabled==false ) {
                mListRestChecker.Enabled = true;

                mListStartTime = Environment.TickCount;
                lblMsg.Text = "ダウンロードしています。";
            }

            // Example: files of 100 and 200 bytes give a total of 300. At 50/100 of the first file
            // the detail is 0 + 50 = 50; when the first file is done the finished sum becomes 100;
            // at 80/200 of the second file the detail is 100 + 80 = 180.
            mListProgDetailSize = mListProgressSize + e.progressSize;

            //進行度表示
            progressBar1.Minimum = 0;
            progressBar1.Maximum = mListTotalFileSize;
            // ProgressBar rejects a Value above Maximum with an exception, so a detail size beyond
            // the listed total is capped at the total.
            if(mListTotalFileSize >= mListProgDetailSize) {
                progressBar1.Value = mListProgDetailSize;
            } else {
                progressBar1.Value = mListTotalFileSize;
            }

            // A file counts as finished only when an event reports progressSize equal to fileSize,
            // so the finished sum grows only by whole file sizes.
            if(e.fileSize == e.progressSize) {
                mListProgressSize += e.progressSize;
            }

            // When every listed byte is done, the remaining-time line is refreshed once more
            // (normally 0 seconds) before the wait for the database phase begins.
            if( mListTotalFileSize == mListProgressSize ) {
                PrintListRest();

                lblMsg.Text = "データベースへ登録する準備をしています。";

                lblProgFileCount.Text = (mProgFileCount.ToString() + " / " + mFileCount.ToString() + "\u3000完了");
            }
        }

        //Insert
        private void Communicator_ProgressInsert(object sender, AxGXDLLib._ICommunicatorEvents_ProgressInsertEvent e)
        {
            IAsyncResult iar = this.mCommunicator.BeginInvoke(this.mProgressInsert, sender, e);
            this.mCommunicator.EndInvoke(iar);
        }
        private void ProgressInsert( object sender, AxGXDLLib._ICommunicatorEvents_ProgressInsertEvent e )
        {
            // Insert progress means downloading is over, so the download-time updates stop here
            // even if the last PrintListRest never ran.
            if (mListRestChecker.Enabled == true) {
                mListRestChecker.Enabled = false;
            }

            if (mDataRestChecker.Enabled == false) {
                // On the first insert event the data clock starts, the second bar is relabelled,
                // and mProgFileCount is reset so it counts inserted files instead of uncompressed
                // ones.
                mDataRestChecker.Enabled = true;

                mDataStartTime = Environment.TickCount;
                lblMdbTitle.Text = "データベースへの登録：";
                lblMdbTimeTitle.Text = "推定残り時間：";
                mProgFileCount = 0;
            }

            lblMsg.Text = "データベースへ登録しています。";

            // Same arithmetic as ProgressDownload, measured against mDataTotalFileSize, which
            // UncompressList has summed.
            mDataProgDetailSize = mDataProgressSize + e.progressSize;

            //進行度表示
            progressBar2.Minimum = 0;
            progressBar2.Maximum = mDataTotalFileSize;
            if (mDataTotalFileSize >= mDataProgDetailSize) {
                progressBar2.Value = mDataProgDetailSize;
            } else {
                progressBar2.Value = mDataTotalFileSize;
            }

            // Only an event reporting the whole file advances the finished sum and the
            // inserted-file count.
            if (e.fileSize == e.progressSize) {
                mDataProgressSize += e.progressSize;
                mProgFileCount++;
            }
        }

        //Uncompress
        private void Communicator_ProgressUncompress(object sender, AxGXDLLib._ICommunicatorEvents_ProgressUncompressEvent e)
        {
            IAsyncResult iar = this.mCommunicator.BeginInvoke(this.mProgressUncompress, sender, e);
            this.mCommunicator.EndInvoke(iar);
        }
        private void ProgressUncompress( object sender, AxGXDLLib._ICommunicatorEvents_ProgressUncompressEvent e )
        {
            // A zero count here means this is the first uncompress event since ReceiveList reset
            // the counters, so the labels are set for the preparation step.
            if (mProgFileCount == 0) {
                lblMdbTitle.Text = "データベース登録の準備：";
                lblMdbTimeTitle.Text = "";
            }

            mProgFileCount++;

            // Sums the sizes of the files before the current one. Example with sizes [100, 200,
            // 50]: the first event gives count 1 and sum 0, the second gives 100, and the third
            // gives 100 + 200 = 300.
            int progDetailSize = 0;
            for (int i = 0; i < (mProgFileCount - 1); i++) {
                progDetailSize += (int)mArrFileSize[i];
            }

            //進行度表示
            progressBar2.Minimum = 0;
            // This step is measured against the downloaded list total, not the data total used
            // during inserts.
            progressBar2.Maximum = mListTotalFileSize;
            if (mListTotalFileSize >= progDetailSize) {
                progressBar2.Value = progDetailSize;
            } else {
                progressBar2.Value = mListTotalFileSize;
            }

            lblProgFileCount.Text = (mProgFileCount.ToString() + " / " + mFileCount.ToString() + "\u3000完了");
        }

        //ReceiveEnd
        private void Communicator_ReceiveEnd(object sender, AxGXDLLib._ICommunicatorEvents_ReceiveEndEvent e)
        {
            IAsyncResult iar = this.mCommunicator.BeginInvoke(this.mReceiveEnd, sender, e);
            this.mCommunicator.EndInvoke(iar);
        }
        private void ReceiveEnd( object sender, AxGXDLLib._ICommunicatorEvents_ReceiveEndEvent e )
        {
            // Responses are matched as substrings in this order, and the first match wins. Only
            // the "OK -- Data" branch, once SetLastDate succeeds, falls through to the
            // mode-dependent finish at the end; every other branch returns.
            if( e.response.IndexOf("OK -- List") != -1 ) { //List作成(送信)
                // After the list response the icon starts blinking; the status text changes only
                // while cancelling is still possible.
                mPictureChecker.Enabled = true;

                if (cmdCancel.Enabled)
                {
                    lblMsg.Text = "ダウンロードファイル一覧を取得しました。";
                }
                return;
            } else if( e.response.IndexOf("OK -- Data") != -1 ) { //Data作成
                // Success stops all three display checkers before the final labels are written.
                mPictureChecker.Enabled = false;
                mListRestChecker.Enabled = false;
                mDataRestChecker.Enabled = false;

                lblMsg.Text = "データベースへの登録が終わりました。";

                cmdCancel.Enabled = false;
                cmdEnd.Enabled = true;

                mMain.EndDownload();
                lblProgFileCount.Text = (mFileCount.ToString() + " / " + mFileCount.ToString() + "\u3000完了");

                // Rewrites the data line as 0 seconds with total equal to done, since the last
                // PrintDataRest may have run before the final bytes arrived.
                EndMdbRestTime();
                // When SetLastDate fails, an error box appears and the automatic exit or
                // End-button switch below is skipped.
                if( mMain.SetLastDate()==false ) 
                {
                    DSetupMgr.Instance.ShowMessage("データの登録に失敗しました。",
                    DSetupMgr.Instance.AppName + " " + "ダウンローダー",
                    MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                this.Refresh();
            } else if( e.response.IndexOf("OK -- Cancel") != -1 ) { //キャンセル
                // Cancellation disables only the two rest checkers, leaving the icon blink setting
                // as it was, and hides the window after the warning.
                mListRestChecker.Enabled = false;
                mDataRestChecker.Enabled = false;

                cmdCancel.Enabled = false;
                mMain.NowDownloading = true;


                DSetupMgr.Instance.ShowMessage("中止しました。",
                DSetupMgr.Instance.AppName + " " + "ダウンローダー",
                MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);
                cmdEnd.Enabled = true;
                mMain.EndDownload();
                this.Hide();
                return;
            } else if(e.response.IndexOf("500") != -1 || e.response.IndexOf("501") != -1) {
                // A response containing 500 or 501 is reported as a communication error, and the
                // communicator is told to cancel.
                mListRestChecker.Enabled = false;
                mDataRestChecker.Enabled = false;

                lblMsg.Text = "通信エラーが発生しました。\n回線を確認してください。";
                cmdCancel.Enabled = false;

                DSetupMgr.Instance.ShowMessage("通信エラーが発生しました。",
                    DSetupMgr.Instance.AppName + " " + "ダウンローダー",
                    MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);

                mCommunicator.Cancel();
                cmdEnd.Enabled = true;
                mMain.EndDownload();
                return;
            } else if( e.response.IndexOf("ロック") != -1 || e.response.IndexOf("ﾛｯｸ") != -1 ) {
                // Both full-width and half-width spellings of the lock word are matched; this
                // branch cancels the communicator and hides the window.
                mListRestChecker.Enabled = false;
                mDataRestChecker.Enabled = false;

                lblMsg.Text = Application.ProductName + "でデータベース使用中の為、データの登録ができません。\nダウンローダーを中止します。";
                cmdCancel.Enabled = false;

                DSetupMgr.Instance.ShowMessage( Application.ProductName + "でデータベース使用中の為、データの登録ができません。\nダウンローダーを中止します。",
                    DSetupMgr.Instance.AppName + " " + "ダウンローダー",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);

                mCommunicator.Cancel();
                cmdEnd.Enabled = true;
                mMain.EndDownload();
                this.Hide();
                return;
            } else {
                // Any other response is shown verbatim beneath a generic error message, and the
                // communicator is cancelled.
                mListRestChecker.Enabled = false;
                mDataRestChecker.Enabled = false;

                lblMsg.Text = "エラーが発生しました。";
                cmdCancel.Enabled = false;

                DSetupMgr.Instance.ShowMessage( "エラーが発生しました。" + "\n\n" + e.response.ToString(),
                    DSetupMgr.Instance.AppName + " " + "ダウンローダー",
                    MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);

                mCommunicator.Cancel();
                cmdEnd.Enabled = true;
                mMain.EndDownload();
                return;
            }

            // An automatic run arms the exit checker, so OnTimer calls AppExit once it is due. A
            // manual run swaps cmdClose for cmdEnd, which the designer places at the same point.
            if(mMain.ExecStatus == DPfMain.AppStatus.ep_DL_Auto) {
                mAutoExitDL.Enabled = true;
            } else if( mMain.ExecStatus == DPfMain.AppStatus.ep_DL_Manual ) {
                cmdClose.Visible  = false;
                cmdClose.Enabled  = false;
                cmdEnd.Visible    = true;
                cmdEnd.Enabled    = true;
                cmdEnd.Focus();
            }
        }

        //ReceiveList
        private void Communicator_ReceiveList( object sender, AxGXDLLib._ICommunicatorEvents_ReceiveListEvent e )
        {
            IAsyncResult iar = this.mCommunicator.BeginInvoke( this.mReceiveList, sender, e );
            this.mCommunicator.EndInvoke( iar );
        }
        private void ReceiveList( object sender, AxGXDLLib._ICommunicatorEvents_ReceiveListEvent e )
        {
            //各種進行度のクリア
            mListTotalFileSize    = 0;
            // Every counter and list is cleared first, so a new list never mixes with sizes from
            // an earlier run.
            mListProgressSize     = 0;
            mDataTotalFileSize    = 0;
            mDataProgressSize     = 0;
            mFileCount            = 0;
            mProgFileCount        = 0;
            mListProgDetailSize   = 0;
            mDataProgDetailSize   = 0;

            mArrFileName.Clear();
            mArrOccurTime.Clear();
            mArrTimingFlg.Clear();
            mArrFileSize.Clear();

            //全データを取得済みの場合 → ダイアログ表示して終了
			if(e.fileSize.Length == 0) {
                DSetupMgr.Instance.ShowMessage("すでに全データを取得済みです。",
                    DSetupMgr.Instance.AppName + " " + "ダウンローダー", MessageBoxButtons.OK, MessageBoxIcon.Information);
                cmdEnd.Enabled = true;
                mMain.EndDownload();
                mMain.Close();
                Application.Exit();
				return;
			} 
            
            //進捗状況計算用
            for (int i = 0; i < e.fileName.Length; i++)
            {
                // The loop runs to the length of fileName but reads index i from all four event
                // arrays, so the others must be at least as long. Each size must be a boxed int
                // for the cast.
                mArrFileName.Add(e.fileName.GetValue(i));
                mArrOccurTime.Add(e.occurTime.GetValue(i));
                mArrTimingFlg.Add(e.timingFlg.GetValue(i));
                mArrFileSize.Add(e.fileSize.GetValue(i));

                // Example: sizes 100, 200 and 50 give mListTotalFileSize = 350 and mFileCount = 3.
                mListTotalFileSize += (int)e.fileSize.GetValue(i);
                mFileCount += 1;
            }
            
            //次の処理
            if (mMain.SilentFlag)
            {
                // In silent mode no data is requested here; with AutoDLFlag set the window also
                // stays hidden.
                if (mMain.AutoDLFlag) return;

                if (!this.Visible)
                {
                    FormShow();
                }
                return;
            }
            else
            {
                // Lists of 30 or more files stop the run; AutoDLCancelFlag tells the main form
                // that it was aborted.
                if (mFileCount >= 30)
                {
                    DSetupMgr.Instance.ShowMessage("ファイル数が30個以上あります。手動にてダウンロードを行って下さい。",
                        DSetupMgr.Instance.AppName + " " + "ダウンローダー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lblMsg.Text = "ダウンロード中止。";
                    cmdEnd.Enabled = true;
                    cmdCancel.Enabled = false;
                    mMain.AutoDLCancelFlag = true;
                    mMain.EndDownload();
                    mMain.Close();
                    Application.Exit();
                    return;
                }

                // A timing flag of 2 on any entry aborts the run. The third
                // RequestData argument is the index of the last entry.
                if (ChkDLFile(mArrTimingFlg, mFileCount))
                {
                    // The request is sent only when no entry has timing flag 2.
                    mCommunicator.RequestData(
                        (string[])mArrFileName.ToArray(typeof(string)),
                        (string[])mArrOccurTime.ToArray(typeof(string)),
                        (mArrFileName.Count - 1));

                    if (!this.Visible)
                    {
                        if (mMain.AutoDLFlag)
                        {
                            // Showing off-screen and hiding at once raises Load (and so
                            // ClearDLState) on the first show without anything becoming visible.
                            this.Location = new System.Drawing.Point(-1000, -1000);
                            this.Show();
                            this.Hide();
                            return;
                        }
                        FormShow();
                    }
                }
                else
                {
                    // Reached when ChkDLFile finds a flag of 2; the run aborts the same way as the
                    // 30-file case.
                    DSetupMgr.Instance.ShowMessage("月次ファイルが存在します。手動にてダウンロードを行って下さい。",
                        DSetupMgr.Instance.AppName + " " + "ダウンローダー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lblMsg.Text = "ダウンロード中止。";
                    cmdEnd.Enabled = true;
                    cmdCancel.Enabled = false;
                    mMain.AutoDLCancelFlag = true;
                    mMain.EndDownload();
                    mMain.Close();
                    Application.Exit();
                    return;
                }
            }
        }

        //UncompressList
        private void Communicator_UncompressList( object sender, AxGXDLLib._ICommunicatorEvents_UncompressListEvent e )
        {
            IAsyncResult iar = this.mCommunicator.BeginInvoke( this.mUncompressList, sender, e );
            this.mCommunicator.EndInvoke( iar );
        }
        private void UncompressList( object sender, AxGXDLLib._ICommunicatorEvents_UncompressListEvent e )
        {
            // Adds to the data total without clearing it first; only ReceiveList sets it back to
            // zero.
            for( int i=0; i<e.fileName.Length; i++ ) {
                mDataTotalFileSize  += (int)e.fileSize.GetValue(i);
            }
        }
        #endregion

        #region プライベートメソッド
        //月次ファイルに更新があった場合：false　月次ファイルに更新がなかった場合：true
        private bool ChkDLFile(System.Collections.ArrayList arrTimingFlg, int fileCount)
        {
            // Checks only the first fileCount flags, each unboxed as int; for example, flags [0,
            // 1, 2] return false at index 2.
            for (int i = 0; i < fileCount; i++)
            {
                if ((int)arrTimingFlg[i] == 2) return false;
            }
            return true;
        }

        //残り時間の表示
        private void PrintListRest()
        {
            int interval,rest;
            double time,data;
            int rHour, rMin, rSec;
            string msg = "";

            // Elapsed seconds as a fractional double; it is exactly zero only when the current
            // tick equals the start tick, and then no rate can be formed.
            time = (Environment.TickCount-mListStartTime) / 1000;
            if(time == 0) return;

            interval = mListTotalFileSize - mListProgDetailSize;
            data = mListProgDetailSize / time;
            // Nothing received yet gives no rate to divide by; this update is skipped.
            if(data == 0) return;
            // Example: 4 s elapsed with 2,000,000 of 5,000,000 bytes done gives a rate of 500,000
            // B/s and 3,000,000 bytes left, so rest = 6 s (truncated to int).
            rest  = (int)(interval/data);
            // Example: rest = 3725 gives 1 hour, (3725 / 60) % 60 = 2 minutes and 5 seconds.
            rHour = rest / 3600;
            rMin  = (rest / 60) % 60;
            rSec  = rest % 60;

            // Hours appear only when nonzero, and minutes only when hours or minutes are nonzero,
            // so a short wait reads as seconds with a leading space.
            if(rHour > 0) {
                msg = rHour.ToString() + " 時間";
            }
            if( rHour > 0 || rMin > 0) {
                msg = msg + " " + rMin.ToString() + " 分";
            }
            msg = msg + " " + rSec.ToString() + " 秒（";
            // Sizes above 1,048,576 bytes show as MB with two decimals, above 1024 as whole KB,
            // and otherwise as bytes; for example, 5,000,000 bytes prints 4.77 MB.
            if(mListTotalFileSize > 1024*1024) {
                double rData1 = ((double)mListTotalFileSize / (1024*1024));
                msg = msg + rData1.ToString("#,##0.00") + " MB";
            } else if(mListTotalFileSize > 1024) {
                double rData1 = ((double)mListTotalFileSize / 1024);
                msg = msg + rData1.ToString("#,##0") + " KB";
            } else {
                msg = msg + mListTotalFileSize.ToString("#,##0") + " B";
            }

            msg += " 中の ";

            if(mListProgDetailSize > 1024*1024) {
                double rData2 = ((double)mListProgDetailSize / (1024*1024));
                msg = msg + rData2.ToString("#,##0.00") + " MB";
            } else if(mListProgDetailSize > 1024) {
                double rData2 = ((double)mListProgDetailSize / 1024);
                msg = msg + rData2.ToString("#,##0") + " KB";
            } else {
                msg = msg + mListProgDetailSize.ToString("#,##0") + " B";
            }

            msg += " をコピーしました）";

            lblRestTime.Text = msg;

            this.Refresh();
        }

        /// <summary>
        /// Same estimate as PrintListRest, but for the database phase. It also refreshes the
        /// file-count label and, once every file is inserted, disables cancelling while the run
        /// finishes.
        /// </summary>
        private void PrintDataRest()
        {
            int interval,rest;
            double time,data;
            int rHour, rMin, rSec;
            string msg = "";

            time = (Environment.TickCount-mDataStartTime) / 1000;
            if(time == 0) return;

            interval = mDataTotalFileSize - mDataProgDetailSize;
            data = mDataProgDetailSize/time;
            if(data == 0) return;
            rest  = (int)(interval/data);

            rHour = rest / 3600;
            rMin  = (rest / 60) % 60;
            rSec  = rest % 60;

            if(rHour > 0) {
                msg = rHour + " 時間";
            }

            if( rHour > 0 || rMin > 0) {
                msg = msg + " " + rMin + " 分";
            }

            msg = msg + " " + rSec.ToString() + " 秒（";

            if(mDataTotalFileSize > 1024*1024) {
                double rData1 = ((double)mDataTotalFileSize / (1024*1024));
                msg = msg + rData1.ToString("#,##0.00") + " MB";
            } else if(mDataTotalFileSize > 1024) {
                double rData1 = ((double)mDataTotalFileSize / 1024);
                msg = msg + rData1.ToString("#,##0") + " KB";
            } else {
                msg = msg + mDataTotalFileSize.ToString("#,##0") + " B";
            }

            msg += " 中の ";

            if(mDataProgDetailSize > 1024*1024) {
                double rData2 = ((double)mDataProgDetailSize / (1024*1024));
                msg = msg + rData2.ToString("#,##0.00") + " MB";
            } else if(mDataProgDetailSize > 1024) {
                double rData2 = ((double)mDataProgDetailSize / 1024);
                msg = msg + rData2.ToString("#,##0") + " KB";
            } else {
                msg = msg + mDataProgDetailSize.ToString("#,##0") + " B";
            }

            msg += " を登録しました）";

            lblMdbRestTime.Text = msg;
            lblProgFileCount.Text = (mProgFileCount.ToString() + " / " + mFileCount.ToString()  + "\u3000完了");

            if(mProgFileCount == mFileCount) {
                lblMsg.Text = "終了処理を行っています。しばらくお待ち下さい･･･\u3000";
                cmdCancel.Enabled = false;
            }

            this.Refresh();
        }

        /// <summary>
        /// Both sizes in the line come from mDataTotalFileSize, so the finished line always shows
        /// the whole total as registered.
        /// </summary>
        private void EndMdbRestTime()
        {
            string msg = " 0 秒（";

            if(mDataTotalFileSize > 1024*1024) {
                double rData1 = ((double)mDataTotalFileSize / (1024*1024));
                msg = msg + rData1.ToString("#,##0.00") + " MB";
            } else if(mDataTotalFileSize > 1024) {
                double rData1 = ((double)mDataTotalFileSize / 1024);
                msg = msg + rData1.ToString("#,##0") + " KB";
            } else {
                msg = msg + mDataTotalFileSize.ToString("#,##0") + " B";
            }

            msg += " 中の ";

            if(mDataTotalFileSize > 1024*1024) {
                double rData1 = ((double)mDataTotalFileSize / (1024*1024));
                msg = msg + rData1.ToString("#,##0.00") + " MB";
            } else if(mDataTotalFileSize > 1024) {
                double rData1 = ((double)mDataTotalFileSize / 1024);
                msg = msg + rData1.ToString("#,##0") + " KB";
            } else {
                msg = msg + mDataTotalFileSize.ToString("#,##0") + " B";
            }

            msg += " を登録しました）";

            lblMdbRestTime.Text = msg;
        }
        #endregion

        #region パブリックメソッド
        /// <summary>
        /// Resets only labels, bars, buttons and the two rest checkers; the size counters are left
        /// for ReceiveList to clear. It runs from the Load handler.
        /// </summary>
        public void ClearDLState() {
            lblMsg.Text = "ダウンロードの準備を行っています。";
            lblRestTime.Text = "";
            lblMdbTitle.Text = "データベース登録の準備：";
            lblProgFileCount.Text = "";
            lblMdbRestTime.Text = "";
            lblMdbTimeTitle.Text = "";
            pictureBox1.Image = Bitmap.FromHicon(mMain.Icon.Handle);
            cmdCancel.Enabled = true;
            cmdEnd.Enabled = true;
            progressBar1.Value = 0;
            progressBar2.Value = 0;

            mListRestChecker.Enabled = false;
            mDataRestChecker.Enabled = false;
        }
        #endregion

        #region Windows.Forms 汎用処理
        /// <summary>
        /// Shows the window first and only then moves it from its off-screen position to the centre
        /// computed in the constructor, then brings it to the front.
        /// </summary>
        public void FormShow() {
            this.Show();                            //先に画面表示
            Location = new System.Drawing.Point(mCenterX, mCenterY);  //一度正規位置へ移動(仮表示はされない)
            Activate();
        }
        #endregion

        #region Windows フォーム デザイナで生成されたコード 
        /// <summary>
        /// 使用されているリソースに後処理を実行します。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose( bool disposing )
        {
            // Disposes the designer container only for an explicit dispose, not from a finalizer.
            if( disposing ) {
                if(components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #endregion
        #region Windows.Forms 自動作成されたコード
        private System.ComponentModel.IContainer components = null;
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

        //画面表示位置
        int mCenterX = 0;
        /// <summary>
        /// Computed once in the constructor, so screen or form size changes made afterwards are not
        /// reflected.
        /// </summary>
        int mCenterY = 0;

        /// <summary>
        /// cmdClose and cmdEnd share one location, with cmdEnd starting hidden and disabled. Enter
        /// triggers cmdClose and Esc triggers cmdCancel through AcceptButton and CancelButton.
        /// </summary>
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
            this.cmdClose.Location = new System.Drawing.Point( 270, 203 );
            this.cmdClose.Name = "cmdClose";
            this.cmdClose.TabIndex = 2;
            this.cmdClose.Text = "閉じる";
            this.cmdClose.Click += new System.EventHandler( this.cmdClose_Click );
            //
            // pictureBox1
            //
            this.pictureBox1.Location = new System.Drawing.Point( 32, 16 );
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size( 24, 21 );
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            //
            // lblMsg
            //
            this.lblMsg.AutoSize = true;
            this.lblMsg.Location = new System.Drawing.Point( 64, 19 );
            this.lblMsg.Name = "lblMsg";
            this.lblMsg.Size = new System.Drawing.Size( 93, 12 );
            this.lblMsg.TabIndex = 2;
            this.lblMsg.Text = "ダウンロード中です";
            //
            // progressBar1
            //
            this.progressBar1.Location = new System.Drawing.Point( 8, 72 );
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size( 432, 16 );
            this.progressBar1.TabIndex = 3;
            //
            // progressBar2
            //
            this.progressBar2.Location = new System.Drawing.Point( 8, 149 );
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new System.Drawing.Size( 432, 16 );
            this.progressBar2.TabIndex = 4;
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 8, 53 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 111, 12 );
            this.label1.TabIndex = 5;
            this.label1.Text = "ファイルのダウンロード：";
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point( 16, 93 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 80, 12 );
            this.label2.TabIndex = 6;
            this.label2.Text = "推定残り時間：";
            //
            // lblRestTime
            //
            this.lblRestTime.Location = new System.Drawing.Point( 105, 92 );
            this.lblRestTime.Name = "lblRestTime";
            this.lblRestTime.Size = new System.Drawing.Size( 335, 16 );
            this.lblRestTime.TabIndex = 6;
            //
            // lblMdbTitle
            //
            this.lblMdbTitle.AutoSize = true;
            this.lblMdbTitle.Location = new System.Drawing.Point( 8, 133 );
            this.lblMdbTitle.Name = "lblMdbTitle";
            this.lblMdbTitle.Size = new System.Drawing.Size( 129, 12 );
            this.lblMdbTitle.TabIndex = 7;
            this.lblMdbTitle.Text = "データベース登録の準備：";
            //
            // lblProgFileCount
            //
            this.lblProgFileCount.Location = new System.Drawing.Point( 144, 133 );
            this.lblProgFileCount.Name = "lblProgFileCount";
            this.lblProgFileCount.Size = new System.Drawing.Size( 296, 16 );
            this.lblProgFileCount.TabIndex = 6;
            //
            // cmdCancel
            //
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point( 358, 203 );
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.TabIndex = 3;
            this.cmdCancel.Text = "中止";
            this.cmdCancel.Click += new System.EventHandler( this.cmdCancel_Click );
            //
            // cmdEnd
            //
            this.cmdEnd.Enabled = false;
            this.cmdEnd.Location = new System.Drawing.Point( 270, 203 );
            this.cmdEnd.Name = "cmdEnd";
            this.cmdEnd.TabIndex = 1;
            this.cmdEnd.Text = "終了";
            this.cmdEnd.Visible = false;
            this.cmdEnd.Click += new System.EventHandler( this.cmdEnd_Click );
            //
            // lblMdbTimeTitle
            //
            this.lblMdbTimeTitle.Location = new System.Drawing.Point( 16, 173 );
            this.lblMdbTimeTitle.Name = "lblMdbTimeTitle";
            this.lblMdbTimeTitle.Size = new System.Drawing.Size( 80, 16 );
            this.lblMdbTimeTitle.TabIndex = 7;
            //
            // lblMdbRestTime
            //
            this.lblMdbRestTime.Location = new System.Drawing.Point( 104, 173 );
            this.lblMdbRestTime.Name = "lblMdbRestTime";
            this.lblMdbRestTime.Size = new System.Drawing.Size( 336, 16 );
            this.lblMdbRestTime.TabIndex = 6;
            //
            // DPfDownload
            //
            this.AcceptButton = this.cmdClose;
            this.AutoScaleBaseSize = new System.Drawing.Size( 5, 12 );
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size( 450, 231 );
            this.Controls.AddRange( new System.Windows.Forms.Control[] {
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
                                                                               this.lblMdbRestTime} );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Location = new System.Drawing.Point(-1000, -1000);
            this.MaximizeBox = false;
            this.Name = "DPfDownload";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "ダウンロード中";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.DPfDownload_Closing);
            this.Load += new System.EventHandler(this.DPfDownload_Load);
            this.ResumeLayout(false);

        }
        #endregion
        #region 各種イベントハンドラ

        //閉じる
        private void cmdClose_Click( object sender, System.EventArgs e )
        {
            // During a download the window is only hidden; otherwise Close runs, and the Closing
            // handler decides whether that really closes.
            if (mMain.NowDownloading) {
                this.Hide();
            } else {
                this.Close();
            }
        }

        //中止
        private void cmdCancel_Click( object sender, System.EventArgs e )
        {
            // The button is disabled right after the request, so a second click cannot send
            // another cancel.
            mMain.Cancel();	

            cmdCancel.Enabled = false;
        }		

        //終了
        private void cmdEnd_Click( object sender, System.EventArgs e )
        {
            //終了確認後にダウンローダーを終了します。
            DialogResult result = DSetupMgr.Instance.ShowMessage("ダウンローダーを終了してよろしいですか？",
                DSetupMgr.Instance.AppName + " " + "ダウンローダー", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            // Choosing Cancel in the confirmation leaves the download window and application
            // running.
            if (result == DialogResult.Cancel) {
                return;
            }
            mMain.EndDownload();
            mMain.Close();
            Application.Exit();
        }	

        #endregion

        #region タイマー
        private void DPfDownload_Load(object sender, System.EventArgs e)
        {
            ClearDLState();
        }

        /// <summary>
        /// interval is the elapsed time that the caller passes on every tick. The four checks are
        /// independent, so a single call can blink the icon, refresh both estimates and trigger
        /// exit together.
        /// </summary>
        public void OnTimer(double interval) {
            //画像の点滅
            if( mPictureChecker.OnTimer(interval) ) {
                // Each time the picture checker is due, the icon is replaced with the main form's
                // current ActiveImage.
                pictureBox1.Image = mMain.ActiveImage;
            }

            //推定残り時間の更新
            if(mListRestChecker.OnTimer(interval) ) {
                PrintListRest();
            }

            //データベース登録の推定残り時間の更新
            if (mDataRestChecker.OnTimer(interval) ) {
                PrintDataRest();
            }

            //自動ダウンロード終了
            if(mAutoExitDL.OnTimer(interval) ) {
                // Fires only after a successful automatic run armed the checker in ReceiveEnd.
                mMain.AppExit();
            }
        }
        private void DPfDownload_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing a visible form is turned into hiding, so the instance and its communicator
            // subscriptions survive for the next download. A hidden form closes normally.
            // Mono's Application.Exit raises Closing as well and gives up when it is cancelled, which
            // .NET does not do; there the window closes with the application.
            if(this.Visible && !new System.Diagnostics.StackTrace().ToString().Contains("System.Windows.Forms.Application.Exit")) {
                e.Cancel = true;
                this.Hide();
            }
        }
#pragma warning restore IL2052
#pragma warning restore IDE1006 // 命名スタイル
        #endregion
    }
}

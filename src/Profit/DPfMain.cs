/*
 * Runs a hidden tray-resident form that downloads chart data through an ActiveX communicator and
 * compacts the chart database. Main uses a named mutex to allow a single instance, builds the
 * system and setup singletons, turns the first command-line switch into an AppStatus, and may ask
 * for a login before it creates the form and starts a formless message loop. A one-second timer
 * polls four named kernel events so other processes can request a manual or automatic download or
 * compaction. The same timer animates the tray icon while a download runs and, through
 * DTimerChecker, periodically runs AutoCheck against schedule settings in the user database. A
 * download goes through SetDLServer, RequestList and StartSetting, and EndDownload reverses
 * StartSetting. A shared set of boolean flags for downloading, manual, auto, compact and messaging
 * gates every entry point and the tray menu.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Security;
using System.Diagnostics;
using AxGXDLLib;
using Downloader.Core;

namespace Downloader.Profit
{
	public class DPfMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Minimum number of images the constructor requires; the tray animation cycles mIconStep
		/// through 0 to MAX_ICON-1.
		/// </summary>
		private const int MAX_ICON = 3;
		/// <summary>
		/// Interval given to mAnimeChecker; timer_Tick feeds it the 1000 ms timer interval on every
		/// tick.
		/// </summary>
		private const double ANIME_INTERVAL = 200;		//200msec*3
		private const double CHECK_INTERVAL = 30000;	//30sec
		/// <summary>
		/// Named mutexes are shared across processes. OptimizeExec and Exec_ePro probe this one
		/// with a zero-timeout WaitOne and treat failure to acquire it as the main application
		/// still running.
		/// </summary>
		public const string MUTEX_NAME_MAIN_BODY = "Started_Profit_FX_Application_2002_06_06_10_38";
		/// <summary>
		/// Main holds this mutex for the whole message loop, so a second downloader process fails
		/// to acquire it and exits.
		/// </summary>
		private const string MUTEX_NAME_DOWNLOADER = "Started_GxDownloader_FX_Application_2002_06_10_16_50";
		private const string MUTEX_NAME_OPTIMIZING = "Started_Optimizing_FX_2002_08_22_14_10";
		/// <summary>
		/// Held only while NowDownloading is true, so other processes can see that a download is in
		/// progress.
		/// </summary>
		private const string MUTEX_NAME_DOWNLOADING = "Started_Downloading_FX_2003_09_19_14_06";
		/// <summary>
		/// The constructor creates each of these names as an auto-reset, initially unsignaled
		/// event. A process that signals one triggers the matching ep_ method on the next timer
		/// tick.
		/// </summary>
		private const string DOWNLOADER_START_EVENT				= "Profit_Downloader_Start_Event";
		private const string DOWNLOADER_AUTO_START_EVENT		= "Profit_Downloader_Auto_Start_Event";
		private const string COMPACT_START_EVENT				= "Profit_Compact_Start_Event";
		private const string COMPACT_AUTO_START_EVENT			= "Profit_Compact_Auto_Start_Event";
		/// <summary>
		/// Start mode chosen from the command line. The ep_ values are dispatched once by
		/// timer_1stChk, and ep_ methods also write their value here when an event triggers them.
		/// </summary>
		public enum AppStatus{
			Nomal			= 0,
			startUp			= 1,
			silence			= 2,
			ep_DL_Manual	= 3,
			ep_DL_Auto		= 4,
			ep_Compact_Manual=5,
			ep_Compact_Auto	= 6,
		}
	
		//---------------------------------------------------------------
		//ウィンドウズ
		//---------------------------------------------------------------
		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern IntPtr CreateEvent(
			IntPtr eventAttributes,
			bool manualReset,
			bool initialState,
			string name
			);
		/// <summary>
		/// With a zero timeout this only polls. A return of 0 means the event was signaled, and for
		/// these auto-reset events that successful wait also resets it, so each signal is handled
		/// once.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern IntPtr WaitForSingleObject(
			IntPtr eventAttributes,
			int dwMilliseconds
			);
		//-------------------------------------------------------------------------
		

		//---------------------------------------------------------------
		//外部向けプロパティ
		//---------------------------------------------------------------
		public DPfMain.AppStatus ExecStatus{
			get{return mExecStatus;}
		}
		public AxGXDLLib.AxCommunicator Communicator{
			get{return axCommunicator;}
		}
		public bool NowDownloading{
			get{return mNowDownloading;}
			// Setting true creates and tries to take the downloading mutex only if none is held,
			// so repeated true assignments keep one mutex. Setting false releases, closes and
			// forgets it, and does nothing when none is held.
			set
			{
				mNowDownloading = value;
				if(mNowDownloading){
					if(mMutexDLing==null){
						mMutexDLing = new Mutex(false,MUTEX_NAME_DOWNLOADING);
						// Zero-timeout acquisition. A Mutex is owned by the acquiring thread, so
						// the release in the false branch must run on the same thread; here that
						// is the UI thread.
						mMutexDLing.WaitOne(0,false);
					}
				}else{
					if(mMutexDLing!=null){
						mMutexDLing.ReleaseMutex();
						mMutexDLing.Close();
						mMutexDLing = null;
					}
				}
			}
		}

		public bool SilentFlag{
			get{return mSilentFlag;}
			set{mSilentFlag = value;}
		}
		public bool AutoDLFlag{
			get{return mAutoDLFlag;}
			set {mAutoDLFlag = value;}
		}
		public bool ManualFlag{
			get {return mManualFlag;}
			set{mManualFlag = value;}
		}
		public bool CompactFlag{
			get{return mCompactFlag;}
			set{mCompactFlag = value;}
		}
		public int IconStep{
			get {return mIconStep;}
		}
		public Image ActiveImage{
			// Both images and icons are indexed by mIconStep, which timer_Tick keeps below
			// MAX_ICON.
			get{return imageList.Images[mIconStep];}
		}
		public Icon ActiveIcon{
			get{return (Icon)mIconArray[mIconStep];}
		}
		public bool IconVisible{
			get{return notifyIcon.Visible;}
		}
		public bool Optimize{
			// Mirrors mCompactFlag, which is true only while OptimizeExec or OptimizeExec_Auto
			// runs.
			get{return mCompactFlag;}
		}
		public bool AutoDLCancelFlag{
			get{return mAutoDLCancelFlag;}
			set{mAutoDLCancelFlag = value;}
		}
		public bool AutoCompactFlag{
			get{return mAutoCompactFlag;}
			set{mAutoCompactFlag = value;}
		}
		//-------------------------------------------------------------------

		//---------------------------------------------------------------
		//ローカル
		//---------------------------------------------------------------
		private bool mNowDownloading = false;
		private int mIconStep = 0;
		private bool mManualFlag = false;
		private bool mCompactFlag = false;
		private bool mSilentFlag = false;
		private bool mAutoDLFlag = false;
		private bool mAutoDLCancelFlag = false;
		private bool mAutoCompactFlag = false;
		/// <summary>
		/// Starts as the launch date and is compared with today in AutoCheck while the cancel flag
		/// is set. It is refreshed only when the cancel is lifted.
		/// </summary>
		private DateTime mSaveDate = DateTime.Now.Date;

		/// <summary>
		/// True while a modal confirmation is on screen; contextMenu_Popup disables Exit while it
		/// is set.
		/// </summary>
		public bool	mMsgingFlag = false;

		private DPfDownload mDownload = null;
		private DPfStockDownload mStockDownload = null;
		private DPfConfig mConfig = null;
		private DTimerChecker mAnimeChecker;
		private DTimerChecker mDLCheckChecker;
		private System.Windows.Forms.Timer timer;
		/// <summary>
		/// Filled in the constructor with one Icon per imageList image, in image order.
		/// </summary>
		private System.Collections.ArrayList mIconArray = new ArrayList();
		/// <summary>
		/// Built when the form is constructed, so DSetupMgr.Instance must already exist; Main
		/// checks it before creating the form.
		/// </summary>
		private readonly string CAPTION = Downloader.Core.DSetupMgr.Instance.AppName + "用ダウンロードツール";
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.Timer timer_chk;
		private Mutex mMutexDLing = null;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem5;
		/// <summary>
		/// Native handles returned by CreateEvent, one per named event, polled on every timer tick.
		/// </summary>
		private IntPtr mEventPtr		= IntPtr.Zero;
		private IntPtr mEventPtr_AutoDL	= IntPtr.Zero;
		private IntPtr mEventPtr_Compact= IntPtr.Zero;
		private IntPtr mEventPtr_Auto_Cpt = IntPtr.Zero;
		private AppStatus mExecStatus;
		//-------------------------------------------------------------------
		//DLL 共通
		//-------------------------------------------------------------------
		private AxGXDLLib.AxCommunicator axCommunicator;

        /// <summary>
        /// Static because Main sets it from the -est switch before the form exists. It then selects
        /// the DPfStockDownload path instead of the DPfDownload path in Clear, DownloadCall,
        /// StartDownload, CreateDownloadForm and timer_Tick.
        /// </summary>
        private static bool mStockflag = false;

		public DPfMain()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			// The form is only a host for the communicator control; the user interacts through the
			// tray icon, and the designer also places the form off screen.
			this.Hide();
			
			axCommunicator.ClientMode = (short)DSetupMgr.Instance.ClientMode;
			axCommunicator.AppPath = Application.StartupPath;
			mAnimeChecker = new DTimerChecker(ANIME_INTERVAL);
			mDLCheckChecker = new DTimerChecker(CHECK_INTERVAL);
            // Only the auto-check timer starts enabled; StartSetting enables animation and
            // disables this checker for the length of a download.
            mDLCheckChecker.Enabled = true;
			notifyIcon.Text = CAPTION;
			notifyIcon.Icon = this.Icon;

			//icon回転用
			foreach(Image myImage in imageList.Images){
				// Each image is converted through an HICON to an Icon so the tray can show it
				// directly.
				mIconArray.Add(Icon.FromHandle(((Bitmap)myImage).GetHicon()));
			}
			// Fewer than MAX_ICON images throws; Main catches it and shows the message in an error
			// box.
			if(mIconArray.Count < MAX_ICON){
				throw new Exception("Iconが正しく設定されていません。");
			}

			// Auto-reset (manualReset false) and unsignaled. If another process already created
			// the same name, CreateEvent opens that existing event.
			this.mEventPtr		= CreateEvent(IntPtr.Zero, false, false, DOWNLOADER_START_EVENT);
			this.mEventPtr_AutoDL	= CreateEvent(IntPtr.Zero, false, false, DOWNLOADER_AUTO_START_EVENT);
			this.mEventPtr_Compact= CreateEvent(IntPtr.Zero, false, false, COMPACT_START_EVENT);
			this.mEventPtr_Auto_Cpt	= CreateEvent(IntPtr.Zero, false, false, COMPACT_AUTO_START_EVENT);
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            // Any exception during disposal is swallowed. The tray icon is hidden explicitly so it
            // is not left behind in the notification area.
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
                if (notifyIcon.Visible)
                {
                    notifyIcon.Visible = false;
                }

                base.Dispose(disposing);
            }
            catch (Exception)
            {
            }
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DPfMain));
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.axCommunicator = new AxGXDLLib.AxCommunicator();
			this.timer_chk = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.axCommunicator)).BeginInit();
			this.SuspendLayout();
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = this.contextMenu;
			this.notifyIcon.Text = "";
			this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// contextMenu
			// 
			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                        this.menuItem2,
                                                                                        this.menuItem3,
                                                                                        this.menuItem4,
                                                                                        this.menuItem5});
			this.contextMenu.Popup += new System.EventHandler(this.contextMenu_Popup);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.Text = "設定(&S)";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "最適化(&O)";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 2;
			this.menuItem4.Text = "ダウンロード(&D)";
			this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 3;
			this.menuItem5.Text = "終了(&X)";
			this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// timer
			// 
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// imageList
			// 
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// axCommunicator
			// 
			this.axCommunicator.Enabled = true;
			this.axCommunicator.Location = new System.Drawing.Point(16, 16);
			this.axCommunicator.Name = "axCommunicator";
			this.axCommunicator.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axCommunicator.OcxState")));
			this.axCommunicator.Size = new System.Drawing.Size(192, 192);
			this.axCommunicator.TabIndex = 0;
			// 
			// timer_chk
			// 
			this.timer_chk.Interval = 1000;
			this.timer_chk.Tick += new System.EventHandler(this.timer_1stChk);
			// 
			// DPfMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(160, 19);
			this.ControlBox = false;
			this.Controls.Add(this.axCommunicator);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Location = new System.Drawing.Point(-1000, -1000);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DPfMain";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "DownLoader";
			this.Closed += new System.EventHandler(this.DPfMain_Closed);
			((System.ComponentModel.ISupportInitialize)(this.axCommunicator)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region メイン
		/// <summary>
		/// The COM and ActiveX components require a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main(string[] args) {
			try{
				// Zero-timeout acquisition. A second instance fails it, skips everything inside
				// and only closes its handle.
				Mutex processMutex = new Mutex(false,MUTEX_NAME_DOWNLOADER);
				if (processMutex.WaitOne(0, false)){//mutex を取得できた時にのみ処理を行う
					/*
					 * 情報チェック
					 */
					new DPfSystemStatus();
					// The constructed object is discarded, and success is judged only by whether
					// DSystemStatus.Instance was set; the same pattern follows for DPfSetupMgr.
					if (DSystemStatus.Instance == null) {
					    return;
					}

					/*
				     * Profit info
				     */
				    new DPfSetupMgr();
					if (DSetupMgr.Instance == null) {
						return;
					}

					//サイレント引数
					bool chk=true;
					//スタート引数
					DPfMain.AppStatus status = DPfMain.AppStatus.Nomal;
					
					// The loop always breaks after the first argument, so only args[0] matters.
					// For example, "-s -e" gives silence mode with a login prompt and no message.
					// An unknown switch such as "-x" behaves like no argument: Nomal status, login
					// and the residency message.
					if (args.Length > 0)
					{
						bool showMsg = true;
						foreach(string s in args){
							//引数あり
							if(s=="-s" || s=="-S"){//サイレントモード
								showMsg = false;
								status = DPfMain.AppStatus.silence;
							}else{
								if(s=="-e" || s=="-E"){//イベント開始 DL_man
									chk = false;
									showMsg = false;
									status = DPfMain.AppStatus.ep_DL_Manual;
								}else{
									if(s=="-eda"||s=="-EDA"){//イベント開始 DL_auto
										chk = false;
										showMsg = false;
										status = DPfMain.AppStatus.ep_DL_Auto;
									}else{
										if(s=="-ecm"||s=="-ECM"){//event開始 compact
											chk = false;
											showMsg = false;
											status = DPfMain.AppStatus.ep_Compact_Manual;
										}else{
											if(s=="-eca"||s=="-ECA"){//event開始 Auto_com
												chk = false;
												showMsg = false;
												status = DPfMain.AppStatus.ep_Compact_Auto;
											}else{//解放
												// -c releases and closes the process mutex and exits
												// before any login or form creation.
												if(s=="-c" || s=="-C"){
													processMutex.ReleaseMutex();
													processMutex.Close();
													return;
												}else{//リアルⅡ在庫銘柄 event起動
													// -est reuses the ep_DL_Manual status but also sets
													// the static stock flag, so timer_1stChk later calls
													// DownloadCall on the stock path.
													if(s=="-est" || s=="-EST"){
														chk = false;
														showMsg = false;
														mStockflag = true;
														status = DPfMain.AppStatus.ep_DL_Manual;
													}
												}
											}
										}
									}
								}
							}
							// Only -s and unknown switches reach the login; the event-start
							// switches clear chk and skip it.
							if(chk){
								// パスワード認証処理
								DPfLoginView passView = new DPfLoginView();
								passView.ShowDialog();
								if (DSystemStatus.Instance.Logined == false) {
									return;
								}
							}
							if(showMsg){
								DSetupMgr.Instance.ShowMessage("ダウンローダをタスクバーに常駐させます。", Application.ProductName,
									MessageBoxButtons.OK, MessageBoxIcon.Information);
							}
							break;
						}
					}else{
						// パスワード認証処理
						DPfLoginView passView = new DPfLoginView();
						passView.ShowDialog();
						if (DSystemStatus.Instance.Logined == false) {
							return;
						}
						DSetupMgr.Instance.ShowMessage("ダウンローダをタスクバーに常駐させます。", Application.ProductName,
							MessageBoxButtons.OK, MessageBoxIcon.Information);
					}

					/*
					 * create Downloader
					 */
					DPfMain dl = new DPfMain();
					// Set after construction but before CreateDownloadForm enables timer_chk, so
					// the one-shot dispatch sees the chosen mode.
					dl.mExecStatus = status;
					dl.CreateDownloadForm();
					// Runs without a main form, so the loop ends only through Application.Exit in
					// AppExit, after which the process mutex is released on this same thread.
					Application.Run();
					processMutex.ReleaseMutex();
				}
				processMutex.Close();
			}catch(Exception e){
				// Any exception from startup, construction or the message loop ends the process
				// after this error box.
				System.Windows.Forms.MessageBox.Show(e.Message,"Error",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
		#endregion

		#region プライベートメソッド
		/// <summary>
		/// 自動ダウンロードチェック
		/// </summary>
		private void AutoCheck(){
			//自動DL取消し時
			if(mAutoDLCancelFlag){
				// A cancelled auto download stays suppressed for the rest of the day in mSaveDate;
				// on a later date the cancel is cleared and checking resumes.
				if(mSaveDate.Date != DateTime.Now.Date){//日付が変わっていたら取消し解除（翌日になると、また自動ＤＬ
					mAutoDLCancelFlag = false;
					mSaveDate = DateTime.Now.Date;
				}else{
					return;
				}
			}
			//ダウンロード中、手動ＤＬ用ツール実行中は処理を抜ける
			if(mNowDownloading){
				// The following guards mean an automatic download never starts during a download,
				// a manual start, a compaction, or while the download form is visible.
				return;
			}
			if(mManualFlag){
				return;
			}
			//最適化実行中はチェックしない
			if(mCompactFlag ||
				mAutoCompactFlag){
				return;
			}
			//ダウンロードツールが表示されいたら、そのまま処理を抜ける
			if(mDownload !=null && mDownload.Visible){
				return;
			}
			
			string downFlag;
			DateTime downTime;
			string noticeFlag;
			string checkFlag;
			DateTime lastDate;
			// Returns false when ESTABLISHMENT has no id 0 row, in which case no automatic
			// download is ever scheduled.
			if(!GetDLTime(out downFlag,out downTime,out noticeFlag,out checkFlag,out lastDate)){
				return;
			}
			// Combines today's date with only the time-of-day part of the stored value. A stored
			// time of 18:00:00 becomes today at 18:00:00, whatever date the column holds.
			DateTime dtDLTime = Convert.ToDateTime(DFormatDateTime.ToString(DateTime.Now, "yyyy/MM/dd") + " " + DFormatDateTime.ToString(downTime, "HH:mm:ss"));
			//自動のチェックをしない
			if(downFlag == "0"){
				// A downFlag of "0" disables automation. Any value other than "0" or "1" skips the
				// time test, so every check proceeds to a download.
				return;
			}
			//時刻でチェック
			if(downFlag == "1"){
				//指定時刻に達していない
				if(DateTime.Now < dtDLTime){
					return;
				}
				//指定時刻を過ぎていて、最後にチェックした時刻の方が設定時刻より新しい（ダウンロード済み）
				if(lastDate != DateTime.MinValue &&	dtDLTime <= lastDate){
					// Past the scheduled time, a lastDate at or after today's target, such as
					// 18:01 against 18:00, means today's run already happened. A lastDate from an
					// earlier day lets the download go ahead.
					return;
				}
			}
			// Clear resets progress counters and sets mSilentFlag to true, so a checkFlag other
			// than "0" or "1" leaves silent mode on.
			Clear();

			//保存値のセット指定秒数経過
			if(checkFlag == "0"){
				mSilentFlag = true;
			}else if(checkFlag == "1"){
				mSilentFlag = false;
			}
			// Marks an automatic run. While set, the settings menu does not open a dialog, and
			// DownloadCall forces the download form to show; EndDownload clears it.
			mAutoDLFlag = true;
			SetDLServer();
			mDownload.ClearDLState();

			//通知なし
			if(noticeFlag == "0"){	
				// noticeFlag "0" starts at once with no prompt. RequestList returns false only
				// when the chart update time cannot be read.
				if(!RequestList(mSilentFlag)){
					//DL失敗
					mAutoDLFlag = false;
					return;
				}
				StartSetting();
			}else if(noticeFlag =="1"){	//通知あり
				// The message box runs a nested message loop, so timer ticks keep arriving;
				// disabling the checker stops AutoCheck from re-entering while the question is
				// open.
				mDLCheckChecker.Enabled = false;
				mMsgingFlag = true;
				DialogResult ret = DSetupMgr.Instance.ShowMessage(
					"ダウンロードを開始してよろしいですか？",
					"ダウンロード確認",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question);
				mMsgingFlag = false;
				mDLCheckChecker.Enabled = true;
				//チェック開始
				if(ret == DialogResult.Yes){
					if(!RequestList(mSilentFlag)){
						mAutoDLFlag = false;
						//DL失敗
						return;
					}
					StartSetting();
				}else{//キャンセル
					// Declining cancels automation for the rest of the day and then exits the
					// whole downloader.
					mAutoDLCancelFlag = true;
					mAutoDLFlag = false;
					this.AppExit();
				}
			}
		}
		private bool GetDLTime(
			out string downFlag,
			out DateTime downTime,
			out string noticeFlag,
			out string checkFlag,
			out DateTime lastDate){
			// Defaults returned when a column is null or empty: flags "0" and both times
			// DateTime.MinValue. The return value is only whether the row exists.
			downFlag = "0";
			downTime = DateTime.MinValue;
			noticeFlag = "0";
			checkFlag = "0";
			lastDate = DateTime.MinValue;
			bool bRet = false;

			try{
				using (OleDbConnection con=DSetupMgr.Instance.ADOConnectUserMDB()){
					OleDbCommand cmd = con.CreateCommand();
					string sql="";
					sql += "Select ";
					sql += "chart_down_flag, ";
					sql += "chart_down_time, ";
					sql += "chart_down_notice_flag, ";
					sql += "chart_down_check_flag, ";
					sql += "chart_down_last_date ";
					sql += "From ESTABLISHMENT ";
					sql += "Where id = 0 ";

					cmd.CommandText = sql;
					using(OleDbDataReader reader = cmd.ExecuteReader()){
						bRet = reader.Read();
						if(bRet){
							// GetString requires the flag columns to be text, and GetDateTime
							// requires the time columns to be date values. An empty string falls
							// back to the default "0".
							if(!reader.IsDBNull(0) && reader.GetString(0) != ""){
								downFlag = reader.GetString(0);
							}
							if(!reader.IsDBNull(1)){
								downTime = reader.GetDateTime(1);
							}
							if(!reader.IsDBNull(2) && reader.GetString(2) != ""){
								noticeFlag = reader.GetString(2);
							}
							if(!reader.IsDBNull(3) && reader.GetString(3) != ""){
								checkFlag = reader.GetString(3);
							}
							if(!reader.IsDBNull(4)){
								lastDate = reader.GetDateTime(4);
							}

						}
					}
				}
			}catch(OleDbException e){
				// A database error is passed to ErrorExitSystem; if control returns, bRet is still
				// false and the caller stops.
				DSetupMgr.Instance.ErrorExitSystem(e);
			}
			return bRet;
		}
		private bool GetDLChk(out string checkFlag){
			// Reads only the check flag, for StartDownload_Auto; it uses the same row, defaults
			// and error handling as GetDLTime.
			checkFlag = "0";
			bool bRet = false;

			try{
				using (OleDbConnection con=DSetupMgr.Instance.ADOConnectUserMDB()){
					OleDbCommand cmd = con.CreateCommand();
					string sql="";
					sql += "Select ";
					sql += "chart_down_check_flag ";
					sql += "From ESTABLISHMENT ";
					sql += "Where id = 0 ";

					cmd.CommandText = sql;
					using(OleDbDataReader reader = cmd.ExecuteReader()){
						bRet = reader.Read();
						if(bRet && !reader.IsDBNull(0) && reader.GetString(0) != ""){
							checkFlag = reader.GetString(0);
						}
					}
				}
			}catch(OleDbException e){
				DSetupMgr.Instance.ErrorExitSystem(e);
			}
			return bRet;
		}
		/// <summary>
		/// 最終更新日時を取得
		/// </summary>
		/// <returns></returns>
		private bool GetUpdateTime(out int updateTime){
			// Produces the last four-price update date as a yyyyMMdd integer for RequestList. An
			// empty table returns false, and a null value returns true with 0.
			updateTime = 0;
			bool bRet = false;

			try{
				using (OleDbConnection con=DSetupMgr.Instance.ADOConnectChartMDB()){
					OleDbCommand cmd = con.CreateCommand();
					string sql="";
					sql += "Select ";
					sql += "four_price_update_time ";
					sql += "From PRICE_MAINTENANCE ";

					cmd.CommandText = sql;
					using(OleDbDataReader reader = cmd.ExecuteReader()){
						bRet = reader.Read();
						if(bRet && !reader.IsDBNull(0)){
							string sDT = DFormatDateTime.ToString(reader.GetDateTime(0), "yyyy/MM/dd");
							// The offsets assume DFormatDateTime yields the yyyy/MM/dd layout with
							// slashes at positions 4 and 7, so "YYYY/MM/DD" becomes "YYYYMMDD"
							// before conversion.
							sDT = sDT.Substring(0, 4) + sDT.Substring(5, 2) + sDT.Substring(8, 2);
							updateTime = Convert.ToInt32(sDT);
						}
					}				
				}
			}catch(OleDbException e){
				DSetupMgr.Instance.ErrorExitSystem(e);
			}
			return bRet;
		}
		public
		bool RequestList(bool silentFlag){
			int updateTime;
			if(GetUpdateTime(out updateTime)){
				axCommunicator.RequestList(1,updateTime,silentFlag);
			}else{
				DSetupMgr.Instance.ShowMessage("最終更新日時が取得出来ませんでした。",DSetupMgr.Instance.AppName + "ダウンローダ",
					MessageBoxButtons.OK,MessageBoxIcon.Error);
				return false;
			}

			return true;
		}
		public
		void SetDLServer(){
			// The casts to short wrap ports above 32767 to negative values in the default
			// unchecked context.
			DSetupMgr.DIPAddress listAdd = DSetupMgr.Instance.DownloadListIP;
			axCommunicator.SetListServer(listAdd.Domain,listAdd.SPath,(short)listAdd.Port);
			DSetupMgr.DIPAddress dataAdd = DSetupMgr.Instance.DownloadDataIP;
			axCommunicator.SetDataServer(dataAdd.Domain,dataAdd.SPath,(short)dataAdd.Port);
		}
		public
		void Clear(){
			// Zeroes the progress counters of whichever form the stock flag selects; the stock
			// form has no data-side counters. Both branches leave silent mode on.
			if(!mStockflag){
				mDownload.ListTotalFileSize = 0;
				mDownload.ListProgressSize = 0;
				mDownload.DataTotalFileSize = 0;
				mDownload.DataProgressSize = 0;
				mDownload.FileCount = 0;
				mDownload.ProgFileCount = 0;
				mDownload.ListProgDetailSize = 0;
				mDownload.DataProgDetailSize = 0;
				mSilentFlag = true;
			}else{
				mStockDownload.ListTotalFileSize = 0;
				mStockDownload.ListProgressSize = 0;
				mStockDownload.FileCount = 0;
				mStockDownload.ListProgDetailSize = 0;
				mSilentFlag = true;
			}
		}
		/// <summary>
		/// ０行ダウンロードがあった時にキャンセル
		/// </summary>
		public void Cancel(){
			// Asks the communicator to abort its current transfer.
			axCommunicator.Cancel();
		}
		public void StartSetting(){
			// Called only after a request is issued. It stops auto-checking, changes the tooltip,
			// takes the downloading mutex through NowDownloading and restarts the animation at the
			// first frame.
			mDLCheckChecker.Enabled = false;
			notifyIcon.Text = CAPTION + " - ダウンロード中";
			NowDownloading = true;
			mIconStep = 0;
			mAnimeChecker.Enabled = true;
		}
		public void EndDownload(){
			// Reverses StartSetting: stops the animation, restores the static icon and tooltip,
			// releases the downloading mutex, clears the auto flag and re-enables auto-checking.
			mAnimeChecker.Enabled = false;
			notifyIcon.Text = DSetupMgr.Instance.AppName + " ダウンロードツール";
			notifyIcon.Icon = this.Icon;
			NowDownloading = false;
			mAutoDLFlag = false;
			mDLCheckChecker.Enabled = true;
		}
		/// <summary>
		/// ダウンロード最終日時を更新
		/// </summary>
		/// <returns></returns>
		public bool SetLastDate(){
			// RecordCheck decides between inserting the id 0 row and updating it. For any other
			// status the statement stays empty and that empty string is passed to Execute. The
			// current time is embedded as a quoted yyyy/MM/dd HH:mm:ss literal.
			bool bRet = false;
			using(DDataBaseExecutor e = new DDataBaseExecutor(DSetupMgr.Instance.ADOConnectUserMDB())){
				string sql = "Select id From ESTABLISHMENT Where id = 0";
				DDataBaseExecutor.RECORD_STATUS istt = e.RecordCheck(sql);
				sql = "";
				if(istt == DDataBaseExecutor.RECORD_STATUS.UNEXIST){
					sql += "INSERT INTO ESTABLISHMENT (";
					sql += "id, ";
					sql += "chart_down_last_date ";
					sql += ") values (";					
					sql += "0, ";
					sql += "'" + DFormatDateTime.ToString(DateTime.Now, "yyyy/MM/dd HH:mm:ss") + "' ";
					sql += ") ";
					
				}else if(istt == DDataBaseExecutor.RECORD_STATUS.UPDATE){
					sql += "Update ESTABLISHMENT Set ";
					sql += "chart_down_last_date = ";
					sql += "'" + DFormatDateTime.ToString(DateTime.Now, "yyyy/MM/dd HH:mm:ss") + "' ";
					sql += "Where id = 0 ";
				}
				bRet = e.Execute(sql);
				e.Close();
			}
			return bRet;
		}
		/// <summary>
		/// ダウンロード最終日時/Compact
		/// </summary>
		/// <returns></returns>
		public bool SetLastDate_Compact(){
			// Same insert-or-update logic as SetLastDate, but it writes compact_last_date;
			// OptimizeExec and OptimizeExec_Auto call it after a successful compaction.
			bool bRet = false;
			using(DDataBaseExecutor e = new DDataBaseExecutor(DSetupMgr.Instance.ADOConnectUserMDB())){
				string sql = "Select id From ESTABLISHMENT Where id = 0";
				DDataBaseExecutor.RECORD_STATUS istt = e.RecordCheck(sql);
				sql = "";
				if(istt == DDataBaseExecutor.RECORD_STATUS.UNEXIST){
					sql += "INSERT INTO ESTABLISHMENT (";
					sql += "id, ";
					sql += "compact_last_date ";
					sql += ") values (";					
					sql += "0, ";
					sql += "'" + DFormatDateTime.ToString(DateTime.Now, "yyyy/MM/dd HH:mm:ss") + "' ";
					sql += ") ";
					
				}else if(istt == DDataBaseExecutor.RECORD_STATUS.UPDATE){
					sql += "Update ESTABLISHMENT Set ";
					sql += "compact_last_date = ";
					sql += "'" + DFormatDateTime.ToString(DateTime.Now, "yyyy/MM/dd HH:mm:ss") + "' ";
					sql += "Where id = 0 ";
				}
				bRet = e.Execute(sql);
				e.Close();
			}
			return bRet;
		}
		#endregion

		#region イベント
		#region サブイベント
		private void notifyIcon_DoubleClick(object sender, System.EventArgs e){
			// Double-clicking the tray icon follows the same path as the Download menu item.
			this.DownloadCall();
		}
		/// <summary>
		/// Checks run in order. Under an auto run the form is forced to show, an active download
		/// brings its form forward, and a visible idle form is activated. With no compaction or
		/// manual start pending, an idle hidden form leads to StartDownload; otherwise only this
		/// hidden form is activated.
		/// </summary>
		private void DownloadCall(){
			if(!mStockflag){//プロフィット
				//自動ＤＬ中でツール非表示なら表示させる（強制的に前面化のため）
				if(mAutoDLFlag && !mDownload.Visible){
					mDownload.FormShow();
				}
				if(mNowDownloading){
					if(!mDownload.Visible){
						mDownload.FormShow();
					}
					mDownload.Activate();
					return;
				}

				if(mDownload.Visible){
					mDownload.Activate();
					return;
				}
				if(!this.CompactFlag && !this.mManualFlag && !mNowDownloading){
					if(mDownload == null ||
						(mDownload != null && !mDownload.Visible)){
						this.Activate();
						StartDownload();
						return;
					}
				}
				this.Activate();
			}else{
				if(mAutoDLFlag && !mStockDownload.Visible){
					mStockDownload.FormShow();
				}
				if(mNowDownloading){
					if(!mStockDownload.Visible){
						mStockDownload.FormShow();
					}
					mStockDownload.Activate();
					return;
				}

				if(mStockDownload.Visible){
					mStockDownload.Activate();
					return;
				}
				if(!this.CompactFlag && !this.mManualFlag && !mNowDownloading){
					if(mStockDownload == null ||
						(mStockDownload != null && !mStockDownload.Visible)){
						this.Activate();
						StartDownload();
						return;
					}
				}
				this.Activate();
			}
		}
		private void menuItem5_Click(object sender, System.EventArgs e){
			// The menu exit asks for confirmation first.
			this.AppExit(true);
		}
		public void AppExit(){
			// A running transfer is cancelled and the communicator disposed before closing.
			// Application.Exit then ends the loop in Main, which releases the process mutex.
			if(mNowDownloading){
				if(axCommunicator != null && !axCommunicator.IsDisposed){
					axCommunicator.Cancel();
					axCommunicator.Dispose();
				}
			}
			this.Close();
			Application.Exit();
		}
		public void AppExit(bool msg){
			// mMsgingFlag disables the tray Exit item while the confirmation is open; Cancel
			// leaves the downloader running.
			if(msg){
				mMsgingFlag = true;
				DialogResult result = DSetupMgr.Instance.ShowMessage(
					"ダウンローダーを終了してよろしいですか？",
					DSetupMgr.Instance.AppName + " ダウンローダー",
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Information);
				mMsgingFlag = false;

				if(result == DialogResult.Cancel){
					return;
				}
			}
			this.AppExit();
		}
		private void menuItem2_Click(object sender, System.EventArgs e){
			// The settings dialog is modal and auto-checking is paused while it is open. It is
			// disposed afterwards, so the next click builds a new one. While an auto run is
			// flagged, no dialog opens and the existing mConfig is activated instead.
			if(!mAutoDLFlag){
				if(mConfig == null || mConfig.IsDisposed){
					mConfig = new DPfConfig(this);
					mDLCheckChecker.Enabled = false;
					mConfig.ShowDialog();
					mConfig.Dispose();
					mDLCheckChecker.Enabled = true;
					return;
				}
			}
			mConfig.Activate();
		}
		private void menuItem4_Click(object sender, System.EventArgs e) {
			// The Download menu item shares DownloadCall with the tray double-click.
			DownloadCall();
		}

		/// <summary>
		/// 自動ＤＬ開始
		/// </summary>
		private void StartDownload_Auto(){
			// Used by the auto-download event or the -eda switch. It always works on mDownload and
			// never prompts, except to report that a download is already running.
			mAutoDLFlag = true;
			if(mDownload != null && mDownload.TopMost){
				mDownload.TopMost = false;
			}
			//ダウンロード中
			if(mNowDownloading){
				DSetupMgr.Instance.ShowMessage(
					"現在ダウンロード実行中です。",
					DSetupMgr.Instance.AppName + " ダウンローダー",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				mAutoDLFlag = false;
				return;
			}

			Clear();
			mDownload.ClearDLState();
			SetDLServer();
			mAutoDLFlag = false;
			string checkFlag;
			// If the row is missing, checkFlag stays "0", so the check below turns silent mode
			// back on despite this assignment.
			if(!GetDLChk(out checkFlag)){
				mSilentFlag = false;
			}

			//保存値のセット指定秒数経過
			if(checkFlag == "0"){
				mSilentFlag = true;
			}else if(checkFlag == "1"){
				mSilentFlag = false;
			}
			// A successful request starts the animation and mutex through StartSetting and shows
			// the download form if it is hidden.
			if(RequestList(mSilentFlag)){
				mAutoDLFlag = false;
				StartSetting();
				if(mDownload != null && !mDownload.Visible){
					mDownload.FormShow();
				}
			}else{
				mAutoDLFlag = false;
				return;
			}
		}
		private void StartDownload(){
			// mManualFlag blocks AutoCheck and the DownloadCall restart branch during the
			// confirmation, and is cleared on every exit path below.
			mManualFlag = true;
			if(!mStockflag){//プロフィット
				if(mDownload != null && mDownload.TopMost){
					mDownload.TopMost = false;
				}
				//ダウンロード中
				if(mNowDownloading){
					DSetupMgr.Instance.ShowMessage(
						"現在ダウンロード実行中です。",
						DSetupMgr.Instance.AppName + " ダウンローダー",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					mManualFlag = false;
					return;
				}
				mMsgingFlag = true;
				DialogResult result = DSetupMgr.Instance.ShowMessage(
					"ダウンロードを開始してよろしいですか？",
					DSetupMgr.Instance.AppName + " ダウンローダー",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question);
				mMsgingFlag = false;

				// Yes issues a silent list request; No closes the downloader entirely.
				if(result == DialogResult.Yes){
					Clear();
					mDownload.ClearDLState();
					SetDLServer();
					mAutoDLFlag = false;
					mSilentFlag = true;
					if(RequestList(true)){
						mManualFlag = false;
						StartSetting();
						if(mDownload != null && !mDownload.Visible){
							mDownload.FormShow();
						}
					}else{
						mManualFlag = false;
						return;
					}
				}else if(result == DialogResult.No){
					mManualFlag = false;
					this.AppExit();
				}
			}else{//イレブン
				// The stock branch does not ask for confirmation and does not call RequestList.
				// The transfer starts through DownLoadStart, which runs only when the stock form
				// was hidden.
				if(mStockDownload != null && mStockDownload.TopMost){
					mStockDownload.TopMost = false;
				}
				//ダウンロード中
				if(mNowDownloading){
					DSetupMgr.Instance.ShowMessage(
						"現在ダウンロード実行中です。",
						DSetupMgr.Instance.AppName + " ダウンローダー",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					mManualFlag = false;
					return;
				}
				Clear();
				mStockDownload.ClearDLState();
				SetDLServer();
				mAutoDLFlag = false;
				mSilentFlag = true;
				mManualFlag = false;
				StartSetting();
				if(mStockDownload != null && !mStockDownload.Visible){
					mStockDownload.FormShow();
					mStockDownload.DownLoadStart();
				}
			}
		}

		private void DPfMain_Closed(object sender, System.EventArgs e){
			// Hides the tray icon when the form closes so no stale icon remains.
			if(notifyIcon.Visible){
				notifyIcon.Visible = false;
			}

		}

		private void timer_1stChk(object sender, System.EventArgs e)
		{
			// Disabled first so the startup dispatch runs exactly once, one timer interval after
			// CreateDownloadForm.
			timer_chk.Enabled = false;

			switch(mExecStatus){
				case AppStatus.ep_DL_Manual:		this.ep_DL_Manual();return;
				case AppStatus.ep_DL_Auto:			this.ep_DL_Auto();return;
				case AppStatus.ep_Compact_Manual:	this.ep_Compact_Manual();return;
				case AppStatus.ep_Compact_Auto:		this.ep_Compact_Auto();return;
				default:return;
			}
		}

		private void timer_Tick(object sender, System.EventArgs e){
			// Each signaled event is consumed by this poll and handled on the UI thread. More than
			// one can be handled in the same tick, in this order.
			if (WaitForSingleObject(this.mEventPtr, 0) == (IntPtr)0){
				this.ep_DL_Manual();
			}
			if (WaitForSingleObject(this.mEventPtr_AutoDL, 0) == (IntPtr)0){
				this.ep_DL_Auto();
			}
			if (WaitForSingleObject(this.mEventPtr_Compact, 0) == (IntPtr)0){
				this.ep_Compact_Manual();
			}
			if (WaitForSingleObject(this.mEventPtr_Auto_Cpt, 0) == (IntPtr)0){
				this.ep_Compact_Auto();
			}

			// The animation only advances while a download runs; otherwise the checker's ticks
			// pass with no visible change.
			if(mAnimeChecker.OnTimer(timer.Interval)){//アニメーションの実行
				if(this.mNowDownloading){
					mIconStep++;
					// Three images fill indices 0..2 (step goes 0,1,2 then wraps to 0), as the
					// constructor check guarantees.
					if(mIconStep >= MAX_ICON){
						mIconStep = 0;
					}
					notifyIcon.Icon = ActiveIcon;
				}
			}
			
			// The active form receives the elapsed time on every tick. Stock mode never runs
			// AutoCheck.
			if(!mStockflag){
				mDownload.OnTimer(timer.Interval);
				//自動ダウンロードのチェック（30秒毎）
				if(mDLCheckChecker.OnTimer(timer.Interval)){
					this.AutoCheck();
				}
			}else{
				mStockDownload.OnTimer(timer.Interval);
			}
		}
		private void ep_DL_Manual()//DL手動
		{
			// Records the mode that triggered the action, so ExecStatus reflects the latest event
			// and not only the command line.
			this.mExecStatus = AppStatus.ep_DL_Manual;

			this.DownloadCall();
		}
		private void ep_DL_Auto()//DL自動
		{
			this.mExecStatus = AppStatus.ep_DL_Auto;
			this.StartDownload_Auto();
		}
		private void ep_Compact_Manual()//手動ツール
		{
			this.mExecStatus = AppStatus.ep_Compact_Manual;
			// The manual compaction path always exits afterwards, whether the user confirmed,
			// cancelled or the compaction failed.
			this.OptimizeExec();
			this.AppExit();
		}
		private void ep_Compact_Auto()//自動ツール
		{
			this.mExecStatus = AppStatus.ep_Compact_Auto;
			// Compacts without prompting, then launches the main application, then exits the
			// downloader.
			this.OptimizeExec_Auto();
			this.Exec_ePro();
			this.AppExit();
		}
		/// <summary>
		/// ｅＰｒｏｆｉｔ起動
		/// </summary>
		private void Exec_ePro(){
			Mutex MainmutexObject
				= new Mutex(false,MUTEX_NAME_MAIN_BODY);
			// The main program is started with "-dl" only if its mutex could be taken, meaning it
			// is not already running. Start failures are ignored.
			if (MainmutexObject.WaitOne(0, false)){//mutex を取得できた時にのみ処理を行う
				MainmutexObject.Close();
				try{
					Process.Start(Application.StartupPath+"\\eprofit.exe", "-dl");
				}catch(Exception){}
			}
		}
		private void contextMenu_Popup(object sender, System.EventArgs e){
			this.Activate();
			// Exit is disabled only during compaction or an open confirmation. Every other case
			// enables it, so the busy checks in the second condition give the same result as the
			// fall-through.
			if(mCompactFlag ||				//最適化実行中
				mAutoCompactFlag ||
				mMsgingFlag){	//メッセージ実行中
				this.menuItem5.Enabled = false;
				return;
			}
			if(mNowDownloading ||			//ダウンロード中
				mManualFlag ||
				mAutoDLFlag ||
				(mConfig != null && mConfig.Visible) ||
				(mDownload !=null && mDownload.Visible)){
				this.menuItem5.Enabled = true;
				return;
			}
			this.menuItem5.Enabled = true;
		}

		private void OptimizeExec(){
			// The flag is set first so the tray menu and AutoCheck treat the app as busy even
			// during the prompts. Both compact flags are reset at the end on every path except the
			// Cancel return, which resets them itself.
			mCompactFlag = true;
			if(NowDownloading){
				DSetupMgr.Instance.ShowMessage("ダウンロード実行中に最適化は出来ません。",DSetupMgr.Instance.AppName + " ダウンローダー",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}else{
				DialogResult result;

				mMsgingFlag = true;
				result = DSetupMgr.Instance.ShowMessage(
					"データベースの最適化を開始してよろしいですか？\n" +
					"処理には若干時間を要する場合があります。\n"+
					"また、最適化実行中はキャンセルはできません。\n\n" +
					"※最適化中は" + DSetupMgr.Instance.AppName + "を使用出来ません。",
					DSetupMgr.Instance.AppName + " ダウンローダー",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question);
				mMsgingFlag = false;

				if(result == DialogResult.Yes){
					Mutex MainmutexObject
						= new Mutex(false,MUTEX_NAME_MAIN_BODY);
					// Retries until the main application's mutex can be taken, meaning it has
					// exited. Cancel abandons the compaction.
					while (MainmutexObject.WaitOne(0, false)==false){
						result = DSetupMgr.Instance.ShowMessage(DSetupMgr.Instance.AppName + "を終了してください。",
							DSetupMgr.Instance.AppName + " ダウンローダー",
							MessageBoxButtons.RetryCancel,
							MessageBoxIcon.Warning);

						if(result == DialogResult.Cancel){
							mCompactFlag = false;
							mAutoCompactFlag = false;
							return;
						}
					}
					// The main-application handle is closed right after the probe; the optimizing
					// mutex then keeps a second compaction from running at the same time.
					MainmutexObject.Close();

					Cursor.Current = Cursors.WaitCursor;
					notifyIcon.Text = CAPTION + "\nデータベースを最適化しています。しばらくお待ちください。";
					Mutex mutexObject = new Mutex(false,
						MUTEX_NAME_OPTIMIZING);
					// If another process holds the optimizing mutex, nothing is done and no
					// message is shown.
					if(mutexObject.WaitOne(0, false)){
						//実行
						if(CompactDatabase()){
							mutexObject.ReleaseMutex();
							mutexObject.Close();
							notifyIcon.Text = CAPTION;
							result = DSetupMgr.Instance.ShowMessage(
								"データベースの最適化が終了しました。",
								DSetupMgr.Instance.AppName + " ダウンローダー",
								MessageBoxButtons.OK,
								MessageBoxIcon.Information);
							this.SetLastDate_Compact();
						}else{
							mutexObject.ReleaseMutex();
							mutexObject.Close();
							notifyIcon.Text = CAPTION;
						}
					}else{//起動チェック
						mutexObject.Close();
					}
					Cursor.Current = Cursors.Default;
				}
			}
			mCompactFlag = false;
			mAutoCompactFlag = false;
		}
		private void OptimizeExec_Auto(){
			// Runs without any prompt and does nothing while a download is active.
			mCompactFlag = true;
			if(!NowDownloading){
				Mutex MainmutexObject
					= new Mutex(false,MUTEX_NAME_MAIN_BODY);
				// Spins on the UI thread with no delay until the main application's mutex can be
				// taken, so the tray does not respond while it waits.
				while (MainmutexObject.WaitOne(0, false)==false){}
				MainmutexObject.Close();

				Cursor.Current = Cursors.WaitCursor;
				notifyIcon.Text = CAPTION + "\nデータベースを最適化しています。しばらくお待ちください。";
				Mutex mutexObject = new Mutex(false,
					MUTEX_NAME_OPTIMIZING);
				if(mutexObject.WaitOne(0, false)){
					//実行
					if(CompactDatabase()){
						mutexObject.ReleaseMutex();
						mutexObject.Close();
						notifyIcon.Text = CAPTION;
						this.SetLastDate_Compact();
					}else{
						mutexObject.ReleaseMutex();
						mutexObject.Close();
						notifyIcon.Text = CAPTION;
					}
				}else{//起動チェック
					mutexObject.Close();
				}
				Cursor.Current = Cursors.Default;
			}
			mCompactFlag = false;
			mAutoCompactFlag = false;
		}

		/// <summary>
		/// 最適化実行
		/// </summary>
		/// <returns></returns>
		private bool CompactDatabase(){
			//最適化実行
			try{
				//一時ファイルにコピーして（JROを使用して最適化）、一時ファイルからチャートを削除して
				//チャートを一時ファイルから持ってくる。
				if(File.Exists(DSetupMgr.Instance.ChartMDBTmpPath)){
					// A leftover temp file is removed first because the Jet compaction writes a
					// new destination file and cannot write over an existing one.
					File.Delete(DSetupMgr.Instance.ChartMDBTmpPath);
				}
				// Compacts the chart database from its full path into the temp path using the JRO
				// Jet engine COM object, with the provider string from ConnectStr on both sides.
				JRO.JetEngineClass jro = new JRO.JetEngineClass();
				jro.CompactDatabase(
					DSetupMgr.Instance.ConnectStr + 
					DSetupMgr.Instance.ChartMDBFullPath + ";Jet OLEDB:Database Password='YOUR_DB_PASSWORD'",
					DSetupMgr.Instance.ConnectStr + 
					DSetupMgr.Instance.ChartMDBTmpPath + ";Jet OLEDB:Database Password='YOUR_DB_PASSWORD'");
			
				// The original is replaced only when the temp file exists: the original is deleted
				// and the compacted copy is moved into its place.
				if(File.Exists(DSetupMgr.Instance.ChartMDBTmpPath)){
					File.Delete(DSetupMgr.Instance.ChartMDBFullPath);
					File.Move(
						DSetupMgr.Instance.ChartMDBTmpPath,
						DSetupMgr.Instance.ChartMDBFullPath);
				}
			}catch(ArgumentNullException e){
				DSetupMgr.Instance.ErrorMessage(e);
				return false;
			}catch(ArgumentException e){
				DSetupMgr.Instance.ErrorMessage(e);
				return false;
			}catch(UnauthorizedAccessException e){
				DSetupMgr.Instance.ErrorMessage(e);
				return false;
			}catch(FileNotFoundException e){
				DSetupMgr.Instance.ErrorMessage(e);
				return false;
			}catch(PathTooLongException e){
				DSetupMgr.Instance.ErrorMessage(e);
				return false;
			}catch(DirectoryNotFoundException e){
				DSetupMgr.Instance.ErrorMessage(e);
				return false;
			}catch(NotSupportedException e){
				DSetupMgr.Instance.ErrorMessage(e);
				return false;
			}catch(IOException e){
				DSetupMgr.Instance.ErrorMessage(e);
				return false;
			}catch(SecurityException){
				return false;
			}catch(Exception){
				return false;
			}
			return true;
		}

		private void menuItem3_Click(object sender, System.EventArgs e){
			// The Optimize menu item runs the interactive compaction and keeps the downloader
			// running afterwards.
			this.OptimizeExec();
		}

		#endregion

		/// <summary>
		/// ダウンロードツール生成
		/// </summary>
		public void CreateDownloadForm(){
			// Both form types share this form's communicator. The stock form also loads its stock
			// list before the tray icon is shown.
			if(!mStockflag){
				mDownload = new DPfDownload(this,this.Communicator);
			}else{
				mStockDownload = new DPfStockDownload(this, this.Communicator);
				mStockDownload.GetDLCStockList("1");
				if(notifyIcon.Visible){
					notifyIcon.Visible = false;
				}
			}
			// Showing the icon and starting both timers is the last step, so timer_1stChk and
			// timer_Tick only ever see a created download form.
			notifyIcon.Visible = true;
			timer.Enabled = true;
			timer_chk.Enabled = true;
		}
		#endregion

		protected override void OnClosing(CancelEventArgs e) {
			try {
				// The communicator is removed and disposed before the form closes. Exceptions are
				// swallowed because AppExit may already have disposed it.
				this.Controls.Remove(this.axCommunicator);
				axCommunicator.Dispose();
			} catch {
			}
			base.OnClosing(e);

		}
	}
}

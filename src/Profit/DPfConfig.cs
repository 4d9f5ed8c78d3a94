/*
 * Provides a modal settings dialog for the resident downloader. On load it reads the automatic
 * download settings (enable flag, daily time, notice flag and limit flag) from row id 0 of the
 * ESTABLISHMENT table in the user MDB. On OK it writes them back with one INSERT or UPDATE, chosen
 * by DDataBaseExecutor.RecordCheck. The owning DPfMain is checked first, and saving or ending
 * residence is refused while it reports a download in progress. Filling the controls on load
 * raises the change handlers that enable OK, so Load disables OK afterwards; any later edit to a
 * download control enables it again. In the automatic optimization group, every control except its
 * top checkbox is preset and disabled, and none of that group's values are saved.
 */
#region using

using System;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Downloader.Core;

#endregion

/// <summary>
/// DPfConfig の概要の説明です。
/// </summary>
namespace Downloader.Profit
{
	/// <summary>
	/// Settings form that holds the owning main form and keeps the download controls' enabled state
	/// in step with chkAutoDL.
	/// </summary>
	public class DPfConfig : System.Windows.Forms.Form
	{
		#region プライベート定数

		/// <summary>
		/// ダウンロード時間のデフォルト用
		/// </summary>
		private const string DLTIME		=	"2:00";

		#endregion

		#region デザイナ用

		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.Button cmdEnd;
		private System.Windows.Forms.CheckBox chkAutoDL;
		private System.Windows.Forms.CheckBox chkNotice;
		private System.Windows.Forms.CheckBox chkDLCheck;
		private System.Windows.Forms.DateTimePicker dateTimePicker;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox chkAutoCpt;
		private System.Windows.Forms.CheckBox chkNoticeCpt;
		private System.Windows.Forms.ComboBox cmbDate;
		private System.Windows.Forms.ComboBox cmbDay;
		private System.Windows.Forms.RadioButton rdBtnDate;
		private System.Windows.Forms.RadioButton rdBtnDay;
		private System.Windows.Forms.DateTimePicker dtpCpt;
		private System.Windows.Forms.Label label1;

		#endregion

		#region プライベート変数

		/// <summary>
		/// メインフォーム
		/// </summary>
		private DPfMain		mMain				=	null;

		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		#endregion

		#region コンストラクタ

		public DPfConfig(DPfMain main)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			// The main form is later read for NowDownloading, has AutoDLCancelFlag cleared on OK,
			// and is closed by the end-residence button.
			mMain = main;
		}

		#endregion

		#region アプリケーションの残りのパーツで必要とされるプロパティ ---------------------------
		#endregion

		#region プロパティ -----------------------------------------------------------------------
		#endregion

		#region アプリケーションの残りのパーツで必要とされるメソッド -----------------------------
		#endregion

		#region メソッド -------------------------------------------------------------------------

		#region デザイナ用

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only managed components are released when called from Dispose(); the base class
			// always runs.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.dateTimePicker = new System.Windows.Forms.DateTimePicker();
			this.chkAutoDL = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.chkNotice = new System.Windows.Forms.CheckBox();
			this.chkDLCheck = new System.Windows.Forms.CheckBox();
			this.cmdOK = new System.Windows.Forms.Button();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.cmdEnd = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.cmbDay = new System.Windows.Forms.ComboBox();
			this.cmbDate = new System.Windows.Forms.ComboBox();
			this.rdBtnDate = new System.Windows.Forms.RadioButton();
			this.rdBtnDay = new System.Windows.Forms.RadioButton();
			this.chkNoticeCpt = new System.Windows.Forms.CheckBox();
			this.chkAutoCpt = new System.Windows.Forms.CheckBox();
			this.dtpCpt = new System.Windows.Forms.DateTimePicker();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.dateTimePicker,
																					this.chkAutoDL,
																					this.label2,
																					this.chkNotice,
																					this.chkDLCheck});
			this.groupBox2.Location = new System.Drawing.Point(8, 8);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(288, 148);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "自動ダウンロードの設定";
			// 
			// dateTimePicker
			// 
			this.dateTimePicker.CustomFormat = "H:mm";
			this.dateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Time;
			this.dateTimePicker.Location = new System.Drawing.Point(132, 52);
			this.dateTimePicker.Name = "dateTimePicker";
			this.dateTimePicker.ShowUpDown = true;
			this.dateTimePicker.Size = new System.Drawing.Size(64, 19);
			this.dateTimePicker.TabIndex = 6;
			this.dateTimePicker.ValueChanged += new System.EventHandler(this.dateTimePicker_ValueChanged);
			// 
			// chkAutoDL
			// 
			this.chkAutoDL.Location = new System.Drawing.Point(16, 24);
			this.chkAutoDL.Name = "chkAutoDL";
			this.chkAutoDL.Size = new System.Drawing.Size(256, 24);
			this.chkAutoDL.TabIndex = 3;
			this.chkAutoDL.Text = "設定された時刻で、自動ダウンロードを実行する";
			this.chkAutoDL.CheckStateChanged += new System.EventHandler(this.chkAutoDL_CheckStateChanged);
			this.chkAutoDL.CheckedChanged += new System.EventHandler(this.chkAutoDL_CheckedChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(32, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(89, 12);
			this.label2.TabIndex = 0;
			this.label2.Text = "毎日の実行時刻";
			// 
			// chkNotice
			// 
			this.chkNotice.Location = new System.Drawing.Point(32, 80);
			this.chkNotice.Name = "chkNotice";
			this.chkNotice.Size = new System.Drawing.Size(224, 24);
			this.chkNotice.TabIndex = 4;
			this.chkNotice.Text = "自動ダウンロードを実行する前に通知する";
			this.chkNotice.CheckedChanged += new System.EventHandler(this.chkNotice_CheckedChanged);
			// 
			// chkDLCheck
			// 
			this.chkDLCheck.Location = new System.Drawing.Point(32, 112);
			this.chkDLCheck.Name = "chkDLCheck";
			this.chkDLCheck.Size = new System.Drawing.Size(152, 24);
			this.chkDLCheck.TabIndex = 5;
			this.chkDLCheck.Text = "ダウンロードの制限をかける";
			this.chkDLCheck.CheckedChanged += new System.EventHandler(this.chkDLCheck_CheckedChanged);
			// 
			// cmdOK
			// 
			this.cmdOK.Location = new System.Drawing.Point(128, 368);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.Size = new System.Drawing.Size(75, 24);
			this.cmdOK.TabIndex = 6;
			this.cmdOK.Text = "OK";
			this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
			// 
			// cmdCancel
			// 
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(216, 368);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.Size = new System.Drawing.Size(75, 24);
			this.cmdCancel.TabIndex = 7;
			this.cmdCancel.Text = "キャンセル";
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// cmdEnd
			// 
			this.cmdEnd.Location = new System.Drawing.Point(16, 368);
			this.cmdEnd.Name = "cmdEnd";
			this.cmdEnd.Size = new System.Drawing.Size(75, 24);
			this.cmdEnd.TabIndex = 8;
			this.cmdEnd.Text = "常駐終了";
			this.cmdEnd.Click += new System.EventHandler(this.cmdEnd_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.label1,
																					this.dtpCpt,
																					this.cmbDay,
																					this.cmbDate,
																					this.rdBtnDate,
																					this.rdBtnDay,
																					this.chkNoticeCpt,
																					this.chkAutoCpt});
			this.groupBox1.Location = new System.Drawing.Point(8, 168);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(288, 184);
			this.groupBox1.TabIndex = 9;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "自動最適化の設定";
			// 
			// cmbDay
			// 
			this.cmbDay.Items.AddRange(new object[] {
														"日曜日",
														"月曜日",
														"火曜日",
														"水曜日",
														"木曜日",
														"金曜日",
														"土曜日"});
			this.cmbDay.Location = new System.Drawing.Point(176, 48);
			this.cmbDay.Name = "cmbDay";
			this.cmbDay.Size = new System.Drawing.Size(80, 20);
			this.cmbDay.TabIndex = 6;
			// 
			// cmbDate
			// 
			this.cmbDate.Items.AddRange(new object[] {
														 "１",
														 "２",
														 "３",
														 "４",
														 "５",
														 "６",
														 "７",
														 "８",
														 "９",
														 "１０",
														 "１１",
														 "１２",
														 "１３",
														 "１４",
														 "１５",
														 "１６",
														 "１７",
														 "１８",
														 "１９",
														 "２０",
														 "２１",
														 "２２",
														 "２３",
														 "２４",
														 "２５",
														 "２６",
														 "２７",
														 "２８",
														 "２９",
														 "３０",
														 "３１"});
			this.cmbDate.Location = new System.Drawing.Point(176, 80);
			this.cmbDate.Name = "cmbDate";
			this.cmbDate.Size = new System.Drawing.Size(80, 20);
			this.cmbDate.TabIndex = 5;
			// 
			// rdBtnDate
			// 
			this.rdBtnDate.Location = new System.Drawing.Point(40, 80);
			this.rdBtnDate.Name = "rdBtnDate";
			this.rdBtnDate.Size = new System.Drawing.Size(136, 16);
			this.rdBtnDate.TabIndex = 3;
			this.rdBtnDate.Text = "設定された日付に実行";
			// 
			// rdBtnDay
			// 
			this.rdBtnDay.Location = new System.Drawing.Point(40, 48);
			this.rdBtnDay.Name = "rdBtnDay";
			this.rdBtnDay.Size = new System.Drawing.Size(136, 16);
			this.rdBtnDay.TabIndex = 2;
			this.rdBtnDay.Text = "設定された曜日に実行";
			// 
			// chkNoticeCpt
			// 
			this.chkNoticeCpt.Location = new System.Drawing.Point(32, 152);
			this.chkNoticeCpt.Name = "chkNoticeCpt";
			this.chkNoticeCpt.Size = new System.Drawing.Size(208, 16);
			this.chkNoticeCpt.TabIndex = 1;
			this.chkNoticeCpt.Text = "自動最適化を実行する前に通知する";
			// 
			// chkAutoCpt
			// 
			this.chkAutoCpt.Location = new System.Drawing.Point(16, 24);
			this.chkAutoCpt.Name = "chkAutoCpt";
			this.chkAutoCpt.Size = new System.Drawing.Size(216, 16);
			this.chkAutoCpt.TabIndex = 0;
			this.chkAutoCpt.Text = "設定された周期で、最適化を実行する";
			// 
			// dtpCpt
			// 
			this.dtpCpt.CustomFormat = "H:mm";
			this.dtpCpt.Format = System.Windows.Forms.DateTimePickerFormat.Time;
			this.dtpCpt.Location = new System.Drawing.Point(132, 112);
			this.dtpCpt.Name = "dtpCpt";
			this.dtpCpt.ShowUpDown = true;
			this.dtpCpt.Size = new System.Drawing.Size(64, 19);
			this.dtpCpt.TabIndex = 7;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(32, 120);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(91, 12);
			this.label1.TabIndex = 8;
			this.label1.Text = "最適化実行時刻";
			// 
			// DPfConfig
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(306, 407);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																			  this.groupBox1,
																			  this.cmdOK,
																			  this.groupBox2,
																			  this.cmdCancel,
																			  this.cmdEnd});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "DPfConfig";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "設定";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.DPfConfig_Closing);
			this.Load += new System.EventHandler(this.DPfConfig_Load);
			this.groupBox2.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

#endregion

		#region コントロールイベント

		/// <summary>
		/// [OK]クリックイベント
		/// </summary>
		private void cmdOK_Click(object sender, System.EventArgs e)
		{
			// The flag is cleared on every OK click, before the download check, so it is reset
			// even when saving is refused.
			mMain.AutoDLCancelFlag = false;

			//ダウンロード中
			if(mMain.NowDownloading)
			{
				DSetupMgr.Instance.ShowMessage
					(
					"ダウンロード中は設定を変更出来ません。", 
					DSetupMgr.Instance.AppName + " ダウンローダー", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning
					);
			}
			else
			{
				// The dialog stays open on failure, so the user can retry or cancel.
				if(!SetDLSet())
				{
					DSetupMgr.Instance.ShowMessage
						(
						"データの登録に失敗しました。", 
						DSetupMgr.Instance.AppName + " ダウンローダー", 
						MessageBoxButtons.OK, 
						MessageBoxIcon.Warning
						);
				}
				else
				{
					this.Close();
				}
			}
		}

		/// <summary>
		/// DLフラグ、DL時間を登録する。
		/// </summary>
		private bool SetDLSet()
		{
			// flag becomes true only when today's occurrence of the chosen time has already
			// passed.
			bool flag = false;
			// The picker value is reduced to its time of day, for example 2:00 becomes "02:00:00".
			string time = DFormatDateTime.ToString(dateTimePicker.Value, "HH:mm:ss");
			string lastDate = "";
			
			if(time != "")
			{
				// Today's date is joined with the chosen time. At 10:30, a time of 02:00 gives
				// today 02:00, which is in the past, so today at 02:00:00 is stored as
				// chart_down_last_date. A time of 23:00 is still ahead, so the last date column is
				// left out of the statement and untouched.
				DateTime d = Convert.ToDateTime(DFormatDateTime.ToString(DateTime.Now, "yyyy/MM/dd") + " " + time);
				if(DateTime.Now > d)
				{
					flag = true;
					lastDate = DFormatDateTime.ToString(d, "yyyy/MM/dd") + " " + time;
				}
			}


			// Each checkbox is stored as the string "0" or "1"; GetDLSet reads these same strings
			// back.
			string setFlag="";
			if(!chkAutoDL.Checked)
			{
				setFlag = "0";

			}
			else if(chkAutoDL.Checked)
			{
				setFlag = "1";
			}

			string noticeFlag="";
			if(!chkNotice.Checked)
			{
				noticeFlag = "0";

			}
			else if(chkNotice.Checked)
			{
				noticeFlag = "1";
			}

			string dlCheckFlag="";
			if(!chkDLCheck.Checked)
			{
				dlCheckFlag = "0";

			}
			else if(chkDLCheck.Checked)
			{
				dlCheckFlag = "1";
			}

			using(DDataBaseExecutor execDB = new DDataBaseExecutor(DSetupMgr.Instance.ADOConnectUserMDB()))
			{
				// RecordCheck decides whether row id 0 already exists, and so whether to INSERT or
				// UPDATE.
				string sql = "Select id From ESTABLISHMENT Where id = 0 ";
				DDataBaseExecutor.RECORD_STATUS status = execDB.RecordCheck(sql);
				sql = "";
				if(status == DDataBaseExecutor.RECORD_STATUS.INSERT)
				{
					sql += "INSERT INTO ESTABLISHMENT ("; 
					sql += "id, ";
					// chart_down_last_date is added to both the column list and the value list
					// only when flag is set, keeping the two lists aligned.
					if(flag)
					{
						sql += "chart_down_last_date, ";
					}
					sql += "chart_down_flag, ";
					sql += "chart_down_time, ";
					sql += "chart_down_notice_flag, ";
					sql += "chart_down_check_flag ";
					sql += ") values (";
					sql += "0, ";
					if(flag)
					{
						sql += "'" + lastDate + "', ";
					}
					sql += "'" + setFlag + "', ";
					if(time == "")
					{
						sql += "Null, ";
					}
					else
					{
						sql += "'" + time + "', ";
					}
					sql += "'" + noticeFlag + "', ";
					sql += "'" + dlCheckFlag + "' ";
					sql += ") ";
				}
				else if(status == DDataBaseExecutor.RECORD_STATUS.UPDATE)
				{
					// The UPDATE writes the same columns as the INSERT and is limited to row id 0.
					sql += "Update ESTABLISHMENT Set ";
					if(flag)
					{
						sql += "chart_down_last_date = '" + lastDate + "', ";
					}
					sql += "chart_down_flag = '" + setFlag + "', ";
					if(time == "")
					{
						sql += "chart_down_time = Null, ";
					}
					else
					{
						sql += "chart_down_time = '" + time + "', ";
					}
					sql += "chart_down_notice_flag = '" + noticeFlag + "', ";
					sql += "chart_down_check_flag = '" + dlCheckFlag + "' ";
					sql += "Where id = 0 ";
				}

				execDB.Execute(sql);
				execDB.Close();
			}

			// The method returns true whenever it completes; exceptions from the database calls
			// reach the caller.
			return true;
		}

		/// <summary>
		/// [時間]が「0:00」から「23:59」の表記であるかをチェックする
		/// </summary>
		private bool CheckTime(string time)
		{
			// A string starting with ":" has no hour part and is rejected before parsing.
			if(time.IndexOf(":") == 0)
			{
				return false;
			}

			try
			{
				// Seconds are appended so "H:mm" parses as a full time, for example "2:00" becomes
				// "2:00:00". Only a FormatException is turned into false.
				time += ":00";
				Convert.ToDateTime(time);
			}
			catch(FormatException)
			{
				return false;
			}

			return true;
		}


		/// <summary>
		/// [Cnacel]クリックイベント
		/// </summary>
		private void cmdCancel_Click(object sender, System.EventArgs e)
		{
			// The button's DialogResult is Cancel and it is the form's CancelButton, so Esc also
			// ends here.
			this.Close();
		}

		/// <summary>
		/// [常駐終了]クリックイベント
		/// </summary>
		private void cmdEnd_Click(object sender, System.EventArgs e)
		{
			//ダウンロード中
			if(mMain.NowDownloading)
			{
				DSetupMgr.Instance.ShowMessage
					(
					"ダウンロード中は終了出来ません。", 
					DSetupMgr.Instance.AppName + " ダウンローダー", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning
					);
			}
			else
			{
				// A Cancel answer leaves both the dialog and the main form open.
				DialogResult result = DSetupMgr.Instance.ShowMessage
					(
					"常駐を終了してよろしいですか？", 
					DSetupMgr.Instance.AppName + " ダウンローダー", 
					MessageBoxButtons.OKCancel, 
					MessageBoxIcon.Information
					);

				if(result == DialogResult.Cancel)
				{
					return;
				}
				// The main form is closed before the application-wide exit.
				mMain.Close();
				Application.Exit();
				// Under Mono an Application.Exit inside a modal dialog ends only the dialog's loop, so
				// it is called again once the main loop is idle.
				Application.Idle += delegate { Application.Exit(); };
			}
		}

		/// <summary>
		/// 初回起動時のデータを取得する
		/// </summary>
		private void DPfConfig_Load(object sender, System.EventArgs e)
		{
			//データ取得出来ない場合
			if(!GetDLSet())
			{
				// GetDLSet returns true on every path it completes, so the setup below follows
				// every load that GetDLSet returns from.
				return;
			}
			
			// Setting the controls in GetDLSet fired the change handlers that enable OK, so it is
			// disabled here until the user edits something.
			cmdOK.Enabled			=	false;
			rdBtnDate.Enabled		=	false;
			// The optimization controls get fixed defaults, day mode with the first weekday and
			// first date, and are locked.
			rdBtnDay.Checked		=	true;
			rdBtnDay.Enabled		=	false;
			chkNoticeCpt.Enabled	=	false;
			cmbDate.SelectedIndex	=	0;
			cmbDate.Enabled			=	false;
			cmbDay.SelectedIndex	=	0;
			cmbDay.Enabled			=	false;
			dtpCpt.Enabled			=	false;

			this.Activate();
		}

		/// <summary>
		/// DLフラグ、DL時間を取得する。
		/// </summary>
		private bool GetDLSet()
		{
			// These defaults stand when no row exists or a column is null: an empty flag reads as
			// unchecked, and MinValue is replaced by 2:00 today.
			string dlFlag					=	"";		//ダウンロードフラグ
			DateTime dateTime				=	DateTime.MinValue;		//自動DL実行時間
			string noticeFlag				=	"";		//通知フラグ
			string dlCheckFlag				=	"";		//ダウンロード制限フラグ

			//自動DLフラグと自動DL時間を取得する。
			string sqlSelect = "";
				sqlSelect += "Select ";
				sqlSelect += "chart_down_flag, ";
				sqlSelect += "chart_down_time, ";
				sqlSelect += "chart_down_notice_flag, ";
				sqlSelect += "chart_down_check_flag ";
				sqlSelect += "From ESTABLISHMENT ";
				sqlSelect += "Where id = 0 ";

				try
				{
					using(OleDbConnection conMdb = DSetupMgr.Instance.ADOConnectUserMDB())
					{
						OleDbCommand sqlCMD = conMdb.CreateCommand();
						sqlCMD.CommandText = sqlSelect;
						using( OleDbDataReader sqlDR = sqlCMD.ExecuteReader())
						{
							if(sqlDR.Read())
							{
								if(!sqlDR.IsDBNull(0)){dlFlag = sqlDR.GetString(0);}
								if(!sqlDR.IsDBNull(1)){dateTime = sqlDR.GetDateTime(1);}
								if(!sqlDR.IsDBNull(2)){noticeFlag = sqlDR.GetString(2);}
								if(!sqlDR.IsDBNull(3)){dlCheckFlag = sqlDR.GetString(3);}
							}
							else
							{
								// This value is overwritten below, because dateTime stays MinValue
								// when no row is read.
								dateTimePicker.Value = DateTime.Now;
							}
						}
					}
				}
				catch(OleDbException ex)
				{
					// Database errors go to ErrorExitSystem instead of returning false.
					DSetupMgr.Instance.ErrorExitSystem(ex);
				}


			//DateTime
			if(dateTime == DateTime.MinValue)
			{
				//データが取得出来ない場合
				DateTime now = DateTime.Now;
				// The fallback keeps today's date and sets the time to 2:00:00.
				dateTimePicker.Value = new DateTime(now.Year, now.Month, now.Day, 2, 0, 0, 0);
			}
			else
			{
				dateTimePicker.Value = dateTime;
			}


			//自動DL
			if(dlFlag == "0")
			{
				chkAutoDL.Checked = false;
				this.label2.Enabled = false;
				this.dateTimePicker.Enabled = false;
				this.chkNotice.Enabled = false;
				this.chkDLCheck.Enabled = false;
			}
			else if(dlFlag == "1")
			{
				chkAutoDL.Checked = true;
				this.label2.Enabled = true;
				this.dateTimePicker.Enabled = true;
				this.chkNotice.Enabled = true;
				this.chkDLCheck.Enabled = true;
			}
			else
			{
				chkAutoDL.Checked = false;
				this.label2.Enabled = false;
				this.dateTimePicker.Enabled = false;
				this.chkNotice.Enabled = false;
				this.chkDLCheck.Enabled = false;
			}


			//通知
			if(noticeFlag == "0")
			{
				chkNotice.Checked = false;
			}
			else if(noticeFlag == "1")
			{
				chkNotice.Checked = true;
			}
			else
			{
				chkNotice.Checked = false;
			}

			//ダウンロードチェック
			if(dlCheckFlag == "0")
			{
				chkDLCheck.Checked = false;
			}
			else if(dlCheckFlag == "1")
			{
				chkDLCheck.Checked = true;
			}
			else
			{
				chkDLCheck.Checked = false;
			}
			
			return true;
		}

		#endregion

		private void DPfConfig_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}

		/// <summary>
		/// Keeps the time, label, notice and limit controls enabled only while automatic download
		/// is checked; GetDLSet sets the same states directly.
		/// </summary>
		private void chkAutoDL_CheckStateChanged(object sender, System.EventArgs e)
		{
			if(!chkAutoDL.Checked)
			{
				this.dateTimePicker.Enabled = false;
				this.label2.Enabled = false;
				this.chkNotice.Enabled = false;
				this.chkDLCheck.Enabled = false;
			}
			else if(chkAutoDL.Checked)
			{
				this.dateTimePicker.Enabled = true;
				this.label2.Enabled = true;
				this.chkNotice.Enabled = true;
				this.chkDLCheck.Enabled = true;
			}
		}

		private void chkAutoDL_CheckedChanged(object sender, System.EventArgs e)
		{
			// Every edit to a download control re-enables OK after Load disabled it.
			this.cmdOK.Enabled = true;
		}

		private void dateTimePicker_ValueChanged(object sender, System.EventArgs e)
		{
			this.cmdOK.Enabled = true;
		}

		private void chkNotice_CheckedChanged(object sender, System.EventArgs e)
		{
			this.cmdOK.Enabled = true;
		}

		private void chkDLCheck_CheckedChanged(object sender, System.EventArgs e)
		{
			this.cmdOK.Enabled = true;
		}

		#endregion
	}
}

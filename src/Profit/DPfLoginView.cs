/*
 * Shows a login dialog that checks locally that the user ID and password are each eight letters or
 * digits, then sends both to a login server and, on success, copies the returned account details
 * into the shared system status. CheckUser parses the server reply through the nested DUserInfo,
 * whose properties write straight into this form's static fields, and btnLogin_Click then reads
 * those fields. The ID and password can be remembered in the ESTABLISHMENT table of a local
 * database, with the password encrypted for the current Windows user, and the constructor reloads
 * them. Cancelling ends the whole application.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Net;
using System.Security.Cryptography;
using Downloader.Core;


namespace Downloader.Profit
{
	/// <summary>
	/// ログイン画面クラス
	/// </summary>
	public class DPfLoginView : System.Windows.Forms.Form
	{
		// ●======フィールド======●
		#region
		/// <summary>ユーザーログインクラス（ユーザー認証時の戻り値を保存する）</summary>
		private DUserInfo UserInfo = new DUserInfo();

		/// <summary>
		/// Backing store for DUserInfo: every DUserInfo instance reads and writes these same static
		/// fields, so btnLogin_Click copies whatever the last CheckUser call parsed.
		/// </summary>
		private static string mLoginFlg;				// ログインフラグ
		private static string mGroupID;					// グループID
		private static int mLevel_1;					// ユーザーレベル１
		private static int mLevel_2;					// ユーザーレベル２
		private static string mCompanyCode;				// 企業コード
		private static DateTime mAdmissionDate;			// 入会日
		private static DateTime mLoginDate;				// 最終ログイン日

		private System.Windows.Forms.TextBox txtUserID;
		private System.Windows.Forms.TextBox txtUserPW;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnLogin;
		private System.Windows.Forms.CheckBox chkMemory;
		private System.ComponentModel.Container components = null;
		// end ------------------------
		#endregion
		// ●====コンストラクタ====●
		#region
		/// <summary>
		/// ログイン画面コンストラクタ
		/// </summary>
		public DPfLoginView()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			string dbUserID = GetUserID();
			if(dbUserID != "")
			{
				// Splits at the first comma into ID and password; neither can contain a comma,
				// because CheckStr only lets letters and digits through before SetUserID saves
				// them.
				txtUserID.Text = dbUserID.Substring(0, dbUserID.IndexOf(","));
				txtUserPW.Text = dbUserID.Substring(dbUserID.IndexOf(",") + 1);
				chkMemory.Checked = true;
			}

		}
		#endregion
		// ●====クリーンアップ====●
		#region
		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.txtUserID = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.txtUserPW = new System.Windows.Forms.TextBox();
			this.chkMemory = new System.Windows.Forms.CheckBox();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnLogin = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// txtUserID
			// 
			this.txtUserID.Location = new System.Drawing.Point(136, 25);
			this.txtUserID.MaxLength = 8;
			this.txtUserID.Name = "txtUserID";
			this.txtUserID.Size = new System.Drawing.Size(70, 19);
			this.txtUserID.TabIndex = 0;
			this.txtUserID.Text = "";
			this.txtUserID.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtUserID_KeyPress);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(70, 28);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(60, 15);
			this.label1.TabIndex = 5;
			this.label1.Text = "ユーザーID";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(70, 57);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(60, 15);
			this.label2.TabIndex = 6;
			this.label2.Text = "パスワード";
			// 
			// txtUserPW
			// 
			this.txtUserPW.Location = new System.Drawing.Point(136, 54);
			this.txtUserPW.MaxLength = 8;
			this.txtUserPW.Name = "txtUserPW";
			this.txtUserPW.PasswordChar = '*';
			this.txtUserPW.Size = new System.Drawing.Size(70, 19);
			this.txtUserPW.TabIndex = 1;
			this.txtUserPW.Text = "";
			this.txtUserPW.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtUserPW_KeyPress);
			// 
			// chkMemory
			// 
			this.chkMemory.Location = new System.Drawing.Point(53, 87);
			this.chkMemory.Name = "chkMemory";
			this.chkMemory.Size = new System.Drawing.Size(20, 18);
			this.chkMemory.TabIndex = 2;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(150, 130);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(88, 24);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "キャンセル";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnLogin
			// 
			this.btnLogin.Location = new System.Drawing.Point(46, 130);
			this.btnLogin.Name = "btnLogin";
			this.btnLogin.Size = new System.Drawing.Size(88, 24);
			this.btnLogin.TabIndex = 3;
			this.btnLogin.Text = "ログイン";
			this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(73, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(169, 17);
			this.label3.TabIndex = 7;
			this.label3.Text = "ユーザーID、パスワードを記憶する";
			// 
			// DPfLoginView
			// 
			this.AcceptButton = this.btnLogin;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(292, 173);
			this.ControlBox = false;
			this.Controls.Add(this.label3);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnLogin);
			this.Controls.Add(this.chkMemory);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtUserPW);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.txtUserID);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "DPfLoginView";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ダウンローダーログイン";
			this.ResumeLayout(false);

		}	
		#endregion

		private void btnLogin_Click(object sender, System.EventArgs e)
		{
			//IDチェック
			if(txtUserID.Text.Trim() == "")
			{
				MessageBox.Show("ログインエラー:\nユーザーIDを入力してください",
					Application.ProductName,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				txtUserID.Focus();
				return;
			}				
			//パスワードチェック
			if(txtUserPW.Text.Trim() == "")
			{
				MessageBox.Show("ログインエラー:\nパスワードを入力してください",
					Application.ProductName,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				txtUserPW.Focus();
				return;
			}				
			//ＩＤフォーマットチェック
			if(txtUserID.Text.Length < 8)
			{
				// Because the box has MaxLength 8, this check makes a typed ID exactly eight
				// characters long.
				MessageBox.Show("ログインエラー:\nユーザーIDが不正です",
					Application.ProductName,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				txtUserID.Focus();
				return;
			}
			// Reached only after the length check, so CheckStr never sees an empty string here.
			if(! CheckStr(txtUserID.Text))
			{
				MessageBox.Show("ログインエラー:\nユーザーIDが不正です",
					Application.ProductName,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				txtUserID.Focus();
				return;
			}
			//パスワードフォーマットチェック
			if(txtUserPW.Text.Length < 8)
			{
				MessageBox.Show("ログインエラー:\nパスワードが不正です",
					Application.ProductName,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				txtUserPW.Focus();
				return;
			}
			if(! CheckStr(txtUserPW.Text))
			{
				MessageBox.Show("ログインエラー:\nパスワードが不正です",
					Application.ProductName,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				txtUserPW.Focus();
				return;
			}
			//サーバでチェック
			Cursor.Current = Cursors.WaitCursor;
			// Inputs are locked during the blocking server call and unlocked again only on
			// failure; on success the form closes instead.
			txtUserID.ReadOnly = true;
			txtUserPW.ReadOnly = true;
			// A non-null result means the server answered OK or OK2, and the parsed values now sit
			// in the static fields copied below.
			if(CheckUser(txtUserID.Text, txtUserPW.Text) != null)
			{
				DSystemStatus.Instance.UserID = txtUserID.Text;
				DSystemStatus.Instance.Password = txtUserPW.Text;
				DSystemStatus.Instance.Logined = true;
				DPfSystemStatus systemStatus = DSystemStatus.Instance as DPfSystemStatus;
				systemStatus.LoginFlag = mLoginFlg;					// ログインフラグ
				systemStatus.GroupID = mGroupID;					// グループID
				systemStatus.UserLevel_1 = mLevel_1;				// ユーザーレベル１
				systemStatus.UserLevel_2 = mLevel_2;				// ユーザーレベル２
				systemStatus.CompanyCode = mCompanyCode;			// 企業コード
				systemStatus.AdmissionDate = mAdmissionDate;		// 入会日
				systemStatus.LoginDate = mLoginDate;				// 最終ログイン日

				if(chkMemory.Checked)
				{
					SetUserID(txtUserID.Text, txtUserPW.Text);
				}
				else
				{
					// Nulls are written as DBNull, clearing any ID and password remembered
					// earlier.
					SetUserID(null, null);
				}
				Cursor.Current = Cursors.Default;
				Close();

			}
			else
			{
				txtUserID.ReadOnly = false;
				txtUserPW.ReadOnly = false;
				txtUserPW.Focus();
			}
			Cursor.Current = Cursors.Default;
		}


		//ログインボタンキャンセルボタン押下時
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// Exits the whole program rather than only closing the dialog.
			Close();
			ExitSystem();
			Application.Exit();
		}
		private void ExitSystem()
		{
			DSystemStatus.Instance.ExitSystem();
		}

		//システム終了
		protected void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			ExitSystem();
			Application.Exit();
		}

		//URL取得
		private string GetAspUrl()
		{
			string url = DSystemStatus.Instance.GetLoginUrl();
			// スキームのない URL は暗号化された https で接続する（パスワードを送るため）
			string head = "https://";
			if(url.StartsWith("http://"))
			{
				head = "";
			}
			else if(url.StartsWith("https://"))
			{
				head = "";
			}
			return head + url;

		}
		//ユーザチェック
		private DUserInfo CheckUser(string id, string pw)
		{
			// Shuffled once per call, before the first request; after a WebException,
			// MoveNextLoginUrl decides whether the loop tries again.
			DSystemStatus.Instance.ShuffleLoginUrl();
			while(true)
			{
				try
				{
					DUserInfo user = new DUserInfo();

					string aspUrl = GetAspUrl();
					// ID, password and application version go in the query string; the reply is
					// then read line by line as UTF-8.
					HttpWebRequest req = (HttpWebRequest)WebRequest.Create(aspUrl + "?id=" + id + "&pw=" + pw + "&ver=" + Application.ProductVersion);
					HttpWebResponse res = (HttpWebResponse)req.GetResponse();
					Stream st = res.GetResponseStream();
					System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
					StreamReader sr = new StreamReader(st,enc);
					user.LoginFlg = sr.ReadLine();
					// The first reply line selects the case. OK is followed by five lines (two
					// integer levels, company code and two dates) with the group fixed to default;
					// OK2 puts a group ID line before those five.
					switch(user.LoginFlg)
					{
						case "OK":
							user.GroupID = "default";
							user.Level_1 = System.Convert.ToInt32(sr.ReadLine());
							user.Level_2 = System.Convert.ToInt32(sr.ReadLine());
							user.CompanyCode = sr.ReadLine();
							user.AdmissionDate= DFormatDateTime.ToDateTime(sr.ReadLine());
							user.LoginDate = DFormatDateTime.ToDateTime(sr.ReadLine());
							sr.Close();
							return user;
						case "OK2":
							user.GroupID = sr.ReadLine();
							user.Level_1 = System.Convert.ToInt32(sr.ReadLine());
							user.Level_2 = System.Convert.ToInt32(sr.ReadLine());
							user.CompanyCode = sr.ReadLine();
							user.AdmissionDate= DFormatDateTime.ToDateTime(sr.ReadLine());
							user.LoginDate = DFormatDateTime.ToDateTime(sr.ReadLine());
							sr.Close();
							return user;
						case "NG":
							MessageBox.Show("ログインエラー:\nユーザーIDもしくはパスワードが誤っています",
								Application.ProductName,
								MessageBoxButtons.OK,
								MessageBoxIcon.Warning);
							sr.Close();
							return null;
						// Any other first line, including null from an empty reply, returns null
						// without a message.
						default: break;
					}
					sr.Close();
					return null;
				}
				catch(WebException)
				{
					// When MoveNextLoginUrl returns false the loop sends the request again; when
					// it returns true the error is shown and null is returned.
					if(DSystemStatus.Instance.MoveNextLoginUrl() == false)
					{
						continue;
					}
					MessageBox.Show("ログインエラー:\nサーバーに接続できません",
						Application.ProductName,
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					return null;
				}
			}
		}

		private string GetUserID()
		{
			// Any database error is swallowed and leaves this empty string, which the constructor
			// treats as nothing remembered.
			string returnValue = "";
			string id = "";
			string pw = "";
			try
			{
				using(OleDbConnection userCon = DSystemStatus.Instance.ADOConnectUserMDB())
				{
					OleDbCommand selCmd = userCon.CreateCommand();
					selCmd.CommandText = "SELECT user_id, user_pw FROM ESTABLISHMENT WHERE id = 0";		//問合せ文
					using(OleDbDataReader selDr = selCmd.ExecuteReader()) //データリーダ
					{
						while(selDr.Read())
						{
							// If several rows match, the values of the last row read are kept.
							id = selDr.GetString(0).Trim();
							pw = UnprotectPassword(selDr.GetString(1).Trim());
						}
						returnValue = id + "," + pw;
						selDr.Close();
					}
					userCon.Close();
				}
			}
			catch
			{
			}
			return returnValue;
		}

		private void SetUserID(string id, string pw)
		{
			try
			{
				using(OleDbConnection userCon = DSystemStatus.Instance.ADOConnectUserMDB())
				{
					OleDbCommand selCmd = userCon.CreateCommand();
					// OleDb binds the ? placeholders by position, so the parameters must be added
					// in this order; the names are not used for matching.
					selCmd.CommandText = "UPDATE ESTABLISHMENT SET user_id = ?, user_pw = ? WHERE id = 0";		//問合せ文
					selCmd.Parameters.AddWithValue("@user_id", (object)id ?? DBNull.Value);
					// Only the password is encrypted; the ID is stored as plain text.
					selCmd.Parameters.AddWithValue("@user_pw", pw == null ? (object)DBNull.Value : ProtectPassword(pw));
					selCmd.ExecuteNonQuery();
					userCon.Close();
				}
			}
			catch
			{
			}
		}

		//記憶するパスワードはこのユーザーだけが戻せる形に暗号化する
		private string ProtectPassword(string pw)
		{
			// CurrentUser scope means only the same Windows user can decrypt it; Base64 turns the
			// encrypted bytes into text for the column.
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), null, DataProtectionScope.CurrentUser));
		}

		//記憶したパスワードを戻す（暗号化せずに記憶した以前の値はそのまま使う）
		private string UnprotectPassword(string pw)
		{
			try
			{
				// FormatException comes from text that is not Base64, and CryptographicException
				// from data this user cannot decrypt.
				return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(pw), null, DataProtectionScope.CurrentUser));
			}
			catch(FormatException)
			{
				return pw;
			}
			catch(CryptographicException)
			{
				return pw;
			}
		}

		private bool CheckStr(string s)
			// 英数字チェック
		{
			// Accepts only ASCII 0–9, A–Z and a–z; for example, ab_12345 fails because '_' lies
			// between 'Z' and 'a'. An empty string passes.
			for(int i=0; i <= s.Length-1; i++)
			{
				if(s[i] < '0')
				{
					return false;
				}
				if(s[i] > '9' && s[i] < 'A')
				{
					return false;
				}
				if(s[i] > 'Z' && s[i] < 'a')
				{
					return false;
				}
				if(s[i] > 'z')
				{
					return false;
				}
			}
			return true;
		}

		private void txtUserPW_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// スペースは入力できない
			if(e.KeyChar == ' ')
			{
				// Marking the key handled drops a typed space; pasted spaces are not filtered here
				// but fail CheckStr at login.
				e.Handled = true;
			}
		}

		private void txtUserID_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// スペースは入力できない
			if(e.KeyChar == ' ')
			{
				e.Handled = true;
			}
		}
		//ユーザー入力を一時保存するクラス
		private class DUserInfo
		{
			/// <summary>
			/// Each property reads and writes the outer class's static field, so every DUserInfo
			/// instance, including the UserInfo field, sees the same values.
			/// </summary>
			public string LoginFlg
			{
				set{mLoginFlg = value;} 
				get{return mLoginFlg;} 
			}
			public string GroupID
			{
				set{mGroupID = value;} 
				get{return mGroupID;} 
			}
			public int Level_1
			{
				set{mLevel_1 = value;} 
				get{return mLevel_1;} 
			}
			public int Level_2
			{
				set{mLevel_2 = value;} 
				get{return mLevel_2;} 
			}
			public string CompanyCode
			{
				set{mCompanyCode = value;} 
				get{return mCompanyCode;} 
			}
			public DateTime AdmissionDate
			{
				set{mAdmissionDate = value;} 
				get{return mAdmissionDate;} 
			}
			public DateTime LoginDate
			{
				set{mLoginDate = value;} 
				get{return mLoginDate;} 
			}
		}
	}
}

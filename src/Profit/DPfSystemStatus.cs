/*
 * Supplies the Profit variant's settings to the DSystemStatus base: fixed database paths,
 * per-category window limits and display names, a permission check, and server addresses loaded
 * from the user database. Dealer login details are held as plain properties, and of these only
 * UserLevel_1 is read by the code here. The protected overrides fill base-class state through
 * UserMDBFullPath, ChartMDBFullPath, AddDGIPAddress and AddLoginUrl. The two address loaders query
 * the IP_M table over a connection from ADOConnectUserMDB. Any OleDbException from that query is
 * passed to ErrorExitSystem.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Data.OleDb;
using System.Text;
using Downloader.Core;

namespace Downloader.Profit
{
	/// <summary>
	/// DPfSystemStatus の概要の説明です。
	/// </summary>
	public class DPfSystemStatus : DSystemStatus
	{
		private string mLoginFlag;
		/// <summary>
		/// Bit flags read by UserLevelCheckCategory, where a clear bit grants a category and a set
		/// bit denies it.
		/// </summary>
		private int mUserLevel_1;
		private int mUserLevel_2;
		private string mCompanyCode;
		private DateTime mAdmissionDate;
		private DateTime mLoginDate;

		/// <summary>
		/// A fixed total of 11, separate from the per-category limits in GetMaxOpenCount.
		/// </summary>
		public override int MaxOpenCountTotal
		{get{return 11;}}

		/// <summary>　* ディーラー.ﾛｸﾞｲﾝﾌﾗｸﾞ　プロパティ</summary>
		public string LoginFlag
		{
			get	{return mLoginFlag;}
			set	{mLoginFlag = value;}
		}

		/// <summary>　* ディーラー.利用権限レベル１　プロパティ</summary>
		public int UserLevel_1
		{
			get	{return mUserLevel_1;}
			set	{mUserLevel_1 = value;}
		}

		/// <summary>　* ディーラー.利用権限レベル２　プロパティ</summary>
		public int UserLevel_2
		{
			get	{return mUserLevel_2;}
			set	{mUserLevel_2 = value;}
		}

		/// <summary>　* 業者ｺｰﾄﾞ　プロパティ</summary>
		public string CompanyCode
		{
			get	{return mCompanyCode;}
			set	{mCompanyCode = value;}
		}

		/// <summary>　* ディーラー.入会年月日　プロパティ</summary>
		public DateTime AdmissionDate
		{
			get	{return mAdmissionDate;}
			set	{mAdmissionDate = value;}
		}
		
		/// <summary>　* ディーラー.ﾛｸﾞｲﾝ日時　プロパティ</summary>
		public DateTime LoginDate
		{
			get	{return mLoginDate;}
			set	{mLoginDate = value;}
		}

		public DPfSystemStatus() : base(true,true)
		{
		}

		/// <summary>　* USER.MDBパス設定 </summary>
		public override string UserMDBSetupPath
		{
			get
			{
				return Application.StartupPath + @"\user.mdb";
			}
		}

		/// <summary>　* CHART.MDBパス設定 </summary>
		public override string ChartMDBSetupPath
		{
			get
			{
				return Application.StartupPath + @"\chart.mdb";
			}
		}

		/// <summary>　* フォーム属性-最大起動数取得 </summary>
		public override int GetMaxOpenCount(DConstFormStatus.CATEGORY category)
		{
			// PRICELIST and CHART allow 6 windows each, KEHAI_ALL allows 3, KEHAI_SELECT allows 9,
			// and VIEWCHART and every unlisted category allow 1.
			int ret = 0;
			switch (category)
			{
				case DConstFormStatus.CATEGORY.PRICELIST://相場表
					ret = 6;
					break;
				case DConstFormStatus.CATEGORY.CHART:	  //チャート表示
					ret = 6;
					break;
				case DConstFormStatus.CATEGORY.VIEWCHART:	  //ビューチャート表示
					ret = 1;
					break;
				case DConstFormStatus.CATEGORY.KEHAI_ALL:	  //3本気配値(全限月)
					ret = 3;
					break;
				case DConstFormStatus.CATEGORY.KEHAI_SELECT:	  //3本気配値(個別)
					ret = 9;
					break;

				default:
					ret = 1;
					break;
			}
			return ret;
		}

		/// <summary>　* フォーム属性-用途文字列取得 </summary>
		public override string GetCategoryName(DConstFormStatus.CATEGORY category)
		{
			// A category with no case here, such as TICKER, keeps this initial value.
			string ret = "";
			switch (category)
			{
				case DConstFormStatus.CATEGORY.PRICELIST://相場表
					ret = @"相場表";
					break;
				case DConstFormStatus.CATEGORY.SNAPSHOT://スナップショット
					ret = @"スナップショット";
					break;
				case DConstFormStatus.CATEGORY.NEWS:	  //ニュース表示
					ret = @"ニュース";
					break;
				case DConstFormStatus.CATEGORY.MARKET:	  //市況表示
					ret = @"市況";
					break;
				case DConstFormStatus.CATEGORY.CHART:	  //チャート表示
					ret = @"チャート";
					break;
				case DConstFormStatus.CATEGORY.WEATHER:	  //天気図表示
					ret = @"天気図";
					break;
				case DConstFormStatus.CATEGORY.INFORMATIONWEB:	  //情報表示
					ret = @"情報";
					break;
				case DConstFormStatus.CATEGORY.HelpWeb:	  //ヘルプ
					ret = @"ヘルプ";
					break;
				case DConstFormStatus.CATEGORY.VIEWCHART:	  //ビューチャート表示
					ret = @"ビューチャート";
					break;
				case DConstFormStatus.CATEGORY.KEHAI_ALL:	  //3本気配値(全限月)
					ret = @"3本気配値(全限月)";
					break;
				case DConstFormStatus.CATEGORY.KEHAI_SELECT:	  //3本気配値(個別)
					ret = @"3本気配値(個別)";
					break;

			}
			return ret;
		}

		/// <summary>　* ユーザー権限チェック/カテゴリ </summary>
		public bool UserLevelCheckCategory(DConstFormStatus.CATEGORY category)
		{
			// Each listed category tests one bit of UserLevel_1 and returns true only when that
			// bit is 0. For example, with UserLevel_1 = 0x42, PRICELIST (0x40) and CHART (0x02)
			// are denied, while SNAPSHOT (0x01) is allowed.
			bool ret = false;
			switch (category)
			{
				case DConstFormStatus.CATEGORY.PRICELIST://相場表
					if (((UserLevel_1 & 0x40) >> 6 ) == 0 )
					{
						ret = true;
					}
					break;
				case DConstFormStatus.CATEGORY.SNAPSHOT://スナップショット
					if (((UserLevel_1 & 0x01) >> 0 ) == 0 )
					{
						ret = true;
					}
					break;
				case DConstFormStatus.CATEGORY.NEWS:	  //ニュース表示
					if (((UserLevel_1 & 0x80) >> 7 ) == 0 )
					{
						ret = true;
					}
					break;
				case DConstFormStatus.CATEGORY.MARKET:	  //市況表示
					if (((UserLevel_1 & 0x100) >> 8 ) == 0 )
					{
						ret = true;
					}
					break;
				case DConstFormStatus.CATEGORY.CHART:	  //チャート表示
					if (((UserLevel_1 & 0x02) >> 1 ) == 0 )
					{
						ret = true;
					}
					break;
				case DConstFormStatus.CATEGORY.WEATHER:	  //天気図表示
					if (((UserLevel_1 & 0x10) >> 4 ) == 0 )
					{
						ret = true;
					}
					break;
				case DConstFormStatus.CATEGORY.INFORMATION:	  //情報表示
					if (((UserLevel_1 & 0x20) >> 5 ) == 0 )
					{
						ret = true;
					}
					break;
				case DConstFormStatus.CATEGORY.TICKER:	  //ダウ平均
					if (((UserLevel_1 & 0x800) >> 11 ) == 0 )
					{
						ret = true;
					}
					break;

				// Categories without a permission bit, including INFORMATIONWEB and VIEWCHART, are
				// always allowed.
				default:
					ret = true;
					break;
			}
			return ret;
		}

		/// <summary>　* 確認画面_USER.MDBパス設定 </summary>
		protected override void SetUserMDBFullPath()
		{
			string setPath = Application.UserAppDataPath.Substring(0,Application.UserAppDataPath.Length-4) + ".0.0";
			UserMDBFullPath = setPath + @"\user.mdb";
			// The folder Application.UserAppDataPath points to is removed only when the rewritten
			// path differs from it. When they already match, the folder holding user.mdb is kept.
			if(setPath != Application.UserAppDataPath)
			{
				Directory.Delete(Application.UserAppDataPath);
			}
		}

		/// <summary>　* 確認画面_CHART.MDBパス設定 </summary>
		protected override void SetChartMDBFullPath()
		{
			// Unlike the user database, the chart database is read straight from the startup
			// folder.
			ChartMDBFullPath = Application.StartupPath + @"\chart.mdb" ;
		}

		/// <summary>　* DG-PC接続用URL取得 </summary>
		protected override bool SetDGIPAddress()
		{
			// Becomes true once at least one row yields an address and is added. It stays false
			// when no rows match or every row is skipped.
			bool ret = false;

			// ADODB接続を作ります
			try
			{
                using (System.Data.OleDb.OleDbConnection adoCon = this.ADOConnectUserMDB())
                {
                    // server_type '0' rows are the DG-PC addresses. Rows with a nonzero
                    // delete_time count as deleted and are left out.
                    System.Data.OleDb.OleDbCommand adoCmd = adoCon.CreateCommand();
                    // 該当レコード抽出 
                    adoCmd.CommandText = "Select ip_adress "
                                       + "From IP_M "
                                       + "Where server_type = '0'"
                                       + " And (delete_time Is null Or delete_time = 0)";

                    using (System.Data.OleDb.OleDbDataReader adoDr = adoCmd.ExecuteReader())
                    {
                        while (adoDr.Read())
                        {
                            // A null ip_adress is skipped, as the login URL query below does.
                            if (adoDr.IsDBNull(0))
                            {
                                continue;
                            }
                            // Each value has the form host[:port[:source]]. For example,
                            // "host:8080:g" gives port 8080 and GENEX, while "host" alone gives
                            // port 80 and NONE.
                            string wIpAddress = adoDr.GetString(0).Trim();

                            // IPアドレスの分割
                            string[] wIpPort = wIpAddress.Split(new char[] { ':' });

                            if (wIpPort.Length >= 1)
                            {
                                // IPアドレス格納
                                try
                                {
                                    string wIp = "";		// IPアドレス
                                    int wPort = 80;			// ポート番号
                                    wIp = wIpPort[0];

                                    if (wIpPort.Length >= 2)
                                    {
                                        // A port that is not numeric throws FormatException, which
                                        // is caught below, so only that row is skipped.
                                        wPort = Convert.ToInt32(wIpPort[1]);
                                    }

                                    DConstFormStatus.DATA_BENDER wBender = DConstFormStatus.DATA_BENDER.NONE;
                                    if (wIpPort.Length >= 3)
                                    {
                                        // Only "j", "g" and "r" map to a data source. Any other
                                        // third part leaves NONE.
                                        switch (wIpPort[2].Trim())
                                        {
                                            case "j":
                                                wBender = DConstFormStatus.DATA_BENDER.Jiji;
                                                break;
                                            case "g":
                                                wBender = DConstFormStatus.DATA_BENDER.GENEX;
                                                break;
                                            case "r":
                                                wBender = DConstFormStatus.DATA_BENDER.REUTERS;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                    DSystemStatus.DIPAddress ipaddress = new DSystemStatus.DIPAddress(wIp, wPort);
                                    // Addresses are added in the order the reader returns them.
                                    // Each address is stored together with its data source.
                                    this.AddDGIPAddress(ipaddress, wBender);

                                    ret = true;
                                }
                                catch (IndexOutOfRangeException)
                                {
                                    //無視
                                }
                                catch (FormatException)
                                {
                                    //無視
                                }
                            }
                        }
                    }
                }
			}
			catch(OleDbException exp)
			{
				// An OleDbException does not reset ret, so rows already added before the failure
				// still count.
				this.ErrorExitSystem(exp);
			}
			return ret;
		}

		/// <summary>　* GK-PC接続用URL取得 </summary>
		protected override bool SetLoginUrl()
		{
			bool ret = false;
			// ADODB接続を作ります

			try
			{
                using (System.Data.OleDb.OleDbConnection adoCon = this.ADOConnectUserMDB())
                {
                    // server_type '1' rows are the GK-PC login URLs, with the same delete_time
                    // filter as SetDGIPAddress.
                    System.Data.OleDb.OleDbCommand adoCmd = adoCon.CreateCommand();
                    // 該当レコード抽出 
                    adoCmd.CommandText = "SELECT ip_adress "
                                       + "FROM IP_M WHERE server_type = '1'"
                                       + " And (delete_time Is null Or delete_time = 0)";

                    using (System.Data.OleDb.OleDbDataReader adoDr = adoCmd.ExecuteReader())
                    {
                        while (adoDr.Read())
                        {
                            // Unlike the DG-PC addresses, each value is passed to AddLoginUrl as
                            // stored, without trimming or splitting on ':'.
                            if (!adoDr.IsDBNull(0))
                            {
                                //GK-PC接続用URL設定を追加
                                this.AddLoginUrl(adoDr.GetString(0));
                                ret = true;
                            }
                        }
                    }
                }
			}
			catch(OleDbException exp)
			{
				this.ErrorExitSystem(exp);
			}
			return ret;
		}
	}
}

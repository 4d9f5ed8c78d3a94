namespace Downloader.Core
{
    /// <summary>
    /// DConstFormStatus の概要の説明です。
    /// </summary>
    public sealed class DConstFormStatus
    {
        /// <summary>
        /// MDI、SDI区別用enum型
        /// MDIは親子形式でウインドウを複数開く形態
        /// SDIは単一ウインドウ上で切り替えていく表示方法
        /// </summary>
        public enum DI_TYPE
        {
            Sdi = 0,
            Mdi
        }

        /// <summary>
        /// ID管理用enum型
        /// </summary>
        public enum FormId
        {
            /// <summary>
            /// SideBarの項目が開かれていない状態 constant[-1]
            /// </summary>
            SB1SUBMENU = -1,

            /// <summary>
            /// SideBarの項目 constant[0]
            /// 同階層のFormはいくつでも起動できる
            /// </summary>
            Sb1 = 0,

            ////////////////////////最新開アプリケーション///////////////////////////

            // 収支管理(Profit)
            PROFIT_MAIN = 100,
            /// <summary>
            /// Values follow on from 100 in declaration order, so inserting an entry in the middle
            /// shifts every later ID; add new ones at the end of the group.
            /// </summary>
            PROFIT_PL_ZARABA,
            PROFIT_PL_ITAYOSE,
            PROFIT_PL_OPTION,
            PROFIT_PL_NAVERAGE,
            PROFIT_PL_KAIGAI,
            PROFIT_NEWS,
            PROFIT_MARKET,
            PROFIT_CHART_NORMAL,
            PROFIT_CHART_UNSEQUENCE,
            PROFIT_CHART_LIFEBAR,
            PROFIT_CHART_SAYA,
            PROFIT_CHART_TENKAWA,
            PROFIT_CHART_SEASON,
            PROFIT_VIEW_CHART,
            PROFIT_SNAP_SHOT_LIST,
            PROFIT_SNAP_SHOT_PORTFOLIO,
            PROFIT_WEATHER,
            PROFIT_INFORMATION,
            PROFIT_HELP,
            PROFIT_PL_GENBUTSU,
            PROFIT_PL_GENBUTSU_KAIGAI,
            PROFIT_PL_YEN,
			/// <summary>
			/// The profit group must stay below 300 so its IDs do not run into PROFIT_TICKER.
			/// </summary>
			PROFIT_KEHAI,

            //収支管理ティッカー
            PROFIT_TICKER = 300,

            ///////////////////////最新開アプリケーション-終///////////////////////////

            //癌細胞マスター(Cancer)
            CANCER_MAIN = 900,
            /// <summary>
            /// The cancer group numbers upward from 900 in declaration order.
            /// </summary>
            CANCER_PL_ZARABA,
            CANCER_PL_SUBMENU,
            CANCER_NEWS,
            CANCER_CHART
        }

        /// <summary>
        /// VIEW形式管理用enum型
        /// </summary>
        public enum VIEW_TYPE
        {
            /// <summary>
            /// 特殊フォーム
            /// </summary>
            OTHER = 0,

            /// <summary>
            /// サブメニューフォーム
            /// </summary>
            SUBMENU,

            /// <summary>
            /// 通常のフォーム
            /// </summary>
            NOMAL,

            /// <summary>
            /// ティッカー
            /// </summary>
            TICKER,            

            /// <summary>
            /// 存在をしないもの
            /// </summary>
            HIDE
        }

        /// <summary>
        /// カテゴリー
        /// </summary>
        public enum CATEGORY
        {
            /// <summary>
            /// NONE is 0 and ORDER is explicitly 1; the rest follow in sequence, so new categories
            /// belong at the end to keep stored values stable.
            /// </summary>
            NONE,
            ORDER = 1,		//発注
            SNAPSHOT,		//スナップショット
            PRICELIST,		//プライスリスト
            CHART,			//チャート
            NEWS,			//ニュース
            PRICELISTINFOWEB,	//プライスリスト情報ブラウザ
            TRADEGUIDEWEB,	//取引ガイドブラウザ
            INFORMATIONWEB,	//情報ブラウザ
            HelpWeb,		//ヘルプブラウザ
            MARKET,			//マーケットウォッチ
            MARKET_DETAILS,	//マーケット詳細
            WEATHER,		//マーケット気象情報
            INFORMATION,	//情報
            TICKER,			//ティッカー
            NEWS_BODY,		//ニュース本文
            MARKET_BODY,	//マーケットレポート
            VIEWCHART,		//閲覧用チャート
            KEHAI,			//気配
            KEHAI_ALL,		//全気配
            KEHAI_SELECT	//選択気配
        }

        /// <summary>
        /// データベンダーの種類
        /// </summary>
        public enum DATA_BENDER
        {
            /// <summary>
            /// NONE is 0, so a default or unset vendor value reads as NONE.
            /// </summary>
            NONE,
            Jiji,
            GENEX,
            REUTERS
        }

        /// <summary>
        /// サーバータイプ
        /// </summary>
        public enum SERVER_TYPE
        {
            /// <summary>
            /// DATA_GATEWAY is 0, so an unset server type defaults to the gateway.
            /// </summary>
            DATA_GATEWAY,  // データゲートウェイ
            WEB_SERVICE    // webサービス
        }

		//インスタンスの生成をしない
        private DConstFormStatus() { }
	}
	
}

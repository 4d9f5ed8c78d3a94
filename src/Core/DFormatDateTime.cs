/*
 * Converts between DateTime values and fixed text layouts. ToString looks the requested pattern up
 * in a Hashtable, built on the first call and kept in SharedState.FormatTable, to get a case
 * number; it then assembles the text from separately formatted parts. A null or unregistered
 * pattern throws FormatException. ToDate, ToTime and ToDateTime work the other way: the length of
 * the input string selects the parse layout, and any other length throws FormatException.
 */
using System;
using System.Collections;

namespace Downloader.Core
{
	/// <summary>
	/// DFormatDateTime の概要の説明です。
	/// </summary>
	public sealed class DFormatDateTime
	{
		//インスタンスの作成は行わない
		private DFormatDateTime()
		{}

		/// <summary>
		///		日付データを指定されたフォーマットに沿った文字列に変換
		///		渡されたフォーマットに対応した文字列を返す。
		///		対応していないフォーマットが渡された場合は例外を発生させる
		/// </summary>
		/// <param name="dt">
		///		システムフォーマットに依存した日付、時刻データ
		///		渡しやすいように構造体にしました
		/// </param>
		/// <param name="fmt">
		///		対応させたいフォーマット文字列
		/// </param>
		/// <returns>指定されたフォーマットに沿った日時文字列</returns>
		public static string ToString(DateTime dt, string fmt)
		{
			//高速化のために辞書型オブジェクトにフォーマット文字列を登録する
			if (SharedState.FormatTable == null)
			{
				//文字列フォーマットの生成
				const string  YMDHMS   = "yyyy/MM/dd HH:mm:ss";
				// The keys are matched exactly, including case: "yyyy/MM/dd" is found, but
				// "YYYY/MM/DD" throws FormatException.
				const string  YMDHMS1  = "yyyyMMdd HHmmss";
				const string  YMDHM    = "yyyy/MM/dd HH:mm";
				const string  YMD      = "yyyy/MM/dd";
				const string  YMD1     = "yyyy/M/d";
				const string  YMD2     = "yyyy/M/";
				const string  YMD3     = "yyyy/M/d H:mm";
				const string  YMD4     = "yy/MM/dd";
				const string  Y2MM     = "yy/MM";
				const string  YYYYMMDD = "yyyy年MM月dd日";
				const string  MMDD     = "MM/dd";
				const string  MMDD1    = "M/d";
				const string  HMS      = "HH:mm:ss";
				const string  HM       = "HH:mm";
				const string  HM1      = "H:mm";
				const string  MMDDHM   = "MM/dd HH:mm";
				const string  MMDDHN   = "MM/dd HH:nn";
				const string  YMDHNS   = "yyyy/mm/dd hh:nn:ss";

				//Hashtableのメモリを予め確保する
				//無駄なメモリを消費することを防ぐために、ロードファクタは0.5を指定
				Hashtable hfmt = new Hashtable(38, 0.5f);

				//Hashtableにパラメータを登録
				hfmt.Add(YMDHMS , 0);
				// Each value is the case number used by the switch below, so a new format needs
				// both an entry here and a matching case; adding a duplicate key would make Add
				// throw.
				hfmt.Add(YMDHMS1, 1);
				hfmt.Add(YMDHM  , 2);
				hfmt.Add(YMD    , 3);
				hfmt.Add(YMD1   , 4);
				hfmt.Add(YMD2   , 5);
				hfmt.Add(YMD3   ,6);
				hfmt.Add(YMD4   , 7);
				hfmt.Add(Y2MM   , 8);
				hfmt.Add(YYYYMMDD, 9);
				hfmt.Add(MMDD   , 10);
				hfmt.Add(MMDD1  , 11);
				hfmt.Add(HMS    , 12);
				hfmt.Add(HM     , 13);
				hfmt.Add(HM1    , 14);
				hfmt.Add(MMDDHM , 15);
				hfmt.Add(MMDDHN , 16);
				hfmt.Add(YMDHNS, 17);

				// The table is published only after it is fully filled, so later calls skip
				// building it.
				SharedState.FormatTable = hfmt;
			}

			//返却するための文字列
			string retStr = "";

			//登録されていないフォーマットの場合は例外を発生させる
			object index = (fmt != null) ? SharedState.FormatTable[fmt] : null;
			// A null fmt and a pattern that is not registered both end up here as a null index.
			if (index == null)
			{
				throw new FormatException("渡されたフォーマット形式をサポートしていません");
			}

			//文字列フォーマットをインデックスに変換し、処理を移込む
			switch((int)index)
			{
					//"yyyy/MM/dd hh:mm:ss";
				case 0:
					// Separators are added as literal strings rather than inside format patterns,
					// so the culture's date and time separators are never used; the year comes
					// unpadded from dt.Year, while MM, dd, HH, mm and ss give two digits each,
					// e.g. 9:05:03 as "09:05:03".
					retStr = dt.Year.ToString() + "/" + dt.ToString("MM") + "/" + dt.ToString("dd")
						+ " " + dt.ToString("HH") + ":" + dt.ToString("mm") + ":" + dt.ToString("ss");
					break;

					//"yyyyMMdd hhmmss";
				case 1:
					retStr = dt.Year.ToString() + dt.ToString("MM") + dt.ToString("dd") + " " 
						+ dt.ToString("HH") + dt.ToString("mm") + dt.ToString("ss");
					break;

					// "yyyy/MM/dd hh:mm";
				case 2:
					retStr = dt.Year.ToString() + "/" + dt.ToString("MM") + "/" + dt.ToString("dd") + " "
						+ dt.ToString("HH") + ":" + dt.ToString("mm");
					break;

					//"yyyy/MM/dd";
				case 3:
					retStr = dt.Year.ToString() + "/" + dt.ToString("MM") + "/" + dt.ToString("dd");
					break;

					//"yyyy/M/d";
				case 4:
					// "%M", "%d" and "%H" are the month, day and hour numbers without leading zeros;
					// a lone "M", "d" or "H" would be read as a standard pattern.
					retStr = dt.Year.ToString() + "/" + dt.ToString("%M") + "/" + dt.ToString("%d");
					break;

					//"yyyy/M/";
				case 5:
					retStr = dt.Year.ToString() + "/" + dt.ToString("%M") + "/";
					break;

					//"yyyy/M/d H:mm";
				case 6:
					// The hour has no leading zero but the minutes do, so 9:05 becomes "9:05".
					retStr = dt.Year.ToString() + "/" + dt.ToString("%M") + "/" + dt.ToString("%d") + " "
						+ dt.ToString("%H") + ":" + dt.ToString("mm");
					break;

					//"yy/MM/dd";
				case 7:
					// Characters at positions 2–3 of the year string are the last two digits of a
					// four-digit year, giving the "yy" part.
					retStr = dt.Year.ToString().Substring(2,2) + "/" + dt.ToString("MM") + "/" + dt.ToString("dd");
					break;

					//"yy/MM";
				case 8:
					retStr = dt.Year.ToString().Substring(2,2) + "/" + dt.ToString("MM");
					break;

					//"yyyy年mm月dd日";
				case 9:
					// The kanji are plain string literals, so only the numbers depend on dt.
					retStr = dt.Year.ToString() + "年" + dt.ToString("MM") + "月" + dt.ToString("dd") + "日";
					break;

					//"MM/dd";
				case 10:
					retStr = dt.ToString("MM") + "/" + dt.ToString("dd");
					break;

					//"M/d";
				case 11:
					// Month 3, day 7 gives "3/7", whereas case 10 gives "03/07".
					retStr = dt.ToString("%M") + "/" + dt.ToString("%d");
					break;

					//"HH:mm:ss";
				case 12:
					retStr = dt.ToString("HH") + ":" + dt.ToString("mm") + ":" + dt.ToString("ss");
					break;

					//"HH:mm";
				case 13:
					retStr = dt.ToString("HH") + ":" + dt.ToString("mm");
					break;

					//"H:mm";
				case 14:
					// Hour 14 gives "14:mm", while hour 9 gives "9:mm" without padding.
					retStr = dt.ToString("%H") + ":" + dt.ToString("mm");
					break;

					//"MM/dd HH:mm"
				case 15:
					retStr = dt.ToString("MM") + "/" + dt.ToString("dd") + " " + dt.ToString("HH") + ":"
						+ dt.ToString("mm");
					break;

					//"MM/dd HH:nn"
				case 16:
					retStr = dt.ToString("MM") + "/" + dt.ToString("dd") + " " + dt.ToString("HH") + ":"
						+ dt.ToString("mm");
					break;

					//"yyyy/mm/dd hh:nn:ss"
				case 17:
					retStr = dt.Year.ToString() + "/" + dt.ToString("MM") + "/" + dt.ToString("dd") + " "
						+ dt.ToString("HH") + ":" + dt.ToString("mm") + ":" + dt.ToString("ss");
					break;

					//それ以外
				default:
					//未知のフォーマットに一致した場合は例外を発生させる
					throw new FormatException("渡されたフォーマット形式をサポートしていません");
			}

			// Each supported case sets retStr, and unknown indexes throw before this line.
			return retStr;
		}

		/// <summary>
		/// 渡された文字列を指定されたフォーマットの文字列へ変換
		///
		/// yyyyMMdd → YYYY/MM/dd
		/// yyyyMM → YYYY/MM/01
		/// それ以外の場合は例外を発生させます
		/// </summary>
		/// <param name="val">変換される文字列</param>
		/// <returns>YYYY/MM/dd形式の文字列</returns>
		public static DateTime ToDate(string val)
		{
			string retStr = "";
			
			// Only 8-character "yyyyMMdd" and 6-character "yyyyMM" inputs are accepted; the digits
			// are not checked here but by the parse at the end.
			if(val.Length == 8)
			{
				retStr = val.Substring(0,4) + "/" + val.Substring(4,2) + "/" + val.Substring(6,2);
			}
			else if(val.Length == 6)
			{
				// A year and month input gets day "01", so "yyyyMM" yields the first day of that
				// month.
				retStr = val.Substring(0,4) + "/" + val.Substring(4,2) + "/01"; 
			}
			else
			{
				throw new FormatException("形式をサポートしていません");
			}
			// Convert.ToDateTime parses the slash-separated text under the current culture's rules
			// and throws FormatException for invalid parts such as month 13.
			return System.Convert.ToDateTime(retStr);
		}

		/// <summary>
		/// 渡された文字列を指定して、時刻文字列に変換する
		/// </summary>
		/// <param name="val">変換前文字列</param>
		/// <returns>HH:mm:ss形式の文字列</returns>
		public static DateTime ToTime(string val)
		{
			string retStr = "";
			
			// Only 6-character "HHmmss" input is accepted; it is rebuilt as "HH:mm:ss" before
			// parsing.
			if(val.Length == 6)
			{
				retStr = val.Substring(0,2) + ":" + val.Substring(2,2) + ":" + val.Substring(4,2); 
			}
			else
			{
				throw new FormatException("形式をサポートしていません");
			}
			// A time-only string parsed this way gets the current date as its date part.
			return System.Convert.ToDateTime(retStr);
		}

        /// <summary>
        /// 渡された文字列を指定して、日時型に変換する
        /// </summary>
        /// <param name="val">変換前文字列</param>
        /// <returns>HH:mm:ss形式の文字列</returns>
        public static DateTime ToDateTime(string val)
        {
            try
            {
                // Surrounding spaces are trimmed first, so the length checks apply to the trimmed
                // text.
                val = val.Trim();
                // Length 14 is all digits, "yyyyMMddHHmmss", with fields at offsets 0, 4, 6, 8, 10
                // and 12.
                if (val.Length == 14)
                {
                    return new DateTime(System.Convert.ToInt32(val.Substring(0, 4)), System.Convert.ToInt32(val.Substring(4, 2)), System.Convert.ToInt32(val.Substring(6, 2)),
                                        System.Convert.ToInt32(val.Substring(8, 2)), System.Convert.ToInt32(val.Substring(10, 2)), System.Convert.ToInt32(val.Substring(12, 2)));
                }
                else if (val.Length == 18)
                {
                    // Length 18 reads the date at 0, 5 and 8 and the time at 10, 13 and 16,
                    // matching "yyyy/MM/ddHH:mm:ss"; the separator characters are skipped, not
                    // checked.
                    return new DateTime(System.Convert.ToInt32(val.Substring(0, 4)), System.Convert.ToInt32(val.Substring(5, 2)), System.Convert.ToInt32(val.Substring(8, 2)),
                                        System.Convert.ToInt32(val.Substring(10, 2)), System.Convert.ToInt32(val.Substring(13, 2)), System.Convert.ToInt32(val.Substring(16, 2)));
                }
                else if (val.Length == 19)
                {
                    // Length 19 is "yyyy/MM/dd HH:mm:ss", with fields at offsets 0, 5, 8, 11, 14
                    // and 17.
                    return new DateTime(System.Convert.ToInt32(val.Substring(0, 4)), System.Convert.ToInt32(val.Substring(5, 2)), System.Convert.ToInt32(val.Substring(8, 2)),
                                        System.Convert.ToInt32(val.Substring(11, 2)), System.Convert.ToInt32(val.Substring(14, 2)), System.Convert.ToInt32(val.Substring(17, 2)));
                }
                else
                {
                    throw new FormatException("形式をサポートしていません");
                }
            }
            catch
            {
                // Any failure, such as non-digit text or an out-of-range field in the DateTime
                // constructor, is rethrown as a FormatException, so callers see one exception type
                // but not the original cause.
                throw new FormatException("形式をサポートしていません");
            }
        }
	}//end class DFormatDateTime
}

/*
 * Checks DFormatDateTime's formatting and parsing and DTimerChecker's interval counting in the
 * test process itself, since none of these calls needs the program's folder; each expected value
 * is written out as literal text or a built DateTime.
 */
using System;
using Downloader.Core;
using Xunit;

namespace Downloader.Tests
{
	/// <summary>The library calls that need no program around them run in the test process.</summary>
	public class CoreTests
	{
		/// <summary>
		/// Month 3, day 5, hour 4, minute 7 and second 9 all differ, so the output shows which
		/// field each token gives, and the single-digit values show padding: "M/d" gives "3/5",
		/// while "MM/dd" gives "03/05".
		/// </summary>
		private static readonly DateTime At = new DateTime(2024, 3, 5, 4, 7, 9);

		/// <summary>
		/// In "yyyy/mm/dd hh:nn:ss", lowercase mm is expected to give the month and nn the minutes,
		/// while in "MM/dd HH:mm" mm gives the minutes.
		/// </summary>
		[Theory]
		[InlineData("yyyy/MM/dd HH:mm:ss", "2024/03/05 04:07:09")]
		[InlineData("yyyy/mm/dd hh:nn:ss", "2024/03/05 04:07:09")]
		[InlineData("yyyyMMdd HHmmss", "20240305 040709")]
		[InlineData("yyyy/MM/dd HH:mm", "2024/03/05 04:07")]
		[InlineData("yyyy/MM/dd", "2024/03/05")]
		[InlineData("yyyy/M/d", "2024/3/5")]
		[InlineData("yyyy/M/", "2024/3/")]
		[InlineData("yyyy/M/d H:mm", "2024/3/5 4:07")]
		[InlineData("yy/MM/dd", "24/03/05")]
		[InlineData("yy/MM", "24/03")]
		[InlineData("yyyy年MM月dd日", "2024年03月05日")]
		[InlineData("MM/dd", "03/05")]
		[InlineData("M/d", "3/5")]
		[InlineData("HH:mm:ss", "04:07:09")]
		[InlineData("HH:mm", "04:07")]
		[InlineData("H:mm", "4:07")]
		[InlineData("MM/dd HH:mm", "03/05 04:07")]
		[InlineData("MM/dd HH:nn", "03/05 04:07")]
		public void ToStringGivesEachFormat(string format, string expected)
		{
			Assert.Equal(expected, DFormatDateTime.ToString(At, format));
		}

		[Fact]
		public void ParsesTheDateAndTimeForms()
		{
			Assert.Equal(new DateTime(2024, 3, 5), DFormatDateTime.ToDate("20240305"));
			Assert.Equal(new DateTime(2024, 3, 1), DFormatDateTime.ToDate("202403"));
			Assert.Equal(DateTime.Today.AddHours(14).AddMinutes(7).AddSeconds(9), DFormatDateTime.ToTime("140709"));
			Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), DFormatDateTime.ToDateTime("20240305140709"));
			// The date and time may run together with no space, and spaces around the text are
			// accepted.
			Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), DFormatDateTime.ToDateTime("2024/03/0514:07:09"));
			Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), DFormatDateTime.ToDateTime(" 2024/03/05 14:07:09 "));
		}

		[Fact]
		public void UnsupportedFormsThrowFormatException()
		{
			Assert.Throws<FormatException>(() => DFormatDateTime.ToString(At, "yyyy-MM-dd"));
			Assert.Throws<FormatException>(() => DFormatDateTime.ToString(At, null));
			Assert.Throws<FormatException>(() => DFormatDateTime.ToString(At, "YYYY/MM/DD"));
			Assert.Throws<FormatException>(() => DFormatDateTime.ToDate("2024035"));
			Assert.Throws<FormatException>(() => DFormatDateTime.ToTime("1407"));
			Assert.Throws<FormatException>(() => DFormatDateTime.ToDateTime("2024030514070"));
			// The length is right here but month 13 is not, and this must also fail as a
			// FormatException.
			Assert.Throws<FormatException>(() => DFormatDateTime.ToDateTime("20241305140709"));
			Assert.Throws<FormatException>(() => DFormatDateTime.ToDateTime(null));
		}

		[Fact]
		public void TimerCheckerReportsTheIntervalOnceReached()
		{
			DTimerChecker checker = new DTimerChecker(1000);
			Assert.False(checker.OnTimer(300));
			checker.Enabled = true;
			// With a 1000 interval and 300 a tick, the fourth call is the first to reach it
			// (1200), and the two calls after it report false again.
			bool[] calls = { checker.OnTimer(300), checker.OnTimer(300), checker.OnTimer(300), checker.OnTimer(300), checker.OnTimer(300), checker.OnTimer(300) };
			Assert.Equal(new[] { false, false, false, true, false, false }, calls);
			checker.Enabled = true;
			Assert.True(checker.OnTimer(1000));
			Assert.True(checker.OnTimer(1000));
			Assert.True(new DTimerChecker(0) { Enabled = true }.OnTimer(1));
		}
	}
}

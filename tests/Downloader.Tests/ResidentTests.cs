/*
 * Exercises the resident program after a silent -s login: the settings dialog and the values it
 * stores in ESTABLISHMENT, scheduled and tray-started downloads, database compaction from the
 * command line and from the tray, and the four named events. Resident queues the login and then a
 * step that only waits, so later steps start on a resident program whose timer_chk has stopped.
 * The Settings query flattens the stored download settings into one string for comparison.
 * Compaction messages are compared by their first line only. Every test goes on only when
 * Child.Spawn returns false.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Downloader.Profit;
using Xunit;

namespace Downloader.Tests
{
	public class ResidentTests
	{
		private const string Ask = "ダウンロードを開始してよろしいですか？";
		/// <summary>
		/// Three flags (auto download, notice, check), then the time and the last date, with '-'
		/// for a null; so '110 00:00:00 ...' means auto download on, notice on and check off.
		/// </summary>
		private const string Settings = "SELECT IFNULL(chart_down_flag, '-') || IFNULL(chart_down_notice_flag, '-') || IFNULL(chart_down_check_flag, '-') || ' ' || IFNULL(chart_down_time, '-') || ' ' || IFNULL(chart_down_last_date, '-') FROM ESTABLISHMENT";
		private const string CompactAsk = "データベースの最適化を開始してよろしいですか？";
		private const string Compacted = "データベースの最適化が終了しました。";
		private const string CompactDate = "SELECT IFNULL(compact_last_date, '') FROM ESTABLISHMENT WHERE id = 0";

		/// <summary>Logs in with -s, then takes the steps on the resident program.</summary>
		private static Session Resident(Session session)
		{
			// The empty step holds the queue until the program is resident and timer_chk is off.
			return session.Then<DPfLoginView>(form =>
			{
				Session.Type(form, "txtUserID", "user0001");
				Session.Type(form, "txtUserPW", "pass0001");
				Session.Click(form, "btnLogin");
			}).Then(() => Session.Resident() != null && !((Timer)Session.Field(Session.Resident(), "timer_chk")).Enabled, () => { });
		}

		/// <summary>
		/// The picker gets today plus the hour and minute; only the time part shows up in Settings.
		/// </summary>
		private static void Set(DPfConfig form, bool autoDownload, bool notice, int hour, int minute)
		{
			((CheckBox)form.Controls.Find("chkAutoDL", true)[0]).Checked = autoDownload;
			((CheckBox)form.Controls.Find("chkNotice", true)[0]).Checked = notice;
			((DateTimePicker)form.Controls.Find("dateTimePicker", true)[0]).Value = DateTime.Today.AddHours(hour).AddMinutes(minute);
		}

		[Fact]
		public void SettingsDialogLoadsAndStoresTheSettings()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// With ESTABLISHMENT emptied, the dialog shows its defaults: 2:00, auto download
				// off, and OK disabled at first.
				Session.Execute(Session.UserMdb, "DELETE FROM ESTABLISHMENT");
				string today = DateTime.Today.ToString("yyyy/MM/dd");
				string[] stored = new string[3];
				Resident(session)
					.Then(() => true, () => Session.ClickMenu("設定"))
					.Then<DPfConfig>(form =>
					{
						Assert.Equal("2:00", ((DateTimePicker)form.Controls.Find("dateTimePicker", true)[0]).Value.ToString("H:mm"));
						Assert.False(((CheckBox)form.Controls.Find("chkAutoDL", true)[0]).Checked);
						Assert.False(form.Controls.Find("cmdOK", true)[0].Enabled);
						// Auto download and notice on at 0:00 is stored as "110 00:00:00 <today>
						// 00:00:00".
						Set(form, true, true, 0, 0);
						Session.Click(form, "cmdOK");
					})
					.Then(() => Session.Shown<DPfConfig>() == null, () =>
					{
						stored[0] = Session.Value(Session.UserMdb, Settings);
						Session.ClickMenu("設定");
					})
					.Then<DPfConfig>(form =>
					{
						Assert.True(((CheckBox)form.Controls.Find("chkNotice", true)[0]).Checked);
						// Both off at 23:59 is stored as "000 23:59:00 <today> 00:00:00".
						Set(form, false, false, 23, 59);
						Session.Click(form, "cmdOK");
					})
					.Then(() => Session.Shown<DPfConfig>() == null, () =>
					{
						stored[1] = Session.Value(Session.UserMdb, Settings);
						Session.ClickMenu("設定");
					})
					.Then<DPfConfig>(form =>
					{
						Set(form, true, false, 5, 0);
						// Cancel stores nothing, so stored[2] must match stored[1].
						Session.Click(form, "cmdCancel");
					})
					.Then(() => Session.Shown<DPfConfig>() == null, () =>
					{
						stored[2] = Session.Value(Session.UserMdb, Settings);
						// With NowDownloading set, OK is refused with a message and the dialog
						// stays open; the step after that message clears the flag and closes the
						// dialog with cmdEnd.
						Session.Resident().NowDownloading = true;
						Session.ClickMenu("設定");
					})
					.Then<DPfConfig>(form =>
					{
						Set(form, true, true, 1, 0);
						Session.Click(form, "cmdOK");
					})
					.AfterMessage("ダウンロード中は設定を変更出来ません。", () =>
					{
						Session.Resident().NowDownloading = false;
						Session.Click(Session.Shown<DPfConfig>(), "cmdEnd");
					});
				// The question that ends residence is answered OK, and its text is the last
				// message expected.
				session.Answer("常駐を終了してよろしいですか？", DialogResult.OK);
				session.Run("-s");
				Assert.Equal("110 00:00:00 " + today + " 00:00:00", stored[0]);
				Assert.Equal("000 23:59:00 " + today + " 00:00:00", stored[1]);
				Assert.Equal(stored[1], stored[2]);
				Assert.Equal(new[] { "ダウンロード中は設定を変更出来ません。", "常駐を終了してよろしいですか？" }, session.Messages);
			}
		}

		[Fact]
		public void ScheduledDownloadAsksAndRunsOnItsOwn()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// Auto download is due at 00:00:00 with notice on, so the scheduled run asks
				// first; check flag 0 leaves the limit off.
				Session.Execute(Session.UserMdb, "UPDATE ESTABLISHMENT SET chart_down_flag = '1', chart_down_time = '00:00:00', chart_down_notice_flag = '1', chart_down_check_flag = '0'");
				session.Answer(Ask, DialogResult.Yes);
				// Exits once the 12 rows are in and the resident program no longer reports a
				// download.
				Resident(session).Then(() => Session.Rows() == 12 && !Session.Resident().NowDownloading, Application.Exit);
				session.Run("-s");
				Assert.Equal(new[] { Ask }, session.Messages);
				// Only the date part of the last download date is compared, and it must be today's
				// date.
				Assert.Equal(DateTime.Today.ToString("yyyy/MM/dd"), Session.Value(Session.UserMdb, "SELECT substr(chart_down_last_date, 1, 10) FROM ESTABLISHMENT"));
			}
		}

		[Fact]
		public void TrayDownloadsRunAgainInOneSessionAndSettingsSaveAfter()
		{
			if (Child.Spawn(this)) return;
			string data = Session.CopyData();
			using (Session session = new Session(data))
			{
				session.Answer(Ask, DialogResult.Yes).Answer(Ask, DialogResult.Yes);
				// A finished download has cmdCancel disabled; that and the 12 rows mark the end of
				// the first run.
				Resident(session).Then(() => true, () => Session.ClickMenu("ダウンロード"))
					.Then(() => Session.Rows() == 12 && !Session.Shown<DPfDownload>().Controls.Find("cmdCancel", true)[0].Enabled, () =>
					{
						Session.Click(Session.Shown<DPfDownload>(), "cmdClose");
						// Two new rows for 2026/12/04 bring the second, tray-started run to 14.
						File.WriteAllText(Path.Combine(data, "D20261204.txt"), "1301,20261204,1,1,1,1,1\n7203,20261204,1,1,1,1,1\n");
					})
					.Then(() => Session.Shown<DPfDownload>() == null, Session.DoubleClickTray)
					.Then(() => Session.Rows() == 14 && !Session.Shown<DPfDownload>().Controls.Find("cmdCancel", true)[0].Enabled, () => Session.ClickMenu("設定"))
					.Then<DPfConfig>(form =>
					{
						// Settings saved after two downloads in one session must still be stored,
						// so Settings starts with "11".
						Set(form, true, true, 1, 0);
						Session.Click(form, "cmdOK");
					})
					.Then(() => Session.Shown<DPfConfig>() == null, Application.Exit);
				session.Run("-s");
				Assert.Equal(new[] { Ask, Ask }, session.Messages);
				Assert.StartsWith("11", Session.Value(Session.UserMdb, Settings));
			}
			Directory.Delete(data, true);
		}

		[Fact]
		public void TrayDoubleClickAsksAndNoEnds()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// Answering No to the question registers nothing.
				session.Answer(Ask, DialogResult.No);
				Resident(session).Then(() => true, Session.DoubleClickTray);
				session.Run("-s");
				Assert.Equal(new[] { Ask }, session.Messages);
				Assert.Equal(0, Session.Rows());
			}
		}

		[Fact]
		public void CompactionRewritesTheChartDatabase()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				Session.FillPrices();
				// 5000 rows of stock 'X' are inserted, then every row but those of '1301' is
				// deleted; the freed space lets compaction shrink the file.
				Session.Execute(Session.ChartMdb, "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 5000) INSERT INTO FOUR_PRICE SELECT 'X', i, 1, 1, 1, 1, 1 FROM n");
				Session.Execute(Session.ChartMdb, "DELETE FROM FOUR_PRICE WHERE stock_code <> '1301'");
				long size = new FileInfo(Session.ChartMdb).Length;
				session.Answer(CompactAsk, DialogResult.Yes).Run("-ecm");
				// The texts are cut at their first line break before they are compared.
				Assert.Equal(new[] { CompactAsk, Compacted }, session.Messages.Select(m => m.Split('\n')[0]));
				Assert.True(new FileInfo(Session.ChartMdb).Length < size);
				// The eight '1301' rows from FillPrices must survive compaction.
				Assert.Equal(8, Session.Rows());
				Assert.StartsWith(DateTime.Today.ToString("yyyy/MM/dd"), Session.Value(Session.UserMdb, CompactDate));
			}
		}

		[Fact]
		public void CompactionRefusedEndsWithoutCompacting()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				session.Answer(CompactAsk, DialogResult.No).Run("-ecm");
				Assert.Equal(new[] { CompactAsk }, session.Messages.Select(m => m.Split('\n')[0]));
				// IFNULL makes a compact date that was never set read as empty.
				Assert.Equal("", Session.Value(Session.UserMdb, CompactDate));
			}
		}

		[Fact]
		public void AutomaticCompactionAsksNothing()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// An -eca run compacts without any message box and still records the date.
				session.Run("-eca");
				Assert.Empty(session.Messages);
				Assert.NotEqual("", Session.Value(Session.UserMdb, CompactDate));
			}
		}

		[Fact]
		public void TrayMenuCompactionStaysResident()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				bool resident = false;
				session.Answer(CompactAsk, DialogResult.Yes);
				Resident(session).Then(() => true, () => Session.ClickMenu("最適化"))
					.AfterMessage(Compacted, () =>
					{
						// Checked at the completion message, before Application.Exit: the program
						// must still be resident.
						resident = Session.Resident() != null;
						Application.Exit();
					});
				session.Run("-s");
				Assert.True(resident);
				Assert.NotEqual("", Session.Value(Session.UserMdb, CompactDate));
			}
		}

		[Fact]
		public void NamedEventsStartDownloadsAndCompactions()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// Check flag 0 lets the download from the auto-start event register all 12 rows.
				Session.Execute(Session.UserMdb, "UPDATE ESTABLISHMENT SET chart_down_check_flag = '0'");
				// Each block posts one of the named semaphores that the Session constructor
				// unlinked, in a fresh session: auto download, download, compaction, then auto
				// compaction.
				Resident(session).Then(() => true, () => Session.Signal("Profit_Downloader_Auto_Start_Event"));
				session.Run("-s");
				Assert.Empty(session.Messages);
				Assert.Equal(12, Session.Rows());
			}
			using (Session session = new Session())
			{
				session.Answer(Ask, DialogResult.No);
				// Unlike the auto event, the plain start event asks first; here it gets No.
				Resident(session).Then(() => true, () => Session.Signal("Profit_Downloader_Start_Event"));
				session.Run("-s");
				Assert.Equal(new[] { Ask }, session.Messages);
			}
			using (Session session = new Session())
			{
				session.Answer(CompactAsk, DialogResult.Yes);
				Resident(session).Then(() => true, () => Session.Signal("Profit_Compact_Start_Event"));
				session.Run("-s");
				Assert.Equal(new[] { CompactAsk, Compacted }, session.Messages.Select(m => m.Split('\n')[0]));
			}
			using (Session session = new Session())
			{
				// The auto compaction event shows no message and still records the compact date.
				Resident(session).Then(() => true, () => Session.Signal("Profit_Compact_Auto_Start_Event"));
				session.Run("-s");
				Assert.Empty(session.Messages);
				Assert.NotEqual("", Session.Value(Session.UserMdb, CompactDate));
			}
		}
	}
}

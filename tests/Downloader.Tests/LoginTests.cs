/*
 * Drives the login dialog and the resident tray program through Session. Steps type into the text
 * boxes, click buttons and tray menu items, and wait for the resident DPfMain to appear. The tests
 * then check the message boxes shown, the fields that DSystemStatus.Instance holds after login,
 * what ESTABLISHMENT keeps of a remembered user, and the bytes a plain TCP listener receives.
 * Without -s, a successful login shows a message about staying in the taskbar; with -s it shows
 * none. Every test goes on only when Child.Spawn returns false.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Downloader.Core;
using Downloader.Profit;
using Xunit;

namespace Downloader.Tests
{
	public class LoginTests
	{
		/// <summary>
		/// Returned as an action so it can be queued through Then, which takes it as a DPfLoginView
		/// step, or called on a form already found.
		/// </summary>
		private static Action<DPfLoginView> LogIn(string id, string password)
		{
			return form =>
			{
				Session.Type(form, "txtUserID", id);
				Session.Type(form, "txtUserPW", password);
				Session.Click(form, "btnLogin");
			};
		}

		[Fact]
		public void ListedUserLogsInAndStaysResident()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				bool resident = false;
				// The resident check runs before Application.Exit, while the resident window still
				// exists.
				session.Then(LogIn("user0002", "pass0002"))
					.Then(() => Session.Resident() != null, () =>
					{
						DPfMain main = Session.Resident();
						// The program counts as resident only when its tray icon is visible and
						// its private timer is enabled.
						resident = main.IconVisible && ((Timer)Session.Field(main, "timer")).Enabled;
						Application.Exit();
					});
				session.Run();
				Assert.Equal(new[] { "ダウンローダをタスクバーに常駐させます。" }, session.Messages);
				Assert.True(resident);
				// The values below are what the login stored for user0002.
				DPfSystemStatus status = (DPfSystemStatus)DSystemStatus.Instance;
				Assert.True(status.Logined);
				Assert.Equal("user0002", status.UserID);
				Assert.Equal("OK2", status.LoginFlag);
				Assert.Equal("G01", status.GroupID);
				Assert.Equal(72, status.UserLevel_1);
				Assert.Equal(1, status.UserLevel_2);
				Assert.Equal("C0002", status.CompanyCode);
				Assert.Equal(new DateTime(2021, 5, 1, 9, 0, 0), status.AdmissionDate);
				Assert.Equal(new DateTime(2026, 11, 30, 18, 0, 0), status.LoginDate);
			}
		}

		[Fact]
		public void DialogChecksTheInputAndTheServer()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// a second login URL that nobody answers: both are tried before giving up
				Session.Execute(Session.UserMdb, "INSERT INTO IP_M (ip_adress, server_type) VALUES ('127.0.0.1:1/login', '1')");
				// Attempt i runs after i message boxes, so the first runs at once and each later
				// one runs after the previous error.
				string[][] attempts =
				{
					new[] { "", "" }, new[] { "user0001", "" }, new[] { "user001", "pass0001" }, new[] { "user_001", "pass0001" },
					new[] { "user0001", "pass001" }, new[] { "user0001", "pass 001" }, new[] { "user0001", "pass9999" }, new[] { "user0001", "pass0001" }
				};
				for (int i = 0; i < attempts.Length; i++)
				{
					string[] attempt = attempts[i];
					bool last = i == attempts.Length - 1;
					session.AfterMessages(i, () =>
					{
						if (last)
						{
							// Only the last attempt, which has the right password, stops the
							// server first, so it fails with the connection error instead of
							// logging in.
							session.Server.Dispose();
						}
						LogIn(attempt[0], attempt[1])(Session.Shown<DPfLoginView>());
					});
				}
				// The ninth step cancels the dialog after the eighth error, which ends the run
				// without a login.
				session.AfterMessages(attempts.Length, () => Session.Click(Session.Shown<DPfLoginView>(), "btnCancel"));
				session.Run();
				// In order: an empty ID, an empty password, a seven-character ID and an ID with an
				// underscore, a seven-character password and a password with a space, a wrong
				// password, and the right one against a stopped server.
				Assert.Equal(new[]
				{
					"ログインエラー:\nユーザーIDを入力してください", "ログインエラー:\nパスワードを入力してください",
					"ログインエラー:\nユーザーIDが不正です", "ログインエラー:\nユーザーIDが不正です",
					"ログインエラー:\nパスワードが不正です", "ログインエラー:\nパスワードが不正です",
					"ログインエラー:\nユーザーIDもしくはパスワードが誤っています", "ログインエラー:\nサーバーに接続できません"
				}, session.Messages);
				Assert.False(DSystemStatus.Instance.Logined);
			}
		}

		[Fact]
		public void LoginUrlWithoutSchemeIsReachedOverHttps()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// a listener that keeps the first bytes of each connection, then closes it
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				// The stored address has no scheme; port 0 had the system pick a free port.
				Session.Execute(Session.UserMdb, "UPDATE IP_M SET ip_adress = ? WHERE server_type = '1'", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/login");
				StringBuilder received = new StringBuilder();
				// The thread runs in the background, so its endless accept loop does not keep the
				// process alive; it reads once per connection, at most 4096 bytes.
				new System.Threading.Thread(() =>
				{
					while (true)
					{
						using (TcpClient client = listener.AcceptTcpClient())
						{
							byte[] buffer = new byte[4096];
							int read = client.GetStream().Read(buffer, 0, buffer.Length);
							lock (received) received.Append(Encoding.ASCII.GetString(buffer, 0, read));
						}
					}
				}) { IsBackground = true }.Start();
				// The listener closes every connection, so the login can only fail, with one error
				// box, and the dialog is then cancelled.
				session.Then(LogIn("user0001", "pass0001")).AfterMessages(1, () => Session.Click(Session.Shown<DPfLoginView>(), "btnCancel"));
				session.Run("-s");
				Assert.Equal(new[] { "ログインエラー:\nサーバーに接続できません" }, session.Messages);
				lock (received)
				{
					Assert.StartsWith("\u0016", received.ToString());		// a TLS handshake
					// The password must not appear in the bytes the listener receives.
					Assert.DoesNotContain("pass0001", received.ToString());
				}
			}
		}

		[Fact]
		public void RememberedUserIsFilledInOnTheNextStart()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// Checking chkMemory before login makes the program keep the user in
				// ESTABLISHMENT.
				session.Then<DPfLoginView>(form =>
					{
						((CheckBox)form.Controls.Find("chkMemory", true)[0]).Checked = true;
						LogIn("user0001", "pass0001")(form);
					})
					.Then(() => Session.Resident() != null, Application.Exit);
				session.Run("-s");
				Assert.Equal("user0001", Session.Value(Session.UserMdb, "SELECT user_id FROM ESTABLISHMENT WHERE id = 0"));
				// the password is kept encrypted, and filled in as typed on the next start
				Assert.DoesNotContain("pass0001", Session.Value(Session.UserMdb, "SELECT user_pw FROM ESTABLISHMENT WHERE id = 0"));

				// Steps queued after the first Run are taken during the next body; During shows
				// only the login dialog, with no resident program.
				session.Then<DPfLoginView>(form =>
				{
					CheckBox memory = (CheckBox)form.Controls.Find("chkMemory", true)[0];
					Assert.True(memory.Checked);
					Assert.Equal("user0001", form.Controls.Find("txtUserID", true)[0].Text);
					Assert.Equal("pass0001", form.Controls.Find("txtUserPW", true)[0].Text);
					// Unchecking before login clears both stored columns to empty text.
					memory.Checked = false;
					Session.Click(form, "btnLogin");
				});
				session.During(() => new DPfLoginView().ShowDialog());
				Assert.Equal("", Session.Value(Session.UserMdb, "SELECT user_id FROM ESTABLISHMENT WHERE id = 0"));
				Assert.Equal("", Session.Value(Session.UserMdb, "SELECT user_pw FROM ESTABLISHMENT WHERE id = 0"));
			}
		}

		[Fact]
		public void CancelEndsTheProgram()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				session.Then<DPfLoginView>(form => Session.Click(form, "btnCancel"));
				session.Run();
				Assert.Empty(session.Messages);
				Assert.Null(Session.Resident());
				Assert.False(DSystemStatus.Instance.Logined);
			}
		}

		[Fact]
		public void SilentStartStaysResidentWithoutTheMessage()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				session.Then(LogIn("user0001", "pass0001")).Then(() => Session.Resident() != null, Application.Exit);
				// -s suppresses the taskbar message that ListedUserLogsInAndStaysResident sees.
				session.Run("-s");
				Assert.Empty(session.Messages);
				Assert.True(DSystemStatus.Instance.Logined);
			}
		}

		[Fact]
		public void TrayExitAsksFirst()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				const string ask = "ダウンローダーを終了してよろしいですか？";
				bool keptAfterCancel = false;
				// FindIndex takes the first matching answer, so the first exit question gets
				// Cancel and the second gets OK.
				session.Answer(ask, DialogResult.Cancel).Answer(ask, DialogResult.OK)
					.Then(LogIn("user0001", "pass0001"))
					.Then(() => Session.Resident() != null, () => Session.ClickMenu("終了"))
					.AfterMessages(1, () =>
					{
						// Checked after the cancelled question: the program must still be
						// resident, and the second click then ends it.
						keptAfterCancel = Session.Resident() != null;
						Session.ClickMenu("終了");
					});
				session.Run("-s");
				Assert.True(keptAfterCancel);
				Assert.Equal(new[] { ask, ask }, session.Messages);
			}
		}
	}
}

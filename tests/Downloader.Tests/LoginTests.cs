using System;
using System.Linq;
using System.Windows.Forms;
using Downloader.Core;
using Downloader.Profit;
using Xunit;

namespace Downloader.Tests
{
	public class LoginTests
	{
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
				session.Then(LogIn("user0002", "pass0002"))
					.Then(() => Session.Resident() != null, () =>
					{
						DPfMain main = Session.Resident();
						resident = main.IconVisible && ((Timer)Session.Field(main, "timer")).Enabled;
						Application.Exit();
					});
				session.Run();
				Assert.Equal(new[] { "ダウンローダをタスクバーに常駐させます。" }, session.Messages);
				Assert.True(resident);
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
	}
}

/*
 * Logs the user out of the form by unmounting drives, releasing the server token, blanking saved
 * settings and resetting the login controls; it also disposes the form's components.
 */
using System.Windows.Forms;
using Remote_Drive_Manager.API;

namespace Remote_Drive_Manager;

public partial class Main : Form
{
	private void LogOutIt()
	{
		try
		{
			// Any exception from the unmount call is swallowed, so logout always goes on to
			// release the token.
			DiskMountControlFile(UnMountIt: true, Program.ClientProfile.asusid);
		}
		catch
		{
		}
		try
		{
			// A failure here is logged and the clearing steps below still run.
			try
			{
				string text = API.ApiProxy.releaseToken(Program.ClientProfile, inSAPIData);
				Program.log.WriteLog("releaseToken: " + text);
			}
			catch (System.Exception ex)
			{
				Program.log.WriteLog("releaseToken: " + ex.Message);
			}
			// Empty strings overwrite the stored values; the keys themselves are kept.
			SetRegistryKey("USID", "");
			SetRegistryKey("USPD", "");
			SetRegistryKey("SGR", "");
			textBox_Password.Text = "";
			textBox_userID.Text = "";
			checkBox_PjSpace.Checked = false;
			checkBox_Collaboration.Checked = false;
			checkBox_MySyncFolder.Checked = false;
			checkBox_MyCollectionx.Checked = false;
			SetRegistryKey("AutoMount", "");
			isLogout = true;
			button_Back.Enabled = false;
			button_Login.Enabled = true;
			isloginfinish = false;
		}
		catch
		{
		}
	}

	protected override void Dispose(bool disposing)
	{
		// Components are released only on explicit disposal, not during finalization.
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}
}

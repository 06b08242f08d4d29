using System;
using System.Drawing;
using System.Windows.Forms;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Asks for the credentials sent to the key transfer manager. After OK, username, password and
	/// domain hold what was typed.
	/// </summary>
	public class CredDlg : Form
	{
		public string username;
		public string password;
		public string domain;

		private TextBox userBox		= new TextBox();
		private TextBox passwordBox	= new TextBox();
		private TextBox domainBox	= new TextBox();
		private Button okButton		= new Button();
		private Button cancelButton	= new Button();

		public CredDlg(string username, string domain)
		{
			Text			= "Key Transfer Manager";
			Name			= "CredDlg";
			FormBorderStyle	= FormBorderStyle.FixedDialog;
			ClientSize		= new Size(300, 130);
			// Like an edit control, the boxes show a name read from a NUL-padded buffer up to its
			// first NUL.
			AddField("User name:", userBox, "userBox", username.Split('\0')[0], 10);
			AddField("Password:", passwordBox, "passwordBox", "", 40);
			AddField("Domain:", domainBox, "domainBox", domain.Split('\0')[0], 70);
			passwordBox.UseSystemPasswordChar = true;

			okButton.Text			= "OK";
			okButton.Name			= "okButton";
			okButton.DialogResult	= DialogResult.OK;
			okButton.Location		= new Point(130, 100);
			okButton.Click			+= new EventHandler(OkClick);
			cancelButton.Text			= "Cancel";
			cancelButton.Name			= "cancelButton";
			cancelButton.DialogResult	= DialogResult.Cancel;
			cancelButton.Location		= new Point(215, 100);
			Controls.Add(okButton);
			Controls.Add(cancelButton);
			AcceptButton = okButton;
			CancelButton = cancelButton;
		}

		private void AddField(string label, TextBox box, string name, string text, int top)
		{
			Label caption = new Label();
			caption.Text		= label;
			caption.Location	= new Point(10, top + 3);
			caption.AutoSize	= true;
			box.Name		= name;
			box.Text		= text;
			box.Location	= new Point(90, top);
			box.Width		= 200;
			Controls.Add(caption);
			Controls.Add(box);
		}

		private void OkClick(object sender, EventArgs e)
		{
			username	= userBox.Text;
			password	= passwordBox.Text;
			domain		= domainBox.Text;
		}
	}
}

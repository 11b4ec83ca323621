/*
 * Shows one of two faces of a modal sign-in dialog, chosen once when it is built: a signed-in user
 * sees their name and email with a Logout button, anyone else gets email and password fields with
 * a Login button. The single button and message label serve both modes, and Enter presses
 * whichever button is shown. A login ends the dialog with OK only after the plug-in version check
 * and the credential check both pass.
 */
using System;
using System.Windows.Forms;

using Fendelor.Plugin.Services;

namespace Fendelor.Plugin.Views
{
    /// <summary>
    /// Modal dialog that signs a user in to the Fendelor service, or, when a user is signed in,
    /// shows who and offers to log out.
    /// </summary>
    public class Login : Form
    {
        private string appName;
        private TextBox email = new TextBox { Name = "email", Width = 260 };
        private TextBox password = new TextBox { Name = "password", Width = 260, UseSystemPasswordChar = true };
        private Label message = new Label { Name = "message", AutoSize = true };
        private Button button = new Button { AutoSize = true };

        /// <param name="appName">App whose plug-in version is checked before a login.</param>
        /// <param name="email">Fills the email field when not null.</param>
        /// <param name="password">Fills the password field when not null.</param>
        public Login(string appName, string email, string password)
        {
            this.appName = appName;
            Text = "Fendelor";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterScreen;
            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            Controls.Add(panel);

            // The mode is fixed here; logging in or out does not rebuild the controls, so the
            // dialog must be opened again to show the other mode.
            if (LoginServices.HasToken())
            {
                message.Text = "Signed in as " + LoginServices.GetCurrentUserName() + " (" + LoginServices.GetCurrentEmail() + ")";
                button.Name = button.Text = "Logout";
                button.Click += Logout_Click;
                panel.Controls.AddRange(new Control[] { message, button });
            }
            else
            {
                // The passed email and password fill the fields only in this mode; when a user is
                // signed in they are ignored.
                this.email.Text = email ?? "";
                this.password.Text = password ?? "";
                button.Name = button.Text = "Login";
                button.Click += Login_Click;
                panel.Controls.AddRange(new Control[] { new Label { Text = "Email", AutoSize = true }, this.email,
                    new Label { Text = "Password", AutoSize = true }, this.password, message, button });
            }
            AcceptButton = button;
        }

        private void Login_Click(object sender, EventArgs e)
        {
            // The version check comes first, so LoginServices.Login is not called at all for an
            // out-of-date plug-in.
            if (!LoginServices.IsPluginCurrentVersion(appName))
            {
                message.Text = "This plug-in is out of date. Please update it to log in.";
            }
            else if (LoginServices.Login(email.Text, password.Text))
            {
                // Setting DialogResult closes the modal dialog and makes ShowDialog return OK.
                DialogResult = DialogResult.OK;
            }
            else
            {
                message.Text = "Wrong email or password.";
            }
        }

        private void Logout_Click(object sender, EventArgs e)
        {
            // Close sets no result, so ShowDialog returns Cancel, the same as when the user simply
            // dismisses the dialog.
            LoginServices.LogOff();
            Close();
        }
    }
}

/*
 * Shows the single injected login form as a modal dialog owned by a temporary, minimized, top-most
 * window. While the form is open, later callers do not open it again. Instead they poll the form's
 * Waiting flag every 500 ms and then return the form's DialogResult.
 */
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalroLia.Features.Authentication
{
    public class LoginFormService
    {
        private bool _loginFormAlreadyLoaded;
        private readonly LoginForm _loginForm;

        public LoginFormService(LoginForm loginForm)
        {
            _loginForm = loginForm;
        }

        public async Task<DialogResult> Show()
        {
            if (_loginFormAlreadyLoaded)
            {
                while (_loginForm.Waiting)
                {
                    await Task.Delay(500);
                }

                return _loginForm.DialogResult;
            }

            _loginFormAlreadyLoaded = true;
            using var ownerForm = new Form()
            {
                TopMost = true,
                WindowState = FormWindowState.Minimized
            };

            var result = _loginForm.ShowDialog(ownerForm);
            _loginFormAlreadyLoaded = false;

            return result;
        }
    }
}

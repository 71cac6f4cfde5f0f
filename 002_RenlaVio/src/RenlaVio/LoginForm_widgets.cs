/*
 * Button handlers: Login runs LoginAction, and Cancel closes the form only while it is visible.
 */
using Prilatix;

namespace RenlaVio
{
	public partial class LoginForm
	{
		private void LoginCommand_Executed(object senderx, System.EventArgs ex)
		{
			LoginAction();
		}

		private void CancelCommand_Executed(object senderx, System.EventArgs ex)
		{
			if(Visible)
				Close();
		}

	}
}

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Window message ids, as Message.Msg carries them.
	/// </summary>
	public sealed class WindowsMessages
	{
		private WindowsMessages()
		{
		}

		/// <summary>
		/// The WM_ values of winuser.h. REFLECT (WM_USER + 0x1C00) is or-ed onto a parent's
		/// notification when WinForms hands it back to the child control, e.g. REFLECT | HSCROLL
		/// is 0x2114.
		/// </summary>
		public enum WM
		{
			NOTIFY = 0x004E,
			HSCROLL = 0x0114,
			VSCROLL = 0x0115,
			LBUTTONUP = 0x0202,
			REFLECT = 0x2000
		}
	}
}

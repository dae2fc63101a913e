using System;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	public sealed partial class TaskbarPopup
	{
		/// <summary>
		/// Step period of the slide animation, in milliseconds.
		/// </summary>
		private const int StepMilliseconds = 10;

		/// <summary>
		/// Slides the form out from the taskbar edge over timeToShow, keeps it for timeToStay
		/// (longer while the mouse is over it), then slides it back over timeToHide. Called while
		/// the popup is still up, it slides out again from where it is. Runs on the form's UI
		/// thread; the window is shown with the managed Show, not user32 ShowWindow.
		/// </summary>
		public void Show(TimeSpan timeToShow, TimeSpan timeToStay, TimeSpan timeToHide)
		{
			if (f.InvokeRequired)
			{
				f.Invoke(new ShowDelegate(Show), new object[] { timeToShow, timeToStay, timeToHide });
				return;
			}
			++showCount;
			TaskbarPopup.IPopupWindow pw = f as TaskbarPopup.IPopupWindow;
			if (null != pw)
			{
				pw.AboutToShow(showCount);
			}
			InitDimensions();
			SetSlide(timeToShow, out ShowPixelIncrement, out periodShow);
			SetSlide(timeToHide, out HidePixelIncrement, out periodHide);
			periodStay = timeToStay;
			if (States.Hidden == state)
			{
				f.StartPosition = FormStartPosition.Manual;
				f.WindowState = FormWindowState.Normal;
				DimensionCurr = 0;
				f.Show();
			}
			state = States.Appearing;
			timer.Change(periodShow, periodDisabled);
		}

		/// <summary>
		/// Splits a slide over the full dimension into steps of about StepMilliseconds: e.g. 500 ms
		/// over 200 pixels gives 50 steps of 4 pixels every 10 ms. A zero duration is one step.
		/// </summary>
		private void SetSlide(TimeSpan duration, out int pixelIncrement, out TimeSpan period)
		{
			int steps = Math.Max(1, (int) (duration.TotalMilliseconds / StepMilliseconds));
			pixelIncrement = Math.Max(1, (DimensionMax + steps - 1) / steps);
			int stepsNeeded = Math.Max(1, (DimensionMax + pixelIncrement - 1) / pixelIncrement);
			period = TimeSpan.FromMilliseconds(duration.TotalMilliseconds / stepsNeeded);
		}
	}
}

namespace Rendario.Infra.LogViewer.Controls.Timeline
{
	/// <summary>
	/// Shows timeline of datetimes of log file(s).
	/// </summary>
	public class TimelineFileControl : TimeLineControl
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public TimelineFileControl()
			: base()
		{
		}
	}
}

namespace Rendario.Infra.LogViewer.Controls.Timeline
{
	/// <summary>
	/// Draws timeline of the timeline control
	/// </summary>
	public class TimelineTimeControl : TimeLineControl
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public TimelineTimeControl()
			: base()
		{
		}
	}
}

/*
 * Returns a new front-end logger on each call, and all of them share one static back end.
 */
namespace AlbeRo.Logger
{
	public class FENBENOLogManager
	{
		public static FENBENOLogger GetCurrentClassLogger()
		{
			return new FENBENOLogger();
		}
	}
}

/*
 * Starts the analytics helper and fires its check-count event, then sleeps ten seconds before
 * exiting.
 */
using PCLinkService.GoogleAnalytics;
using System.Threading;


namespace PCLinkAssist
{
	class Program
	{
		static void Main(string[] args)
		{			
			BriveriaAnalytics.Init();
			BriveriaAnalytics.GAEvent_CheckCount();
			Thread.Sleep(10000);
		}
	}
}

using System.Threading;

namespace RalnoVel.CL
{
	public class Program
	{
		public static void Main(string[] args)
		{
			NewrolertAgentService service = new NewrolertAgentService();
			service.Start();
			// The agent runs in the background until it is killed (kill.bat).
			Thread.Sleep(Timeout.Infinite);
		}
	}
}

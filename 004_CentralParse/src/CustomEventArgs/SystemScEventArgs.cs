/*
 * Event data wrapping one ISystemCmd, exposed read-only after construction through the SystemCmd
 * property.
 */
using CentralParse.ISys;

namespace CentralParse.CustomEventArgs
{
    public class SystemScEventArgs : System.EventArgs
	{
		private ISystemCmd _systemCmd;

		public SystemScEventArgs(ISystemCmd systemCmd)
		{
			_systemCmd = systemCmd;
		}

		public ISystemCmd SystemCmd
		{
			get { return _systemCmd; }
		}
	}
}

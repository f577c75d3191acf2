/*
 * Wraps one IFrameContent as an IFrameContext; To5AFrame returns the frames it builds in this
 * wrapper.
 */
using CentralParse.IFrame;

namespace CentralParse.Frame
{
    public class FrameContext : IFrame.IFrameContext
    {
		private IFrameContent _content;
		public FrameContext(IFrameContent content)
		{
			_content = content;
		}

		public IFrameContent Content
		{
			get
			{
				return _content;
			}
		}
	}
}

/*
 * Adds an extension that formats a frame as its direction enum name, its time to milliseconds,
 * then each byte as spaced uppercase hex, unlike FrameContent.ToString, which uses a label.
 */
using System.Text;

namespace CentralParse.Helper
{
    public static class FrameContentHelper
	{
		public static string ConvertToString(this IFrame.IFrameContent frameContent)
		{
			var stringBuilder = new StringBuilder();
			foreach (var frameByte in frameContent.FrameBytes)
			{
				stringBuilder.AppendFormat("{0:X2} ", frameByte);
			}
			return string.Format("{0} {1} {2}", frameContent.RSType.ToString(), frameContent.Time.ToString("yyyy-MM-dd HH:mm:ss:fff"), stringBuilder);
		}
	}
}

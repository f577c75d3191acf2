// Stand-in for the AuthorLib library: only the licence data shapes the controller uses.
using System;

namespace AuthorLib
{
    public class AuthorHelper
    {
        public enum EAuthLevel
        {
            Null,
            Normal
        }

        /// <summary>
        /// The request ("raw") code's content.
        /// </summary>
        public class RawCodeInfo
        {
            public DateTime RawTime { get; set; }
            public string HarewareSN { get; set; }
            public string Version { get; set; }
            public string ReleasedTime { get; set; }
        }

        /// <summary>
        /// A register code's content: the request it answers, its days of validity and its level.
        /// </summary>
        public class RegisterCodeContent
        {
            public string RawCodeString { get; set; }
            public int ValidDays { get; set; }
            public EAuthLevel AuthLevel { get; set; }
        }
    }
}

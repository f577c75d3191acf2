/*
 * Marks whether a frame was received or sent; FrameContent defaults to Received.
 */
using System;

namespace CentralParse.Constant
{
#pragma warning disable CA1027 // Mark enums with FlagsAttribute
    public enum ERSType
#pragma warning restore CA1027 // Mark enums with FlagsAttribute
    {
        Received,
        Send
    }
}

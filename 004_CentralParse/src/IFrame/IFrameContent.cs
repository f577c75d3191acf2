/*
 * Read-only view of a frame's bytes, time and send or receive direction.
 */
using CentralParse.Constant;
using System;

namespace CentralParse.IFrame
{
    public interface IFrameContent
    {
        byte[] FrameBytes { get; }
        DateTime Time { get; }
        ERSType RSType { get; }
    }
}

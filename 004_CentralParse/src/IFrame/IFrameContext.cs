/*
 * Gives access to a single IFrameContent through its Content property.
 */
namespace CentralParse.IFrame
{
    public interface IFrameContext
    {
        IFrameContent Content { get; }
    }
}

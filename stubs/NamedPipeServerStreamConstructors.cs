// Stand-in for NamedPipeServerStreamConstructors of the NuGet package NamedPipeServerStream.NetFrameworkVersion,
// which is not served here: only the member this project calls.
namespace System.IO.Pipes
{
    public static class NamedPipeServerStreamConstructors
    {
        public static NamedPipeServerStream New(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize, pipeSecurity);
            }
            // Mono on Linux throws PlatformNotSupportedException for a pipe with an ACL
            return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        }
    }
}

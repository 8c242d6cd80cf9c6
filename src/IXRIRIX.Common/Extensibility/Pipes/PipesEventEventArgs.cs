/*
 * Event arguments carrying one byte array raised by a pipes message handler.
 */
using System;

namespace IXRIRIX.Common.Extensibility.Pipes
{
    public class PipesEventEventArgs : EventArgs
    {
        public byte[] EventData { get; set; }
    }
}

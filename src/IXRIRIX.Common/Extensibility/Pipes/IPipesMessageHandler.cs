/*
 * Contract for code that consumes bytes read from a pipe and raises Event with resulting data.
 */
using System;
using System.Threading.Tasks;

namespace IXRIRIX.Common.Extensibility.Pipes
{
    public interface IPipesMessageHandler
    {
        event EventHandler<PipesEventEventArgs> Event;

        void Reset();

        Task ProcessBytes(byte[] buffer, int length);
    }
}

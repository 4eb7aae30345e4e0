/*
 * Stand-in for the .NET Framework's System.Runtime.WindowsRuntime on Mono: the one interop helper
 * HuntMultiView's WinOcr uses from it, AsTask over an IAsyncOperation of the stand-in Windows
 * assembly (see Windows.cs beside this file).
 */
using System.Reflection;
using System.Threading.Tasks;
using Windows.Foundation;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return Task.Run(() => source.GetResults());
        }
    }
}

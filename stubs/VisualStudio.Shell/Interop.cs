// Stand-in for the Visual Studio shell's interop interfaces that the package calls.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Shell.Interop
{
    public interface SVsOutputWindow
    {
    }

    public interface IVsOutputWindow
    {
        int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution);

        int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane);
    }

    public interface IVsOutputWindowPane
    {
        int OutputStringThreadSafe(string pszOutputString);
    }

    public interface IVsWindowFrame
    {
        int Show();
    }
}

namespace Microsoft.VisualStudio
{
    public static class ErrorHandler
    {
        /// <summary>
        /// A failing HRESULT (below zero) becomes its exception; a success is returned as it is.
        /// </summary>
        public static int ThrowOnFailure(int hr)
        {
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return hr;
        }
    }
}

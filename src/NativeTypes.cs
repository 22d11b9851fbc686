using System;
using System.Runtime.InteropServices;

namespace NWNServerConsole
{
	// Filled in by WSAStartup; 408 bytes in the 64-bit layout.
	[StructLayout(LayoutKind.Sequential, Size = 408)]
	internal struct WSAData
	{
	}

	// The context of each net layer window callback; Module1 keeps the form's GCHandle here.
	internal struct NetLayerWindowCallbacks
	{
		internal IntPtr Form;
	}
}

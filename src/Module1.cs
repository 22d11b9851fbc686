/*
 * Starts Winsock, runs the server console form with a host string and port taken from the command
 * line, and shuts Winsock down once the form closes. Native callbacks reach the form through a
 * callback block whose first pointer slot holds a GCHandle to it. Each callback treats its context
 * pointer as that slot, recovers the form and forwards the call. A separate check validates
 * message lengths and data offsets.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using NWNServerConsole;

internal class Module1
{
	[DllImport("WS2_32.dll", EntryPoint = "WSACleanup", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int WSACleanup();

	[DllImport("WS2_32.dll", EntryPoint = "WSAStartup", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int WSAStartup(ushort wVersionRequested, WSAData* lpWsaData);

	[DllImport("KERNEL32.dll", EntryPoint = "Sleep", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint dwMilliseconds);

	[STAThread]
	internal static unsafe void Main(string[] Args)
	{
		WSAData data;
		// 0x202 requests Winsock version 2.2.
		WSAStartup(0x202, &data);
		// With fewer than two arguments this throws before the form is created. Application.Run
		// blocks until the form closes, so cleanup follows it.
		Application.Run(new ServerConsoleForm(Args[0], int.Parse(Args[1])));
		StopWinsock();
	}

	internal static void StopWinsock()
	{
		WSACleanup();
	}

	// Stores a handle to the owning form in the first slot of the callback block.
	internal static unsafe NetLayerWindowCallbacks* ConstructCallbacks(NetLayerWindowCallbacks* callbacks, ServerConsoleForm Form)
	{
		// The handle keeps the form reachable until DestroyCallbacks frees it, and callback
		// contexts must point at this same slot.
		AllocFormHandle((IntPtr*)callbacks, Form);
		return callbacks;
	}

	internal static unsafe void DestroyCallbacks(NetLayerWindowCallbacks* callbacks)
	{
		FreeFormHandle((IntPtr*)callbacks);
	}

	[SecurityCritical]
	private static unsafe void AllocFormHandle(IntPtr* slot, ServerConsoleForm form)
	{
		*slot = GCHandle.ToIntPtr(GCHandle.Alloc(form));
	}

	[SecurityCritical]
	private static unsafe void FreeFormHandle(IntPtr* slot)
	{
		// Each slot must be freed exactly once per allocation.
		GCHandle.FromIntPtr(*slot).Free();
		*slot = IntPtr.Zero;
	}

	[SecuritySafeCritical]
	private static unsafe ServerConsoleForm GetForm(IntPtr* slot)
	{
		return (ServerConsoleForm)GCHandle.FromIntPtr(*slot).Target;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool OnWindowReceive(byte* Data, uint Length, void* Context)
	{
		return GetForm((IntPtr*)Context).OnWindowReceive(Data, Length);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool OnWindowSend(byte* Data, uint Length, void* Context)
	{
		return GetForm((IntPtr*)Context).OnWindowSend(Data, Length);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool OnWindowStreamError([MarshalAs(UnmanagedType.U1)] bool Fatal, uint ErrorCode, void* Context)
	{
		return GetForm((IntPtr*)Context).OnWindowStreamError(Fatal, ErrorCode);
	}

	// Checks that a protocol message has a consistent length and data offset.
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsValidMessageLength(void* Message, uint MessageLength)
	{
		if (MessageLength < 3u)
		{
			return false;
		}

		// Lengths 4 to 6 are rejected, while 3 and 7 pass as header-only messages.
		if (MessageLength < 7u && MessageLength != 3u)
		{
			return false;
		}

		if (MessageLength == 3u || MessageLength == 7u)
		{
			return true;
		}

		// For longer messages, a 32-bit offset is read at byte 3 and must lie between 7 and the
		// length.
		uint dataOffset = *(uint*)((byte*)Message + 3);

		if (dataOffset > MessageLength)
		{
			return false;
		}

		if (dataOffset < 7u)
		{
			return false;
		}

		// With length 10 and offset 9, the top three bits of the one trailing byte give 0 to 7,
		// and 0 counts as 8. Values 1 and 2 are rejected.
		if (MessageLength - dataOffset == 1u)
		{
			byte level = (byte)(((byte*)Message)[dataOffset] >> 5);
			if (level == 0)
			{
				level = 8;
			}

			if (level < 3u)
			{
				return false;
			}
		}

		return true;
	}
}

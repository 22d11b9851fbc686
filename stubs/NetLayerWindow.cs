// Stand-in for the native net layer window: each datagram is passed on whole as one message.
namespace NWNServerConsole
{
	internal unsafe class NetLayerWindow
	{
		private readonly NetLayerWindowCallbacks* callbacks;

		internal NetLayerWindow(NetLayerWindowCallbacks* Callbacks)
		{
			callbacks = Callbacks;
		}

		internal void Receive(byte[] Data)
		{
			fixed (byte* data = Data)
			{
				if (!Module1.OnWindowReceive(data, (uint)Data.Length, callbacks))
				{
					// 13: invalid data.
					Module1.OnWindowStreamError(true, 13u, callbacks);
				}
			}
		}

		internal bool Send(byte* Data, uint Length)
		{
			return Module1.OnWindowSend(Data, Length, callbacks);
		}
	}
}

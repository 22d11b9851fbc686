/*
 * Unit tests for Module1's message length check, and for a form wired to a loopback UDP peer
 * through Module1's callback entry points.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using NWNServerConsole;
using Xunit;

public unsafe class Tests
{
	[Theory]
	[InlineData("4142", false)]
	[InlineData("414243", true)]
	[InlineData("41424344", false)]
	[InlineData("41424300000000", true)]
	[InlineData("4142430900000000", false)]
	[InlineData("4142430600000000", false)]
	[InlineData("4142430700000040", false)]
	[InlineData("4142430700000060", true)]
	[InlineData("4142430700000000", true)]
	public void ChecksMessageLength(string Hex, bool Valid)
	{
		// SoapHexBinary turns the hex into bytes, so "4142" is two bytes.
		byte[] message = SoapHexBinary.Parse(Hex).Value;
		fixed (byte* data = message)
		{
			Assert.Equal(Valid, Module1.IsValidMessageLength(data, (uint)message.Length));
		}
	}

	[Fact]
	public void FormSendsShowsAndStopsAfterFatalError()
	{
		// Port 0 lets the system pick a free port, and the form sends to it.
		using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
		using (ServerConsoleForm form = new ServerConsoleForm("127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port))
		{
			peer.Client.ReceiveTimeout = 5000;
			NetLayerWindowCallbacks block;
			// A stack block bound to the same form drives the callbacks directly.
			Module1.ConstructCallbacks(&block, form);
			byte[] message = { 0x41, 0x42, 0x43 };
			fixed (byte* data = message)
			{
				Assert.True(Module1.OnWindowSend(data, 3, &block));
				IPEndPoint from = null;
				Assert.Equal(message, peer.Receive(ref from));
				Assert.True(Module1.OnWindowReceive(data, 3, &block));
				Assert.Equal("41-42-43", form.Output.Items[0]);
				// The two-byte message fails the length check, so nothing is shown.
				Assert.False(Module1.OnWindowReceive(data, 2, &block));
				// This fatal error closes the socket, so the next send is refused.
				Module1.OnWindowStreamError(true, 13, &block);
				Assert.False(Module1.OnWindowSend(data, 3, &block));
			}

			Module1.DestroyCallbacks(&block);
			Assert.Equal(IntPtr.Zero, block.Form);
		}
	}
}

/*
 * A window that exchanges UDP datagrams with one host and port and lists what arrives as hex. A
 * background thread receives each datagram and hands it to the net layer window on the UI thread;
 * that layer reaches OnWindowReceive, OnWindowSend and OnWindowStreamError through Module1 and the
 * callback block. Commands typed in the text box go out as ASCII through the layer's Send. The
 * closed flag is shared by both threads and ends sending and receiving once set.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NWNServerConsole
{
	internal unsafe class ServerConsoleForm : Form
	{
		internal readonly ListBox Output = new ListBox();
		private readonly TextBox command = new TextBox();
		private readonly UdpClient socket;
		private readonly NetLayerWindowCallbacks* callbacks;
		private readonly NetLayerWindow window;
		private bool closed;

		internal ServerConsoleForm(string Host, int Port)
		{
			Text = Host + ":" + Port;
			socket = new UdpClient(Host, Port);
			Output.Dock = DockStyle.Fill;
			command.Dock = DockStyle.Bottom;
			command.KeyDown += OnCommandKeyDown;
			Controls.Add(Output);
			Controls.Add(command);
			// The block lives in unmanaged memory, so its address stays fixed while the layer
			// holds the pointer; it is freed only when the form closes.
			callbacks = Module1.ConstructCallbacks((NetLayerWindowCallbacks*)Marshal.AllocHGlobal(sizeof(NetLayerWindowCallbacks)), this);
			window = new NetLayerWindow(callbacks);
			// Starting on Load means the handle exists before the first BeginInvoke.
			Load += delegate { new Thread(Receive) { IsBackground = true }.Start(); };
			FormClosed += delegate
			{
				CloseSocket();
				// The socket is closed before the block is torn down and freed.
				Module1.DestroyCallbacks(callbacks);
				Marshal.FreeHGlobal((IntPtr)callbacks);
			};
		}

		private void Receive()
		{
			IPEndPoint from = null;
			while (!closed)
			{
				try
				{
					// Closing the socket makes this blocking call throw, after which closed is
					// already true.
					byte[] data = socket.Receive(ref from);
					// Output is touched only on the UI thread.
					BeginInvoke((Action)delegate { window.Receive(data); });
				}
				catch (Exception)
				{
					// Errors are passed over; the loop ends once the socket is closed.
				}
			}
		}

		private void CloseSocket()
		{
			closed = true;
			socket.Close();
		}

		private void OnCommandKeyDown(object Sender, KeyEventArgs E)
		{
			if (E.KeyCode != Keys.Enter || command.TextLength == 0)
			{
				return;
			}

			// Encoding.ASCII turns characters outside ASCII into '?'.
			byte[] data = Encoding.ASCII.GetBytes(command.Text);
			command.Clear();
			fixed (byte* bytes = data)
			{
				if (!window.Send(bytes, (uint)data.Length))
				{
					Output.Items.Add("Not sent: the socket is closed");
				}
			}
		}

		private static byte[] Copy(byte* Data, uint Length)
		{
			byte[] data = new byte[Length];
			Marshal.Copy((IntPtr)Data, data, 0, (int)Length);
			return data;
		}

		internal bool OnWindowReceive(byte* Data, uint Length)
		{
			if (!Module1.IsValidMessageLength(Data, Length))
			{
				return false;
			}

			// Bytes 41 42 43 are shown as "41-42-43".
			Output.Items.Add(BitConverter.ToString(Copy(Data, Length)));
			return true;
		}

		internal bool OnWindowSend(byte* Data, uint Length)
		{
			if (closed)
			{
				return false;
			}

			socket.Send(Copy(Data, Length), (int)Length);
			return true;
		}

		internal bool OnWindowStreamError(bool Fatal, uint ErrorCode)
		{
			// A fatal error closes the socket, so later sends return false; either kind returns
			// true.
			Output.Items.Add((Fatal ? "Fatal stream error " : "Stream error ") + ErrorCode);
			if (Fatal)
			{
				CloseSocket();
			}

			return true;
		}
	}
}

/*
 * Answers UDP discovery datagrams and carries link data over one TCP connection, both on port
 * 43114. UdpResponder replies to each datagram, whatever its content, with the UTF-8 text of the
 * id, a comma and the machine name. SocketLink accepts TCP clients in the background and keeps the
 * latest accepted socket as the handler that ReadData and WriteData use. The connected flag is set
 * by the accept callback and cleared when a read or write finds the peer gone, while aborted makes
 * the next read, write or InitComm throw.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using InterfaceLink;

namespace Link {
	internal class UdpState {
		public Socket client;
		public EndPoint endpoint;
		public byte[] response;
	}

	public class UdpResponder : IDisposable {
		protected const int UDPPortBase = 43114;

		protected Socket client;
		protected volatile bool active = true;

		private byte[] rxdata = new byte[1024];
		
		public UdpResponder(string id) {
			UdpState state = new UdpState();

			//Get the ID and Machine and encode it for UTF8 transport
			state.response = Encoding.UTF8.GetBytes(id + ","+Environment.MachineName );

			// Establish the local endpoint for the socket.
			state.endpoint = new IPEndPoint(IPAddress.Any, UDPPortBase);

			// Create a UDP/IP socket.
			state.client = new Socket(AddressFamily.InterNetwork, 
									 SocketType.Dgram,
									 ProtocolType.Udp );

			client = state.client;

			// Set before Bind because it only affects binding; it lets the port be bound while
			// another socket already holds it.
			client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
					 


			client.Bind(state.endpoint);

			state.client.BeginReceiveFrom(rxdata,0,rxdata.Length,SocketFlags.None,ref state.endpoint, 
									 new AsyncCallback(ReceiveCallback),state);

			
		}

		public void ReceiveCallback(IAsyncResult ar) {
			if (active) {
				try {
					UdpState so = (UdpState)ar.AsyncState;
				
					so.client.EndReceiveFrom(ar, ref so.endpoint);

					((IPEndPoint)so.endpoint).Port = UDPPortBase+1;

					so.client.SendTo(so.response, so.endpoint);

					so.client.BeginReceiveFrom(rxdata,0,rxdata.Length,SocketFlags.None,ref so.endpoint, 
									 new AsyncCallback(ReceiveCallback),so);
				} catch {
					// A failed receive or reply, such as a reset after answering a closed port,
					// still leaves the responder listening for the next request.
					try {
						UdpState so = (UdpState)ar.AsyncState;
						so.client.BeginReceiveFrom(rxdata,0,rxdata.Length,SocketFlags.None,ref so.endpoint, 
										 new AsyncCallback(ReceiveCallback),so);
					} catch {
					}
				}
			}
		}

		public void Dispose() {
			// Cleared before Close, so the callback that Close completes skips re-arming the
			// receive.
			active = false;

			client.Close();
		}
	}

	internal sealed class SocketLink : ILink {
		private static int TCPPortBase = 43114;
		private TcpListener listener;

		private Socket _handler = null;
		private Socket handler {
			get {Socket ret;
				lock (handler_lock) {
					ret = _handler;
				}
				return ret;
			}

			set {
				lock (handler_lock) {
					_handler = value;
				}
			}

		}
		private volatile bool active = true;
		private volatile bool aborted;
		private volatile bool connected;
		private int waitcnt;

		private object handler_lock = new object();

		public SocketLink() {
			// Starting at 2 makes InitComm return 0 on its first two calls after a connection and
			// 1 from the third call on.
			waitcnt = 2;

			listener = new TcpListener(IPAddress.Any, TCPPortBase);
			// Allows one pending connection; each later accept replaces handler, so only the
			// newest client is served.
			listener.Start(1);
			listener.BeginAcceptSocket(new AsyncCallback(AcceptCallback), this);
		}

		public void AcceptCallback(IAsyncResult ar) {
			if (active) {
				try {
					handler = listener.EndAcceptSocket(ar);
					connected = true;
					listener.BeginAcceptSocket(new AsyncCallback(AcceptCallback), this);
				} catch {
				}
			}
		}

		public override int ReadData(ref byte[] buffer, int offset, int size) {
			if (!connected) {
				// The 100 ms sleep keeps a caller that polls for a connection from spinning.
				Thread.Sleep(100);
				return 0;
			}
			
			int start = 0;
			// Loops until size bytes arrive, returning fewer if the peer goes away: 3 of 8 bytes
			// read, then a 0-byte receive, returns 3.
			while (start<size && connected) {
				if (aborted)
					throw new Exception("User Aborted");
				
				Socket sock = handler;
				int received = sock.Receive(buffer, offset+start, size-start, SocketFlags.None);
				start += received;
				// A peer that closed the connection reads as 0 bytes while Connected stays true.
				connected &= (connected & sock.Connected & received > 0);
			} 
			
                
			return start;
		}

		public override int InitComm() {
			if (aborted)
				throw new Exception("User Aborted");

			if (!connected)
				return 0;

			if (waitcnt <= 0)
				return 1;

			waitcnt--;
			return 0;
		}

		public override void WriteData(byte[] buffer, int offset, int size) {
			if (aborted)
				throw new Exception("User Aborted");

			Socket sock;
			if (connected) {
				sock = handler;
				sock.Send(buffer, offset, size, SocketFlags.None);
				connected &= (connected & sock.Connected);
			}
		}

		/// <summary>
		/// Closing the socket makes a Receive blocked on another thread fail, and aborted makes
		/// later calls throw.
		/// </summary>
		public override void Abort() {
			aborted = true;
			Socket sock = handler;
			if (sock != null)
				sock.Close();
		}

		public override void Dispose() {
			active = false;
			Socket sock = handler;
			if (sock != null)
				sock.Close();
			listener.Stop();
		}
	}
}

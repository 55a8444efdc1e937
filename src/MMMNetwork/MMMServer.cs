/*
 * Serves a session file to one network client. SearchForClient runs on the main thread: it first
 * shuts down any earlier listener, then hands a new one to a background thread. That thread
 * accepts one client, writes the whole file from the data path and closes the connection. Progress
 * and errors reach the view only through Dispatcher.InvokeAsync, so the view changes on the main
 * thread. ShutDown clears the listener field before stopping it, and the thread compares its own
 * listener with that field to stay silent after a cancel.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityToolbag;

namespace MMMNetwork
{
	public class MMMServer : MonoBehaviour
	{
		/// <summary>
		/// Zero lets the system pick a free port; the status line then shows the one actually
		/// bound.
		/// </summary>
		public int port = 51010;

		private TcpListener listener;
		private TcpClient client;

		// waits off the main thread for one client, then sends it the transmittable session and closes
		public void SearchForClient(IMainView view)
		{
			ShutDown();
			string sessionPath = Application.persistentDataPath + "/TransmittableSession.mmm";
			try
			{
				listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
			}
			catch (SocketException e)
			{
				view.UpdateNetworkStatus("could not listen on port " + port + ": " + e.Message);
				return;
			}

			view.UpdateNetworkStatus("waiting for a client on port " + ((IPEndPoint)listener.LocalEndpoint).Port + "...");
			TcpListener searching = listener;
			new Thread(() => Transmit(searching, sessionPath, view)) { IsBackground = true }.Start();
		}

		private void Transmit(TcpListener searching, string sessionPath, IMainView view)
		{
			try
			{
				client = searching.AcceptTcpClient();
				searching.Stop();
				string address = client.Client.RemoteEndPoint.ToString();
				Dispatcher.InvokeAsync(() =>
				{
					view.UpdateNetworkStatus("client connected from " + address);
					view.SetTransmissionStarted();
				});

				byte[] data = File.ReadAllBytes(sessionPath);
				client.GetStream().Write(data, 0, data.Length);
				client.Close();
				Dispatcher.InvokeAsync(() =>
				{
					view.UpdateTransmissionStatus("sent " + data.Length + " bytes");
					view.SetTransmissionDone();
				});
			}
			catch (Exception e)
			{
				// a listener that was shut down has nothing to report
				if (searching == listener)
				{
					Dispatcher.InvokeAsync(() => view.UpdateNetworkStatus("transmission failed: " + e.Message));
				}
			}
		}

		public void ShutDown()
		{
			TcpListener stopping = listener;
			listener = null;
			stopping?.Stop();
			client?.Close();
			client = null;
		}
	}
}

// Stand-in for the ad network's server: serves the files under server/ (copied beside the
// program) on 127.0.0.1 at a free port, with {server} in text files replaced by its own base URL.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class AdServer {
	public string Url;
	// Every path and query asked, in order.
	public List<string> Requests = new List<string>();
	private HttpListener listener = new HttpListener();
	private string root = Path.Combine(System.AppContext.BaseDirectory, "server");

	public void Start() {
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
		probe.Stop();
		listener.Prefixes.Add(Url);
		listener.Start();
		Thread thread = new Thread(Serve);
		thread.IsBackground = true;
		thread.Start();
	}

	public void Stop() {
		listener.Close();
	}

	void Serve() {
		while (listener.IsListening) {
			HttpListenerContext context;
			try {
				context = listener.GetContext();
			} catch (System.Exception) {
				return;
			}
			lock (Requests) {
				Requests.Add(context.Request.Url.PathAndQuery);
			}
			string file = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
			if (File.Exists(file)) {
				byte[] body = File.ReadAllBytes(file);
				// Data files have no extension; videos keep theirs and are sent as they are.
				if (!Path.HasExtension(file)) {
					body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("{server}", Url));
				}
				context.Response.OutputStream.Write(body, 0, body.Length);
			} else {
				context.Response.StatusCode = 404;
			}
			context.Response.Close();
		}
	}
}

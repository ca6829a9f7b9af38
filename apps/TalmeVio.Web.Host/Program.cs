// Serves the web site (root 016_SolreNix/src) under Mono in place of xsp4, which stops at start on this Mono:
// System.Web's ApplicationHost makes the site's application domain, and an HttpListener on 127.0.0.1 feeds it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace TalmeVio.Web.Host
{
	public static class Program
	{
		/// <summary>
		/// TalmeVio.Web.Host.exe [site root, default 016_SolreNix/src] [port, default 8080]
		/// </summary>
		public static int Main(string[] args)
		{
			string root = Path.GetFullPath(args.Length > 0 ? args[0] : "016_SolreNix/src");
			int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
			// The listener type is loaded in the site's domain, which resolves assemblies from the site's bin/.
			string self = typeof(Program).Assembly.Location;
			Directory.CreateDirectory(System.IO.Path.Combine(root, "bin"));
			File.Copy(self, System.IO.Path.Combine(root, "bin", System.IO.Path.GetFileName(self)), true);
			var site = (SiteListener)ApplicationHost.CreateApplicationHost(typeof(SiteListener), "/", root);
			string prefix = "http://127.0.0.1:" + port + "/";
			Console.WriteLine("Serving " + root + " at " + prefix);
			site.Listen(prefix);
			return 0;
		}
	}

	/// <summary>
	/// Runs in the site's application domain: takes each request from the listener and hands it to HttpRuntime.
	/// </summary>
	public class SiteListener : MarshalByRefObject
	{
		public override object InitializeLifetimeService() => null;

		public void Listen(string prefix)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			while (listener.IsListening)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context)));
			}
		}
	}

	/// <summary>
	/// One request of the listener as System.Web reads and answers it.
	/// </summary>
	public class ListenerWorkerRequest : SimpleWorkerRequest
	{
		readonly HttpListenerContext _context;

		public ListenerWorkerRequest(HttpListenerContext context)
			: base(UriPath(context.Request).TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
		{
			_context = context;
			// SimpleWorkerRequest takes all after the page's first "/" as path info; the site's pages and services sit in
			// folders, so the path splits after its first part that names a file ("/WebServices/WorkbookService.svc/GetMenus").
			string path = UriPath(context.Request);
			_filePath = path;
			_pathInfo = "";
			for (int end = path.IndexOf('/', 1); end > 0; end = path.IndexOf('/', end + 1))
				if (File.Exists(System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, path.Substring(1, end - 1))))
				{
					_filePath = path.Substring(0, end);
					_pathInfo = path.Substring(end);
					break;
				}
		}

		readonly string _filePath;
		readonly string _pathInfo;

		/// <summary>
		/// The names xsp serves a folder's request with (its MonoServerDefaultIndexFiles), in its order.
		/// </summary>
		static readonly string[] DefaultDocuments = { "index.aspx", "Default.aspx", "default.aspx", "index.html", "index.htm" };

		/// <summary>
		/// The request's path; a folder's request ("/") names the folder's default document, as under xsp.
		/// </summary>
		static string UriPath(HttpListenerRequest request)
		{
			string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
			if (path.EndsWith("/"))
			{
				string folder = System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, path.TrimStart('/'));
				foreach (string name in DefaultDocuments)
					if (File.Exists(System.IO.Path.Combine(folder, name)))
						return path + name;
			}
			return path;
		}

		HttpListenerRequest Request => _context.Request;
		HttpListenerResponse Response => _context.Response;

		public override string GetHttpVerbName() => Request.HttpMethod;
		public override string GetHttpVersion() => "HTTP/" + Request.ProtocolVersion;
		public override string GetRawUrl() => Request.RawUrl;
		public override string GetUriPath() => UriPath(Request);
		public override string GetFilePath() => _filePath;
		public override string GetPathInfo() => _pathInfo;
		public override string GetFilePathTranslated() => System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, _filePath.TrimStart('/'));
		public override string GetQueryString() => Request.Url.Query.TrimStart('?');
		public override string GetRemoteAddress() => Request.RemoteEndPoint.Address.ToString();
		public override int GetRemotePort() => Request.RemoteEndPoint.Port;
		public override string GetLocalAddress() => Request.LocalEndPoint.Address.ToString();
		public override int GetLocalPort() => Request.LocalEndPoint.Port;
		public override string GetServerName() => Request.Url.Host;

		public override string GetKnownRequestHeader(int index) => Request.Headers[GetKnownRequestHeaderName(index)];
		public override string GetUnknownRequestHeader(string name) => Request.Headers[name];

		public override string[][] GetUnknownRequestHeaders()
		{
			var headers = new List<string[]>();
			foreach (string name in Request.Headers.AllKeys)
				if (GetKnownRequestHeaderIndex(name) < 0)
					headers.Add(new[] { name, Request.Headers[name] });
			return headers.ToArray();
		}

		public override byte[] GetPreloadedEntityBody() => null;
		public override bool IsEntireEntityBodyIsPreloaded() => false;
		public override int ReadEntityBody(byte[] buffer, int size) => Request.InputStream.Read(buffer, 0, size);
		public override int ReadEntityBody(byte[] buffer, int offset, int size) => Request.InputStream.Read(buffer, offset, size);

		public override void SendStatus(int statusCode, string statusDescription)
		{
			Response.StatusCode = statusCode;
			Response.StatusDescription = statusDescription;
		}

		public override void SendKnownResponseHeader(int index, string value) => SendHeader(GetKnownResponseHeaderName(index), value);
		public override void SendUnknownResponseHeader(string name, string value) => SendHeader(name, value);

		/// <summary>
		/// The listener keeps length, type, redirect and chunking as properties of the response.
		/// </summary>
		void SendHeader(string name, string value)
		{
			switch (name.ToLowerInvariant())
			{
				case "content-length": Response.ContentLength64 = long.Parse(value); break;
				case "content-type": Response.ContentType = value; break;
				case "location": Response.RedirectLocation = value; break;
				case "transfer-encoding": Response.SendChunked = true; break;
				case "connection": case "keep-alive": break;
				default: Response.Headers.Add(name, value); break;
			}
		}

		public override void SendResponseFromMemory(byte[] data, int length) => Response.OutputStream.Write(data, 0, length);

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (var file = File.OpenRead(filename))
				SendFrom(file, offset, length);
		}

		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			using (var file = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
				SendFrom(file, offset, length);
		}

		void SendFrom(Stream file, long offset, long length)
		{
			file.Seek(offset, SeekOrigin.Begin);
			var buffer = new byte[64 * 1024];
			int read;
			while (length > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0)
			{
				Response.OutputStream.Write(buffer, 0, read);
				length -= read;
			}
		}

		public override void FlushResponse(bool finalFlush) => Response.OutputStream.Flush();
		public override void EndOfRequest() => Response.Close();
	}
}

// Stand-in for an ESX host's datastore browser (GET /folder/{path}?dcPath=..&dsName=..): an HttpListener on
// 127.0.0.1 serving folder listings and files of the local folder EsxInventory.DatastoreRoot
// ($VIM25_DATASTORE, else "datastore" in the program's folder; one subfolder per datastore), to the
// inventory's accounts (HTTP Basic). Its thread ends with the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace LorreTro.Migration.VMware.Vim25Api
{
	internal static class EsxDatastore
	{
		static readonly Dictionary<int, HttpListener> listeners = new Dictionary<int, HttpListener>();

		public static void Start(int port)
		{
			lock (listeners)
			{
				if (listeners.ContainsKey(port))
					return;
				var listener = new HttpListener();
				// Plain HTTP on the loopback address, whereas an ESX host serves /folder over
				// HTTPS.
				listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
				listener.Start();
				listeners[port] = listener;
				new Thread(() =>
				{
					while (listener.IsListening)
					{
						var context = listener.GetContext();
						ThreadPool.QueueUserWorkItem(_ =>
						{
							try
							{
								Answer(context.Request, context.Response);
								context.Response.Close();
							}
							catch (Exception)
							{
								try
								{
									context.Response.StatusCode = 500;
									context.Response.Close();
								}
								catch (Exception)
								{
									context.Response.Abort();
								}
							}
						});
					}
				}) { IsBackground = true }.Start();
			}
		}

		static bool Authorized(HttpListenerRequest request)
		{
			var header = request.Headers["Authorization"];
			if (header == null || !header.StartsWith("Basic "))
				return false;
			var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
			string password;
			return pair.Length == 2 && EsxInventory.Accounts.TryGetValue(pair[0], out password) && password == pair[1];
		}

		/// <summary>
		/// The request method is not checked, so a PUT, which an ESX host takes as an upload, is
		/// answered here as a GET.
		/// </summary>
		static void Answer(HttpListenerRequest request, HttpListenerResponse response)
		{
			// Only HTTP Basic is accepted, while an ESX host also accepts the vSphere session
			// cookie.
			if (!Authorized(request))
			{
				response.StatusCode = 401;
				response.AddHeader("WWW-Authenticate", "Basic realm=\"VMware HTTP server\"");
				return;
			}
			var query = request.RawUrl.IndexOf('?');
			var folder = Uri.UnescapeDataString(query < 0 ? request.RawUrl : request.RawUrl.Substring(0, query));
			var datastore = request.QueryString["dsName"] ?? "";
			var relative = folder.StartsWith("/folder") ? folder.Substring("/folder".Length).Trim('/') : null;
			if (relative == null || request.QueryString["dcPath"] != EsxInventory.DatacenterName || datastore.Length == 0
				|| datastore.Contains("/") || (datastore + "/" + relative).Split('/').Contains(".."))
			{
				response.StatusCode = 404;
				return;
			}
			var path = Path.Combine(EsxInventory.DatastoreRoot, datastore, relative);
			if (Directory.Exists(path))
			{
				var page = new StringBuilder("<html><body><table>\n");
				foreach (var entry in Directory.GetFileSystemEntries(path).Select(Path.GetFileName).OrderBy(n => n))
				{
					var href = "/folder/" + string.Join("/", relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Concat(new[] { entry })
						.Select(Uri.EscapeDataString)) + "?dcPath=" + Uri.EscapeDataString(EsxInventory.DatacenterName) + "&dsName=" + Uri.EscapeDataString(datastore);
					page.AppendFormat("<tr><td><a href=\"{0}\">{1}</a></td></tr>\n", WebUtility.HtmlEncode(href), WebUtility.HtmlEncode(entry));
				}
				var bytes = Encoding.UTF8.GetBytes(page.Append("</table></body></html>").ToString());
				response.ContentType = "text/html; charset=utf-8";
				response.ContentLength64 = bytes.Length;
				response.OutputStream.Write(bytes, 0, bytes.Length);
			}
			else if (File.Exists(path))
			{
				using (var file = File.OpenRead(path))
				{
					response.ContentType = "application/octet-stream";
					response.ContentLength64 = file.Length;
					file.CopyTo(response.OutputStream);
				}
			}
			else
			{
				response.StatusCode = 404;
			}
		}
	}
}

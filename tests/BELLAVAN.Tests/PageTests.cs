using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// Starts the page through its start script (nginx in front of fastcgi-mono-server4) and drives it
	/// as a browser does: GET, then postbacks with the view state.
	/// </summary>
	public class PageTests
	{
		[Fact]
		public void PageShowsAddsRemovesAndExportAnswersTheLicenceError()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(root, "WebApplication1")))
				root = Path.GetDirectoryName(root);
			int port = FreePort();
			Process server = Process.Start(new ProcessStartInfo("setsid",
				"WebApplication1/start.sh " + port) { WorkingDirectory = root, UseShellExecute = false });
			try
			{
				string url = "http://127.0.0.1:" + port + "/Default.aspx";
				WebClient user = new WebClient();
				string page = WaitForPage(url, user);
				user.Headers[HttpRequestHeader.Cookie] = user.ResponseHeaders[HttpResponseHeader.SetCookie].Split(';')[0];
				Assert.Contains("<td>Gracie</td>", page);
				Assert.Equal(5, Regex.Matches(page, "<td>\\d+</td>").Count);

				Dictionary<string, string> form = HiddenFields(page);
				form["TextBox1"] = "Ada";
				form["TextBox2"] = "Lovelace";
				form["TextBox3"] = "12.10.1815";
				form["TextBox4"] = "F";
				form["TextBox5"] = "Mathematician";
				form["Button1"] = "Add";
				page = Post(url, form, user);
				Assert.Contains("<td>6</td><td>Ada</td><td>Lovelace</td><td>F</td><td>12.10.1815</td><td>Mathematician</td>", page);

				// Another user's first load leaves this user's rows as they are.
				Assert.DoesNotContain("<td>6</td>", WaitForPage(url, new WebClient()));
				form = HiddenFields(page);
				form["Button2"] = "Remove";
				page = Post(url, form, user);
				Assert.DoesNotContain("<td>6</td>", page);
				Assert.Contains("<td>5</td>", page);

				form = HiddenFields(page);
				form["RadioButtonList1"] = "CSV";
				form["Button3"] = "Export";
				page = Post(url, form, user);
				Assert.Contains("A valid licence code is needed", page);
			}
			finally
			{
				Process.Start("kill", "-TERM -- -" + server.Id).WaitForExit();
				server.WaitForExit(20000);
			}
		}

		static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static string WaitForPage(string url, WebClient client)
		{
			DateTime end = DateTime.Now.AddMinutes(3);
			while (true)
			{
				try
				{
					return client.DownloadString(url);
				}
				catch (WebException) when (DateTime.Now < end)
				{
					Thread.Sleep(1000);
				}
			}
		}

		static Dictionary<string, string> HiddenFields(string page)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				fields[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
			fields["RadioButtonList1"] = "XLS";
			return fields;
		}

		static string Post(string url, Dictionary<string, string> form, WebClient client)
		{
			StringBuilder body = new StringBuilder();
			foreach (KeyValuePair<string, string> field in form)
				body.Append(body.Length == 0 ? "" : "&").Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(field.Value));
			client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
			try
			{
				return client.UploadString(url, body.ToString());
			}
			catch (WebException error) when (error.Response != null)
			{
				using (StreamReader reader = new StreamReader(error.Response.GetResponseStream()))
					return reader.ReadToEnd();
			}
		}
	}
}

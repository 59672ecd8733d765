// Stand-in for the Sellario licence server. It listens on 127.0.0.1 (port from its argument, 5055 by default)
// and answers every activation or validation with a refusal: it never grants a licence.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Sellario.LicenseServer
{
    public static class LicenseServer
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5055;
            Start(port);
            Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/ (refuses every request)");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (var reader = new StreamReader(context.Request.InputStream))
                        Console.WriteLine($"{context.Request.Url.AbsolutePath}: {reader.ReadToEnd()} -> refused");
                    byte[] body = Encoding.UTF8.GetBytes("REFUSED licence key not recognised");
                    context.Response.StatusCode = 403;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}

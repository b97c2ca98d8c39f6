// A stand-in for the Closure Compiler web service, which can't be reached here. It takes the form
// POST that jsPackageMerger's CallApi sends, minifies js_code with NUglify, and answers the XML that
// CallApi reads: <compilationResult><compiledCode>...</compiledCode></compilationResult>.
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Web;
using NUglify;

namespace ClosureCompilerService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8123/compile/");
            listener.Start();
            Console.WriteLine("Listening on {0}", string.Join(" ", listener.Prefixes));
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var source = HttpUtility.ParseQueryString(body)["js_code"] ?? string.Empty;
                var compiledCode = Uglify.Js(source).Code ?? string.Empty;
                var reply = Encoding.UTF8.GetBytes("<compilationResult><compiledCode>" +
                    SecurityElement.Escape(compiledCode) + "</compiledCode></compilationResult>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
    }
}

/*
 * Drives jsPackageMerger's Program.Main end to end by feeding it console commands and checking the
 * files it writes into a fresh temp folder. Each test first writes options.xml through
 * WriteOptions, then runs Main to completion with Run or, for the watch test, on its own thread
 * fed line by line through Lines. Minify tests start the stub compile service on a free port
 * through StartService and point ApiEndpoint at it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace jsPackageMerger.Tests
{
    // Main keeps static state, so every test drives it from this one class, one at a time.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder under
        /// the temp path.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private string Src => Path.Combine(dir, "src");

        private string Core => Path.Combine(Src, "core.js");

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(Src, "lib"));
            File.WriteAllText(Core, "var core = {};\n");
            // The replacement string holds $&, which the merged and minified output must keep
            // verbatim.
            File.WriteAllText(Path.Combine(Src, "a.js"), "core.a = function (s) { return s.replace(/[.*+?^${}()|[\\]\\\\]/g, \"\\\\$&\"); };\n");
            // longLocalName is a local a minifier can rename, while the string "kept" must
            // survive, so tests tell a minified bundle from a plain one; $$phase is a second
            // dollar sequence to keep.
            File.WriteAllText(Path.Combine(Src, "lib", "b.js"), "core.b = function (scope) { var longLocalName = scope.$$phase; return longLocalName + \"kept\"; };\n");
        }

        [Fact]
        public void MergeWritesTheFencedBundleAndTheTaskBundleLessItsExcludedFile()
        {
            WriteOptions(Core);
            // The unknown command and blank line come first to show the menu keeps reading after
            // input it does not act on.
            Run("unknown", "", "merge", "exit");
            var bundle = Read("app.js");
            Assert.StartsWith("(function(){var core = {};", bundle);
            Assert.EndsWith("})();", bundle);
            // core.js lies inside SourceCodeDir, yet its code may appear only once, at the front.
            Assert.Equal(bundle.IndexOf("var core"), bundle.LastIndexOf("var core"));
            Assert.True(bundle.IndexOf("core.a") < bundle.IndexOf("core.b"));
            Assert.Contains("\"\\\\$&\"", bundle);
            Assert.Contains("scope.$$phase", bundle);
            var task = Read("lite.js");
            Assert.Contains("core.a", task);
            Assert.DoesNotContain("core.b", task);
        }

        [Fact]
        public void MergeWithoutTheCoreScriptSaysWhyAndWritesOrMinifiesNoBundle()
        {
            WriteOptions(Path.Combine(Src, "missing.js"), "<ApiEndpoint>" + StartService() + "</ApiEndpoint><MinifyAfterMerge>true</MinifyAfterMerge>", "<Minify>lite.min.js</Minify>");
            foreach (var name in new[] { "app.js", "lite.js" })
                File.WriteAllText(Path.Combine(dir, name), "var stale;");
            // Merge is sent twice to check that a failed merge leaves the menu running, and the
            // stale files prove nothing was overwritten.
            Assert.Contains("missing.js", Run("merge", "merge", "exit"));
            Assert.Equal("var stale;", Read("app.js"));
            Assert.False(File.Exists(Path.Combine(dir, "app.min.js")));
            Assert.False(File.Exists(Path.Combine(dir, "lite.min.js")));
        }

        [Fact]
        public void StartRebuildsOnEveryChangeUntilStop()
        {
            WriteOptions(Core);
            var input = new Lines();
            Console.SetIn(input);
            var main = new Thread(() => Program.Main(new string[0]));
            main.Start();
            input.Queue.Add("start");
            // The queue empties only once Main has taken both lines, so the watcher is running
            // before the file changes.
            input.Queue.Add("");
            WaitFor(() => input.Queue.Count == 0);
            File.AppendAllText(Path.Combine(Src, "lib", "b.js"), "var firstChange;\n");
            WaitFor(() => Read("app.js").Contains("firstChange") && Read("lite.js").Contains("core.a"));
            input.Queue.Add("stop");
            input.Queue.Add("exit");
            // Main must return within ten seconds of exit, or the thread join fails the test.
            Assert.True(main.Join(10000));
            File.AppendAllText(Path.Combine(Src, "a.js"), "var secondChange;\n");
            // Two seconds give a still-running watcher time to rebuild, which would pull
            // secondChange into app.js.
            Thread.Sleep(2000);
            Assert.DoesNotContain("secondChange", Read("app.js"));
        }

        [Fact]
        public void MinifyWritesTheMinifiedDefaultBundle()
        {
            WriteOptions(Core, "<ApiEndpoint>" + StartService() + "</ApiEndpoint>");
            // A minify before the first merge finds no bundle, says so, and the menu goes on.
            Run("minify", "merge", "minify", "exit");
            var minified = Read("app.min.js");
            Assert.True(minified.Length < Read("app.js").Length);
            Assert.DoesNotContain("longLocalName", minified);
            Assert.Contains("kept", minified);
        }

        [Fact]
        public void MinifyAfterMergeMinifiesTheDefaultBundleAndEachTaskIntoItsOwnFile()
        {
            WriteOptions(Core, "<ApiEndpoint>" + StartService() + "</ApiEndpoint><MinifyAfterMerge>true</MinifyAfterMerge>", "<Minify>lite.min.js</Minify>");
            Run("merge", "exit");
            Assert.Contains("kept", Read("app.min.js"));
            var task = Read("lite.min.js");
            Assert.Contains("$&", task);
            Assert.DoesNotContain("kept", task);
        }

        private void WriteOptions(string coreJsPath, string settings = "", string taskMinify = "")
        {
            // A new process starts with the executable's folder as currentDir.
            Program.options = new Options();
            File.WriteAllText(Path.Combine(Program.options.currentDir, "options.xml"),
                "<Options><currentDir>" + dir + "</currentDir><SourceCodeDir>" + Src + "</SourceCodeDir><CoreJsPath>" + coreJsPath +
                "</CoreJsPath><DefaultFileName>app.js</DefaultFileName><DefaultMinifiedFileName>app.min.js</DefaultMinifiedFileName>" +
                "<FenceTheScope>(function(){@codeHere})();</FenceTheScope>" + settings + "<Tasks><Task><ExcludedFiles><FilePath>" +
                Path.Combine(Src, "lib", "b.js") + "</FilePath></ExcludedFiles><FileName>lite.js</FileName>" + taskMinify + "</Task></Tasks></Options>");
        }

        private static string Run(params string[] lines)
        {
            // Every script ends in exit so that Main returns and the captured output can be read.
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            var output = new StringWriter();
            Console.SetOut(output);
            Program.Main(new string[0]);
            return output.ToString();
        }

        private string Read(string fileName) => File.ReadAllText(Path.Combine(dir, fileName));

        private static string StartService()
        {
            // Binding port 0 lets the OS pick a free port, which is freed again for the stub to
            // listen on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var prefix = "http://localhost:" + port + "/compile/";
            // A background thread does not keep the test process alive, since the stub loops
            // forever.
            new Thread(() => ClosureCompilerService.Program.Main(new[] { prefix })) { IsBackground = true }.Start();
            // TcpClient throws until the stub listens, and WaitFor treats that as not ready yet.
            WaitFor(() => { using (new TcpClient("localhost", port)) return true; });
            return prefix;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // A hundred tries at 100 ms give a condition about ten seconds before
            // TimeoutException.
            for (var tries = 0; tries < 100; tries++)
            {
                try
                {
                    if (condition()) return;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }

        private class Lines : TextReader
        {
            public readonly BlockingCollection<string> Queue = new BlockingCollection<string>();

            /// <summary>
            /// Take blocks until the test adds a line, so Main's thread waits for each command in
            /// turn.
            /// </summary>
            public override string ReadLine() => Queue.Take();
        }
    }
}

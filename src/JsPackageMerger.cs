/*
 * Joins every file under a source folder into one bundle, placing a core script first and wrapping
 * the result in a template, and can send a bundle to a remote compiler service to be minified.
 * Settings come from options.xml in the executable's folder, and a console loop then lets the user
 * turn a file watcher on or off, merge, or minify. Each merge from the menu or the watcher writes
 * the default bundle and then runs every task, and each task is a merge with its own exclusions
 * and an optional minified output. Merges started by the watcher share a lock, so they run one at
 * a time.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace jsPackageMerger
{
    [Serializable]
    [XmlRoot("Options")]
    public class Options
    {
        /// <summary>
        /// Form body for the compiler service, where {0} receives the URL-encoded source and the
        /// reply is requested as XML that carries only the compiled code.
        /// </summary>
        public const string PostData = "js_code={0}&output_format=xml&output_info=compiled_code&compilation_level=SIMPLE_OPTIMIZATIONS";

        [XmlElement]
        public string ApiEndpoint { get; set; } = "https://closure-compiler.appspot.com/compile";

        [XmlElement]
        public string SourceCodeDir { get; set; }

        [XmlElement]
        public string CoreJsPath { get; set; }

        [XmlElement]
        public string DefaultMinifiedFileName { get; set; }

        [XmlElement]
        public string DefaultFileName { get; set; }

        public bool MinifyAfterMerge { get; set; }

        public string FenceTheScope { get; set;  }
        
        /// <summary>
        /// A public field, so XmlSerializer reads it from options.xml when that file sets it, and
        /// otherwise it keeps the executable's folder; bundles and minified files are written here.
        /// </summary>
        public string currentDir = Path.GetDirectoryName(applicationPath);

        [XmlArray]
        public List<Task> Tasks { get; set; } = new List<Task>();

        /// <summary>
        /// A static field, set before any Options instance exists, so the currentDir initializer
        /// can use it.
        /// </summary>
        public static string applicationPath = Assembly.GetExecutingAssembly().Location;
    }


    [Serializable]
    [XmlRoot("FilePath")]
    public class FilePath
    {
        public string Path { get; set; }
    }

    [Serializable]
    [XmlRoot("Task")]
    public class Task
    {
        [XmlArray]
        [XmlArrayItem("FilePath")]
        public List<string> ExcludedFiles { get; set; }
        /// <summary>
        /// File name for this task's minified bundle, or null to skip minifying.
        /// </summary>
        public string Minify { get; set; }
        public string FileName { get; set; }
    }
    
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class Program
    {
        /// <summary>
        /// ReadOptions replaces this default instance with the one from options.xml; the default is
        /// only used to find that file through currentDir.
        /// </summary>
        public static Options options = new Options();

        private static FileSystemWatcher filesWatcher = new FileSystemWatcher();
        private static readonly object mergeLock = new object();
        public static void Main(string[] args)
        {
            
            ReadOptions();
            
            // ReadOptions must run first, since SourceCodeDir is only known after options.xml is
            // loaded.
            filesWatcher.Path = options.SourceCodeDir;
            // A single save can raise several Changed events, on several threads, and each one
            // reruns the full merge and every task, one after the other.
            filesWatcher.NotifyFilter = NotifyFilters.LastWrite;
            filesWatcher.Filter = "*.js";
            filesWatcher.IncludeSubdirectories = true;
            filesWatcher.Changed += filesWatcher_Changed;
            StartMenu();
        }

        public static void ReadOptions()
        {
            var optionsFromFile = new XmlSerializer(typeof(Options));
            
            // The path is built with a backslash, so the file is expected beside the executable on
            // Windows.
            options = (Options)optionsFromFile.Deserialize(new StringReader(File.ReadAllText(options.currentDir + @"\options.xml")));
            
            
            Console.WriteLine(options.SourceCodeDir);
        }

        private static void StartMenu()
        {
            var command = string.Empty;
            // The typed commands are the words start, stop, merge, minify and exit; any other
            // input is ignored and the prompt repeats.
            Console.WriteLine(" {0}\n {1} \n {2} \n {3}", "1) start - start listening for changes in src folder ",
                "2) stop - stop listening",
                "3) Merge the files",
                "4) minify - Minify source code");
            do
            {
                Console.Write(">>> ");
                command = Console.ReadLine();

                switch (command)
                {
                    case "start":
                        filesWatcher.EnableRaisingEvents = true;
                        Console.WriteLine("Listening....\n");
                        break;
                    case "stop":
                        filesWatcher.EnableRaisingEvents = false;
                        break;
                    case "merge":
                        // A merge from the menu does the same work as the watcher, but without
                        // taking mergeLock.
                        MergeFiles(options.currentDir, options.DefaultFileName);
                        RunTasks();
                        break;
                    case "minify":
                        // Minifies the default bundle as it is on disk, so a merge must have
                        // produced it first; if it has not, the read fails and the error is
                        // printed.
                        MinifySourceCode(options.currentDir + "\\" +options.DefaultFileName, options.DefaultMinifiedFileName);
                        break;

                }
            } while (command != "exit");
        }
         
        /// <summary>
        /// Returns false when reading or writing fails, so RunTasks can skip minifying that task.
        /// Each entry in filesForRemoving removes only its first exact match from the list.
        /// </summary>
        private static bool MergeFiles(string outputDir, string fileName, List<string> filesForRemoving = null)
        {
            try
            {
                var fileResultContent = string.Empty;
                var listOfFiles = new List<string>();
                GetFilesRecursivly(options.SourceCodeDir, ref listOfFiles);
                if (filesForRemoving != null)
                {
                    foreach (var file in filesForRemoving)
                    {
                        listOfFiles.Remove(file);
                    }
                }
                // The core script always comes first. The other files follow in enumeration order,
                // top-level files before subfolders, joined with no separator: a core of "a;" and
                // one file of "b;" give "a;b;", which is then wrapped.
                fileResultContent += File.ReadAllText(options.CoreJsPath);
                foreach (var fl in listOfFiles)
                {
                    fileResultContent += File.ReadAllText(fl);
                }
                File.WriteAllText(outputDir + "\\" +fileName, FencingTheScope(fileResultContent));
                Console.WriteLine("[{0} - {1}]: Mergered successfully!", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
            }
            catch (Exception e)
            {
                Console.WriteLine("[{0} - {1}]: {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), e.Message);
                return false;
            }

            // A failed merge returns above, so a stale or missing bundle is never minified. Only the
            // default bundle goes into DefaultMinifiedFileName; a task has its own Minify.
            if (options.MinifyAfterMerge && fileName == options.DefaultFileName)
            {
                MinifySourceCode(outputDir + "\\" + fileName, options.DefaultMinifiedFileName);
            }
            return true;
        }

        private static void RunTasks()
        {
            foreach (Task task in options.Tasks)
            {
                var merged = MergeFiles(options.currentDir, task.FileName, task.ExcludedFiles);

                // Minify holds the output file name for the minified bundle. When it is null, the
                // task only merges; a failed merge is not minified.
                if(merged && task.Minify != null)
                    MinifySourceCode(options.currentDir + "\\" + task.FileName, task.Minify);
            }
        }

        private static void GetFilesRecursivly(string dir, ref List<string> listOfFiles)
        {           
            // Takes every file, not just .js files. The core script is left out only when
            // CoreJsPath is written exactly like the enumerated path; otherwise it appears twice.
            listOfFiles.AddRange(Directory.EnumerateFiles(dir).Where(x => x != options.CoreJsPath));

           foreach (var directory in Directory.GetDirectories(dir))
           {
                GetFilesRecursivly(directory, ref listOfFiles);
            }
        }

        private static void filesWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Holding the lock makes overlapping Changed events wait, so two merges never write
            // the same bundle at once.
            lock (mergeLock)
            {
                MergeFiles(options.currentDir, options.DefaultFileName);
                RunTasks();
            }
        }

        public static void MinifySourceCode(string file, string minifiedFileName)
        {
            
            Console.WriteLine("Minifing...");
            try
            {
                // Any failure from the read, the web call or the XML parsing is caught below and
                // printed, and no output file is written.
                var sourceCode = File.ReadAllText(file);

                var minifiedSource = CallApi(sourceCode);

                // The compiledCode element comes from output_info=compiled_code. If the reply lacks
                // it, SelectSingleNode returns null and InnerText throws, which is reported below.
                var compiledCode = minifiedSource.SelectSingleNode("//compiledCode").InnerText;

                File.WriteAllText(options.currentDir + "\\" + minifiedFileName, compiledCode);
             Console.WriteLine("[{0} - {1}]: Minified successfully!",DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
            }
            catch (Exception e)
            {
                Console.WriteLine("[{0} - {1}]: {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), e.Message);
            }
        }


        private static XmlDocument CallApi(string source)
        {
            // Adds TLS 1.2 to the protocols already allowed instead of replacing them, so the
            // HTTPS call can connect.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            using (var wc = new System.Net.WebClient())
            {

                wc.Headers.Add("content-type", "application/x-www-form-urlencoded");
                // URL-encoding keeps characters such as & and = in the script from breaking the
                // form fields.
                var data = string.Format(Options.PostData, System.Web.HttpUtility.UrlEncode(source));

                // Get a response
                var response = wc.UploadString(options.ApiEndpoint, data);

                var xDoc = new XmlDocument();
                // With no resolver, the reply's DTDs and external entities are not fetched while
                // the XML loads.
                xDoc.XmlResolver = null;

                xDoc.LoadXml(response);

                return xDoc;
            }
        }

        private static string FencingTheScope(string sourceCode)
        {
            var regPattern = new Regex(@"@codeHere");
            // Every @codeHere marker in the FenceTheScope template is replaced by the merged
            // source. A template without the marker produces the template text alone, with none of
            // the scripts. The source goes in as it is, with no $ substitutions.
            return regPattern.Replace(options.FenceTheScope, match => sourceCode);
        }
    }
}

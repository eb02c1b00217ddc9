using System;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows;

using Newtonsoft.Json;
using System.Threading;

namespace PhotoLib
{
    public class ClassIO
    {
        /// <summary>
        /// One generator for every call, so calls in quick succession do not share a time-based
        /// seed; it is locked because Random is not thread-safe.
        /// </summary>
        static Random random = new Random();

        static public String GenerateRandomStr(int len)
        {
            string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
            string output = String.Empty;

            lock (random)
            {
                for(int k = 0; k < len; k++)
                {
                    // Random.Next's upper bound is exclusive, so indexes run from 0 to 35.
                    output += chars[random.Next(chars.Length)];
                }
            }
            return output;
        }

        static public String AppDataFolder
        {
            get
            {
                String assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // Folder named after the assembly under the roaming application data folder; it is
                // created on every access if missing.
                var settingsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), assemblyName);
                if (!Directory.Exists(settingsPath))
                {
                    Directory.CreateDirectory(settingsPath);
                }
                return settingsPath;
            }
        }

        public static string StartupFolder
        {
            get
            {
                return GetStartupPath();
            }
        }

        private static string GetStartupPath()
        {
            // CodeBase is a file URI; after GetDirectoryName a "file:\" prefix remains and is
            // stripped, and a trailing backslash lets callers append names directly.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace("file:\\", "") + "\\";
        }


        /// <summary>
        /// Make sure the file has been completely written before using it
        /// </summary>
        static public bool PollForStableFile(String fileName, int maxSeconds)
        {
            bool success = false;
            int time = 0;
            long lastSize = 0;
            bool stableFound = false;
            int delayTime = 100; // 100 millisecs

            FileInfo fi;
            try
            {
                fi = new FileInfo(fileName);
                if (fi.Exists && fi.LastWriteTime < DateTime.Now.Subtract(new TimeSpan(0, 60, 0)))
                    return true; // was written over an hour ago, assume it's stable now
            }
            catch (Exception)
            {
                // fail quietly here
            }
            // Each failed pass adds 1 to time, so maxSeconds 5 gives loopCount 50 and about 50
            // passes of roughly 110 ms before returning false.
            int loopCount = (maxSeconds * 1000) / delayTime;  // repeat loop until file size is stable, or give up
            do
            {
                try
                {
                    // This open fails while another process is writing the file, and that pass
                    // counts as unstable. Read-only files and readers that share reading pass.
                    FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (fs != null)
                    {
                        if (fs.Length > 0)
                        {
                            if (lastSize == fs.Length)
                                stableFound = true;
                            lastSize = fs.Length;
                        }
                        fs.Close();
                        if (stableFound)
                            success = true; // got it!
                    }
                }
                catch (Exception)
                {
                    // No biggie, try again later
                }
                if (!success)
                {
                    Thread.Sleep(delayTime);
                    time++;
                    if (time >= loopCount)
                    {
                        return false;
                    }
                }
                Thread.Sleep(10); // short pause between file size polling
            } while (!success);
            return true;
        }


        public static bool IsPhotoExtension(string ext)
        {
            // Exact, case-sensitive match including the leading dot, so ".JPG" returns false.
            if (((ext == ".jpg") || (ext == ".jpeg") || (ext == ".gif") || (ext == ".png")))
            {
                return true;
            }
            return false;
        }

        public static Object ReadClassFile(String fileName, System.Type theType)
        {
            Object obj = null;

            if ((fileName == "") || (fileName.ToLower() == ".xml"))
            {
                // never saved...
                return null;
            }
            try
            {
                XmlSerializer xmlSerializer;
                // A bare name resolves to AppDataFolder; a siteoforigin pack URI prefix is mapped
                // to the startup folder.
                if (Path.GetDirectoryName(fileName) == "")
                {
                    fileName = Path.Combine(ClassIO.AppDataFolder, fileName);
                }

                if (fileName.Contains("pack://siteoforigin:,,,"))
                {
                    fileName = fileName.Replace("pack://siteoforigin:,,,", ClassIO.StartupFolder);
                }

                if ((File.Exists(fileName) == false))
                {
                    return null;
                }
                xmlSerializer = new XmlSerializer(theType);
                // The whole file is read first so it is not held open during deserialisation; any
                // failure is logged and null returned.
                MemoryStream memoryStream = new MemoryStream(File.ReadAllBytes(fileName));
                obj = xmlSerializer.Deserialize(memoryStream);
                memoryStream.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("*** Could not load class file: " + fileName);
                Trace.WriteLine("***    Reason: " + ex.Message);
                ClassIO.WriteLine(null, string.Format("ERROR: ReadClassFile {0}", ex.Message), true);
            }
            return obj;
        }

        public static void WriteClassFile(String fileName, Object theClass, System.Type theType)
        {
            try
            {
                // create the folder first
                if (!Directory.Exists(AppDataFolder))
                {
                    Directory.CreateDirectory(AppDataFolder);
                }

                XmlSerializer xmlSerializer;
                if (Path.GetDirectoryName(fileName) == "")
                {
                    fileName = Path.Combine(ClassIO.AppDataFolder, fileName);
                }
                xmlSerializer = new XmlSerializer(theType);
                MemoryStream memoryStream = new MemoryStream();
                xmlSerializer.Serialize(memoryStream, theClass);
                // Replaces the whole file; failures are only logged.
                File.WriteAllBytes(fileName, memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                ClassIO.WriteLine(null, string.Format("ERROR: WriteClassFile {0}", ex.Message), true);
            }
        }

        public static Object ReadClassFileJSON(string fileName, System.Type theType)
        {
            if (fileName == "")
            {
                return null;
            }
            try
            {
                if (Path.GetDirectoryName(fileName) == "")
                {
                    fileName = Path.Combine(ClassIO.AppDataFolder, fileName);
                }
                if (fileName.Contains(@"pack://siteoforigin:,,,"))
                {
                    fileName = fileName.Replace(@"pack://siteoforigin:,,,", ClassIO.StartupFolder);
                }
                if ((File.Exists(fileName) == false))
                    return null;

                // theType alone decides the result type; nothing in the JSON is used to choose it.
                return JsonConvert.DeserializeObject(File.ReadAllText(fileName), theType);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("*** Could not load class file: " + fileName);
                Trace.WriteLine("***    Reason: " + ex.Message);
                ClassIO.WriteLine(null, string.Format("ERROR: ReadClassFile {0}", ex.Message), true);
            }
            return null;
        }


        /// <summary>
        /// Returns false, after logging why, when the file could not be written.
        /// </summary>
        public static bool WriteClassFileJSON(String fileName, Object theClass, System.Type theType)
        {
            try
            {
                // create the folder first
                if (!Directory.Exists(AppDataFolder))
                {
                    Directory.CreateDirectory(AppDataFolder);
                }
                if (Path.GetDirectoryName(fileName) == "")
                {
                    fileName = Path.Combine(ClassIO.AppDataFolder, fileName);
                }
                var jsonData = JsonConvert.SerializeObject(theClass);
                File.WriteAllText(fileName, jsonData);
                return true;
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                {
                    ClassIO.WriteLine(null, string.Format("ERROR: WriteClassFile {0}", ex.Message), true);
                }
                return false;
            }
        }


        public static object CloneObject(Object srcObject)
        {
            // deep copy
            XmlSerializer xmlSerializer = new XmlSerializer(srcObject.GetType());
            MemoryStream memoryStream = new MemoryStream();
            xmlSerializer.Serialize(memoryStream, srcObject);
            memoryStream.Seek(0, SeekOrigin.Begin);
            Object newObj = xmlSerializer.Deserialize(memoryStream);
            memoryStream.Close();
            return (newObj);
        }

        static private Object logLock = new Object();
        static public void Log(string theMessage)
        {
            WriteLine(null, theMessage, true);
        }
        public static void WriteLine(String logPath, String theMessage, bool showTime = false)
        {
            // Serialises log writes from different threads onto the one file.
            lock (logLock)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(logPath))
                    {
                        logPath = Path.Combine(ClassIO.AppDataFolder, "logfile.txt");
                    }

                    String logText = "";
                    if (showTime)
                    {
                        logText = DateTime.Now.ToLongTimeString() + " >>  ";
                    }

                    if (File.Exists(logPath))
                    {
                        // This text is always added, making the file longer over time
                        // if it is not deleted.
                        using (StreamWriter sw = File.AppendText(logPath))
                        {
                            sw.WriteLine(logText + theMessage);
                        }
                    }
                    else
                    {
                        using (StreamWriter sw = new StreamWriter(logPath))
                        {
                            sw.WriteLine(logText + theMessage);
                        }
                    }

                    Trace.WriteLine(theMessage);
                }
                catch (Exception logProblem)
                {
                    Trace.WriteLine(logProblem.Message + "trying to log " + theMessage);
                }
            }
        }
        public static void Write(String logPath, String theMessage)
        {
            if (string.IsNullOrWhiteSpace(logPath))
            {
                logPath = Path.Combine(ClassIO.AppDataFolder, "logfile.txt");
            }

            // The same lock as WriteLine, so the two never open the file at once.
            lock (logLock)
            {
                if (File.Exists(logPath))
                {
                    // This text is always added, making the file longer over time
                    // if it is not deleted.
                    using (StreamWriter sw = File.AppendText(logPath))
                    {
                        // Unlike WriteLine, no timestamp or newline is added.
                        sw.Write(theMessage);
                    }
                }
                else
                {
                    using (StreamWriter sw = new StreamWriter(logPath))
                    {
                        sw.Write(theMessage);
                    }
                }
            }

            Trace.WriteLine(theMessage);
        }

        public static bool DeleteFiles(String path, String wildcard)
        {
            if (!Directory.Exists(path))
                return true; // no folder, so assume we're good?
            // Keeps deleting after a failure; returns false if any file could not be removed.
            bool success = true;
            string[] fileList = System.IO.Directory.GetFiles(path, wildcard);
            foreach (var file in fileList)
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (Exception)
                {
                    WriteLine(null, "Error deleting file: " + file, false);
                    success = false;
                }
            }
            return success;
        }

        public static T Profile<T>(Func<T> codeBlock, string description = "")
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Exceptions from codeBlock propagate; the timing is measured but not returned.
            T result = codeBlock();

            sw.Stop();
            double val = sw.Elapsed.TotalSeconds;
            // at this point you can access ms, sec, min and so on. 

            return result;
        }

        /// <summary>
        /// Validate the current folder's existence, if invalid then attempts to create the folder
        /// This should be called after accepting a new path maybe?
        /// </summary>
        static public bool ValidatePath(String path, String folderName, bool autoCreate = false)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false; // need to select a folder for saving first

            bool handled;
            // Validate the current folder and create it if it is missing?
            if (!Directory.Exists(path))
            {
                // Ask user if want to create a folder?
                if (autoCreate || (MessageBox.Show(folderName + " doesn't exist, should I create it?", "Folder does not exist", MessageBoxButton.YesNo) == MessageBoxResult.Yes))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(path);
                        handled = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        handled = false;
                    }
                    catch (Exception)
                    {
                        handled = false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                handled = true;
            }
            // False when the path is blank, creation is declined, or creation throws.
            return handled;
        }

    }

}

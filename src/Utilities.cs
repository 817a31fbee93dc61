using Zalnenia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Zalnenia
{
    /// <summary>
    /// Utility functions for zalnenia driver.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Get path to store config data in.  Creates it if it doesn't exist.
        /// </summary>
        /// <returns></returns>
        public static string GetZalneniaPath()
        {
            string dataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            if (Utilities.ShouldUseRoamingProfile())
            {
                dataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }

            dataPath = dataPath + @"\Zalnenia\";

            if (!Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }

            return dataPath;
        }

        // config setting to impact singlepc / multipc teams
        static public bool ShouldUseRoamingProfile()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Zalnenia"))
                {
                    string setting = (string)key.GetValue("UseRoamingProfile", "false");
                    if (setting != "false")
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Check HKLM
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Zalnenia"))
                {
                    string setting = (string)key.GetValue("UseRoamingProfile", "false");
                    if (setting != "false")
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // SecurityException can be thrown if we dont have rights to open the key
                // but we dont care since if we cant open it nothing will be set anyway
            }

            // default is to use one config per machine
            return false;
        }

        /// <summary>
        /// Ensures that a sub directory of the app storage directory exists, creating it if not.
        /// </summary>
        /// <param name="name">Sub directory name.</param>
        public static void EnsureDirectoryExists(string name)
        {
            string apppath = Path.Combine(Utilities.GetZalneniaPath(), name);

            if (!Directory.Exists(apppath))
            {
                Directory.CreateDirectory(apppath);
            }
        }

        /// <summary>
        /// Writes a file to the app storage directory.
        /// </summary>
        /// <param name="fileName">Filename to write to.  May contain subdirectories.</param>
        /// <param name="contents">File contents.</param>
        public static void WriteFile(string fileName, string contents)
        {
            string appdirectory = Utilities.GetZalneniaPath();
            string path = Path.Combine(appdirectory, fileName);
            using (StreamWriter writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(contents);
            }
        }

        /// <summary>
        /// Checks if a file exists at the given location.
        /// </summary>
        /// <param name="fileName">File to check for existance.</param>
        /// <returns>True if file exists.</returns>
        public static bool FileExists(string fileName)
        {
            // ensure folder exists

            string appdirectory = Utilities.GetZalneniaPath();
            string path = Path.Combine(appdirectory, fileName);
            return File.Exists(path);
        }

        /// <summary>
        /// Read data from an app storage directory file.
        /// </summary>
        /// <param name="fileName">Filename to read.</param>
        /// <returns>File contents or null if file could not be read.</returns>
        public static string ReadFile(string fileName)
        {
            try
            {
                string appdirectory = Utilities.GetZalneniaPath();
                string path = Path.Combine(appdirectory, fileName);
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Silently eat exceptions
            }

            return null;
        }

        /// <summary>
        /// Delete a file.  It is not recoverable.
        /// </summary>
        /// <param name="fileName">Filename to delete.</param>
        public static void DeleteFile(string fileName)
        {
            string appdirectory = Utilities.GetZalneniaPath();
            string path = Path.Combine(appdirectory, fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Encode a C# datetime as a Javascript timestamp.
        /// </summary>
        public static string DateToMSString(DateTime time)
        {
            TimeSpan ts = time.ToUniversalTime() - new DateTime(1970, 1, 1);
            return (((long)ts.TotalMilliseconds)).ToString();
        }

        /// <summary>
        /// Escape a filename to have no invalid filesystem characters.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static String EscapeFilename(String fileName)
        {
            char[] toescape = Path.GetInvalidFileNameChars();

            fileName = fileName.Replace("%", "%0025");

            foreach (char c in toescape)
            {
                fileName = fileName.Replace(c.ToString(), String.Format("%{0,4:X}", System.Convert.ToInt16(c)).Replace(' ', '0'));
            }

            return fileName.Replace(".", "%002E");
        }

        /// <summary>
        /// UnEscape a filename to have no invalid filesystem characters.
        /// </summary>
        public static String UnescapeFilename(String escapedName)
        {
            string result = escapedName.Replace("%0025", "%!");

            // Unescape %20 into " ", etc
            Regex r = new Regex(@"%(?<esc>[0-9A-Fa-f]{4})");

            for (Match m = r.Match(escapedName); m.Success; m = m.NextMatch())
            {
                foreach (Capture c in m.Groups["esc"].Captures)
                    result = result.Replace("%" + c.Value, System.Convert.ToChar(int.Parse(c.Value, System.Globalization.NumberStyles.HexNumber)).ToString());
            }

            return result.Replace("%!", "%");
        }

        /// <summary>
        /// Take an exception and nicely return its properties as a string.
        /// </summary>
        /// <param name="exception">The exception object.</param>
        /// <returns></returns>
        public static String GetExceptionDetails(Exception exception)
        {
            var properties = exception.GetType()
                                        .GetProperties();

            IEnumerable<string> propertiesValues = properties.Select(property => new
                                                                                     {
                                                                                         property.Name,
                                                                                         Value = property.GetValue(exception, null)
                                                                                     }).Select(x => String.Format("{0} = {1}", x.Name, x.Value != null ?
                                                                                                                                                      x.Value.ToString() : String.Empty));

            return String.Join("\n", propertiesValues.ToArray());
        }

        /// <summary>
        /// Serialize an object to a JSON string.
        /// </summary>
        /// <param name="o">Object to serialize.</param>
        /// <returns>JSON string.</returns>
        public static string GetJson(Object o)
        {
            string json = "";

            // Serialize
            using (StringWriter writer = new StringWriter())
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Formatting = Formatting.Indented;
                serializer.Serialize(writer, o);
                json = writer.ToString();
            }

            return json;
        }

        #region Helper Classes

        public class EventArgs<T> : EventArgs
        {
            #region Properties

            public T Parameter { get; set; }

            #endregion

            #region Constructors

            public EventArgs(T input)
            {
                Parameter = input;
            }

            #endregion
        }

        public static class BackgroundWorkerHelper
        {

            #region Methods

            public static void Run(
                DoWorkEventHandler doWork,
                RunWorkerCompletedEventHandler completed = null,
                ProgressChangedEventHandler progressChanged = null)
            {
                using (var bw = new BackgroundWorker())
                {
                    bw.DoWork += doWork;
                    if (completed != null) bw.RunWorkerCompleted += completed;
                    if (progressChanged != null)
                    {
                        bw.WorkerReportsProgress = true;
                        bw.ProgressChanged += progressChanged;
                    }
                    bw.RunWorkerAsync();
                }
            }

            #endregion

        }
        #endregion // Helper Classes
    }

}

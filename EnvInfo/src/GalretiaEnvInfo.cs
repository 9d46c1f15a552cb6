/*
 * Gathers diagnostic data about the local Windows machine into a tree of CSV files under one
 * output directory. It covers files matching binary patterns under product folders, registry
 * subtrees, installed-component entries, environment variables, update history and recent
 * event-log records. The constructor opens a timestamped trace log and reads optional XML
 * settings. Collect then starts five threads, each calling one or more Collect* methods, and waits
 * for them against one shared deadline. Each collector creates its folder, clears the read-only
 * flag on any earlier output, rewrites the file with fields escaped through ConvertToCsv, and on
 * success marks the file read-only again.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Management;
using System.Xml;
using System.Threading;

namespace EnvInfo
{
    /// <summary>
    /// Holds per-run state: the output root, the optional config path, the trace writer and the WMI
    /// searcher and class objects. Public members can be called one by one or all together through
    /// Collect.
    /// </summary>
    public class GalretiaEnvInfo
    {
        /// <summary>
        /// Total time Collect waits for all five worker threads together, measured from one
        /// deadline rather than per thread.
        /// </summary>
        static TimeSpan timeout = new TimeSpan(0, 1, 0);//1min
        /// <summary>
        /// Timeout given to each WMI enumeration; it is two seconds shorter than the overall join
        /// budget.
        /// </summary>
        static TimeSpan timeoutWMI = new TimeSpan(0, 0, 58);//58s
        /// <summary>
        /// Set only when the constructor finds the config file on disk. CollectRegistryHives passes
        /// it on, and a null value makes File.Exists return false there, so the built-in key list
        /// is used.
        /// </summary>
        string configFile;
        /// <summary>
        /// Root under which every collector creates its own subfolder.
        /// </summary>
        string dirPath;

        /// <summary>
        /// These locks are static, so every instance shares them, even though the writer, searcher
        /// and class object they guard belong to one instance.
        /// </summary>
        static object lock_log = new object();
        static object lock_mos = new object();
        static object lock_mc = new object();
        /// <summary>
        /// Trace writer opened in the constructor with AutoFlush. Collect closes it at the end, and
        /// trace calls after that fail quietly inside the helpers.
        /// </summary>
        System.IO.StreamWriter log;
        /// <summary>
        /// Shared by the event-log queries, which can run on two threads at once, so it is
        /// configured and queried under lock_mos.
        /// </summary>
        private ManagementObjectSearcher mos;
        /// <summary>
        /// Shared by the class-instance queries for environment variables and hotfixes, so it is
        /// configured and queried under lock_mc.
        /// </summary>
        private ManagementClass mc;
        public static void AddDirSecurity(string dirName)
        {
            return;
        }
        /// <summary>
        /// Adds ReadOnly while keeping the file's other attributes. Every writer here clears
        /// ReadOnly on an existing file before reopening it, because opening a read-only file for
        /// writing fails.
        /// </summary>
        public static void AddFileSecurity(string fileName)
        {
            FileAttributes curAttributes = File.GetAttributes(fileName);
            File.SetAttributes(fileName, curAttributes | FileAttributes.ReadOnly);
        }
        /// <summary>
        /// Sets up logging first, then settings. Any failure while creating the directory or
        /// opening the log is printed to the console and rethrown, so the constructor returns no
        /// half-built instance.
        /// </summary>
        public GalretiaEnvInfo(string dir, string config)
        {
            try
            {
                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    GalretiaEnvInfo.AddDirSecurity(dir);
                }

                string file = Path.Combine(dir, "EnvInfo.log");
                // A previous run leaves the log read-only, so the flag is cleared before the file
                // is overwritten.
                if (File.Exists(file))
                {
                    FileInfo fi = new FileInfo(file);
                    fi.IsReadOnly = false;
                }
                // false truncates the file, so each instance starts a fresh log. AutoFlush pushes
                // every trace line to disk as it is written, so the log stays complete even if the
                // process ends before Collect closes it.
                log = new StreamWriter(file, false);
                log.AutoFlush = true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                throw;
            }

            if (dir != null)
            {
                dirPath = dir;
            }
            if (config != null)
            {
                // A missing file falls to the default branch, and configFile stays null.
                if (File.Exists(config))
                {
                    TraceLogLine("Use Config");
                    configFile = config;

                    XmlTextReader textReader = null;
                    int days;
                    try
                    {
                        textReader = new XmlTextReader(configFile);
                        // A null resolver stops the reader from fetching external DTDs or entities
                        // that the config might reference.
                        textReader.XmlResolver = null;

                        // Scans every element in document order. Only elements whose CommandType
                        // is WMI_EVENTLOG matter, and their Text attribute picks which log's day
                        // count to set. If the same log appears twice, the later element wins.
                        while (textReader.Read())
                            if ((textReader.NodeType == XmlNodeType.Element) && (textReader.GetAttribute("CommandType") == "WMI_EVENTLOG"))
                            {
                                switch (textReader.GetAttribute("Text"))
                                {
                                    case "Application Event Log":
                                        // TryParse leaves the current value when Days is missing
                                        // or not an integer. For example, Days="7" sets 7, while
                                        // Days="x" keeps 1. Zero and negative values are accepted
                                        // as they are.
                                        if (int.TryParse(textReader.GetAttribute("Days"), out days)) daysAppEvntLog = days;
                                        this.TraceLogLine("ApplicationEventLog Days = " + daysAppEvntLog);
                                        break;
                                    case "System Event Log":
                                        if (int.TryParse(textReader.GetAttribute("Days"), out days)) daysSysEvntLog = days;
                                        this.TraceLogLine("SystemEventLog Days = " + daysSysEvntLog);
                                        break;
                                    case "Security Event Log":
                                        if (int.TryParse(textReader.GetAttribute("Days"), out days)) daysSecuEvntLog = days;
                                        this.TraceLogLine("SecurityEventLog Days = " + daysSecuEvntLog);
                                        break;
                                    default:
                                        break;
                                }
                            }
                    }
                    catch (Exception e)
                    {
                        // A malformed config stops the scan but keeps any day counts already
                        // parsed, and construction still succeeds.
                        TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                        TraceLogLine("dir: {0}, config: {1}", dir, config);
                    }
                    finally
                    {
                        if (textReader != null)
                            textReader.Close();
                    }
                }
                else
                {
                    TraceLogLine("Use Default");
                    this.TraceLogLine("ApplicationEventLog Days = " + daysAppEvntLog);
                    this.TraceLogLine("SystemEventLog Days = " + daysSysEvntLog);
                    this.TraceLogLine("SecurityEventLog Days = " + daysSecuEvntLog);
                }
            }
            // Both WMI objects are created empty; each query call fills in their scope and query
            // before use.
            mos = new ManagementObjectSearcher();
            mc = new ManagementClass();
        }

        /// <summary>
        /// Days of event log to collect, counting today. These initializers run before the
        /// constructor body even though they are declared below it, so config values overwrite
        /// them.
        /// </summary>
        private int daysAppEvntLog = 1;
        private int daysSysEvntLog = 1;
        private int daysSecuEvntLog = 1;

        /// <summary>
        /// Returns the text as one CSV field. Quotes are doubled, and the whole field is wrapped in
        /// quotes only when it holds a comma, quote, CR or LF. For example, a"b,c becomes "a""b,c",
        /// plain abc comes back unchanged, and null becomes an empty string.
        /// </summary>
        public string ConvertToCsv(string strTmp)
        {
            if (strTmp == null) { return ""; }

            // Twice the length leaves room for every character to be a doubled quote; the two
            // wrapping quotes may still grow the buffer.
            StringBuilder strBuild = new StringBuilder(strTmp.Length * 2);
            Boolean bNeedQuotes;

            int i;
            char c;
            try
            {
                bNeedQuotes = false;
                for (i = 0; i < strTmp.Length; i++)
                {
                    c = strTmp[i];
                    if (c == ',')
                    {
                        bNeedQuotes = true; // is a comma, must wrap in quotes
                        strBuild.Append(c);
                    }
                    else if (c == '\"')
                    {
                        bNeedQuotes = true; // must wrap in quotes
                        strBuild.Append("\"\""); // quotes escaped by pairs of quotes
                    }
                    else if (c == '\r' || c == '\n')
                    {
                        bNeedQuotes = true; // is a CR or LF, must wrap in quotes
                        strBuild.Append(c);
                    }
                    else
                    {
                        // is normal character, append (known is not CR or LF)
                        strBuild.Append(c);
                    }
                }
                // The opening quote is inserted after the loop because whether quotes are needed
                // is known only once every character has been seen.
                if (bNeedQuotes)
                {
                    strBuild.Insert(0, '"');
                    strBuild.Append('"');
                }
            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("strTmp: {0}", strTmp);
                return "";
            }
            return strBuild.ToString();
        }

        /// <summary>
        /// Opens a subkey read-only on the named machine through the remote registry API. An
        /// unknown hive name or any exception gives null. OpenSubKey itself returns null when the
        /// subkey does not exist, so callers must check the result.
        /// </summary>
        public Microsoft.Win32.RegistryKey GetOpenKey(string strMachine, string strHive, string strKeyName)
        {
            Microsoft.Win32.RegistryKey rk = null;
            try
            {
                switch (strHive)
                {
                    case "HKEY_CLASSES_ROOT":
                        rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.ClassesRoot, strMachine).OpenSubKey(strKeyName, false);
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, strMachine).OpenSubKey(strKeyName, false);
                        break;
                    case "HKEY_CURRENT_USER":
                        rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentUser, strMachine).OpenSubKey(strKeyName, false);
                        break;
                    case "HKEY_USERS":
                        rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.Users, strMachine).OpenSubKey(strKeyName, false);
                        break;
                    case "HKEY_CURRENT_CONFIG":
                        rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentConfig, strMachine).OpenSubKey(strKeyName, false);

                        break;
                    default:
                        rk = null;
                        break;
                }
            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("strMachine: {0}, strHive: {1}, strKeyName:{2}", strMachine, strHive, strKeyName);
                rk = null;
            }

            return rk;
        }

        /// <summary>
        /// Writes one CSV row per value of the key: hive label, path below the hive, value name,
        /// kind and formatted value. The first exception ends the loop for this key and is logged
        /// without propagating, so GetRegistry can still go on to the subkeys.
        /// </summary>
        public void WriteRegistryToCsvFile(Microsoft.Win32.RegistryKey regKey, StreamWriter sw)
        {
            try
            {

                foreach (string s in regKey.GetValueNames())
                {
                    RegistryValueKind rvkValueKind = regKey.GetValueKind(s);
                    StringBuilder strWriteBuffer = new StringBuilder(); // Needed to support concatenation
                    string strTmp = null;
                    // Check the Kind value to see if need to convert to hexdump
                    switch (rvkValueKind)
                    {
                        // Multi-string parts are joined with commas and then escaped as one field.
                        // For example, {"a","b"} is written as "a,b" with quotes, because the
                        // joining comma forces quoting.
                        case RegistryValueKind.MultiString:
                            // Multi-Line String
                            string[] messages = (string[])regKey.GetValue(s); // Get string[] message
                            bool fFirst = true; // do not output a comma before first element
                            foreach (string m in messages)
                            {
                                strWriteBuffer.Append(fFirst ? m : ',' + m);
                                fFirst = false;
                            }
                            strTmp = ConvertToCsv(strWriteBuffer.ToString());
                            break;
                        case RegistryValueKind.Binary:
                            // Binary - Convert to hex-dump
                            byte[] bDump = (byte[])regKey.GetValue(s);
                            // Each byte becomes two uppercase hex digits with no separator; for
                            // example, {0x01, 0xAB} gives 01AB. The field is always quoted.
                            foreach (byte b in bDump)
                                strWriteBuffer.AppendFormat("{0:X2}", b);

                            strTmp = '\"' + strWriteBuffer.ToString() + '\"';
                            break;
                        case RegistryValueKind.DWord:
                            // DWORD values are padded to eight hex digits: 255 prints as 000000FF,
                            // and a negative int such as -1 prints as FFFFFFFF.
                            strWriteBuffer.AppendFormat("{0:X8}", regKey.GetValue(s));
                            strTmp = '\"' + strWriteBuffer.ToString() + '\"';
                            break;
                        case RegistryValueKind.QWord:
                            // QWORD values are padded to sixteen hex digits; for example, 1 prints
                            // as 0000000000000001.
                            strWriteBuffer.AppendFormat("{0:X16}", regKey.GetValue(s));
                            strTmp = '\"' + strWriteBuffer.ToString() + '\"';
                            break;
                        case RegistryValueKind.String:
                        case RegistryValueKind.ExpandString:
                            strWriteBuffer.AppendFormat("{0}", regKey.GetValue(s));
                            strTmp = ConvertToCsv(strWriteBuffer.ToString());
                            break;
                        // Kinds without a dedicated format, such as None or Unknown, are written
                        // as the literal word Other instead of their data.
                        default:
                            strWriteBuffer.AppendFormat("{0}", "Other");
                            strTmp = strWriteBuffer.ToString();
                            break;
                    }//switch

                    // Key names start with the hive, e.g. HKEY_LOCAL_MACHINE\Software\X, and the
                    // first backslash splits this into the hive label and the path Software\X. A
                    // name with no backslash gives -1, which makes Substring throw and sends
                    // control to the catch.
                    int nPos = regKey.Name.IndexOf("\\", StringComparison.Ordinal);
                    if (strTmp != null)
                    {
                        // Reduce the value to ASCII characters
                        Encoding ascii = Encoding.ASCII;
                        Encoding unicode = Encoding.Unicode;
                        byte[] unicodeBytes = unicode.GetBytes(strTmp);
                        // Converting the UTF-16 bytes to ASCII replaces every non-ASCII character
                        // with a question mark, so the value column holds only 7-bit text; for
                        // example, é becomes ?.
                        byte[] asciiBytes = Encoding.Convert(unicode, ascii, unicodeBytes);
                        char[] asciiChars = new char[ascii.GetCharCount(asciiBytes, 0, asciiBytes.Length)];
                        ascii.GetChars(asciiBytes, 0, asciiBytes.Length, asciiChars, 0);
                        string asciiValue = new string(asciiChars);

                        // All arguments are already strings, so the culture passed here does not
                        // change the output.
                        sw.WriteLine(String.Format(CultureInfo.CurrentCulture, "{0},{1},{2},{3},{4}",
                        GetKeyHiveString(regKey.Name.Substring(0, nPos)),
                        regKey.Name.Substring(nPos + 1), // Path
                        s, //Name
                        rvkValueKind.ToString(),
                        asciiValue)); // Value
                    }
                    else
                    {
                        sw.WriteLine(String.Format(CultureInfo.CurrentCulture, "{0},{1},{2},{3},{4}",
                        GetKeyHiveString(regKey.Name.Substring(0, nPos)),
                        regKey.Name.Substring(nPos + 1), // Path
                        s, //Name
                        rvkValueKind.ToString(),
                        "")); // Value

                    }
                }
            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("regKey: {0}", regKey);
            }
        }

        /// <summary>
        /// Maps a hive's full name to HiveKey plus the RegistryHive enum name; for example,
        /// HKEY_LOCAL_MACHINE gives HiveKeyLocalMachine. Any other name, including
        /// HKEY_PERFORMANCE_DATA, gives HiveKeyUnknow.
        /// </summary>
        public string GetKeyHiveString(string hivename)
        {
            string strTmp = "HiveKeyUnknow";
            switch (hivename)
            {
                case "HKEY_CLASSES_ROOT":
                    strTmp = "HiveKey" + RegistryHive.ClassesRoot;
                    break;
                case "HKEY_LOCAL_MACHINE":
                    strTmp = "HiveKey" + RegistryHive.LocalMachine;
                    break;
                case "HKEY_CURRENT_USER":
                    strTmp = "HiveKey" + RegistryHive.CurrentUser;
                    break;
                case "HKEY_USERS":
                    strTmp = "HiveKey" + RegistryHive.Users;
                    break;
                case "HKEY_CURRENT_CONFIG":
                    strTmp = "HiveKey" + RegistryHive.CurrentConfig;
                    break;
                default:
                    strTmp = "HiveKeyUnknow";
                    break;
            }
            return strTmp;
        }

        /// <summary>
        /// Opens a subkey of the local registry read-only. Unlike GetOpenKey, it also accepts
        /// HKEY_PERFORMANCE_DATA and throws ArgumentException for an unknown hive instead of
        /// returning null. A missing subkey still yields null, which callers test for.
        /// </summary>
        private Microsoft.Win32.RegistryKey GetRegistryOpenKey(string baseType, string regNode)
        {

            // Get a RegistryKey object representing the requested sub node.
            RegistryKey regKey = null;

            // The various base Registry Hives are exposed through the base Registry class. No 'open' method needs to be called
            // on these instances, since this has been done for you (unlike subkeys, which would need to be specifically opened)
            switch (baseType)
            {
                case "HKEY_CLASSES_ROOT":
                    regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(regNode);
                    break;
                case "HKEY_LOCAL_MACHINE":
                    regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regNode);
                    break;
                case "HKEY_CURRENT_USER":
                    regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regNode);
                    break;
                case "HKEY_USERS":
                    regKey = Microsoft.Win32.Registry.Users.OpenSubKey(regNode);
                    break;
                case "HKEY_CURRENT_CONFIG":
                    regKey = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(regNode);
                    break;
                case "HKEY_PERFORMANCE_DATA":
                    regKey = Microsoft.Win32.Registry.PerformanceData.OpenSubKey(regNode);
                    break;
                default:
                    regKey = null;
                    // The callers' catch blocks log this exception, so a bad hive name costs only
                    // that one output file.
                    ArgumentException e = new ArgumentException("Unknown HKEY" + baseType);
                    throw (e);
            }
            return regKey;

        }

        /// <summary>
        /// Writes a timestamp, the method name and the exception message on one line under the
        /// shared log lock. Any failure, such as writing to a closed writer, is swallowed, so
        /// tracing never breaks a collector.
        /// </summary>
        private void TraceEx(Exception ex, string strFunc)
        {
            try
            {
                if (log != null)
                {
                    lock (lock_log)
                    {
                        log.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + strFunc + ": ");
                        log.WriteLine(strFunc + " Exception: " + ex.Message);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes formatted text with no timestamp and no line break, under the same lock and error
        /// rules as TraceLogLine.
        /// </summary>
        private void TraceLog(string format, params object[] values)
        {
            try
            {
                if (log != null)
                {
                    lock (lock_log)
                    {
                        log.Write(format, values);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a millisecond timestamp, then the formatted message. The lock keeps both writes
        /// from one thread together on one line. The first argument is parsed for placeholders, so
        /// text concatenated into it must not contain braces; a format error is swallowed like any
        /// other failure.
        /// </summary>
        private void TraceLogLine(string format, params object[] values)
        {
            try
            {
                if (log != null)
                {
                    lock (lock_log)
                    {
                        log.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": ");
                        log.WriteLine(format, values);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a WQL query in the given namespace and writes every returned object to one CSV
        /// file. The header comes from the first object: its system property names, its property
        /// names, then nine fixed names for the object's own members. Later rows assume the same
        /// property layout. With no results, the file is created empty, without even a header.
        /// </summary>
        private void GetWMIObjectsInOneCsvFile(string dirPath, string csvFile, string strScope, string strSearch)
        {
            TraceLogLine("GetWMIObjectsInOneCsvFile Enter: strScope:{0}, strSearch:{1} ",
                strScope, strSearch);

            ManagementObjectCollection moc = null;
            StreamWriter fout = null;
            try
            {
                // CreateDirectory does nothing when the folder already exists, so repeated runs
                // reuse it.
                Directory.CreateDirectory(dirPath);
                GalretiaEnvInfo.AddDirSecurity(dirPath);


                string file = Path.Combine(dirPath, csvFile);
                if (File.Exists(file))
                {
                    FileInfo fi = new FileInfo(file);
                    fi.IsReadOnly = false;
                }
                fout = new StreamWriter(file, false);


                bool bFirst = true;

                // A path such as root\cimv2, with no machine name, targets that namespace on the
                // local machine.
                ManagementScope managementScope = new ManagementScope(strScope);

                EnumerationOptions enumerationOptions = new EnumerationOptions();
                // Forward-only, semi-synchronous enumeration: Get returns at once and results
                // arrive while the foreach runs, with the wait for results bounded by timeoutWMI.
                enumerationOptions.Rewindable = false;
                enumerationOptions.ReturnImmediately = true;
                enumerationOptions.Timeout = timeoutWMI;

                // The searcher is shared, so setting scope, query and options and calling Get form
                // one unit; otherwise another thread could replace the query between the
                // assignments and Get. Only this part is held under the lock, and the foreach
                // below runs outside it.
                lock (lock_mos)
                {
                    mos.Scope = managementScope;
                    mos.Query = new WqlObjectQuery(strSearch);
                    mos.Options = enumerationOptions;
                    TraceLogLine("Start Getting strScope: {0}, strSearch: {1}", strScope, strSearch);
                    moc = mos.Get();
                    TraceLogLine("End Getting strScope: {0}, strSearch: {1}", strScope, strSearch);
                }


                foreach (ManagementObject mo in moc)
                {
                    // The header is written while the first object is handled, so its column names
                    // match that object's properties.
                    if (bFirst)
                    {
                        bFirst = false;
                        foreach (PropertyData pData in mo.SystemProperties)
                        {
                            fout.Write("\"" + pData.Name + "\",");//SystemProperties member name
                        }
                        foreach (PropertyData pData in mo.Properties)
                        {
                            fout.Write("\"" + pData.Name + "\",");//Properties member name
                        }
                        fout.WriteLine("\"Scope\",\"Path\",\"Options\",\"ClassPath\",\"Properties\",\"SystemProperties\",\"Qualifiers\",\"Site\",\"Container\"");
                    }

                    // Each value is turned into text by concatenating it with an empty string,
                    // which maps a null value to an empty field. Every value is followed by a
                    // comma, so the nine trailing columns continue the same row.
                    foreach (PropertyData pData in mo.SystemProperties)
                    {
                        fout.Write(string.Format(CultureInfo.InvariantCulture, "{0},", ConvertToCsv("" + pData.Value)));// SystemProperties member values  
                    }
                    foreach (PropertyData pData in mo.Properties)
                    {
                        fout.Write(string.Format(CultureInfo.InvariantCulture, "{0},", ConvertToCsv("" + pData.Value)));// Properties member values  
                    }

                    // These nine fields are the object's own members rendered by ToString,
                    // matching the fixed names at the end of the header.
                    fout.WriteLine(
                        string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                        ConvertToCsv("" + mo.Scope), ConvertToCsv("" + mo.Path), ConvertToCsv("" + mo.Options),
                        ConvertToCsv("" + mo.ClassPath), ConvertToCsv("" + mo.Properties),
                        ConvertToCsv("" + mo.SystemProperties), ConvertToCsv("" + mo.Qualifiers),
                        ConvertToCsv("" + mo.Site), ConvertToCsv("" + mo.Container)
                        ));
                }

                // Success path: close the file, release the WMI collection, then make the file
                // read-only. On failure, the catch closes both but leaves the partial file
                // writable.
                fout.Close();
                moc.Dispose();
                GalretiaEnvInfo.AddFileSecurity(Path.Combine(dirPath, csvFile));

            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("strScope: {0}, strSearch: {1}", strScope, strSearch);
                if (fout != null) { fout.Close(); }
                if (moc != null) { moc.Dispose(); }
            }
            TraceLogLine("GetWMIObjectsInOneCsvFile Exit: strScope:{0}, strSearch:{1} ",
                strScope, strSearch);
        }

        /// <summary>
        /// Same CSV layout as GetWMIObjectsInOneCsvFile, but strSearch is a class name rather than
        /// a WQL query. Every instance of that class, e.g. win32_environment, is listed through the
        /// shared ManagementClass.
        /// </summary>
        private void GetWMIObjectsInOneCsvFile_v2(string dirPath, string csvFile, string strScope, string strSearch)
        {
            TraceLogLine("GetWMIObjectsInOneCsvFile_v2 Enter: strScope:{0}, strSearch:{1} ",
                strScope, strSearch);

            ManagementObjectCollection moc = null;
            StreamWriter fout = null;
            try
            {
                Directory.CreateDirectory(dirPath);
                GalretiaEnvInfo.AddDirSecurity(dirPath);


                string file = Path.Combine(dirPath, csvFile);
                if (File.Exists(file))
                {
                    FileInfo fi = new FileInfo(file);
                    fi.IsReadOnly = false;
                }
                fout = new StreamWriter(file, false);


                bool bFirst = true;

                ManagementScope managementScope = new ManagementScope(strScope);

                EnumerationOptions enumerationOptions = new EnumerationOptions();
                enumerationOptions.Rewindable = false;
                enumerationOptions.ReturnImmediately = true;
                enumerationOptions.Timeout = timeoutWMI;

                // Path, scope and GetInstances form one unit under lock_mc, because mc is shared
                // between the environment-variable and hotfix callers.
                lock (lock_mc)
                {
                    mc.Scope = managementScope;
                    mc.Path = new ManagementPath(strSearch);
                    TraceLogLine("Start Getting strScope: {0}, strSearch: {1}", strScope, strSearch);
                    moc = mc.GetInstances(enumerationOptions);
                    TraceLogLine("End Getting strScope: {0}, strSearch: {1}", strScope, strSearch);
                }


                foreach (ManagementObject mo in moc)
                {
                    if (bFirst)
                    {
                        bFirst = false;
                        foreach (PropertyData pData in mo.SystemProperties)
                        {
                            fout.Write("\"" + pData.Name + "\",");//SystemProperties member name
                        }
                        foreach (PropertyData pData in mo.Properties)
                        {
                            fout.Write("\"" + pData.Name + "\",");//Properties member name
                        }
                        fout.WriteLine("\"Scope\",\"Path\",\"Options\",\"ClassPath\",\"Properties\",\"SystemProperties\",\"Qualifiers\",\"Site\",\"Container\"");
                    }

                    foreach (PropertyData pData in mo.SystemProperties)
                    {
                        fout.Write(string.Format(CultureInfo.InvariantCulture, "{0},", ConvertToCsv("" + pData.Value)));// SystemProperties member values  
                    }
                    foreach (PropertyData pData in mo.Properties)
                    {
                        fout.Write(string.Format(CultureInfo.InvariantCulture, "{0},", ConvertToCsv("" + pData.Value)));// Properties member values  
                    }

                    fout.WriteLine(
                        string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                        ConvertToCsv("" + mo.Scope), ConvertToCsv("" + mo.Path), ConvertToCsv("" + mo.Options),
                        ConvertToCsv("" + mo.ClassPath), ConvertToCsv("" + mo.Properties),
                        ConvertToCsv("" + mo.SystemProperties), ConvertToCsv("" + mo.Qualifiers),
                        ConvertToCsv("" + mo.Site), ConvertToCsv("" + mo.Container)
                        ));
                }

                fout.Close();
                moc.Dispose();
                GalretiaEnvInfo.AddFileSecurity(Path.Combine(dirPath, csvFile));

            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("strScope: {0}, strSearch: {1}", strScope, strSearch);
                if (fout != null) { fout.Close(); }
                if (moc != null) { moc.Dispose(); }
            }
            TraceLogLine("GetWMIObjectsInOneCsvFile_v2 Exit: strScope:{0}, strSearch:{1} ",
                strScope, strSearch);
        }

        /// <summary>
        /// Walks a key depth first: its values are written before any subkey is visited, so each
        /// key's rows come before those of its children. Recursion depth equals the depth of the
        /// key tree.
        /// </summary>
        private void GetRegistry(Microsoft.Win32.RegistryKey thisKey, bool bGetValue, bool bRecursive, StreamWriter sw)
        {
            // Get the information in a specific sub node relative to the start point supplied, and then recursively returns everything below it

            // Start by retrieving each of the Value name/type/values, and writing them to the CSV file


            try
            {
                // WriteRegistryToCsvFile already catches its own exceptions; this extra catch
                // keeps the walk going in any case.
                if (bGetValue) { WriteRegistryToCsvFile(thisKey, sw); }
            }
            catch (Exception e)
            {
                TraceLogLine("WriteRegistryToCsvFile:" + e.Message);
            }

            // Finally, if recursion was requested, print the details of all our sub-keys and their sub-keys and their sub-keys...
            if (!bRecursive) { return; } // only continue if bRecursion true

            RegistryKey thisSubKey;

            //  Go through each subkey retrieving the data it holds
            foreach (string sbk in thisKey.GetSubKeyNames())
            {
                // Reset for each subkey so that a failed open cannot leave the previous key in the
                // variable.
                thisSubKey = null;
                try
                {
                    // OpenSubKey returns null if the subkey was removed after GetSubKeyNames
                    // listed it; the null test below skips that case.
                    thisSubKey = thisKey.OpenSubKey(sbk, false);
                }
                catch (System.Security.SecurityException e)
                {
                    // Access-denied subkeys are logged and skipped, so one protected branch does
                    // not stop the rest of the walk.
                    TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                    TraceLogLine("ThisKey: {0}, sbk: {1}", thisKey.ToString(), sbk);
                    if (thisSubKey == null)
                    {
                        TraceLogLine("The regKey is null");

                    }
                    continue;
                }
                catch (Exception e)
                {
                    TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                    TraceLogLine("ThisKey: {0}, sbk: {1}", thisKey.ToString(), sbk);
                    continue;
                }

                // If the subkey contents were retrieved, print them and then recursively call this proc
                if (thisSubKey != null)
                {
                    // Each child is closed right after its subtree is written, so at most one
                    // handle per tree level is open at a time.
                    GetRegistry(thisSubKey, bGetValue, bRecursive, sw);
                    thisSubKey.Close();
                }
            }
        }

        /// <summary>
        /// Lists files matching each pattern in filter, searched recursively under three fixed
        /// product folders. Each row holds name, size in bytes, UTC last-write time and directory.
        /// Patterns are separated by |, e.g. *.exe|*.dll gives two separate searches per folder, so
        /// a file matching both patterns would be listed twice.
        /// </summary>
        private void GetBin(string filter, string fileName)
        {
            TraceLogLine("GetBin Enter");

            StreamWriter fout = null;

            try
            {

                if (File.Exists(fileName))
                {
                    FileInfo fi = new FileInfo(fileName);
                    fi.IsReadOnly = false;
                }

                fout = new StreamWriter(fileName, false);


                // With ProgramFiles at C:\Program Files, the first two entries become C:\Program
                // Files\Obrotro and C:\Program Files (x86)\Obrotro. Folders that do not exist are
                // skipped below.
                string[] strArrayDir ={
                                                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), @"Obrotro"),//e.g. c:\program files\obrotro
                                                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + " (x86)", @"Obrotro"),//e.g. c:\program files(x86)\obrotro
                                                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Obrotro")//e.g. c:\Documents and Settings\All users\local Setting\obrotro
                                      };
                string[] filters = filter.Split("|".ToCharArray());

                //output title
                fout.WriteLine("\"Name\",\"Size (Bytes)\",\"Last Modified\",\"Directory\"");

                string strTmp;
                foreach (string dir in strArrayDir)
                {
                    if (Directory.Exists(dir))
                    {
                        foreach (string sf in filters)
                        {
                            TraceLogLine("{0}, Start GetFiles", dir);
                            DirectoryInfo dInfo = new DirectoryInfo(dir);
                            // AllDirectories descends into every subfolder. An access error
                            // anywhere throws and ends the whole scan through the outer catch,
                            // keeping only the rows already written.
                            FileInfo[] fInfo = dInfo.GetFiles(sf, SearchOption.AllDirectories);
                            TraceLogLine("{0}, End GetFiles", dir);

                            foreach (FileInfo fi in fInfo)
                            {
                                // Only the directory is quoted. The yyyy-MM-dd HH:mm:ss format
                                // sorts as text in time order.
                                strTmp = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},\"{3}\"",
                                    fi.Name,
                                    fi.Length,
                                    fi.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                                    fi.Directory);
                                fout.WriteLine(strTmp);
                            }
                            TraceLogLine("{0}, End For", dir);
                        }
                    }
                }

                fout.Close();

                GalretiaEnvInfo.AddFileSecurity(fileName);
            }
            catch (Exception e)
            {
                if (fout != null) { fout.Close(); }
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            TraceLogLine("GetBin Exit ");
        }
        /// <summary>
        /// Makes sure the folder exists, then lists .exe and .dll files under the product folders
        /// into the given file.
        /// </summary>
        public void GetObrotroBinariesInOneCsvFile(string dirPath, string csvFile)
        {
            TraceLogLine("GetObrotroBinariesInOneCsvFile Enter ");
            try
            {
                Directory.CreateDirectory(dirPath);
                GalretiaEnvInfo.AddDirSecurity(dirPath);
                GetBin("*.exe|*.dll", Path.Combine(dirPath, csvFile));
            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
            TraceLogLine("GetObrotroBinariesInOneCsvFile Exit");
        }

        /// <summary>
        /// Writes one registry subtree to a CSV file. regKey is split at its first backslash, so
        /// HKEY_LOCAL_MACHINE\Software\Obrotro gives hive HKEY_LOCAL_MACHINE and node
        /// Software\Obrotro. With append true, rows go after the existing content and no header is
        /// written, which lets several keys share one file.
        /// </summary>
        public void GetRegistryDetailInOneCsvFile(string regKey, bool bGetValue, bool bRecursive, string dirPath, string csvFile, bool append)
        {
            TraceLogLine("GetRegistryDetailInOneCsvFile Enter: " + regKey);

            StreamWriter fout = null;
            try
            {
                Directory.CreateDirectory(dirPath);
                GalretiaEnvInfo.AddDirSecurity(dirPath);


                RegistryKey registryKey;

                //split regkey to rootkey and hive
                int insEnd = regKey.IndexOf("\\", 0, StringComparison.Ordinal);
                // A key with no backslash, such as a bare hive name, returns here after the folder
                // is created but before any file is opened, and it skips the exit trace.
                if (insEnd == -1) { return; }
                string baseType = regKey.Substring(0, insEnd);
                string regNode = regKey.Substring(insEnd + 1);

                //output file
                string file = Path.Combine(dirPath, csvFile);
                if (File.Exists(file))
                {
                    FileInfo fi = new FileInfo(file);
                    fi.IsReadOnly = false;
                }

                fout = new StreamWriter(file, append);


                // The header goes only into a fresh file; an appended file keeps whatever header
                // an earlier call wrote.
                if (!append)
                {
                    //output title
                    fout.WriteLine(String.Format(CultureInfo.InvariantCulture, "\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"",
                        "RegistryPath", "Path", "Name", "Kind", "Value"));
                }
                // An unknown hive throws here and is logged by the catch. A missing key yields
                // null and leaves a file with only the header.
                registryKey = GetRegistryOpenKey(baseType, regNode);
                if (registryKey != null)
                {
                    GetRegistry(registryKey, bGetValue, bRecursive, fout);
                    registryKey.Close();
                }

                fout.Close();

                GalretiaEnvInfo.AddFileSecurity(Path.Combine(dirPath, csvFile));
            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("regKey:{0}, bGetValue:{1}, bRecursive{2}", regKey, bGetValue, bRecursive);
                if (fout != null) { fout.Close(); }
            }

            TraceLogLine("GetRegistryDetailInOneCsvFile Exit ");

        }

        /// <summary>
        /// Dumps registry keys into per-entry folders under dirPath. With a config file, each
        /// element whose CommandType is API supplies the folder (Name), the file base name (Text,
        /// with .csv added), the Key, and the Recurse and GetValue flags, which count only when
        /// they are exactly True. Without one, a built-in list is used, always with values and
        /// recursion.
        /// </summary>
        public void GetRegistryHivesInOneCsvFile(string dirPath, string configFile)
        {
            TraceLogLine("GetRegistryHivesInOneCsvFile Enter");

            //now support more than 20 regs
            XmlTextReader textReader = null;
            bool bNoConfig = true;
            // File.Exists returns false for a null or empty path, so a missing configFile selects
            // the built-in list.
            if (File.Exists(configFile))
            {
                bNoConfig = false;
            }

            if (!bNoConfig)
            {
                try
                {
                    textReader = new XmlTextReader(configFile);
                    textReader.XmlResolver = null;

                    while (textReader.Read())
                        if ((textReader.NodeType == XmlNodeType.Element) && (textReader.GetAttribute("CommandType") == "API"))
                        {
                            // Name and Text fall back to empty strings, so in the test below only
                            // a missing Key can skip an entry.
                            string strFolder = textReader.GetAttribute("Name") == null ? "" : textReader.GetAttribute("Name");
                            string strFile = textReader.GetAttribute("Text") == null ? "" : textReader.GetAttribute("Text") + ".csv";
                            string strKey = textReader.GetAttribute("Key");
                            bool bRecurse = textReader.GetAttribute("Recurse") != null && textReader.GetAttribute("Recurse").Equals("True");
                            bool bGetValue = textReader.GetAttribute("GetValue") != null && textReader.GetAttribute("GetValue").Equals("True");

                            if ((strFolder != null) && (strFile != null) && (strKey != null))
                            {
                                // Each config entry overwrites its file (append false), so two
                                // entries with the same folder and Text leave only the later
                                // result. Errors in this call are caught inside it, so only XML
                                // errors stop the scan.
                                GetRegistryDetailInOneCsvFile(strKey, bGetValue, bRecurse, Path.Combine(dirPath, strFolder), strFile, false);
                            }
                        }
                }
                catch (Exception e)
                {
                    TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                }
                finally
                {
                    if (textReader != null)
                        textReader.Close();
                }
            }
            else
            {
                TraceLogLine("Use Default");

                string[,] regKeyLists = null;
                int i;

                // Each row holds the folder and file base name, the full key path, and whether to
                // append. The two Obrotro rows share one file: the first creates it with a header,
                // and the second, flagged TRUE, adds the Wow6432Node rows after it.
                regKeyLists = new string[,]{
                {"Obrotro","HKEY_LOCAL_MACHINE\\Software\\Obrotro","FALSE"},
                {"Obrotro","HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Obrotro","TRUE" },
                {"HKLM-Software-Microsoft-Cryptography","HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Cryptography","FALSE"},
                {"HKLM-Software-WinNTWindows","HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows","FALSE"},
                {"HKLM-Software-Winlogon","HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon","FALSE"},
                {"HKLM-Software-PoliciesExplorer","HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer","FALSE"},
                {"HKLM-System-PrintEnvironment","HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Print\\Environments","FALSE"},
                {"HKLM-System-SessionManager","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Session Manager","FALSE"},
                {"HKLM-System-Obrotro","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Obrotro","FALSE"},
                {"EdgeSight","HKEY_LOCAL_MACHINE\\System\\Monitoring\\Server\\EdgeSight\\4.0","FALSE"},
                {"Flash","HKEY_LOCAL_MACHINE\\Software\\Classes\\ShockwaveFlash.ShockwaveFlash\\CurVer","FALSE"},
                {"Internet Explorer","HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Internet Explorer","FALSE"},
                {"Explorer","HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer","FALSE"},
                {"BNNS Parameters","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Services\\BNNS\\Parameters","FALSE"},
                {"BNIStack Parameters","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Services\\BNIStack\\Parameters","FALSE"},
                {"LanmanServer Parameters","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Services\\LanmanServer\\Parameters","FALSE"},
                {"LanmanWorkstation Parameters","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters","FALSE"},
                {"mrxsmb Parameters","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Services\\mrxsmb\\Parameters","FALSE"},
                {"GalretiaHttp","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Services\\GalretiaHttp","FALSE"},
                {"FileSystem","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\FileSystem","FALSE"},
                {"Print Providers","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Print\\Providers","FALSE"},
                {"Session Manager Memory Management","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Session Manager\\Memory Management","FALSE"},
                {"Windows","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Windows","FALSE"},
                {"HKLM-System-CurrentControlSet-Control-TS","HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Terminal Server","FALSE"}
                };
                // GetLength(0) is the row count, 24 here. The append column is compared with the
                // exact text TRUE.
                for (i = 0; i < regKeyLists.GetLength(0); i++)
                {
                    GetRegistryDetailInOneCsvFile(regKeyLists[i, 1],
                        true, true, Path.Combine(dirPath, regKeyLists[i, 0]),
                        regKeyLists[i, 0] + ".csv",
                        regKeyLists[i, 2] == "TRUE");
                } //for
            }
            TraceLogLine("GetRegistryHivesInOneCsvFile Exit");
        }//Function GetRegistryHivesInOneCsvFile

        /// <summary>
        /// Lists entries under the Uninstall key whose Publisher value contains Obrotro
        /// (case-sensitive), writing DisplayName and DisplayVersion with missing values as empty
        /// fields. In a 64-bit process, the Wow6432Node view is read as well, and its rows are
        /// appended to the same file after the first set.
        /// </summary>
        public void GetObrotroInstalledComponentsInOneCsvFile(string dirPath, string csvFile)
        {
            TraceLogLine("GetObrotroInstalledComponentsInOneCsvFile Enter");

            StreamWriter fout = null;

            try
            {
                Directory.CreateDirectory(dirPath);
                GalretiaEnvInfo.AddDirSecurity(dirPath);

                RegistryKey registryKey;
                string file = Path.Combine(dirPath, csvFile);
                if (File.Exists(file))
                {
                    FileInfo fi = new FileInfo(file);
                    fi.IsReadOnly = false;
                }
                fout = new StreamWriter(file, false);


                //output title
                fout.WriteLine(String.Format(CultureInfo.InvariantCulture, "\"{0}\",\"{1}\"",
                    "DisplayName", "DisplayVersion"));

                registryKey = GetRegistryOpenKey("HKEY_LOCAL_MACHINE", @"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (registryKey != null)
                {
                    foreach (string s in registryKey.GetSubKeyNames())
                    {
                        RegistryKey xKey = registryKey.OpenSubKey(s);
                        if (xKey.GetValue("Publisher") != null) // This line prevents null exception
                            if (xKey.GetValue("Publisher").ToString().Contains("Obrotro"))
                            {
                                fout.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0},{1}",
    ConvertToCsv(xKey.GetValue("DisplayName", "").ToString()),
    ConvertToCsv(xKey.GetValue("DisplayVersion", "").ToString())));
                            }
                        xKey.Close();
                    }
                    registryKey.Close();
                }
                // IntPtr.Size is 8 only in a 64-bit process. There, the plain Uninstall path shows
                // the native view, and 32-bit registrations sit under Wow6432Node.
                if (IntPtr.Size == 8)
                {
                    registryKey = GetRegistryOpenKey("HKEY_LOCAL_MACHINE", @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (registryKey != null)
                    {
                        string s;
                        for (int i = 0; i < registryKey.SubKeyCount; i++)
                        {
                            s = registryKey.GetSubKeyNames()[i];
                            RegistryKey xKey = registryKey.OpenSubKey(s);
                            if (xKey.GetValue("Publisher") != null) // This line prevents null exception
                                if (xKey.GetValue("Publisher").ToString().Contains("Obrotro"))
                                {
                                    fout.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0},{1}",
                                        ConvertToCsv(xKey.GetValue("DisplayName", "").ToString()),
                                        ConvertToCsv(xKey.GetValue("DisplayVersion", "").ToString())));
                                }
                            xKey.Close();
                        }
                        registryKey.Close();

                    }
                }
                fout.Close();
                GalretiaEnvInfo.AddFileSecurity(Path.Combine(dirPath, csvFile));
            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                if (fout != null) { fout.Close(); }
            }

            TraceLogLine("GetObrotroInstalledComponentsInOneCsvFile Exit");
        }//Function GetObrotroInstalledComponentsInOneCsvFile
        /// <summary>
        /// Lists every instance of the WMI class win32_environment in root\cimv2 through the
        /// class-instance path.
        /// </summary>
        public void GetEnvVariablesInOneCsvFile(string dirPath, string csvFile)
        {
            GetWMIObjectsInOneCsvFile_v2(dirPath, csvFile, @"root\cimv2", "win32_environment");
        }
        /// <summary>
        /// Lists every instance of win32_quickfixengineering in root\cimv2 through the
        /// class-instance path.
        /// </summary>
        public void GetMSFTHotfixInOneCsvFile(string dirPath, string csvFile)
        {
            GetWMIObjectsInOneCsvFile_v2(dirPath, csvFile, @"root\cimv2", "win32_quickfixengineering");
        }

        /// <summary>
        /// Reads the Windows Update history through the Microsoft.Update.Session COM object and
        /// writes title, support URL, date and result code for each entry. The header is written
        /// with the first entry, so an empty history leaves an empty file. If the COM object cannot
        /// be created or queried, the exception goes to the catch, which logs it and closes the
        /// file.
        /// </summary>
        public void GetMSFTHotfixInOneCsvFile_WUAPI(string dirPath, string csvFile)
        {
            TraceLogLine("GetMSFTHotfixInOneCsvFile_WUAPI Enter");

            StreamWriter fout = null;

            try
            {
                Directory.CreateDirectory(dirPath);
                GalretiaEnvInfo.AddDirSecurity(dirPath);


                string file = Path.Combine(dirPath, csvFile);
                if (File.Exists(file))
                {
                    FileInfo fi = new FileInfo(file);
                    fi.IsReadOnly = false;
                }
                fout = new StreamWriter(file, false);


                bool bTitle = true;

                //AU code
                Type type = Type.GetTypeFromProgID("Microsoft.Update.Session");
                WUApiLib.UpdateSession session = (WUApiLib.UpdateSession)Activator.CreateInstance(type);
                WUApiLib.IUpdateSearcher searcher = session.CreateUpdateSearcher();
                // QueryHistory(0, count) fetches every entry from the first one, and the loop
                // below uses the same count as its bound.
                int iUpdateCnt = searcher.GetTotalHistoryCount();
                WUApiLib.IUpdateHistoryEntryCollection history = searcher.QueryHistory(0, iUpdateCnt);

                for (int i = 0; i < iUpdateCnt; i++)
                {
                    if (bTitle)
                    {
                        bTitle = false;
                        fout.WriteLine("\"Title\",\"SupportURL\",\"Date\",\"Result Code\"");
                    }
                    // A null Title or SupportUrl becomes an empty field. Date and ResultCode are
                    // turned into text by concatenating them with an empty string.
                    fout.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                        ConvertToCsv(history[i].Title == null ? "" : history[i].Title),
                        ConvertToCsv(history[i].SupportUrl == null ? "" : history[i].SupportUrl),
                        ConvertToCsv("" + history[i].Date),
                        ConvertToCsv("" + history[i].ResultCode)));
                }
                fout.Close();
                GalretiaEnvInfo.AddFileSecurity(Path.Combine(dirPath, csvFile));

            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                if (fout != null) { fout.Close(); }
            }

            TraceLogLine("GetMSFTHotfixInOneCsvFile_WUAPI Exit");
        }

        /// <summary>
        /// Queries Application log events generated on or after local midnight, days-1 days ago.
        /// For example, days 1 starts at today's midnight and days 3 at midnight two days back;
        /// days 0 starts tomorrow and so matches no past events.
        /// </summary>
        public void GetAppEventLogInOneCsvFile(int days, string dirPath, string csvFile)
        {
            // The start is converted to UTC and written in WMI datetime form with a zero-minute
            // offset; for example, local midnight at UTC+2 becomes 220000 on the previous day.
            DateTime firstDay = DateTime.Today.AddDays(1 - days).ToUniversalTime();
            this.GetWMIObjectsInOneCsvFile(dirPath, csvFile,
                @"root\cimv2", @"Select *From" + @" Win32_NTLogEvent Where " +
                @"LogFile='Application'  And TimeGenerated >='" +
                string.Format(CultureInfo.InvariantCulture, @"{0:yyyyMMddHHmmss}.000000-000", firstDay) + @"'");
        }

        /// <summary>
        /// Same date window and query shape as GetAppEventLogInOneCsvFile, but for LogFile System.
        /// </summary>
        public void GetSystemEventLogInOneCsvFile(int days, string dirPath, string csvFile)
        {
            DateTime firstDay = DateTime.Today.AddDays(1 - days).ToUniversalTime();
            this.GetWMIObjectsInOneCsvFile(dirPath, csvFile,
                @"root\cimv2", @"Select *From" + @" Win32_NTLogEvent Where " +
                @"LogFile='System'  And TimeGenerated >='" +
                string.Format(CultureInfo.InvariantCulture, @"{0:yyyyMMddHHmmss}.000000-000", firstDay) + @"'");
        }

        /// <summary>
        /// Same date window and query shape as GetAppEventLogInOneCsvFile, but for LogFile
        /// Security.
        /// </summary>
        public void GetSecurityEventLogInOneCsvFile(int days, string dirPath, string csvFile)
        {
            DateTime firstDay = DateTime.Today.AddDays(1 - days).ToUniversalTime();
            this.GetWMIObjectsInOneCsvFile(dirPath, csvFile,
                @"root\cimv2", @"Select *From" + @" Win32_NTLogEvent Where " +
                @"LogFile='Security'  And TimeGenerated >='" +
                string.Format(CultureInfo.InvariantCulture, @"{0:yyyyMMddHHmmss}.000000-000", firstDay) + @"'");
        }


        #region Data Collect
        /// <summary>
        /// Collect GalretiaBin
        /// </summary>
        public void CollectObrotroBinary()
        {
            // Output goes to dirPath\Obrotro Binary\Obrotro Binary.csv. The Collect* wrappers fix
            // folder and file names so that each category gets its own subfolder.
            GetObrotroBinariesInOneCsvFile(Path.Combine(dirPath, @"Obrotro Binary"), "Obrotro Binary.csv");
        }
        /// <summary>
        /// Collect GalretiaComp
        /// </summary>
        public void CollectObrotroInstalledComponents()
        {
            GetObrotroInstalledComponentsInOneCsvFile(Path.Combine(dirPath, @"Obrotro Installed Components"), "Obrotro Installed Components.csv");
        }

        /// <summary>
        /// Collect GalretiaReg
        /// </summary>
        public void CollectRegistryHives()
        {
            // Passes the configFile remembered by the constructor, which is null when no config
            // file existed.
            GetRegistryHivesInOneCsvFile(Path.Combine(dirPath, @"Registry"), this.configFile);
        }
        /// <summary>
        /// Collect SysVar
        /// </summary>
        public void CollectEnvVariables()
        {
            GetEnvVariablesInOneCsvFile(Path.Combine(dirPath, @"EnvVariables"), "EnvVariables.csv");
        }
        /// <summary>
        /// Collect MsftHf 
        /// </summary>
        public void CollectMSFTHotfix()
        {
            // Writes the same file as CollectMSFTHotfix2, so whichever runs last decides its
            // content.
            GetMSFTHotfixInOneCsvFile(Path.Combine(dirPath, @"Microsoft HotFix"), "Microsoft HotFix.csv");
        }
        public void CollectMSFTHotfix2()
        {
            GetMSFTHotfixInOneCsvFile_WUAPI(Path.Combine(dirPath, @"Microsoft HotFix"), "Microsoft HotFix.csv");
        }
        /// <summary>
        /// Collect AppEvtl
        /// </summary>
        public void CollectAppEventLog()
        {
            // The day count comes from the constructor: either the config value or the default of
            // 1.
            GetAppEventLogInOneCsvFile(daysAppEvntLog, Path.Combine(dirPath, @"Event Logs\\Application Event Log"), @"Application Event Log.csv");
        }
        /// <summary>
        /// Collect SysEvtl
        /// </summary>
        public void CollectSysEventLog()
        {
            GetSystemEventLogInOneCsvFile(daysSysEvntLog, Path.Combine(dirPath, @"Event Logs\\System Event Log"), @"System Event Log.csv");
        }
        /// <summary>
        /// Collect SecuEvtl
        /// </summary>
        public void CollectSecuEventLog()
        {
            GetSecurityEventLogInOneCsvFile(daysSecuEvntLog, Path.Combine(dirPath, @"Event Logs\\Security Event Log"), @"Security Event Log.csv");
        }

        /// <summary>
        /// Each ThreadProc runs its collectors in order on one worker thread, and Collect starts
        /// all five in parallel.
        /// </summary>
        private void ThreadProc1()
        {
            TraceLogLine("Proc1 Enter");
            CollectObrotroBinary();
            TraceLogLine("Proc1 Exit");
        }
        /// <summary>
        /// Runs the class-instance query through mc, then the System event-log query through mos;
        /// the latter can wait on lock_mos while ThreadProc5 holds it.
        /// </summary>
        private void ThreadProc2()
        {
            TraceLogLine("Proc2 Enter");
            CollectEnvVariables();
            CollectSysEventLog();
            TraceLogLine("Proc2 Exit");
        }
        private void ThreadProc3()
        {
            TraceLogLine("Proc3 Enter");
            CollectRegistryHives();
            TraceLogLine("Proc3 Exit");
        }
        /// <summary>
        /// Reads the installed components from the registry, then the Windows Update history; the
        /// two write to different folders.
        /// </summary>
        private void ThreadProc4()
        {
            TraceLogLine("Proc4 Enter");
            CollectObrotroInstalledComponents();
            CollectMSFTHotfix2();
            TraceLogLine("Proc4 Exit");
        }
        private void ThreadProc5()
        {
            TraceLogLine("Proc5 Enter");
            CollectAppEventLog();
            TraceLogLine("Proc5 Exit");
        }
        /// <summary>
        /// Starts the five worker threads, waits for them against one shared deadline, then closes
        /// the trace log and makes it read-only. Exceptions from creating or starting threads end
        /// up in the catch.
        /// </summary>
        public void Collect()
        {
            try
            {
                if (dirPath != null)
                {
                    TraceLogLine("Collect Start");
                    Thread c = new Thread(new ThreadStart(ThreadProc1));
                    c.Name = "Thread 1";
                    Thread d = new Thread(new ThreadStart(ThreadProc2));
                    d.Name = "Thread 2";
                    Thread e = new Thread(new ThreadStart(ThreadProc3));
                    e.Name = "Thread 3";
                    Thread f = new Thread(new ThreadStart(ThreadProc4));
                    f.Name = "Thread 4";
                    Thread g = new Thread(new ThreadStart(ThreadProc5));
                    g.Name = "Thread 5";

                    Thread[] TList = 
                    {
                        c,
                        d,
                        e,
                        f,
                        g
                    };

                    //start all
                    foreach (Thread t in TList)
                    {
                        t.Start();
                    }

                    //join with timeout
                    DateTime finish = DateTime.Now + timeout;
                    // All joins share one deadline. If thread 1 takes 40 seconds, thread 2 gets at
                    // most the remaining 20, and once the minute is used up each later Join only
                    // checks with zero wait.
                    foreach (Thread t in TList)
                    {
                        TimeSpan timeoutLeft = finish - DateTime.Now;
                        // Join throws for a negative TimeSpan, so the remaining time is clamped to
                        // zero.
                        if (timeoutLeft.CompareTo(TimeSpan.Zero) < 0) { timeoutLeft = TimeSpan.Zero; }
                        if (t.Join(timeoutLeft))
                        {
                            TraceLogLine("{0} Done", t.Name);
                        }
                        else
                        {
                            // A timed-out thread is not stopped. It keeps running while the log is
                            // closed below, so its later trace calls fail inside the helpers and
                            // are swallowed.
                            TraceLogLine("{0} Timeout", t.Name);
                        }
                    }
                    TraceLogLine("Collect Done");

                    //close log file
                    if (log != null)
                    {
                        string strFileName;
                        // The file name must be read before Close, because closing the writer
                        // releases its base stream. The cast holds because the constructor opened
                        // the writer on a file path.
                        strFileName = ((FileStream)log.BaseStream).Name;
                        log.Close();
                        GalretiaEnvInfo.AddFileSecurity(strFileName);
                    }
                }
                else
                {
                    TraceLogLine("dirPath null");
                }
            }
            catch (Exception e)
            {
                TraceEx(e, System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }
        #endregion
    }
}

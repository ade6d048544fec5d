/*
 * Provides static helpers for the service: forgiving conversions, assembly version text, a salted
 * API key, a stopwatch, gzip packing, JSON HTTP responses, SQL text for logs and a reflective
 * property dump. The conversions swallow parse errors and fall back to zero, the current time or
 * null instead of throwing. The API key is a salted SHA1 hash of the configured secret, built
 * through CryptTools and cached in a static field. A key is checked by recomputing the hash with
 * the salt stored in the key's tail. Start and Finish share one static start mark, so each Finish
 * measures from the latest Start.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;

using ICSharpCode.SharpZipLib.GZip;
using Newtonsoft.Json;
using SLib.Logger;
using SLib.TDData.Core;
using SLib.TDData.MSSQL;
using JalneNia.DataInterfaceServer.Models;
using System.Data;
using System.Globalization;

namespace JalneNia.DataInterfaceServer
{
    public class ApiTools
    {
		#region Constants 
        /// <summary>
        /// Also part of the default APIKeySecret in Settings (name, colon, ApiVersion), so changing
        /// it changes the default secret and every key derived from it.
        /// </summary>
        public const string PROJECT_NAME = "TE.DataInterfaceServer";
        /// <summary>
        /// Used both to generate and to validate keys; VerifyHash sizes the hash part of a key by
        /// this algorithm (20 bytes for SHA1), so keys issued under another algorithm fail.
        /// </summary>
        public const CryptTools.HashAlgorithmEnum HASH_ALGORITHM = CryptTools.HashAlgorithmEnum.SHA1;
        #endregion

        #region Variables 
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodInfo.GetCurrentMethod().DeclaringType);
        private static Version m_Version;
        /// <summary>
        /// Holds "No Data" until the Version getter first runs and fills it from the assembly
        /// file's write time.
        /// </summary>
        private static string m_BuildDate = "No Data";
        private static readonly object m_VersionLocker = new object();
        /// <summary>
        /// Tick count of the latest Start call, in milliseconds, shared by every caller of Start
        /// and Finish.
        /// </summary>
        private static double m_Start;
        #endregion
        #region Converting
        /// <summary>
        /// Parses with Convert.ToDecimal under the current culture; null, empty or unparsable text
        /// all give zero, so a zero result cannot tell bad input from a real zero.
        /// </summary>
        public static decimal ConvertToDecimal(string value)
        {
            if (string.IsNullOrEmpty(value))
                return decimal.Zero;

            try
            {
                return Convert.ToDecimal(value);
            }
            catch
            {
                return decimal.Zero;
            }
        }
        /// <summary>
        /// Keeps the date part only; blank or unparsable text falls back to today's date.
        /// </summary>
        public static DateTime ConvertToDate(string value)
        {
            if (string.IsNullOrEmpty(value))
                return DateTime.Now.Date;

            try
            {
                return Convert.ToDateTime(value).Date;
            }
            catch
            {
                return DateTime.Now.Date;
            }
        }
        /// <summary>
        /// Same fallback as ConvertToDate but keeps the time: blank or bad text gives the current
        /// local time.
        /// </summary>
        public static DateTime ConvertToDateTime(string value)
        {
            if (string.IsNullOrEmpty(value))
                return DateTime.Now;
            try
            {
                return Convert.ToDateTime(value);
            }
            catch
            {
                return DateTime.Now;
            }
        }
        /// <summary>
        /// Unlike the one-argument overload this has no fallback, so text matching none of the
        /// formats throws. With null formats, 8 digits are read as ddMMyyyy, 14 digits add HHmmss
        /// and 17 digits add milliseconds, and the result is taken as local time.
        /// </summary>
        public static DateTime ConvertToDateTime(string value, string[] dateFormats)
        {
            return DateTime.ParseExact(value.Trim(), dateFormats ?? new string[] { "ddMMyyyy", "ddMMyyyyHHmmss", "ddMMyyyyHHmmssfff" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
        }
        /// <summary>
        /// Null gives an empty string; the short form drops the year and the seconds.
        /// </summary>
        public static string ConvertToString(DateTime? value, bool shortFormat)
        {
            return value != null ? value.Value.ToString(shortFormat ? "dd.MM HH:mm" : "dd.MM.yy HH:mm:ss") : "";
        }

        public static string ConvertToString(DateTime? value, string format)
        {
            return value != null ? value.Value.ToString(format) : "";
        }

        /// <summary>
        /// Always encodes as PNG, whatever the bitmap's source format; a null image or a failed
        /// save gives null.
        /// </summary>
        public static byte[] ConvertToArray(Bitmap image)
        {
            try
            {
                if (image == null)
                    return null;

                using (MemoryStream stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Null, empty or undecodable data gives null rather than an exception.
        /// </summary>
        public static Bitmap ConvertToBitmap(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;

            try
            {
                // The bitmap reads its stream while it lives, so the stream stays open with it.
                return new Bitmap(new MemoryStream(data));
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Version
        /// <summary>
        /// Cached after the first read: the first reader fills the version and build date under the
        /// lock, and later readers return the cached value without locking. The version comes from
        /// the assembly that called this getter, or from this assembly if that lookup throws.
        /// </summary>
        public static Version Version
        {
            get
            {
                if (m_Version != null)
                    return m_Version;

                lock (m_VersionLocker)
                {
                    Assembly assembly;
                    try
                    {
                        assembly = Assembly.GetCallingAssembly();
                    }
                    catch
                    {
                        assembly = Assembly.GetExecutingAssembly();
                    }
                    var version = assembly.GetName().Version;
                    string buildFile = assembly.ManifestModule.FullyQualifiedName;
                    // The build date is the last write time of the assembly file on disk, as day,
                    // abbreviated month, year and time.
                    string buildDate = string.IsNullOrEmpty(buildFile) ? "No Data" : new FileInfo(buildFile).LastWriteTime.ToString("dd MMM yyyy. HH:mm");

                    m_BuildDate = buildDate;
                    m_Version = version;
                }

                return m_Version;
            }
        }

        /// <summary>
        /// Major.Minor.Build only, without the revision.
        /// </summary>
        public static string GetVersion()
        {
            var version = Version;
            return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }
        /// <summary>
        /// Reads Version first, so m_BuildDate is filled before it is formatted.
        /// </summary>
        public static string GetFullVersion()
        {
            var version = Version;
            return string.Format("v{0}.{1}.{2} Rev.{3} ( {4} )", version.Major, version.Minor, version.Build, version.Revision, m_BuildDate);
        }
        public static int GetRevision()
        {
            return Version.Revision;
        }
        #endregion

        #region API Key
        /// <summary>
        /// Read lazily from Settings. Once a non-empty value is cached it is kept, so later changes
        /// to APIKeySecret are not seen; an empty setting is read again on each access.
        /// </summary>
        private static string Key
        {
            get
            {
                if (string.IsNullOrEmpty(m_Key))
                    m_Key = Settings.Instance.APIKeySecret;

                return m_Key;
            }
        }

        /// <summary>
        /// Generated once per process and cached. Each generation uses a new random salt, so the
        /// value differs between runs, yet every such key validates against the same secret.
        /// </summary>
        public static string APIKey
        {
            get
            {
                if (string.IsNullOrEmpty(m_APIKey))
                    m_APIKey = GenerateAPIKey();

                return m_APIKey;
            }
        }
        /// <summary>
        /// With a null salt and keepSalt true, CryptTools makes a random salt of 4 to 7 non-zero
        /// bytes and returns base64 of the 20-byte SHA1 hash followed by that salt. The loop draws
        /// new salts until the text has no '/', '+' or backslash, leaving only letters, digits and
        /// '=' padding.
        /// </summary>
        public static string GenerateAPIKey()
        {
            string key = string.Empty;
            while (string.IsNullOrEmpty(key))
            {
                key = CryptTools.ComputeHash(Key, HASH_ALGORITHM, (byte[])null, true);
                if (key.LastIndexOfAny(new char[] { '/', '\\', '+' }) >= 0)
                    key = string.Empty;
            }

            return key;
        }
        /// <summary>
        /// VerifyHash decodes the key, treats bytes past the first 20 as the salt, rehashes the
        /// secret with it and compares base64 strings. A key that is not valid base64 throws inside
        /// VerifyHash, which is logged at debug level and reported as false.
        /// </summary>
        public static bool ValidateAPIKey(string apiKey)
        {
            try
            {
                return CryptTools.VerifyHash(Key, HASH_ALGORITHM, apiKey);
            }
            catch (Exception ex)
            {
                m_Log.Debug("VerifyHash Error [" + apiKey + "]:", ex);
                return false;
            }
        }
        #endregion

        #region Timing 
        /// <summary>
        /// Cache behind APIKey; empty until first read.
        /// </summary>
        public static string m_APIKey = string.Empty;
        /// <summary>
        /// Cache behind Key, filled from Settings.APIKeySecret.
        /// </summary>
        private static string m_Key = string.Empty;

        /// <summary>
        /// Overwrites any earlier mark, so overlapping timings share one start point.
        /// </summary>
        public static void Start()
        {
            m_Start = Environment.TickCount;
        }
        public static void Start(string text)
        {
            System.Diagnostics.Debug.WriteLine(text);
            m_Start = Environment.TickCount;
        }
        /// <summary>
        /// Writes the text to the given log, or to debugger output when log is null, then sets the
        /// mark.
        /// </summary>
        public static void Start(string text, ILogWrapper log)
        {
            if (log == null)
                Start(text);
            else
                log.Debug(text);
            m_Start = Environment.TickCount;
        }
        /// <summary>
        /// Returns milliseconds but reports seconds: a mark at tick 1000 and a finish at 3500
        /// returns 2500 and writes "text 2.5 s".
        /// </summary>
        public static double Finish(string text)
        {
            var time = Environment.TickCount - m_Start;
            System.Diagnostics.Debug.WriteLine(string.Format("{0} {1} s", text, time / 1000d));
            return time;
        }
        public static double Finish(string text, ILogWrapper log)
        {
            if (log == null)
                return Finish(text);

            var time = Environment.TickCount - m_Start;
            log.DebugFormat("{0} {1} s", text, time / 1000d);
            return time;

        }
        #endregion

        #region Zip and Unzip
        public static byte[] ZipStream(byte[] binData)
        {
            return ZipStream(binData, true);
        }
        /// <summary>
        /// Null comes back as null and input of 20 bytes or fewer is returned untouched. With
        /// checkSize the gzip copy is kept only if smaller: 1000 bytes that gzip to 1200 come back
        /// as the original 1000. Callers thus get gzip or raw bytes, which UnzipStream tells apart
        /// by the first byte. Any exception is logged and gives null.
        /// </summary>
        public static byte[] ZipStream(byte[] binData, bool checkSize)
        {
            if (binData == null)
                return null;
            if (binData.Length <= 20)
                return binData;

            using (MemoryStream outStream = new MemoryStream())
            {
                using (MemoryStream inStream = new MemoryStream(binData))
                {
                    try
                    {
                        using (GZipOutputStream zipStream = new GZipOutputStream(outStream))
                        {
                            int count;
                            var buffer = new byte[2048];
                            while ((count = inStream.Read(buffer, 0, buffer.Length)) > 0)
                                zipStream.Write(buffer, 0, count);
                        }

                        // Read after the gzip stream is disposed, since only then is the gzip
                        // trailer written; MemoryStream.ToArray still works on a closed stream.
                        var zippedData = outStream.ToArray();
                        if (checkSize)
                        {
                            m_Log.DebugFormat("Zip {0}->{1}", binData.Length, zippedData.Length);
                            return zippedData.Length < binData.Length ? zippedData : binData;
                        }
                        else
                        {
                            return zippedData;
                        }
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Error while decompressing data.", ex);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Only data whose first byte is 0x1F, the first gzip header byte, is decompressed;
        /// anything else, including null and empty input, comes back unchanged. Raw data that
        /// starts with 0x1F is still tried as gzip and gives null if that fails.
        /// </summary>
        public static byte[] UnzipStream(byte[] binData)
        {
            if (binData == null || binData.Length == 0 || binData[0] != 0x1F)
                return binData;

            using (MemoryStream inStream = new MemoryStream(binData))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    try
                    {
                        using (GZipInputStream zipStream = new GZipInputStream(inStream))
                        {
                            int count;
                            var buffer = new byte[2048];
                            while ((count = zipStream.Read(buffer, 0, buffer.Length)) > 0)
                                outStream.Write(buffer, 0, count);
                        }

                        return outStream.ToArray();
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Error while decompressing data.", ex);
                        return null;
                    }
                }
            }
        }
        #endregion

        #region Responses
        /// <summary>
        /// Joins the message chain outermost first with ": ": an outer "Save failed" wrapping
        /// "Timeout" gives "Save failed: Timeout".
        /// </summary>
        public static string GetFullExceptionMessages(Exception ex)
        {
            if (ex.InnerException == null)
            {
                return ex.Message;
            }
            else
            {
                return ex.Message + ": " + GetFullExceptionMessages(ex.InnerException);
            }
        }
        /// <summary>
        /// Keeps only characters char.IsDigit accepts: "a1-b2 3" gives "123".
        /// </summary>
        public static string GetNumbers(string input)
        {
            return new string(input.Where(c => char.IsDigit(c)).ToArray());
        }
        /// <summary>
        /// Trims first; null or whitespace-only input gives an empty string with no newline, and
        /// anything else gets one trailing newline.
        /// </summary>
        public static string AppendLineNL(string line)
        {
            line = line?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                return string.Empty;
            }
            else
            {
                return line + Environment.NewLine;
            }
        }
        /// <summary>
        /// Serializes the model into a UTF-8 JSON body sent with the given HTTP status.
        /// </summary>
        public static HttpResponseMessage BuildResponse(HttpStatusCode code, GarrilinReceiveResponseModel garrilinReceiveResponseModel)
        {
            m_Log.DebugFormat("Returning {0}", code);
            string jsonMessage = JsonConvert.SerializeObject(garrilinReceiveResponseModel);
            HttpResponseMessage message = new HttpResponseMessage(code);
            message.Content = new StringContent(jsonMessage, Encoding.UTF8, "application/json");
            return message;
        }

        /// <summary>
        /// The numeric code is stored as text, and the message goes through string.Format: code 2
        /// with "Missing {0}" and "id" gives ResponseCode "2" and Message "Missing id".
        /// </summary>
        public static HttpResponseMessage BuildResponse(HttpStatusCode code, int garrilinResponseCode, string messageFormat, params object[] args)
        {
            GarrilinReceiveResponseModel garrilinReceiveResponseModel = new GarrilinReceiveResponseModel();
            garrilinReceiveResponseModel.ResponseCode = garrilinResponseCode.ToString();
            garrilinReceiveResponseModel.Message = string.Format(messageFormat, args);
            return BuildResponse(code, garrilinReceiveResponseModel);
        }
        #endregion
        #region Build SQL
        public static string BuildSQLExec(ITDCommand cmd)
        {
            char delim = ' ';
            string buf = string.Format("exec " + (string.IsNullOrWhiteSpace(cmd.CommandText) ? cmd.DBObjectName.ToString() : cmd.CommandText) + Environment.NewLine);
            foreach (TDDataParameter par in cmd.Parameters)
            {
                // Only string and date types are quoted; null values stay unquoted, so they print
                // as a bare null.
                string quote = par.Value == null || par.Value == DBNull.Value || (par.DbType != DbType.AnsiString && par.DbType != DbType.AnsiStringFixedLength && par.DbType != DbType.StringFixedLength && par.DbType != DbType.String && par.DbType != DbType.DateTime && par.DbType != DbType.DateTime2 && par.DbType != DbType.Date) ? "" : "'";
                string strvalue = string.Empty;
                if (par.Value == null || par.Value == DBNull.Value)
                {
                    strvalue = "null";
                }
                else if (par.DbType == DbType.DateTime || par.DbType == DbType.DateTime2)
                {
                    // Written as yyyy-MM-ddTHH:mm:ss, with no fraction and no zone.
                    strvalue = ((DateTime)par.Value).ToString("yyyy-MM-ddTHH:mm:ss");
                }
                else if (par.DbType == DbType.Date)
                {
                    strvalue = ((DateTime)par.Value).ToString("yyyy-MM-dd");
                }
                else if (par.DbType == DbType.Boolean)
                {
                    // Booleans print as 1 or 0, as SQL bit literals.
                    strvalue = (bool)par.Value ? "1" : "0";
                }
                else
                {
                    // Every other type uses ToString, so numbers follow the current culture.
                    strvalue = par.Value.ToString();
                }
                buf += string.Format("{0} {1} = {2}{3}{4}{5}", delim, par.ParameterName, quote, strvalue, quote, Environment.NewLine);
                delim = ',';
            }

            return buf;
        }

        public static string BuildSQLSet(ITDCommand cmd)
        {
            string buf = string.Format("exec " + (string.IsNullOrWhiteSpace(cmd.CommandText) ? cmd.DBObjectName.ToString() : cmd.CommandText) + Environment.NewLine);
            foreach (TDDataParameter par in cmd.Parameters)
            {
                string quote = par.Value == null || par.Value == DBNull.Value || (par.DbType != DbType.AnsiString && par.DbType != DbType.AnsiStringFixedLength && par.DbType != DbType.StringFixedLength && par.DbType != DbType.String && par.DbType != DbType.DateTime && par.DbType != DbType.DateTime2 && par.DbType != DbType.Date) ? "" : "'";
                string strvalue = string.Empty;
                if (par.Value == null || par.Value == DBNull.Value)
                {
                    strvalue = "null";
                }
                else if (par.DbType == DbType.DateTime || par.DbType == DbType.DateTime2)
                {
                    strvalue = ((DateTime)par.Value).ToString("yyyy-MM-ddTHH:mm:ss");
                }
                else if (par.DbType == DbType.Date)
                {
                    strvalue = ((DateTime)par.Value).ToString("yyyy-MM-dd");
                }
                else if (par.DbType == DbType.Boolean)
                {
                    strvalue = (bool)par.Value ? "1" : "0";
                }
                else
                {
                    strvalue = par.Value.ToString();
                }
                buf += "SET " + par.ParameterName + " = " + quote + strvalue + quote + ";" + Environment.NewLine;
            }

            return buf;
        }
        #endregion
        #region Validation
        /// <summary>
        /// Case-sensitive substring test; true only when the message contains one of the two fixed
        /// texts.
        /// </summary>
        public static bool CheckIfUserError(string errorMessage)
        {
            if (errorMessage.Contains("invalid suburb/postcode/state") ||
				errorMessage.Contains("Unable to find a booking for reservation number"))
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Debug
        public static string PrintProperties(object obj)
        {
            return PrintProperties(obj, 0);
        }

        /// <summary>
        /// Walks public properties by reflection. A property whose type comes from the object
        /// type's own assembly and is not an enum is printed as a heading and expanded two spaces
        /// deeper. Other properties print as "Name: value" or "Name: null", and a null object gives
        /// an empty string.
        /// </summary>
        public static string PrintProperties(object obj, int indent)
        {
            if (obj == null) return string.Empty;
            string result = string.Empty;
            string indentString = new string(' ', indent);
            Type objType = obj.GetType();
            var properties = objType.GetProperties();
            foreach (var property in properties)
            {
                object propValue = property.GetValue(obj, null);
                if (property.PropertyType.Assembly == objType.Assembly && !property.PropertyType.IsEnum)
                {
                    result += indentString + property.Name + ":" + Environment.NewLine + PrintProperties(propValue, indent + 2);
                }
                else
                {
                    result += string.Format("{0}{1}: {2}{3}", indentString, property.Name, propValue ?? "null", Environment.NewLine);
                }
            }

            return result;
        }
        #endregion
    }
}

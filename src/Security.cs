/*
 * Checks a licence by sending the licence number, bot name and wallet as query parameters in an
 * HTTP POST to an authorization server, then comparing the reply body with the wallet string. The
 * server address is read from the AUTH_SERVER_URL environment variable, with a built-in fallback.
 * Besides isAuthorized and its request helper OpenCodeRequest, the class has helpers that read
 * hardware properties through WMI and build an uppercase MD5 hex hash. GetCode chains
 * GetHDDStaticSerial into MD5Hash.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Management;
using Newtonsoft.Json;
namespace Kupec
{
    public class Security
    {
        /// <summary>
        /// Адрес сервера авторизации
        /// </summary>
        static string url = Environment.GetEnvironmentVariable("AUTH_SERVER_URL") ?? "http://login.example/auth.php";

        /// <summary>
        /// Проверка подлинности лицензионного ключа.
        /// </summary>
        /// <param name="licence_number">Лицензионный #</param>
        /// <param name="botname">Имя бота для которого получена лицензия</param>
        /// <param name="wallet">Адрес кошелька</param>
        /// <param name="message">Сообщение сервера авторизации</param>
        /// <returns>Успешно или нет авторизован пользователь</returns>
        public static bool isAuthorized(string licence_number, string botname, string wallet, out string message)
        {
            // Only the failure branch overwrites this, so on success the message still holds this
            // text and callers must rely on the return value.
            message = "Start error";

            string code = wallet;

            // The body is empty, so ContentLength is 0 and all data travels in the query string.
            string authorizationResult = OpenCodeRequest("",
                                                        $"{url}?login={licence_number}&pass={botname}&code={code}");
            // Success needs an exact, case-sensitive match: wallet "abc" with reply "abc" gives
            // true, while a reply of "abc\n" or any "ERROR: ..." text from OpenCodeRequest gives
            // false and is passed back in message.
            if (code == authorizationResult)   // Пользователь верифицирован
                return true;
            else                                // Ошибка авторизации
            {
                message = authorizationResult;
                return false;
            }
        }


        /// <summary>
        /// Получение HWID
        /// </summary>
        /// <returns>Строку - HWID</returns>
        static private string GetCode()
        {
            string HWID = GetHDDStaticSerial();
            HWID = HWID.Replace(" ", "");
            // The result is the hash of the last disk serial that GetHDDStaticSerial enumerated.
            return MD5Hash(HWID);
        }

        /// <summary>
        /// Хэширование в MD5
        /// </summary>
        /// <param name="input">Входная строка</param>
        /// <returns>Хэш в MD5</returns>
        static private string MD5Hash(string input)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            // The bytes depend on Encoding.Default, so input with non-ASCII characters may hash
            // differently on systems with different default encodings.
            var hashedDataBytes = md5Hasher.ComputeHash(Encoding.Default.GetBytes(input));
            // BitConverter yields "0A-1B-..." in uppercase; removing the dashes leaves a
            // 32-character hex string.
            return BitConverter.ToString(hashedDataBytes).Replace("-", "");
        }


        /// <summary>
        /// Запрос се сервера аутентификации
        /// </summary>
        /// <param name="json">Отправляемые данные для авторизации</param>
        /// <returns>Результат авторизации</returns>
        static private string OpenCodeRequest(string json, string url)
        {
            // This is returned only when a non-HTTP WebException occurs, such as a timeout or a
            // failed name lookup. WebRequest.Create runs outside the try, so a malformed URL
            // throws to the caller.
            string result = "ERROR: null string";
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            byte[] byteArray = Encoding.ASCII.GetBytes(json);
            httpWebRequest.ContentLength = byteArray.Length;

            try
            {
                using (var requestStream = httpWebRequest.GetRequestStream())
                {
                    requestStream.Write(byteArray, 0, byteArray.Length);
                    requestStream.Close();
                }
                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream());
                    StringBuilder builder = new StringBuilder();
                    builder.Append(streamReader.ReadToEnd());
                    result = builder.ToString();
                    httpResponse.Close();
                }

            }
            catch (WebException ex)
            {
                WebExceptionStatus status = ex.Status;
                // For an HTTP error status, the error body is read and wrapped with the numeric
                // and named status code. Example: 403 with body "bad key" gives "ERROR: Статусный
                // код ошибки: 403 - Forbidden - bad key".
                if (status == WebExceptionStatus.ProtocolError)
                {
                    var streamReader = new System.IO.StreamReader(ex.Response.GetResponseStream());
                    StringBuilder builder = new StringBuilder();
                    builder.Append(streamReader.ReadToEnd());
                    result = builder.ToString();

                    var httpResponse = (HttpWebResponse)ex.Response;
                    return $"ERROR: Статусный код ошибки: {(int)httpResponse.StatusCode} - {httpResponse.StatusCode} - {result.ToString()}";
                }
            }
            return result;
        }

        /// <summary>
        /// Возвращает серийный номер графического устройства 
        /// </summary>
        /// <returns>найденый серийный номер графического устройства или ""</returns>
        private static string getGraphicDevice()
        {
            ManagementObjectSearcher objWMIService = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_VideoController");

            string serialNumber = "";
            // Each instance overwrites the value, so with several adapters the last one enumerated
            // wins. With none, "" is returned. The property read is Description, not a serial.
            foreach (ManagementObject mydevice in objWMIService.Get())
            {
                serialNumber = Convert.ToString(mydevice["Description"]);
            }
            return serialNumber;
        }


        /// <summary>
        /// Возвращает серийный номер материнской платы 
        /// </summary>
        /// <returns>найденый серийный номер материнской платы или ""</returns>
        private static string getMotherSerial()
        {
            ManagementObjectSearcher objWMIService = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BaseBoard");

            string serialNumber = "";
            // Same last-one-wins loop as the video query; a machine without a board entry returns
            // "".
            foreach (ManagementObject mydevice in objWMIService.Get())
            {
                serialNumber = Convert.ToString(mydevice["SerialNumber"]);
            }
            return serialNumber;
        }

        /// <summary>
        /// Возвращает производителя материнской платы 
        /// </summary>
        /// <returns>производителя материнской платы или ""</returns>
        private static string getMotherManufacturer()
        {
            ManagementObjectSearcher objWMIService = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BaseBoard");
            string serialNumber = "";
            // Runs its own query on Win32_BaseBoard, so board serial and manufacturer come from
            // separate WMI calls.
            foreach (ManagementObject mydevice in objWMIService.Get())
            {
                serialNumber = Convert.ToString(mydevice["Manufacturer"]);
            }
            return serialNumber;
        }

        private static string GetHDDStaticSerial()
        {
            string id = string.Empty;
            // With no namespace given, the searcher uses the default WMI scope.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                // Spaces are removed from each serial, and only the last disk's value survives the
                // loop.
                id = queryObj["SerialNumber"].ToString().Replace(" ", "");
            }
            return id;
        }
    }
}

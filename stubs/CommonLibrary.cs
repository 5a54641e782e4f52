// Stand-in for the maker's common library (Fenlalio.CommonLibrary): logging, decryption, XML
// serialisation, the business transaction context, common settings and request info. Values come
// from the app settings named below.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Fenlalio.CommonLibrary.Helpers
{
    /// <summary>
    /// Writes log lines to standard output.
    /// </summary>
    public class LogHelper
    {
        public static LogHelper Instance { get; } = new LogHelper();

        public void Info(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class CryptoHelper
    {
        /// <summary>
        /// Decrypts Base64 text that holds a 16-byte IV followed by AES-256-CBC cipher text, with
        /// the hex key of the app setting CryptoKey.
        /// </summary>
        public static string DecryptFenlalioData(string data)
        {
            var bytes = Convert.FromBase64String(data);
            using (var aes = Aes.Create())
            {
                aes.Key = Convert.FromHexString(ConfigurationManager.AppSettings["CryptoKey"]);
                return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
            }
        }
    }

    public static class XmlSerializationExtensions
    {
        /// <summary>
        /// Serialises the object with XmlSerializer, as text in the given encoding.
        /// </summary>
        public static string SerializeToXml(this object value, Encoding encoding)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding }))
                {
                    new XmlSerializer(value.GetType()).Serialize(writer, value);
                }
                stream.Position = 0;
                return new StreamReader(stream, encoding).ReadToEnd();
            }
        }
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    /// <summary>
    /// The current business transaction, whose company and user come from the app settings
    /// CompanyCode and UserCode.
    /// </summary>
    public class BusinessTransaction
    {
        public static BusinessTransaction CurrentContext { get; } = new BusinessTransaction();

        public string GetCompanyCode()
        {
            return ConfigurationManager.AppSettings["CompanyCode"];
        }

        public string GetUserCode()
        {
            return ConfigurationManager.AppSettings["UserCode"];
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    /// <summary>
    /// Settings common to the platform, each from the app setting of the same name.
    /// </summary>
    public static class CommonSettings
    {
        public static string ApplicationName => ConfigurationManager.AppSettings["ApplicationName"];

        public static string SystemCompanyCode => ConfigurationManager.AppSettings["SystemCompanyCode"];

        public static string SystemUserCode => ConfigurationManager.AppSettings["SystemUserCode"];

        public static string MarketPlaceName => ConfigurationManager.AppSettings["MarketPlaceName"];
    }
}

namespace Fenlalio.CommonLibrary.SOA
{
    /// <summary>
    /// Who a service request is made for.
    /// </summary>
    public class RequestMessageInfo
    {
        public string ApplicationName { get; set; }

        public string CompanyCode { get; set; }

        public string UserCode { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Common
{
    public enum BaseStateEnum
    {
        Active,
        Inactive
    }
}

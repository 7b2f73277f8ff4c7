/*
 * Static helpers for image and date conversion, RSA signing and signature checking with SHA-1,
 * machine identifiers read through WMI, and license parsing and verification. VerifyLicence ties
 * these together: ParseLicence extracts the fields and builds the signed text, and VerifyData
 * checks the signature against the embedded publicKey. GenerateHWToken then hashes the machine
 * UUID through GetUUID and GetHash, for comparison with the license's HWToken. Most helpers
 * swallow exceptions and return null, an empty string, false or 0 instead. The plate marker
 * strings are mutable public static fields.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Management;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;

namespace SPZCommons
{
    public static class ServerCommon
    {
        /// <summary>
        /// Encodes the image as PNG bytes and returns null for a null image or any encoding
        /// failure. After copying the stream it forces a full collection and waits for pending
        /// finalizers, which blocks the caller for that time on every call.
        /// </summary>
        public static byte[] Image2Byte(System.Drawing.Image img)
        {

            try
            {
                if (img == null)
                    return null;
                using (MemoryStream mem = new MemoryStream())
                {
                    img.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] tmp = mem.ToArray();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    return tmp;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Gives year, month and day separated by hyphens, with month and day zero-padded to two
        /// digits, or an empty string if formatting throws.
        /// </summary>
        public static string ToSQLDate(DateTime dateTime)
        {
            try
            {
                return dateTime.ToString("yyyy-MM-dd");
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Same date layout followed by the time on a 24-hour clock, since HH is used rather than
        /// hh.
        /// </summary>
        public static string ToSQLDateTime(DateTime dateTime)
        {
            try
            {
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Reads the whole file into memory and decodes from a MemoryStream, so the file itself is
        /// closed once ReadAllBytes returns. The stream is not disposed, because the returned image
        /// still reads from it. A missing file or a decoding failure yields null.
        /// </summary>
        public static System.Drawing.Image GetImage(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    return System.Drawing.Image.FromStream(new MemoryStream(File.ReadAllBytes(filePath)), false, false);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the file's whole text, or an empty string if reading fails, which looks the same
        /// as an empty file.
        /// </summary>
        public static string ReadKeyFromFile(string fileName)
        {
            try
            {
                string fileContent = File.ReadAllText(fileName);
                return fileContent;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// pubKey is an RSA key in the XML form that FromXmlString accepts, and the signature is
        /// Base64. The text is hashed as UTF-8 with SHA-1, and any exception, such as malformed XML
        /// or Base64, gives false.
        /// </summary>
        public static bool VerifyData(string pubKey, string text, string signature)
        {
            try
            {
                RSACryptoServiceProvider desRsa = new RSACryptoServiceProvider();//实例化RSA对象
                desRsa.FromXmlString(pubKey);//载入公钥
                byte[] data = Encoding.UTF8.GetBytes(text);
                byte[] sData = Convert.FromBase64String(signature);

                HashAlgorithm shaM = new SHA1CryptoServiceProvider();

                bool Flag;
                Flag = desRsa.VerifyData(data, shaM, sData);
                return Flag;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Counterpart of VerifyData: signs the UTF-8 bytes with SHA-1 using an XML private key and
        /// returns Base64, or an empty string on failure. Output made with a matching key pair
        /// passes VerifyData for the same text.
        /// </summary>
        public static string SignData(string privKey, string plainText)
        {
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(privKey);
                byte[] plaindata = Encoding.UTF8.GetBytes(plainText);
                byte[] encryptdata = rsa.SignData(plaindata, new SHA1CryptoServiceProvider());

                string signat = Convert.ToBase64String(encryptdata, 0, encryptdata.Length);
                return signat;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Marker texts used in place of a plate. IsSpecial accepts only EMERG, NOPLATE, SHORT,
        /// LONG and MANUAL, compared exactly and case-sensitively, so emerg is not special.
        /// </summary>
        public static string NoPlate = "NOPLATE";
        public static string ShortPlate = "SHORT";
        public static string LongPlate = "LONG";
        public static string ExceptPlate = "EXCEPT";
        public static string EmergPlate = "EMERG";
        public static bool IsSpecial(string mPlate)
        {
            return mPlate == EmergPlate || mPlate == NoPlate || mPlate == ShortPlate || mPlate == LongPlate || mPlate == ManualPlate;
        }
        public static int NoRestrict = -1;
        

        /// <summary>
        /// Concatenates the MACAddress of every adapter configuration WMI returns, in enumeration
        /// order with no separator between adapters; a null value adds nothing. Two adapters with
        /// 17-character colon-separated addresses give 34 characters back to back.
        /// </summary>
        public static string GetMacAddress()
        {
            try
            {
                ManagementObjectSearcher mos =
                new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
                string mac = "";
                foreach (ManagementObject mo in mos.Get())
                {
                    mac += mo["MACAddress"];
                }

                return mac;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Strips the colons, so each 17-character address shrinks to 12 characters and two
        /// adapters give 24.
        /// </summary>
        public static string GetMacAddressClear()
        {
            try
            {
                string mac = GetMacAddress();
                mac = mac.Replace(":", "");
                return mac;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Returns the ProcessorId of the first processor that reports one, or an empty string when
        /// none does or WMI fails.
        /// </summary>
        public static string GetCPUID()
        {
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM win32_processor");
                string cpuid = "";

                foreach (ManagementObject mo in mos.Get())
                {
                    if (mo["ProcessorId"] != null)
                    {
                        cpuid = mo["ProcessorId"].ToString();
                        break;
                    }
                }

                return cpuid;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Reads a license document whose root element must be named license. The direct children
        /// Company, LicNumber, HWToken, Validity, Numbers and LicType fill the out values; a
        /// repeated child overwrites the earlier one, and unknown children are ignored. Returns
        /// false on a wrong root or any exception, including a non-numeric LicType.
        /// </summary>
        public static bool ParseLicence(string slicenceXML,
            out string validity, out string HWhash, out string licenseNum, out string sVerifyText,
            out int licType, out string numbers, out string company)
        {
            // Every out value is assigned first, so each has a defined value on all return paths.
            validity = "";
            HWhash = "";
            licenseNum = "";
            sVerifyText = "";
            licType = 0;
            numbers = "";
            company = "";
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(slicenceXML);

                XmlElement xElement = xml.DocumentElement;

                if (xElement == null)
                    return false;

                if (xElement.Name != "license")
                    return false;

                for (XmlNode child = xElement.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child.Name == "Company")
                    {
                        company = child.InnerText != null ? child.InnerText : "";
                    }
                    if (child.Name == "LicNumber")
                    {
                        licenseNum = child.InnerText != null ? child.InnerText : "";
                    }
                    if (child.Name == "HWToken")
                    {
                        HWhash = child.InnerText != null ? child.InnerText : "";
                    }
                    if (child.Name == "Validity")
                    {
                        validity = child.InnerText != null ? child.InnerText : "";
                    }
                    if (child.Name == "Numbers")
                    {
                        numbers = child.InnerText != null ? child.InnerText : "";
                    }
                    if (child.Name == "LicType")
                    {
                        licType = child.InnerText != null ? int.Parse(child.InnerText) : 0;
                    }
                }
                // Joins the fields with fixed separators into the text the signature covers;
                // LicNumber is not part of it. For example, LicType 2, Company A, Validity V,
                // HWToken H and Numbers N give 2w:wAx:xVy:yHz:zN. Any change to the order or the
                // separators makes existing signatures fail.
                sVerifyText = licType + "w:w"
                    + company + "x:x"
                    + validity + "y:y"
                    + HWhash + "z:z"
                    + numbers;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// SHA-1 of the UTF-8 bytes, Base64-encoded, so the result is always 28 characters (20
        /// bytes plus one padding =), or an empty string on failure.
        /// </summary>
        public static string GetHash(string input)
        {
            try
            {
                string output = "";
                SHA1 sha1 = new SHA1CryptoServiceProvider();
                byte[] shaStringPlain = sha1.ComputeHash(Encoding.UTF8.GetBytes(input));
                output = Convert.ToBase64String(shaStringPlain, 0, shaStringPlain.Length);
                return output;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Hashes the machine UUID with a fixed z:z prefix. A GetUUID failure is rethrown there and
        /// turned into an empty string here.
        /// </summary>
        public static string GenerateHWToken()
        {
            try
            {
                string idFromLib = GetUUID();
                return GetHash("z:z" + idFromLib);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Takes the UUID property of the first Win32_ComputerSystemProduct instance and returns an
        /// empty string if WMI yields none. The catch only rethrows, so errors reach
        /// GenerateHWToken.
        /// </summary>
        public static string GetUUID()
        {
            string UUID = string.Empty;
            try
            {
                ManagementClass oMClass = new ManagementClass("Win32_ComputerSystemProduct");
                ManagementObjectCollection colMObj = oMClass.GetInstances();

                foreach (ManagementObject objMO in colMObj)
                {
                    UUID = objMO.Properties["UUID"].Value.ToString();

                    break;

                }
            }
            catch (Exception)
            {
                throw;
            }

            return UUID;
        }

        /// <summary>
        /// Returns the license type when every check passes and 0 otherwise, so a license whose
        /// LicType is 0 looks the same as a failure. The checks run in order and stop at the first
        /// failure: parsing, then the signature, with LicNumber used as the Base64 signature over
        /// sVerifyText, then the HWToken compared with this machine's GenerateHWToken.
        /// </summary>
        public static int VerifyLicence(out string numbers, string licenseText)
        {
            try
            {
                int licType = 0;
                string sVerifyText;
                string validity;
                string hwark;
                string licenseNum;

                string comp = "";
                bool success = ParseLicence(licenseText,
                    out validity, out hwark, out licenseNum, out sVerifyText, out licType, out numbers, out comp);
                
                if (!success)
                    return 0;
                
                // publicKey is stored as Base64 of UTF-8 text; decoding it gives the XML key
                // string that VerifyData expects.
                byte[] pkData = Convert.FromBase64String(publicKey);
                string pkString = Encoding.UTF8.GetString(pkData);

                success = success && VerifyData(pkString, sVerifyText, licenseNum);
                success = success && GenerateHWToken() == hwark;

                if (!success)
                    return 0;

                return licType;
            }
            catch (Exception)
            {
                numbers = "";
                return 0;
            }
        }


        public class Key
        {
            public byte[] m_key;
            public byte[] m_exponent;
        }

        public static string publicKey = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPmxzVkFUaTYwMVAzQzdqQXJ5L09kcXduOW9OVmpwWkRUMmdDQ3FMcFQ2aEYxRWFDaXhLbWpqZlhLQXZEeXM4VzcySkZOanhpdWZJaFdoSTNOU0tSQVlDK1dFZFNScU9OMW50UlBXNzA2UG1kRVBxSk1Qd0x1TEtkR1JpVy9DQ3JoREFIcmZNSVRKYS9Ca0lkOHUxeUM2RFVKRzhVdFd2NVFmUXYyV2FUeklxRT08L01vZHVsdXM+PEV4cG9uZW50PkFRQUI8L0V4cG9uZW50PjwvUlNBS2V5VmFsdWU+";

        /// <summary>
        /// Another plate marker; IsSpecial counts it as special.
        /// </summary>
        public static string ManualPlate = "MANUAL";
        public static string AppGate = "APP";
    }
}

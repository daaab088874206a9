/*
 * Reads the encrypted key file from the installation folder and decrypts it into eleven lines.
 * Three of those lines are compared with this machine's OS caption, processor IDs and host name
 * with address. The lines are then rejoined in a new order, SHA-256 hashed and compared with the
 * configured LICENSE, and finally an expiry date is checked. The result goes into cm.LICENSED on
 * the ConfigManager shared with the service.
 */
using SyncOCI.Core;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyncOCI.Licensing
{
    class Licensing
    {
        /// <summary>
        /// The same ConfigManager object the caller holds; ValidateLicense reads INSTALLATION_PATH
        /// and LICENSE from it and writes LICENSED back.
        /// </summary>
        private ConfigManager cm = null;

        /// <summary>
        /// The ref only passes the caller's reference in; reassigning the caller's variable later
        /// does not change this field.
        /// </summary>
        public Licensing(ref ConfigManager cm)
        {
            this.cm = cm;
        }

        public void ValidateLicense()
        {
            cm.logger.Log("DEBUG", "start ValidateLicense");
            string path = cm.INSTALLATION_PATH + "\\OCISYNC.key";
            string base64 = cm.OpenFileOneLine(path);

            // Decrypt returns null when the key cannot be decrypted, and Split then throws; a
            // result with fewer than eleven lines throws at the indexing below.
            string[] lines = StringCipher.Decrypt(base64, "<LICENSE_PASSPHRASE>").Split('\n');

            string ExpirationDate = lines[0];
            string Salt = lines[1];
            string NOT_Until = lines[2];
            string CPU = lines[3];
            string NOT_AFTER = lines[4];
            string NOT_BEFORE = lines[5];
            string NOT_ANTES = lines[6];
            string SERVER = lines[7];
            string NOT_ONT = lines[8];
            string OT = lines[9];
            string IP = lines[10];

            // The hash input is the eleven lines rejoined in a fixed order that differs from the
            // file order; changing this order changes every hash, so no stored LICENSE would
            // match.
            string s = IP + "\n" + CPU + "\n" + NOT_ANTES + "\n" + OT + "\n" + Salt + "\n" + NOT_AFTER + "\n" + NOT_BEFORE + "\n" + ExpirationDate + "\n" + SERVER + "\n" + NOT_ONT + "\n" + NOT_Until;

            string OS = GetOS();
            string thisCPU = GetCPU();
            string thisIP = GetIP();

            // Each compared line is read as name=value, taking the text between the first and
            // second '='; a line without '=' throws. On a mismatch LICENSED is left as it was.
            if (NOT_ONT.Split('=')[1].Trim() == OS && OT.Split('=')[1].Trim() == thisCPU && IP.Split('=')[1].Trim() == thisIP)
            {
                string newKey = GetSHA256(s);

                if (newKey == cm.LICENSE)
                {
                    DateTime today = DateTime.Today;

                    string date = NOT_AFTER.Split('=')[1].Trim();

                    // The date must be exactly dd/MM/yyyy or ParseExact throws; since today is at
                    // midnight and the test is >=, a date of 31/12/2030 still passes on that day.
                    if (DateTime.ParseExact(date, "dd/MM/yyyy", CultureInfo.InvariantCulture) >= today)
                    {
                        cm.LICENSED = true;
                    }
                    else
                    {
                        cm.LICENSED = false;
                        cm.logger.Log("ERROR", "The license expired on " + date + ".Please get a new license at https://licensing.example");
                    }
                }
                else
                {
                    cm.LICENSED = false;
                    cm.logger.Log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licensing.example");
                }
            }
            else
            {
                cm.logger.Log("ERROR", "This computer is not licensed");
            }
            return;
        }


        /// <summary>
        /// Hashes the ASCII bytes of str, so any non-ASCII character becomes '?', and returns 64
        /// lowercase hex digits, two per byte.
        /// </summary>
        public string GetSHA256(string str)
        {
            SHA256 sha256 = SHA256.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] stream = null;
            StringBuilder sb = new StringBuilder();
            stream = sha256.ComputeHash(encoding.GetBytes(str));
            for (int i = 0; i < stream.Length; i++) sb.AppendFormat("{0:x2}", stream[i]);
            return sb.ToString();
        }


        /// <summary>
        /// Returns the Caption of the first WMI Win32_OperatingSystem entry, or "Unknown" if there
        /// is none.
        /// </summary>
        public string GetOS()
        {
            var name = (from x in new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>()
                        select x.GetPropertyValue("Caption")).FirstOrDefault();
            return name != null ? name.ToString() : "Unknown";
        }

        public string GetIP()
        {
            string strHostName = "";
            strHostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostByName(strHostName);
            IPAddress[] addr = ipEntry.AddressList;
            return strHostName + "->" + addr[0].ToString();
        }

        /// <summary>
        /// Appends each processor's ProcessorID followed by a comma, so processors A and B give
        /// "A,B,"; the trailing comma is part of the value compared with the license line.
        /// </summary>
        public string GetCPU()
        {
            string cpuInfo = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select ProcessorID From Win32_processor");

            foreach (ManagementObject mo in searcher.Get())
            {
                cpuInfo = cpuInfo + mo["ProcessorID"].ToString() + ",";
            }
            return cpuInfo;
        }
    }
}

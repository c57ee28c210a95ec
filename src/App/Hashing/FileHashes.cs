/*
 * Computes MD5, SHA-256 or SHA-1 digests of a whole file, turning the hash bytes into a string
 * with Crypto.BytesToHexString and then uppercasing it. Each method reads the entire file into
 * memory before hashing. Each swallows any failure and returns null, so callers must treat null as
 * "no hash".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Net.NetworkInformation;
using System.Management;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using SelbeRia;

namespace App.Hashing
{
    class FileHashes
    {

        /// <summary>
        /// Get MD5
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string ComputeMd5Hash(string filename)
        {
            // Stays null unless both the read and the hash succeed.
            string result = null;
            try
            {
                using MD5 oHasher = MD5.Create();
                // The whole file is loaded at once, so memory use grows with file size.
                byte[] bData = File.ReadAllBytes(filename);
                result = SelbeRia.Crypto.BytesToHexString(oHasher.ComputeHash(bData)).ToUpper();
            }
            catch { }
            // Null here means the file could not be read or hashed, for example because it is
            // missing or locked.
            return result;
        }

        /// <summary>
        /// Get SHA256
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string ComputeSha256Hash(string filename)
        {
            string result = null;
            try
            {
                using SHA256 oHasher = SHA256.Create();
                byte[] bData = File.ReadAllBytes(filename);
                result = SelbeRia.Crypto.BytesToHexString(oHasher.ComputeHash(bData)).ToUpper();
            }
            catch { }
            // Same null-on-failure contract as the MD5 variant.
            return result;
        }

        /// <summary>
        /// Get SHA1
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string ComputeSha1Hash(string filename)
        {
            string result = null;
            try
            {
                using SHA1 oHasher = SHA1.Create();
                byte[] bData = File.ReadAllBytes(filename);
                result = SelbeRia.Crypto.BytesToHexString(oHasher.ComputeHash(bData)).ToUpper();
            }
            catch { }
            // Same null-on-failure contract as the MD5 variant.
            return result;
        }
    }
}

/*
 * Static helpers that encrypt a string with DES into Base64, create the output folders named in
 * Constance relative to the working directory, and turn path separators into doubled backslashes.
 * Encrypt uses key bytes built once from Constance.ENCRYPT_KEY when the class is first used. No
 * call order is needed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;
using System.Windows;

namespace BatteryTester_BT1100hd
{
    class Functions
    { 
        // Encrypt key: encrypt with 8 bytes key
        static byte[] bytesEncryptKey = Encoding.ASCII.GetBytes(Constance.ENCRYPT_KEY);

        /* Encrypt string value */
        public static string Encrypt(string originalString)
        {
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            // The same key bytes serve as both key and IV, so equal inputs always give equal
            // output; DES needs these bytes to be 8 long.
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(bytesEncryptKey, bytesEncryptKey),
                CryptoStreamMode.Write);
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            writer.Flush();
            // Writes the padded last block; without it the stream lacks its final 8 bytes. For
            // example, 5 ASCII characters become 8 bytes, which is 12 Base64 characters.
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            // GetBuffer can be longer than the written data, so only Length bytes are encoded.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }

        /* Create AppCopy folder in working directory and return its path */
        public static string createAppCopyFolder()
        {
            try
            {
                // An existing folder is returned unchanged. Other exceptions, such as
                // UnauthorizedAccessException, are not caught.
                if (Directory.Exists(Constance.BATTERYTESTER_COPY_SAVE_FOLDER))
                    return Constance.BATTERYTESTER_COPY_SAVE_FOLDER;
                DirectoryInfo dir = Directory.CreateDirectory(Constance.BATTERYTESTER_COPY_SAVE_FOLDER);
                dir.Attributes = FileAttributes.Directory;
                return Constance.BATTERYTESTER_COPY_SAVE_FOLDER;
            }
            catch (IOException ex)
            {
                Console.WriteLine("BatteryTester | Functions | createApplicationFolder | create folder faile, folder name = " + Constance.BATTERYTESTER_COPY_SAVE_FOLDER + "reason = " + ex.Message);
                return null;
            }
        }

        /* Create hidden app folder in working directory and return its path */
        public static string createApplicationFolder()
        {
            try
            {
                if (Directory.Exists(Constance.BATTERYTESTER_SAVE_FOLDER))
                    return Constance.BATTERYTESTER_SAVE_FOLDER;
                DirectoryInfo dir = Directory.CreateDirectory(Constance.BATTERYTESTER_SAVE_FOLDER);
                // Hidden is set only when the folder is created; an existing folder keeps its
                // attributes.
                dir.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                return Constance.BATTERYTESTER_SAVE_FOLDER;
            }
            catch (IOException ex)
            {
                Console.WriteLine("BatteryTester | Functions | createApplicationFolder | create folder faile, folder name = " + Constance.BATTERYTESTER_SAVE_FOLDER + "reason = " + ex.Message);
                return null;
            }
        }

        /* Escape path separators for use in a css url */
        public static string EscapeToCssUrl(string sInput)
        {
            if (sInput == null) return string.Empty;

            // Escape \\
            sInput = sInput.Replace("\\", "\\\\");

            // Then escape /
            sInput = sInput.Replace("/", "\\\\");

            return sInput;
        }
    }
}

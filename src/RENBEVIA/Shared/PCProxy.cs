/*
 * Creates two COM components by class ID and completes a seed-and-answer handshake with each
 * before returning it. Each component supplies a seed through GetSeed, and CalculateAnswer turns
 * that seed into a lowercase MD5 hex string that is passed to Initialize, so callers receive an
 * initialized object.
 */
using System;
using System.Text;
using PCProxyLib;

namespace RENBEVIA.Shared
{
    internal class PCProxy
    {
        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the UTF-8 bytes; each byte is padded to
        /// two digits, so 0x0a becomes "0a".
        /// </summary>
        private static string MD5Encrypt(String str)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bytes, hash;
            string result = "";

            bytes = System.Text.Encoding.UTF8.GetBytes(str);
            hash = MD5.ComputeHash(bytes);
            MD5.Clear();

            for (int i = 0; i < hash.Length; i++)
            {
                result += hash[i].ToString("x").PadLeft(2, '0');
            }
            return result;
        }

        private static string CalculateAnswer(long lQuestion)
        {
            // For seed 123456 this is 456 * 456 = 207936; both remainders take the seed's sign, so
            // the product is never negative.
            long lResult = lQuestion % 1000L * (lQuestion % 500L);
            string strToHash = string.Empty;

            // Five rounds, so the hashed text is the number followed by the salt, repeated five
            // times.
            for (int i = 1; i < 6; i++)
            {
                strToHash += lResult;
                strToHash += "<PCPROXY_ANSWER_SALT>";
            }

            return MD5Encrypt(strToHash).ToLower();
        }

        public static WatchDog GetWatchdog()
        {
            WatchDog wd = (WatchDog)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9B7B034B-944A-4261-B487-862F642F7615")));
            long seed = wd.GetSeed();
            wd.Initialize(CalculateAnswer(seed));
            return wd;

        }

        public static DataController GetDataController()
        {
            DataController dataController = (DataController)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("6EEBC7FF-67DA-4B90-9251-C2C5696E4B48")));
            long seed = dataController.GetSeed();
            dataController.Initialize(CalculateAnswer(seed));
            return dataController;
        }
    }

}

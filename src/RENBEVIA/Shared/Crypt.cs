/*
 * Passes strings to the native Encrypt and Decrypt exports of pwe.dll and returns their results,
 * with strings crossing as BSTRs under the stdcall convention. Each managed wrapper is marked
 * Synchronized, which for static methods locks on the Crypt type, so at most one of the four
 * wrappers runs at a time across threads. The S variants make exactly the same calls as their
 * plain counterparts.
 */
using System;

namespace RENBEVIA.Shared
{
#region Crypt channel
    internal class Crypt
    {
        /// <summary>
        /// Unicode text crosses as a BSTR in both directions; the marshaller allocates the input
        /// BSTR and frees the returned one after copying it into a managed string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("pwe.dll", EntryPoint = "Decrypt", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public static extern string Decrypt([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string value);

        [System.Runtime.InteropServices.DllImport("pwe.dll", EntryPoint = "Encrypt", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public static extern string Encrypt([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string value);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static string EncryptValue(string value)
        {
            // Exceptions from the native call, such as a missing DLL or entry point, reach the
            // caller with their type unchanged.
            try
            {
                return Encrypt(value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static string DecryptValue(string value)
        {
            return Decrypt(value);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static string EncryptValueS(string value)
        {
            try
            {
                return Encrypt(value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static string DecryptValueS(string value)
        {
            return Decrypt(value);
        }
    }
    #endregion
}

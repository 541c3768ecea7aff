/*
 * Passes fixed-size byte packets between C# and an Android Java plugin class through static calls,
 * with JavaController converting the byte arrays to and from strings. Init must run first, because
 * it creates the class handle that List, Write and Read call into. Every int-returning method
 * returns 0 whatever the Java side does.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TelvoMex
{
    public class TransacterJava : ITransacter
    {
        private AndroidJavaClass javaClass = null;
        private const string CLASS_NAME = "com.BriraVel.Telvomex.CylafenPlugin";
        public int Init()
        {
            this.javaClass = new AndroidJavaClass(CLASS_NAME);
            try
            {
                this.javaClass.CallStatic("initUsbDevice", Array.Empty<object>());
            }
            catch
            {
            }
            return 0;
        }
        public void Exit()
        {
        }

        public int List(UInt16 vid, UInt16 pid, out string[] serials)
        {
            var s = javaClass.CallStatic<string>("InitList");
            // An empty reply yields a one-element array holding an empty string, not an empty
            // array; a reply of "a,b" yields ["a", "b"].
            if(s=="")
            {
                serials = new string[1] { "" };
            }
            else
                serials = Regex.Split(s, ",");
            return 0;
        }

        public int Open(UInt16 vid, UInt16 pid, string serial = "")
        {
            return 0;
        }

        public void Close()
        {
        }

        public int Write(byte[] bytes)
        {
            byte[] p = new byte[65];
            // Skips bytes[0] and sends bytes[1..64] as p[0..63], while p[64] stays 0; bytes must
            // have at least 65 elements or Array.Copy throws.
            Array.Copy(bytes, 1, p, 0, 64);
            string sTx = JavaController.ByteArrayToString(p);
            javaClass.CallStatic<string>("Write", sTx);

            return 0;
        }

        public int Read(out byte[] bytes, uint nTimeout)
        {
            // The timeout reaches Java as its decimal string, so 500 is sent as "500".
            string sTx = javaClass.CallStatic<string>("Read", nTimeout.ToString());
            bytes = JavaController.StringToByteArray(sTx);
            return 0;
        }
    }
}

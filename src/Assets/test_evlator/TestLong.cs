/*
 * Converts a parsed long to bytes and back, copying the bytes into the last 8 slots of a 44-byte
 * buffer and logging the round-tripped value.
 */
using System;
using UnityEngine;

public class TestLong : MonoBehaviour
{
    void Start()
    {
       
        byte[] rbuffer = new byte[16 + 8 + 4 + 16];
        byte[] longbytes = BitConverter.GetBytes(long.Parse("1234567890123456"));
        Debug.Log("longbytes.Length = " + longbytes.Length);

        // 16+8+4+8 = 36, and 36 + 8 long bytes = 44, so the copy exactly fills the end of rbuffer.
        int pos = 16 + 8 + 4 + 8;
        Array.Copy(longbytes, 0, rbuffer, pos, longbytes.Length);
        pos += longbytes.Length;

        // Reads back from longbytes, not rbuffer; BitConverter uses the machine's byte order in
        // both directions.
        long l = BitConverter.ToInt64(longbytes, 0);
        Debug.Log(l.ToString("D16"));

    }
  
}
